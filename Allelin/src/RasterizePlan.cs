using System.Text.Json;

namespace Allelin;

/// <summary>The page's plan for the chosen sheets: a line to show, and whether it can run.</summary>
internal sealed record RasterizePlan(string Line, bool Ok)
{
    public static RasterizePlan Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        return new(PageTools.Str(node?["line"]), PageTools.Bool(node?["ok"], true));
    }
}
