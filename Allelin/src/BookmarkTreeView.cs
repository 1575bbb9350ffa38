namespace Allelin;

/// <summary>The Bookmarks tree, which a drag near its top or bottom edge scrolls a row at a time.
/// A double-click on a row can be taken (to rename it), and it says when its rows scroll.</summary>
internal sealed class BookmarkTreeView : TreeView
{
    private const int WmVScroll = 0x115;

    /// <summary>Asked on a double-click on a row; true takes it.</summary>
    public Func<TreeNode, bool>? RowDoubleClick { get; set; }

    public event Action? Scrolled;

    protected override void OnNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
    {
        if (RowDoubleClick?.Invoke(e.Node) == true) return;
        base.OnNodeMouseDoubleClick(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        Scrolled?.Invoke();
    }

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg is WmVScroll) Scrolled?.Invoke();
    }

    /// <summary>Scrolls one row up or down, where there is one.</summary>
    public void ScrollLines(bool up)
    {
        TreeNode? top = TopNode;
        if (top == null) return;
        TreeNode? next = up ? top.PrevVisibleNode : top.NextVisibleNode;
        if (next == null) return;
        TopNode = next;
        Scrolled?.Invoke();
    }
}
