using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The viewer-side half of share links — the page's <c>allelin.share</c>
/// exporter (<c>docs/markups/links.md</c>).
/// </summary>
/// <remarks>
/// Pure, for the same reason as <see cref="ClientCopyPage"/>: the scripts, the
/// capabilities gate, and every parse are verified in the terminal rather than
/// only on a network and a Allelin server.
/// </remarks>
internal static class ShareLinkPage
{
    /// <summary>
    /// Exporter replies arrive as a JSON STRING through the snapshot relay
    /// (<c>PageWebView.CallAsync</c>); callers that bypass the relay may pass
    /// the value through already decoded. One parse, both shapes.
    /// </summary>
    private const string Parse = "return typeof v === 'string' ? JSON.parse(v) : v;";

    /// <summary>Undefined (no exporter) reads as an empty reply, not a fault.</summary>
    public const string StatusBody =
        "if (!window.allelin.share) return null; const v = window.allelin.share.status(); " + Parse;

    /// <summary>
    /// Reads opts, the key CreateArgs sets. The call is awaited, so CreateTimeout bounds how long
    /// the caller waits for the new link.
    /// </summary>
    public const string CreateBody = "const v = await window.allelin.share.create(opts); " + Parse;

    /// <summary>
    /// Takes no arguments. ShareLinkItem.ParseList expects an object holding a links array and
    /// reads any other shape as no links.
    /// </summary>
    public const string ListBody = "const v = await window.allelin.share.list(); " + Parse;

    /// <summary>
    /// Reads id, the key RevokeArgs sets, so the two names must stay in step.
    /// </summary>
    public const string RevokeBody = "const v = await window.allelin.share.revoke(id); " + Parse;

    /// <summary>The create call's options (<c>docs/markups/links.md</c>).</summary>
    public static JsonObject CreateArgs(ShareLinkOptions options) => new() { ["opts"] = options.ToJson() };

    public static JsonObject RevokeArgs(string id) => new() { ["id"] = id };

    public static string CreatedUrl(JsonElement e) => PageMessage.Str(e, "url");

    /// <summary>A copy may run a few seconds; five minutes leaves room for a slow network.</summary>
    public static readonly TimeSpan CreateTimeout = TimeSpan.FromMinutes(5);
}
