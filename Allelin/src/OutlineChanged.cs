using System.Text.Json;

namespace Allelin;

/// <summary>The page's "outline" message: the bookmarks changed. It carries the new tree, or
/// nothing, and then the outline is read again.</summary>
internal sealed record OutlineChanged(OutlineTree? Tree)
{
    public static OutlineChanged Parse(JsonElement m) => new(
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("tree", out var tree) && tree.ValueKind == JsonValueKind.Array
            ? OutlineTree.Parse(tree)
            : null);
}
