using System.Text.Json;

namespace Allelin;

/// <summary>The page's report once sheets are rasterized, as a line for the status bar.</summary>
internal sealed record RasterizeReport(string Line)
{
    public static RasterizeReport Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        var line = node is System.Text.Json.Nodes.JsonObject o ? PageTools.Str(o["line"]) : PageTools.Str(node);
        return new(line.Length > 0 ? line : "The sheets are rasterized.");
    }
}
