namespace Allelin;

/// <summary>The note a list shows in its place while it has nothing to show: a title and a hint
/// under it, centred, muted, wrapped.</summary>
internal sealed class EmptyStateNote : Control
{
    public EmptyStateNote()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.StaticText;
    }

    private string _hint = "";

    public void Show(string title, string hint)
    {
        Text = title;
        _hint = hint;
        AccessibleName = title;
        AccessibleDescription = hint;
        Invalidate();
    }

    /// <summary>Fills the list's client area, with a margin.</summary>
    public void Place(Size client)
    {
        int margin = LogicalToDeviceUnits(16);
        Bounds = new Rectangle(margin, margin, Math.Max(0, client.Width - 2 * margin), Math.Max(0, client.Height - 2 * margin));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Chrome.Canvas);
        var flags = TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix;
        int title = TextRenderer.MeasureText(Text, Font, new Size(Width, 0), flags).Height;
        int hint = _hint.Length == 0 ? 0 : TextRenderer.MeasureText(_hint, Font, new Size(Width, 0), flags).Height;
        int top = Math.Max(0, (Height - title - hint - 4) / 2);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(0, top, Width, title), Chrome.Text, flags);
        TextRenderer.DrawText(e.Graphics, _hint, Font, new Rectangle(0, top + title + 4, Width, hint), Chrome.TextMuted, flags);
    }
}
