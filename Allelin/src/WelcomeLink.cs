namespace Allelin;

/// <summary>A link on the Welcome window: its text in the accent colour, underlined under the
/// pointer, after an optional glyph and before an optional badge (a small pill, e.g. "LICENSE").</summary>
internal sealed class WelcomeLink : Control
{
    private readonly string? _glyph;
    private readonly bool _strong;
    private bool _hot;

    public WelcomeLink(string text, string? glyph = null, bool strong = false, string? badge = null)
    {
        Text = text;
        _glyph = glyph;
        _strong = strong;
        Badge = badge;
        // With UserPaint and AllPaintingInWmPaint, OnPaint draws the whole control, and double
        // buffering keeps that redraw from flickering. Selectable lets the link take focus, which
        // OnKeyDown and the focus ring depend on.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Link;
        // The accessible name is the text alone. The badge, when set, goes to
        // AccessibleDescription.
        AccessibleName = text;
    }

    public WelcomeFonts? Fonts { get => _fonts; set { _fonts = value; Invalidate(); } }
    private WelcomeFonts? _fonts;

    /// <summary>The pill after the text; null for none.</summary>
    public string? Badge
    {
        get => _badge;
        set { _badge = value; AccessibleDescription = value; Invalidate(); }
    }
    private string? _badge;

    /// <summary>
    /// The control's own Font stands in when no fonts are set or the chosen face is null.
    /// </summary>
    private Font TextFont => (_strong ? _fonts?.Strong : _fonts?.Body) ?? Font;

    /// <summary>
    /// The glyph column is as wide as the text font is tall, plus a 4 px gap before the text.
    /// </summary>
    private int GlyphWidth => _glyph == null ? 0 : TextFont.Height + 4;

    /// <summary>
    /// The 14 px adds 7 px on either side of the pill's text, which is drawn centred in this width.
    /// </summary>
    private int BadgeWidth => _badge == null ? 0
        : TextRenderer.MeasureText(_badge, _fonts?.Pill ?? Font, Size.Empty, TextFormatFlags.NoPadding).Width + 14;

    /// <summary>The width the link needs, in pixels: glyph, text and badge.</summary>
    public int PreferredWidth =>
        GlyphWidth + TextRenderer.MeasureText(Text, TextFont, Size.Empty, TextFormatFlags.NoPadding).Width
        + (_badge == null ? 0 : 6 + BadgeWidth) + 2;

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space and Enter act as a click for keyboard users. Handled keeps the key from being
        // processed further.
        if (e.KeyCode is Keys.Space or Keys.Enter) { e.Handled = true; OnClick(EventArgs.Empty); }
    }

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);   // the card or panel it sits on (the window sets it)
        var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix;
        int x = 0;
        if (_glyph != null)
        {
            // A glyph font is made for each paint and disposed with it.
            using var glyphFont = new Font("Segoe MDL2 Assets", TextFont.Size, GraphicsUnit.Pixel);
            TextRenderer.DrawText(g, _glyph, glyphFont, new Rectangle(0, 0, GlyphWidth, Height), Chrome.Accent, flags);
            x = GlyphWidth;
        }
        // The underlined font exists only while hot and is disposed at the end of the block. When
        // not hot, the shared TextFont is used and nothing is disposed.
        using (var font = _hot ? new Font(TextFont, TextFont.Style | FontStyle.Underline) : null)
        {
            var textFont = font ?? TextFont;
            int w = TextRenderer.MeasureText(Text, textFont, Size.Empty, TextFormatFlags.NoPadding).Width;
            // The extra 2 px matches the slack PreferredWidth adds after the text.
            TextRenderer.DrawText(g, Text, textFont, new Rectangle(x, 0, w + 2, Height), Chrome.Accent, flags);
            // The 6 px gap before the badge is the same one PreferredWidth counts.
            x += w + 6;
        }
        if (_badge != null)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The pill is 16 px tall and centred on the control's middle. A radius of 8, half its
            // height, makes its ends round.
            var pill = new RectangleF(x, Height / 2f - 8, BadgeWidth, 16);
            Chrome.FillRounded(g, Chrome.AccentTint, pill, 8);
            TextRenderer.DrawText(g, _badge, _fonts?.Pill ?? Font, Rectangle.Round(pill), Chrome.Accent,
                flags | TextFormatFlags.HorizontalCenter);
        }
        // The ring shows only while the link is focused and the system is showing keyboard focus
        // cues.
        if (Focused && ShowFocusCues) Chrome.DrawFocusRing(g, ClientRectangle, DeviceDpi, null, 1);
    }
}
