namespace Allelin;

/// <summary>A pane's caption (PROPERTIES, a section's name) with the keyboard's focus ring drawn
/// round its text while its pane has the keyboard.</summary>
internal sealed class CaptionLabel : Label
{
    private bool _focusRing;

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
        base.OnPaint(e);
        if (_focusRing) Chrome.DrawFocusRing(e.Graphics, new Rectangle(Point.Empty, PreferredSize), DeviceDpi, null, 1);
    }
}
