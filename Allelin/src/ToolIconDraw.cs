using Cairo;
using Gtk;

namespace Allelin;

/// <summary>
/// Draws a <see cref="ToolIcons"/> glyph as vectors — flat fills and stroked
/// paths scaled to the requested square — so toolbars, the palette and the
/// reel header are crisp at any size, light and dark, with no theme bitmap.
/// </summary>
internal static class ToolIconDraw
{
    /// <summary>
    /// Paints the glyph for <paramref name="id"/> into the square
    /// (<paramref name="x"/>,<paramref name="y"/>)-<paramref name="side"/> at
    /// <paramref name="color"/>. False when the id has no glyph.
    /// </summary>
    public static bool Draw(Context cr, string id, double x, double y, double side,
        (byte R, byte G, byte B) color)
    {
        var shapes = ToolIcons.Find(id);
        if (shapes == null || shapes.Count == 0) return false;
        // Glyph coordinates live in a 256-unit square, so side 18 gives a scale of about 0.07 and
        // a point at 128 lands 9 px into the square.
        var scale = side / 256.0;
        cr.SetSourceRgb(color.R / 255.0, color.G / 255.0, color.B / 255.0);
        cr.LineCap = LineCap.Round;
        cr.LineJoin = LineJoin.Round;
        foreach (var shape in shapes)
        {
            // Fill and stroke are separate passes: Cairo keeps one current path.
            if (shape.Fill) { Trace(cr, shape, x, y, scale); cr.Fill(); }
            // Stroke widths scale with the glyph, so a 16-unit stroke at side 18 draws about 1.1
            // px wide; the width is set per shape because shapes differ.
            if (shape.Stroke > 0) { Trace(cr, shape, x, y, scale); cr.LineWidth = shape.Stroke * scale; cr.Stroke(); }
        }
        return true;
    }

    /// <summary>
    /// A drawing area showing the glyph, following the toggle's sensitivity
    /// and active state for its colour. Null when the id has no glyph.
    /// </summary>
    public static DrawingArea? ButtonIcon(ToggleButton button, string id, int side)
    {
        if (ToolIcons.Find(id) == null) return null;
        var area = DrawingArea.New();
        area.SetContentWidth(side);
        area.SetContentHeight(side);
        // The icon takes no pointer input, so presses reach the toggle underneath.
        area.SetCanTarget(false);
        area.SetHalign(Align.Center);
        area.SetValign(Align.Center);
        A11y.Role(area, Gtk.AccessibleRole.Presentation);
        area.SetDrawFunc((_, cr, w, h) =>
        {
            var t = Theme.For(Chrome.IsDark);
            // Insensitive, active and normal states are painted from the palette.
            var (r, g, b) = Theme.Rgb(!button.GetSensitive() ? t.TextFaint
                : button.GetActive() ? t.AccentForeground : t.Text) ?? (0, 0, 0);
            // Drawn as the largest centred square; a 24×18 area gives side 18 offset 3 px across.
            var s = Math.Min(w, h);
            Draw(cr, id, (w - s) / 2.0, (h - s) / 2.0, s, (r, g, b));
        });
        // The colour depends on active and sensitive state, so any state change repaints the icon.
        button.OnStateFlagsChanged += (_, _) => area.QueueDraw();
        return area;
    }

    private static void Trace(Context cr, IconShape shape, double x, double y, double k)
    {
        // Clears any leftover path so each shape traces only its own ops; op kinds other than M,
        // L, C and Z are ignored.
        cr.NewPath();
        foreach (var op in shape.Ops)
        {
            var p = op.P;
            switch (op.Kind)
            {
                case 'M': cr.MoveTo(x + p[0] * k, y + p[1] * k); break;
                case 'L': cr.LineTo(x + p[0] * k, y + p[1] * k); break;
                case 'C': cr.CurveTo(x + p[0] * k, y + p[1] * k, x + p[2] * k, y + p[3] * k, x + p[4] * k, y + p[5] * k); break;
                case 'Z': cr.ClosePath(); break;
            }
        }
    }
}
