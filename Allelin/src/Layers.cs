namespace Allelin;

/// <summary>The View ▸ Layers menu's rows: the drawing's own (PDF) layers first, then the markup
/// layers, each group in the page's order, a nested PDF layer indented under its parent.</summary>
internal static class Layers
{
    public static IReadOnlyList<LayerInfo> Ordered(IEnumerable<LayerInfo> layers) =>
        layers.OrderBy(l => l.IsPdf ? 0 : 1).ToList();

    public static string Label(LayerInfo layer) =>
        new string(' ', 3 * Math.Max(0, layer.Depth)) + (layer.Name.Trim() is { Length: > 0 } name ? name : "Untitled layer");
}
