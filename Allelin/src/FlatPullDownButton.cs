using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>A flat drop-down button on a panel's bar (the Markups List's Filter and its ⋯ menu):
/// the filter's funnel before its text, filled with the accent while a filter is in force; the
/// menu shows its text alone.</summary>
internal sealed class FlatPullDownButton : ToolStripDropDownButton
{
    public enum GlyphKind { Filter, More }

    private readonly GlyphKind _glyph;
    private bool _active;

    public FlatPullDownButton(GlyphKind glyph)
    {
        _glyph = glyph;
        DisplayStyle = ToolStripItemDisplayStyle.Text;
        ShowDropDownArrow = false;
        if (glyph == GlyphKind.Filter) Padding = new Padding(16, 0, 2, 0);
    }

    /// <summary>Whether what the button sets is in force (a filter applied).</summary>
    public bool Active
    {
        get => _active;
        set
        {
            if (_active == value) return;
            _active = value;
            AccessibleDescription = value ? "On" : null;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_glyph != GlyphKind.Filter) return;
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float s = 9, x = 5, y = (Height - s) / 2f;
        // A funnel: wide at the top, a stem below.
        var funnel = new[] { new PointF(x, y), new PointF(x + s, y), new PointF(x + s * 0.6f, y + s * 0.5f),
            new PointF(x + s * 0.6f, y + s), new PointF(x + s * 0.4f, y + s), new PointF(x + s * 0.4f, y + s * 0.5f) };
        if (_active) using (var fill = new SolidBrush(Chrome.Accent)) g.FillPolygon(fill, funnel);
        using var pen = new Pen(_active ? Chrome.Accent : Chrome.TextMuted, 1.2f) { LineJoin = LineJoin.Round };
        g.DrawPolygon(pen, funnel);
    }
}
