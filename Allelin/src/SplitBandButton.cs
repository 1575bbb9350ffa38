/*
 * A fixed-size ToolStrip toggle that paints one of two glyphs itself, outlined when off and filled
 * when on. It raises an automation notification when its On state changes while it is attached and
 * visible. Its size is set from the owner's DPI once the button joins a strip. Painting scales
 * stroke widths and shapes by the owner's DeviceDpi relative to 96.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.Automation;

namespace Allelin;

/// <summary>A toggle on the Split View band that draws its own glyph and announces its state to
/// assistive technology when it changes.</summary>
internal sealed class SplitBandButton : ToolStripButton
{
    /// <summary>
    /// Selects the icon OnPaint draws: Link draws a circle holding two rotated links, and any other
    /// value draws the two-pane frame.
    /// </summary>
    public enum Glyph
    {
        Link = 0,
        TwoPanes = 1,
    }

    private readonly Glyph _glyph;
    private bool _on;

    public SplitBandButton(Glyph glyph, string name, string tip)
    {
        _glyph = glyph;
        DisplayStyle = ToolStripItemDisplayStyle.None;
        AutoSize = false;
        AutoToolTip = false;
        ToolTipText = tip;
        AccessibleName = name;
        AccessibleDescription = tip;
        AccessibleRole = AccessibleRole.CheckButton;
        Margin = new Padding(2, 0, 0, 0);
    }

    public bool On
    {
        get => _on;
        set
        {
            // Setting the current value returns early, so it causes no repaint and no repeated
            // announcement.
            if (_on == value)
                return;
            _on = value;
            Invalidate();
            // The announcement needs an owner and visibility, and its text joins AccessibleName
            // with SplitText.Value of the new state.
            if (Owner != null && Visible)
                AccessibilityObject.RaiseAutomationNotification(AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.MostRecent, AccessibleName + ", " + SplitText.Value(value));
        }
    }

    /// <summary>
    /// Size depends on the owner's DPI, so it is set here rather than in the constructor; at 144
    /// DPI the button becomes 33 by 30 pixels (22×1.5, 20×1.5).
    /// </summary>
    protected override void OnOwnerChanged(EventArgs e)
    {
        base.OnOwnerChanged(e);
        ToolStrip owner = Owner;
        if (owner != null)
            Size = new Size(owner.LogicalToDeviceUnits(22), owner.LogicalToDeviceUnits(20));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Without an owner the scale falls back to 1; at 120 DPI it is 1.25, which makes the link
        // circle's radius 8.125 pixels.
        float scale = (Owner?.DeviceDpi ?? 96) / 96f;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color ink = Chrome.BarForeground;
        Color paper = Chrome.Bar;
        float cx = Width / 2f;
        float cy = Height / 2f;

        using var pen = new Pen(ink, 1.2f * scale) { LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(ink);

        if (_glyph == Glyph.Link)
        {
            float radius = 6.5f * scale;
            var circle = new RectangleF(cx - radius, cy - radius, 2f * radius, 2f * radius);
            if (_on)
                g.FillEllipse(brush, circle);
            else
                g.DrawEllipse(pen, circle);

            // When on, the circle is filled with ink, so the links switch to the paper colour to
            // stay visible against it.
            using var linkPen = new Pen(_on ? paper : ink, 1.2f * scale) { LineJoin = LineJoin.Round };
            // The state is saved and restored so the translation and rotation do not remain on the
            // Graphics after this glyph is drawn.
            GraphicsState state = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(-45f);
            // Each link spans offset ±3 units, giving −5.2..0.8 and −0.8..5.2, so the two overlap
            // by 1.6 units across the centre.
            foreach (float offset in new[] { -2.2f * scale, 2.2f * scale })
            {
                using GraphicsPath chain = RoundedRect(
                    new RectangleF(offset - 3f * scale, -1.7f * scale, 6f * scale, 3.4f * scale), 1.7f * scale);
                g.DrawPath(linkPen, chain);
            }
            g.Restore(state);
            return;
        }

        // The frame is 14 by 10 units around the centre, and the divider at cx splits it into two
        // equal panes.
        var frame = new RectangleF(cx - 7f * scale, cy - 5f * scale, 14f * scale, 10f * scale);
        using GraphicsPath outline = RoundedRect(frame, 2f * scale);
        if (_on)
            g.FillPath(brush, outline);
        else
            g.DrawPath(pen, outline);
        using var divider = new Pen(_on ? paper : ink, 1.2f * scale);
        g.DrawLine(divider, cx, frame.Top, cx, frame.Bottom);
    }

    /// <summary>
    /// The corner diameter is twice the radius, clamped to the shorter side. For a link of 6 by 3.4
    /// with radius 1.7, the diameter is 3.4, so its ends become full semicircles.
    /// </summary>
    private static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        float d = Math.Min(radius * 2f, Math.Min(r.Width, r.Height));
        var path = new GraphicsPath();
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }
}
