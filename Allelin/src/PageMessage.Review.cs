using System.Text.Json;

namespace Allelin;

/// <summary>Page answers read by the review area's windows.</summary>
internal static partial class PageMessage
{
    /// <summary>The layers as getLayers() answers them: a JSON array of layers, or { layers: [...] }; none when
    /// the text can't be read.</summary>
    public static IReadOnlyList<LayerInfo> ParseLayers(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String && root.GetString() is { Length: > 0 } inner) return ParseLayers(inner);
            return root.ValueKind == JsonValueKind.Array
                ? Layers(JsonDocument.Parse("{\"layers\":" + root.GetRawText() + "}").RootElement.Clone())
                : Layers(root);
        }
        catch (JsonException) { return []; }
    }
}
