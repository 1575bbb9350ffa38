/*
 * Draws one of three line glyphs as a small flat button over the colour of whatever sits behind
 * it. Pointer enter and leave set the hover flag and repaint, which adds a rounded tint and
 * darkens the stroke. Setting On repaints the glyph in the accent and sets the accessible
 * description. Every stroke is scaled from the control's smaller side, so the glyph keeps its
 * proportions when the button is resized.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>A small flat button that draws its glyph (close, pin, pop out) over the colour of the
/// pane it sits on, with a tint under the pointer.</summary>
internal sealed class GlyphButton : Control
{
    public enum Glyph { Close, Pin, PopOut }

    private readonly Glyph _glyph;
    private bool _hot;

    public GlyphButton(Glyph glyph)
    {
        _glyph = glyph;
        // With UserPaint and double buffering, OnPaint draws the whole face, background included,
        // into one buffer.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        Size = new Size(20, 20);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        // The pin is given no accessible name here.
        AccessibleName = glyph switch { Glyph.Close => "Close", Glyph.PopOut => "Pop Out", _ => null };
    }

    /// <summary>A pin that is in (its pane docked): drawn in the accent.</summary>
    public bool On
    {
        get => _on;
        set
        {
            if (_on == value) return;
            _on = value;
            AccessibleDescription = value ? "On" : null;
            Invalidate();
        }
    }
    private bool _on;

    /// <summary>The colour behind the button; the pane's colour when unset.</summary>
    public Func<Color>? Backdrop { get; set; }

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The backdrop comes from the Backdrop delegate if set, then from the parent's colour, and
        // from Chrome.Canvas when the button has no parent.
        Color back = Backdrop?.Invoke() ?? Parent?.BackColor ?? Chrome.Canvas;
        g.Clear(back);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_hot) Chrome.FillRounded(g, Chrome.Alpha(Chrome.Text, 0.12), new RectangleF(0, 0, Width - 1, Height - 1), 4);
        // At the default 20×20 size, r = 20 × 0.22 = 4.4, so the close cross spans 8.8 px on each
        // axis.
        float s = Math.Min(Width, Height), cx = Width / 2f, cy = Height / 2f, r = s * 0.22f;
        // The stroke colour is the accent when On, whatever the hover state; otherwise it is full
        // text under the pointer and muted text elsewhere. The width is at least 1.2 and grows
        // with the size, about 1.43 at 20 px.
        using var pen = new Pen(_on ? Chrome.Accent : _hot ? Chrome.Text : Chrome.TextMuted, Math.Max(1.2f, s / 14f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        switch (_glyph)
        {
            case Glyph.Close:
                g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                break;
            case Glyph.Pin:
                // A pin head, a crossbar at its foot, and a needle below it.
                g.DrawRectangle(pen, cx - r * 0.7f, cy - r, r * 1.4f, r * 1.2f);
                g.DrawLine(pen, cx - r * 1.2f, cy + r * 0.2f, cx + r * 1.2f, cy + r * 0.2f);
                g.DrawLine(pen, cx, cy + r * 0.2f, cx, cy + r * 1.3f);
                break;
            default:
                // The pop-out glyph is a square set below and left of the centre, with an arrow
                // from the centre to the upper right.
                g.DrawRectangle(pen, cx - r, cy - r * 0.6f, r * 1.6f, r * 1.6f);
                g.DrawLine(pen, cx, cy, cx + r * 1.2f, cy - r * 1.2f);
                g.DrawLine(pen, cx + r * 0.4f, cy - r * 1.2f, cx + r * 1.2f, cy - r * 1.2f);
                g.DrawLine(pen, cx + r * 1.2f, cy - r * 1.2f, cx + r * 1.2f, cy - r * 0.4f);
                break;
        }
    }
}
