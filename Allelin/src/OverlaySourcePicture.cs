using System.Text.Json;

namespace Allelin;

/// <summary>One sheet's picture as window.allelin.overlayPages.sourceImage answers it: the PNG, its size in
/// pixels, the transform from its pixels to the sheet's units ([a, b, c, d, e, f]), the sheet's name, and
/// how many pages its file has.</summary>
internal sealed record OverlaySourcePicture(byte[]? Png, int Width, int Height, double[]? Transform, string Name, int PageCount)
{
    public static OverlaySourcePicture Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s && s.TrimStart().StartsWith('{'))
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new(null, 0, 0, null, "", 0); }
        }
        double[]? transform = null;
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("transform", out var t) && t.ValueKind == JsonValueKind.Array
            && t.GetArrayLength() == 6 && t.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number))
            transform = t.EnumerateArray().Select(v => v.GetDouble()).ToArray();
        return new(Bytes(PageMessage.Str(m, "png")), Math.Max(0, PageMessage.Int(m, "width")), Math.Max(0, PageMessage.Int(m, "height")),
            transform, PageMessage.Str(m, "name"), Math.Max(0, PageMessage.Int(m, "pageCount")));
    }

    /// <summary>Base64 or a data URL as bytes; null when empty or unreadable.</summary>
    internal static byte[]? Bytes(string data)
    {
        if (data.Length == 0) return null;
        var comma = data.StartsWith("data:", StringComparison.Ordinal) ? data.IndexOf(',') : -1;
        try { return Convert.FromBase64String(comma >= 0 ? data[(comma + 1)..] : data); }
        catch (FormatException) { return null; }
    }
}
