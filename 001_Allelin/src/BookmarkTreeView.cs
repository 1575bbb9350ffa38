namespace Allelin;

/// <summary>The Bookmarks tree, which a drag near its top or bottom edge scrolls a row at a time.</summary>
internal sealed class BookmarkTreeView : TreeView
{
    /// <summary>Scrolls one row up or down, where there is one.</summary>
    public void ScrollLines(bool up)
    {
        TreeNode? top = TopNode;
        if (top == null) return;
        TreeNode? next = up ? top.PrevVisibleNode : top.NextVisibleNode;
        if (next != null) TopNode = next;
    }
}
