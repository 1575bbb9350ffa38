namespace Allelin;

/// <summary>One of the Welcome window's two big actions: a glyph, the title and its keys, on the
/// accent (primary) or on the surface (secondary).</summary>
internal sealed class WelcomeButton : Control
{
    public enum Kind { Primary, Secondary }

    private readonly Kind _kind;
    private readonly string _glyph, _keys;
    private bool _hot;

    public WelcomeButton(Kind kind, string glyph, string text, string keys)
    {
        _kind = kind;
        _glyph = glyph;
        _keys = keys;
        Text = text;
        // UserPaint with double buffering draws everything in OnPaint without flicker. Selectable
        // lets the button take focus.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // With TabStop the button is reached by Tab, so the Space and Enter handling below is
        // usable from the keyboard.
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = text;
        AccessibleDescription = keys;
    }

    /// <summary>The window's fonts; set before the button paints.</summary>
    public WelcomeFonts? Fonts { get => _fonts; set { _fonts = value; Invalidate(); } }
    private WelcomeFonts? _fonts;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space and Enter click the button as a push button does. Handled stops the key going
        // further.
        if (e.KeyCode is Keys.Space or Keys.Enter) { e.Handled = true; OnClick(EventArgs.Empty); }
    }

    /// <summary>
    /// _hot drives the hover tint in OnPaint, so each change repaints.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Focus changes repaint so the focus ring appears and disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's colour makes the area outside the rounded corners match what is
        // behind the button.
        g.Clear(Parent?.BackColor ?? Chrome.Canvas);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        bool primary = _kind == Kind.Primary;
        Color back = primary ? Chrome.Accent : Chrome.Surface;
        // Hover darkens the primary 8% toward black and moves the secondary 8% toward the text
        // colour.
        if (_hot) back = Chrome.Mix(back, primary ? Color.Black : Chrome.Text, 0.08);
        // The half-pixel inset puts the 1px border on pixel centres. The width less 1.5 keeps the
        // right and bottom edges inside the control.
        var box = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        Chrome.FillRounded(g, back, box, 8);
        if (!primary)
            using (var path = Chrome.RoundedRect(box, 8))
            using (var pen = new Pen(Chrome.Border))
                g.DrawPath(pen, path);
        Color ink = primary ? Color.White : Chrome.Text;
        Font body = _fonts?.Body ?? Font, strong = _fonts?.Strong ?? Font;
        // The inset is a third of the height, so a 48px button has a 16px pad. The glyph cell is
        // then as wide as the button is tall.
        int pad = Height / 3;
        using (var glyphFont = new Font("Segoe MDL2 Assets", body.Size, GraphicsUnit.Pixel))
            TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(pad, 0, Height, Height), ink, TextFormatFlags.VerticalCenter);
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(g, Text, strong, new Rectangle(pad + Height, 0, Width - pad - Height, Height), ink, flags);
        // The keys are right-aligned across nearly the full width, so they share the row with the
        // left-aligned title.
        TextRenderer.DrawText(g, _keys, _fonts?.Small ?? Font, new Rectangle(0, 0, Width - pad, Height),
            primary ? Color.FromArgb(200, ink) : Chrome.TextMuted, flags | TextFormatFlags.Right);
        // ShowFocusCues limits the ring to when keyboard cues are shown.
        if (Focused && ShowFocusCues) Chrome.DrawFocusRing(g, ClientRectangle, DeviceDpi, null, 2);
    }
}
