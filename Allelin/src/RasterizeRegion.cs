using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's answer to dragging a region to rasterize: the sheet and rectangle, or Esc.</summary>
internal sealed record RasterizeRegion(bool Cancelled, int Page, JsonObject? Rect)
{
    public static RasterizeRegion Parse(JsonElement m)
    {
        var node = PageTools.Node(m);
        var rect = node?["rect"] as JsonObject;
        return new(PageTools.Bool(node?["cancelled"], false) || rect is null,
            PageTools.Int(node?["page"], -1), rect?.DeepClone() as JsonObject);
    }
}
