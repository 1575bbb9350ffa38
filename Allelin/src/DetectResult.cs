using System.Text.Json;

namespace Allelin;

/// <summary>What Detect Sheet Numbers did: the sheets renamed to the number read in their title block, those
/// whose name was that number already, and those where no number was read.</summary>
internal sealed record DetectResult(int Renamed, int Same, int NotFound)
{
    /// <summary>Reads { renamed, same, notFound } (or that as a JSON string); anything else counts nothing.</summary>
    public static DetectResult Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s && s.TrimStart().StartsWith('{'))
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new(0, 0, 0); }
        }
        return new(Math.Max(0, PageMessage.Int(m, "renamed")), Math.Max(0, PageMessage.Int(m, "same")), Math.Max(0, PageMessage.Int(m, "notFound")));
    }
}
