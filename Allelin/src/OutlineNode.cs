using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One bookmark in the outline tree: the page's item (its title, sheet or link, and
/// whatever else the page keeps on it), its children, and whether its branch is open.</summary>
internal sealed class OutlineNode
{
    public OutlineNode(JsonObject item, OutlineNode? parent)
    {
        Item = item;
        Parent = parent;
    }

    /// <summary>The item without its children.</summary>
    public JsonObject Item { get; }

    public OutlineNode? Parent { get; internal set; }

    public List<OutlineNode> Children { get; } = new();

    public bool Open { get; set; }

    public string Title => PageTools.Str(Item["title"]);

    public int Depth => Parent is null ? 0 : Parent.Depth + 1;

    public BookmarkRow Row => BookmarkRow.From(Item, Depth);

    /// <summary>The node and every node under it, parents first.</summary>
    public IEnumerable<OutlineNode> Walk()
    {
        yield return this;
        foreach (var child in Children)
            foreach (var node in child.Walk()) yield return node;
    }

    /// <summary>The item as setOutline takes it: with its open state and children.</summary>
    public JsonObject ToJson()
    {
        var o = (JsonObject)Item.DeepClone();
        o["open"] = Open;
        o["children"] = new JsonArray(Children.Select(c => (JsonNode)c.ToJson()).ToArray());
        return o;
    }
}
