/*
 * Draws a crescent toggle glyph by hand: setting On keeps Checked in step and asks for a repaint,
 * and OnPaint fills the circle minus an offset circle while on, or strokes only the full circle
 * outline while off.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>The status band's Invert Drawing toggle: a crescent moon, filled while on.</summary>
internal sealed class MoonButton : ToolStripButton
{
    private bool _on;

    public MoonButton()
    {
        // With no display style the base draws no text or image, so the glyph comes only from
        // OnPaint.
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        Size = new Size(22, 20);
        ToolTipText = "Invert Drawing";
        AccessibleName = "Invert Drawing";
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool On
    {
        get => _on;
        set
        {
            // An unchanged value returns early, so no repaint is requested.
            if (_on == value) return;
            _on = value;
            Checked = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The disc is 55% of the shorter side and centred; at 22 by 20, d = 11, x = 5.5 and y =
        // 4.5.
        float d = Math.Min(Width, Height) * 0.55f, x = (Width - d) / 2f, y = (Height - d) / 2f;
        using var moon = new GraphicsPath();
        moon.AddEllipse(x, y, d, d);
        using var bite = new GraphicsPath();
        // The bite is a same-size circle shifted right by 35% and up by 20% of the diameter.
        bite.AddEllipse(x + d * 0.35f, y - d * 0.2f, d, d);
        using var shape = new Region(moon);
        shape.Exclude(bite);
        using var ink = new SolidBrush(Chrome.BarForeground);
        if (_on) g.FillRegion(ink, shape);
        else using (var pen = new Pen(Chrome.BarForeground, 1.2f)) g.DrawEllipse(pen, x, y, d, d);
    }
}
