namespace Allelin;

/// <summary>A list view that says when its rows scroll (by bar, wheel or keys), so the thumbnails
/// of the rows that came into view can be fetched first.</summary>
internal sealed class ScrollingListView : ListView
{
    private const int WmVScroll = 0x115, WmMouseWheel = 0x20A;
    private ListViewItem? _top;

    public event EventHandler? Scrolled;

    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg is WmVScroll or WmMouseWheel) Scrolled?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        TopMoved();
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        TopMoved();
    }

    /// <summary>Under Mono the bar's messages don't reach WndProc; a changed top row is a scroll too.</summary>
    private void TopMoved()
    {
        ListViewItem? top = Items.Count > 0 ? TopItem : null;
        if (ReferenceEquals(top, _top)) return;
        _top = top;
        Scrolled?.Invoke(this, EventArgs.Empty);
    }
}
