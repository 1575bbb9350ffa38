using System.Text.Json;

namespace Allelin;

/// <summary>What window.allelin.replaceInMarkups answered (or, on a dry run, would do): how many
/// replacements in how many markups, and the error when it couldn't.</summary>
internal sealed record ReplaceResult(int Replacements, int Markups, string Error = "")
{
    public static ReplaceResult Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s)
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new(0, 0, "The page's answer couldn't be read."); }
        }
        return new(Math.Max(0, PageMessage.Int(m, "replacements")), Math.Max(0, PageMessage.Int(m, "markups")),
            PageMessage.Str(m, "error"));
    }
}
