using System.Text.Json;

namespace Allelin;

/// <summary>The page's preview of an overlay: the picture (PNG), the title the overlay would be inserted
/// under (such as "Overlay of A-101 and A-101"), and a note (such as how the sheets were aligned).</summary>
internal sealed record OverlayPreview(byte[]? Png, string Label, string Note)
{
    /// <summary>Reads {png (base64 or a data URL), label, note}, or that as a JSON string; never null.</summary>
    public static OverlayPreview? Parse(JsonElement m)
    {
        if (m.ValueKind == JsonValueKind.String && m.GetString() is { Length: > 0 } s && s.TrimStart().StartsWith('{'))
        {
            try { using var d = JsonDocument.Parse(s); return Parse(d.RootElement.Clone()); }
            catch (JsonException) { return new(null, "", ""); }
        }
        return new(OverlaySourcePicture.Bytes(PageMessage.Str(m, "png")), PageMessage.Str(m, "label"), PageMessage.Str(m, "note"));
    }
}
