namespace Allelin;

/// <summary>A panel caption on a tool strip (the Markups List's "MARKUPS"), drawn faint in the
/// caption font, with a focus ring while its pane has the keyboard.</summary>
internal sealed class CaptionItem : ToolStripLabel
{
    private bool _focusRing;

    public CaptionItem(string text) : base(text)
    {
        Font = Chrome.CaptionFont;
        AccessibleRole = AccessibleRole.StaticText;
    }

    public bool FocusRing
    {
        get => _focusRing;
        set
        {
            if (_focusRing == value) return;
            _focusRing = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int dpi = Owner?.DeviceDpi ?? 96;
        Chrome.DrawCaption(e.Graphics, Text, Font, new Rectangle(Point.Empty, Size), Chrome.TextFaint, false, dpi, ContentAlignment.MiddleLeft);
        if (_focusRing) Chrome.DrawFocusRing(e.Graphics, new Rectangle(Point.Empty, Size), dpi, null, 1);
    }
}
