using System.Text.Json;

namespace Allelin;

/// <summary>The page's answer to a size check: the size the file would come to, and how many
/// pictures were made smaller.</summary>
internal sealed record ReduceReport(long Size, int Pictures)
{
    public static ReduceReport Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        return new((long)PageTools.Num(node?["size"], 0), PageTools.Int(node?["pictures"], 0));
    }
}
