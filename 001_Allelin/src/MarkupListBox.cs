namespace Allelin;

/// <summary>The Markups List: a list box whose caret (the row the keyboard acts on) can be set
/// apart from the selection, and is kept in view.</summary>
internal sealed class MarkupListBox : ListBox
{
    private int _caret = -1;

    public MarkupListBox()
    {
        SelectionMode = SelectionMode.MultiExtended;
        IntegralHeight = false;
        BorderStyle = BorderStyle.None;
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
