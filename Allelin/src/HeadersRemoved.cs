using System.Text.Json;

namespace Allelin;

/// <summary>The page's answer to Remove Headers &amp; Footers: how many it took off.</summary>
internal sealed record HeadersRemoved(int Removed)
{
    public bool None => Removed == 0;

    /// <summary>Reads a count, or {removed}.</summary>
    public static HeadersRemoved Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        return new(node is System.Text.Json.Nodes.JsonObject o ? PageTools.Int(o["removed"], 0) : PageTools.Int(node, 0));
    }
}
