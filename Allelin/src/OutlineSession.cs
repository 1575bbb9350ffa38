using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The outline the Bookmarks sidebar shows, and its traffic with the page: edits are committed
/// by sending the whole tree (through <see cref="Send"/>, false when the page can't take it),
/// and a tree the page sends back replaces the shown one only when no newer reload, load or edit
/// came in between; the replacement keeps the open branches and the selection where their titles
/// still stand.
/// </summary>
internal sealed class OutlineSession
{
    private long _latest;

    /// <summary>The reloaded tree's nodes standing for the selection kept across it.</summary>
    public sealed record Reloaded(IReadOnlyList<OutlineNode> Selection);

    /// <summary>Sends the tree to the page; false when it wasn't sent.</summary>
    public Func<JsonArray, bool>? Send { get; set; }

    public OutlineTree Tree { get; private set; } = new();

    /// <summary>A document's outline: shown as it is, superseding any reload under way.</summary>
    public void Show(OutlineTree tree)
    {
        _latest++;
        Tree = tree;
    }

    /// <summary>Sends the edited tree to the page; a reload begun before it no longer applies.</summary>
    public bool Commit()
    {
        _latest++;
        return Send?.Invoke(Tree.ToJson()) ?? false;
    }

    /// <summary>The ticket of a reload about to ask the page.</summary>
    public long BeginReload() => ++_latest;

    /// <summary>The tree a change brings: its own, else the page's answer; null when there is none.</summary>
    public static OutlineTree? TreeFor(OutlineChanged change, PageCallResult? remote) =>
        change.Tree ?? (remote is { Ok: true } ? OutlineTree.Parse(remote.Value) : null);

    /// <summary>Shows the reloaded tree unless something newer came after the ticket (then null).</summary>
    public Reloaded? Reload(long ticket, OutlineTree tree, IReadOnlyList<OutlineNode> selection)
    {
        if (ticket != _latest) return null;
        var old = Keys(Tree);
        var open = old.Where(p => p.Key.Open).Select(p => p.Value).ToHashSet();
        var chosen = selection.Where(old.ContainsKey).Select(n => old[n]).ToHashSet();
        var kept = new List<OutlineNode>();
        foreach (var (node, key) in Keys(tree))
        {
            if (open.Contains(key)) node.Open = true;
            if (chosen.Contains(key)) kept.Add(node);
        }
        tree.Edited = Tree.Edited;
        Tree = tree;
        return new Reloaded(kept);
    }

    // Each node's place by titles: its parents' keys, its title, and which of its same-titled siblings it is.
    private static Dictionary<OutlineNode, string> Keys(OutlineTree tree)
    {
        var keys = new Dictionary<OutlineNode, string>();
        void Add(IEnumerable<OutlineNode> siblings, string prefix)
        {
            var seen = new Dictionary<string, int>();
            foreach (var node in siblings)
            {
                var n = seen[node.Title] = seen.GetValueOrDefault(node.Title) + 1;
                var key = prefix + "\n" + node.Title + "\t" + n;
                keys[node] = key;
                Add(node.Children, key);
            }
        }
        Add(tree.Roots, "");
        return keys;
    }
}
