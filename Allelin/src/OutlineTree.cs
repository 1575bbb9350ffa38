using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The document's bookmarks as a tree, and the edits the Bookmarks sidebar makes to it: insert,
/// delete, rename, make from the sheet labels, and move by drag and drop. The page's outline
/// comes as an array of items (<c>{ title, page, url, open, children }</c>; pdf.js's
/// <c>items</c> is read as children too), and goes back the same way through setOutline.
/// </summary>
internal sealed class OutlineTree
{
    private readonly List<OutlineNode> _roots = new();

    public IReadOnlyList<OutlineNode> Roots => _roots;

    /// <summary>Every bookmark, at any depth.</summary>
    public int Count => All().Count();

    /// <summary>Whether the outline was changed here since it was read from the page.</summary>
    public bool Edited { get; internal set; }

    /// <summary>The page's outline; anything that isn't an array of items reads as none.</summary>
    public static OutlineTree Parse(JsonElement value)
    {
        var tree = new OutlineTree();
        var list = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("tree", out var inner) ? inner : value;
        if (list.ValueKind == JsonValueKind.Array && JsonNode.Parse(list.GetRawText()) is JsonArray items)
            tree._roots.AddRange(Nodes(items, null));
        return tree;
    }

    private static IEnumerable<OutlineNode> Nodes(JsonArray items, OutlineNode? parent)
    {
        foreach (var item in items.OfType<JsonObject>())
        {
            var own = (JsonObject)item.DeepClone();
            var children = (own["children"] ?? own["items"]) as JsonArray;
            own.Remove("children");
            own.Remove("items");
            var open = own["open"] is JsonValue v && v.TryGetValue(out bool o) && o;
            own.Remove("open");
            var node = new OutlineNode(own, parent) { Open = open };
            if (children is not null) node.Children.AddRange(Nodes(children, node));
            yield return node;
        }
    }

    public IEnumerable<OutlineNode> All() => _roots.SelectMany(r => r.Walk());

    /// <summary>The rows, parents before their children.</summary>
    public IReadOnlyList<BookmarkRow> Rows() => All().Select(n => n.Row).ToList();

    /// <summary>The bookmarks whose title holds the text (any case), in tree order.</summary>
    public IReadOnlyList<OutlineNode> Match(string text)
    {
        var wanted = text.Trim();
        return All().Where(n => n.Title.Contains(wanted, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }

    public JsonArray ToJson() => new(_roots.Select(r => (JsonNode)r.ToJson()).ToArray());

    private List<OutlineNode> SiblingsOf(OutlineNode? parent) => parent?.Children ?? _roots;

    /// <summary>A new bookmark: the last child of the selection (opening it), after the selection,
    /// or at the end when nothing is selected.</summary>
    public OutlineNode Insert(JsonObject item, OutlineNode? selected, bool child)
    {
        var parent = selected is null ? null : child ? selected : selected.Parent;
        var node = new OutlineNode((JsonObject)item.DeepClone(), parent);
        var siblings = SiblingsOf(parent);
        if (child && selected is not null)
        {
            siblings.Add(node);
            selected.Open = true;
        }
        else
            siblings.Insert(selected is null ? siblings.Count : siblings.IndexOf(selected) + 1, node);
        Edited = true;
        return node;
    }

    /// <summary>Removes the bookmarks with their children.</summary>
    public void Delete(IEnumerable<OutlineNode> nodes)
    {
        foreach (var node in nodes.ToList())
            if (SiblingsOf(node.Parent).Remove(node)) Edited = true;
    }

    /// <summary>A new title; false (nothing changed) when it is blank or the same.</summary>
    public bool Rename(OutlineNode node, string raw)
    {
        var title = raw.Trim();
        if (title.Length == 0 || title == node.Title) return false;
        node.Item["title"] = title;
        Edited = true;
        return true;
    }

    /// <summary>The bookmarks made from the sheet labels, replacing the outline or after it.</summary>
    public void SetAll(IEnumerable<JsonObject> items, bool replace)
    {
        if (replace) _roots.Clear();
        _roots.AddRange(Nodes(new JsonArray(items.Select(i => (JsonNode)i.DeepClone()).ToArray()), null));
        Edited = true;
    }

    /// <summary>The top, middle and bottom of a row: before it, onto it (as its child), after it.</summary>
    public static DropZone ZoneAt(double fraction) =>
        fraction < 0.25 ? DropZone.Before : fraction > 0.75 ? DropZone.After : DropZone.Onto;

    /// <summary>Where a drop on the node in the zone lands: the parent, and the index among its children.</summary>
    public (OutlineNode? Parent, int Index) Place(OutlineNode node, DropZone zone) => zone switch
    {
        DropZone.Onto => (node, node.Children.Count),
        DropZone.Before => (node.Parent, SiblingsOf(node.Parent).IndexOf(node)),
        _ => (node.Parent, SiblingsOf(node.Parent).IndexOf(node) + 1),
    };

    /// <summary>A bookmark can't go into itself or under one of its own children.</summary>
    public static bool CanMove(IReadOnlyList<OutlineNode>? moving, OutlineNode? parent)
    {
        if (moving is null || moving.Count == 0) return false;
        for (var at = parent; at is not null; at = at.Parent)
            if (moving.Contains(at)) return false;
        return true;
    }

    /// <summary>The selection without the nodes under another selected node (they move with it).</summary>
    public static List<OutlineNode> TopLevel(IReadOnlyList<OutlineNode> selected) =>
        selected.Where(n =>
        {
            for (var at = n.Parent; at is not null; at = at.Parent)
                if (selected.Contains(at)) return false;
            return true;
        }).ToList();

    /// <summary>Moves the bookmarks, in their order, under the parent at the index (-1: at the end).</summary>
    public bool Move(List<OutlineNode> moving, OutlineNode? parent, int index)
    {
        var nodes = TopLevel(moving);
        if (!CanMove(nodes, parent)) return false;
        var target = SiblingsOf(parent);
        if (index < 0 || index > target.Count) index = target.Count;
        // Nodes taken out above the index shift it up by one each.
        index -= nodes.Count(n => n.Parent == parent && target.IndexOf(n) is >= 0 and var at && at < index);
        foreach (var node in nodes)
        {
            SiblingsOf(node.Parent).Remove(node);
            node.Parent = parent;
        }
        target.InsertRange(Math.Clamp(index, 0, target.Count), nodes);
        if (parent is not null) parent.Open = true;
        Edited = true;
        return true;
    }
}
