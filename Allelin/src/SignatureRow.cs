/*
 * Turns a signature check's JSON result into rows for the Signatures sheet and the notes shown
 * above them. Each object in the "signatures" array becomes one row with a mark, its colour, a
 * status and detail lines. Any member that is missing or of the wrong kind reads as "", false or
 * 0.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One signature in the Signatures sheet, from <see cref="DigitalSign.VerifyAll"/>'s result:
/// a coloured mark, who signed, and the lines that say what was checked.</summary>
internal sealed record SignatureRow(string Who, string Glyph, string Colour, string StatusText, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// A missing or non-array "signatures" gives an empty list, and items that aren't objects are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<SignatureRow> All(JsonObject result) =>
        [.. (result["signatures"] as JsonArray ?? []).OfType<JsonObject>().Select(Of)];

    static SignatureRow Of(JsonObject o)
    {
        string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        bool B(string k) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        var later = o["later"] is JsonValue l && l.TryGetValue<int>(out var n) ? n : 0;
        var valid = B("valid");
        var trusted = B("trusted");
        var why = S("why") is { Length: > 0 } w ? w : null;
        // Valid, trusted and later = 2 gives "!" with "Valid, changed later". Valid but untrusted
        // gives "Valid, signer not trusted" whatever later is.
        var (glyph, colour, status) = !valid ? ("✗", "#c01c28", "Invalid signature")
            : !trusted || later > 0 ? ("!", "#c64600", trusted ? "Valid, changed later" : "Valid, signer not trusted")
            : ("✓", "#26a269", "Valid signature");
        // The "why" text goes into the message only for a valid signature; for an invalid one it
        // becomes a line of its own below.
        var lines = new List<string> { DigitalSignText.Message(valid, trusted, valid ? why : null, later) };
        if (!valid && why is not null) lines.Add(why);
        if (S("signedAt").Length > 0) lines.Add("Signed " + S("signedAt") + (B("timestamped") ? " (time-stamped)" : ""));
        if (S("reason").Length > 0) lines.Add("Reason: " + S("reason"));
        if (S("location").Length > 0) lines.Add("Location: " + S("location"));
        // "who" wins over "name"; with neither, the row says "Unknown signer".
        var who = S("who") is { Length: > 0 } signer ? signer : S("name") is { Length: > 0 } name ? name : "Unknown signer";
        return new SignatureRow(who, glyph, colour, status, lines);
    }

    /// <summary>The notes above the list: none found, the page's error, a certified document.</summary>
    public static IEnumerable<string> Notes(JsonObject result)
    {
        if (result["error"] is JsonValue e && e.TryGetValue<string>(out var error) && error.Length > 0) yield return error;
        // The certified note is shown only when there is at least one signature.
        if (All(result).Count == 0) yield return DigitalSignText.NoSignatures;
        else if (result["docMDP"] is JsonValue m && m.TryGetValue<int>(out var mdp) && mdp == 1) yield return DigitalSignText.Certified;
    }
}
