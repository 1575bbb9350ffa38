using System.Text.Json.Nodes;

namespace Allelin
{
    /// <summary>
    /// One redaction colour: a human name and the CSS hex the style form offers for it.
    /// </summary>
    internal sealed record RedactionColour(string Name, string Hex);

    /// <summary>Whether to replace the marked spans with black boxes, strip the metadata and
    /// remove embedded files when the redaction is applied.</summary>
    internal sealed record RedactionChoice(bool Replace, bool RemoveMetadata, bool RemoveEmbeddedFiles = false)
    {
        /// <summary>The service's own defaults: mark only, metadata kept.</summary>
        public static readonly RedactionChoice Default = new(false, false);

        /// <summary>The command's options object; embedded-file removal is stated only when chosen.</summary>
        public JsonObject Options()
        {
            // Both flags are always written, even when false, so Default sends
            // {"removeMetadata":false,"replace":false}.
            var o = new JsonObject { ["removeMetadata"] = RemoveMetadata, ["replace"] = Replace };
            // When not chosen, the key is left out rather than sent as false, so an unchosen
            // removal adds nothing to the options object.
            if (RemoveEmbeddedFiles) o["removeEmbeddedFiles"] = true;
            return o;
        }
    }

    /// <summary>One embedded file in the picked document: its filename (empty when the
    /// tree stores none), a payload size, and which attachments array holds it.</summary>
    internal sealed record EmbeddedFile(string Name, long Size, string Where)
    {
        /// <summary>The line the warning wording carries: "name (where)", a missing name
        /// shown as a plain attachment and a missing array as "document".</summary>
        public string Line
            => (Name.Length > 0 ? Name : "attachment") + " (" + (Where.Length > 0 ? Where : "document") + ")";
    }
}
