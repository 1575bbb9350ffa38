namespace Allelin;

/// <summary>The note a list shows in its place while it has nothing to show: its text centred,
/// muted, wrapped.</summary>
internal sealed class EmptyStateNote : Control
{
    public EmptyStateNote()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StaticText;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AccessibleName = Text;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Chrome.Canvas);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Chrome.TextMuted,
            TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
