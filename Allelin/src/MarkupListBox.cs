namespace Allelin;

/// <summary>The Markups List: an owner-drawn list box of markup rows under group headers. A click
/// on a header says so (<see cref="HeaderClicked"/>) and selects nothing; the caret (the row the
/// keyboard acts on) can be set apart from the selection, and is kept in view.</summary>
internal sealed class MarkupListBox : ListBox
{
    private int _caret = -1;

    public MarkupListBox()
    {
        SelectionMode = SelectionMode.MultiExtended;
        DrawMode = DrawMode.OwnerDrawVariable;
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
    }

    /// <summary>Whether a row is a group header.</summary>
    public Func<int, bool> IsHeader { get; set; } = _ => false;

    /// <summary>A header was clicked: its row and the point in the list.</summary>
    public event Action<int, Point>? HeaderClicked;

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int row = IndexFromPoint(e.Location);
        if (e.Button == MouseButtons.Left && row >= 0 && IsHeader(row) && GetItemRectangle(row).Contains(e.Location))
        {
            Focus();
            HeaderClicked?.Invoke(row, e.Location);
            return;
        }
        base.OnMouseDown(e);
    }

    /// <summary>The keyboard's row; -1 for none.</summary>
    public int Caret
    {
        get => _caret >= 0 && _caret < Items.Count ? _caret : SelectedIndex;
        set
        {
            _caret = value;
            if (value < 0 || value >= Items.Count) return;
            int shown = Math.Max(1, ClientSize.Height / Math.Max(1, ItemHeight));
            if (value < TopIndex) TopIndex = value;
            else if (value >= TopIndex + shown) TopIndex = value - shown + 1;
            Invalidate();
        }
    }
}
