/*
 * Parses one JSON activity record into an immutable entry and formats it for display as a single
 * line. FromJson returns null only when "at" is missing, not a string, or not a parseable date;
 * every other field falls back to a default, so partial records still load.
 */
namespace Allelin;

using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>One thing an AI program asked Allelin to do.</summary>
internal sealed record McpActivityEntry(
    DateTimeOffset At, string Session, string Client, string Tool,
    IReadOnlyList<string> Touched, int Ms, bool Ok, string? Error)
{
    /// <summary>Return null for a line that is not a usable activity entry.</summary>
    public static McpActivityEntry? FromJson(JsonObject o)
    {
        // Missing or non-string fields become "", so Session, Client and Tool are never null.
        string Str(string s) => o[s] is JsonValue v && v.TryGetValue<string>(out var t) ? t : "";
        if (o["at"] is not JsonValue atVal || !atVal.TryGetValue<string>(out var atText)
            || !DateTimeOffset.TryParse(atText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
            return null;
        // Non-string array items are dropped rather than rejecting the whole entry.
        var touched = o["touched"] is JsonArray arr
            ? arr.Select(x => x is JsonValue v && v.TryGetValue<string>(out var t) ? t : null).OfType<string>().ToList()
            : [];
        var ms = o["ms"] is JsonValue m && m.TryGetValue<int>(out var i) ? i : 0;
        // An entry counts as successful unless "ok" holds a readable false; a missing or
        // non-boolean value means true.
        var ok = o["ok"] is not JsonValue g || !g.TryGetValue<bool>(out var b) || b;
        return new McpActivityEntry(at, Str("session"), Str("client"), Str("tool"), touched, ms, ok,
            o["error"] is JsonValue E && E.TryGetValue<string>(out var e) ? e : null);
    }

    public string TouchedText => string.Join(", ", Touched);
    public string TimeText(System.Globalization.CultureInfo? culture = null)
        => At.ToLocalTime().ToString("G", culture ?? System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Empty parts are skipped, so a successful entry with nothing touched reads "client · tool ·
    /// time" with no stray separators.
    /// </summary>
    public string Description(System.Globalization.CultureInfo? culture = null)
        => string.Join(" · ", new[] { Client, Tool, TouchedText, TimeText(culture), Ok ? "" : "error " + Error }.Where(s => !string.IsNullOrEmpty(s)));
}
