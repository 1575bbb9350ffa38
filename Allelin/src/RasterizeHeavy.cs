using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The sheets the page found slow to draw (0-based), heaviest first.</summary>
internal sealed record RasterizeHeavy(IReadOnlyList<int> Pages)
{
    /// <summary>Reads [3, 7] or {pages: [3, 7]}.</summary>
    public static RasterizeHeavy Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        var list = (node as JsonArray) ?? (node?["pages"] as JsonArray) ?? [];
        return new(list.Select(n => PageTools.Int(n, -1)).Where(p => p >= 0).ToList());
    }
}
