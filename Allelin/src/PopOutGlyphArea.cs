using Cairo;
using Gtk;

namespace Allelin;

/// <summary>
/// The pop-out glyph, stroked with Cairo in the widget's own ink colour over a 16-point viewBox
/// scaled to fit. Always square so the button reads as the icon, not a wide toolbar button.
/// </summary>
static class PopOutGlyphArea
{
    /// <summary>A glyph drawing area sized to <paramref name="size"/>, showing the dock or pop-out
    /// glyph.</summary>
    public static DrawingArea New(bool dock, int size)
        => New(PopOutGlyph.For(dock), size);

    /// <summary>A glyph drawing area over an explicit segment list. The list is laid out in the
    /// 16-point square, so everything drawn goes through the same viewBox scale-up.</summary>
    public static DrawingArea New(System.Collections.Generic.IReadOnlyList<PopOutGlyph.Step> steps, int size)
    {
        var area = DrawingArea.New();
        area.SetContentWidth(size);
        area.SetContentHeight(size);
        area.SetHalign(Align.Center);
        area.SetValign(Align.Center);
        area.SetCanTarget(false);     // the enclosing button/toggle leaf is what gets clicked
        // The draw func keeps the area and the step list, so every redraw reads the widget's
        // current colour and the same steps.
        area.SetDrawFunc((_, cr, width, height) => Draw(area, cr, width, height, steps));
        return area;
    }

    private static void Draw(Widget widget, Context cr, int width, int height,
                             System.Collections.Generic.IReadOnlyList<PopOutGlyph.Step> steps)
    {
        widget.GetColor(out var ink);
        cr.SetSourceRgba(ink.Red, ink.Green, ink.Blue, ink.Alpha);

        // The glyph stays square in an oblong widget: 24×32 gives size 24, scale 1.5, dx 0 and dy
        // 4.
        var size = System.Math.Min(width, height);
        var scale = size / 16d;
        var dx = (width - size) / 2d;     // letterbox the square inside an oblong widget
        var dy = (height - size) / 2d;
        cr.LineWidth = 1.2;               // the glyph's stroke-width at the 16-point viewBox
        cr.LineCap = LineCap.Round;
        cr.LineJoin = LineJoin.Round;
        // The whole glyph is one path. A leading Line with no current point starts the path there,
        // as Cairo treats it like a move.
        cr.NewPath();
        foreach (var step in steps)
        {
            var x = dx + step.X * scale;
            var y = dy + step.Y * scale;
            switch (step.Kind)
            {
                case PopOutGlyph.StepKind.Move:
                    cr.MoveTo(x, y);
                    break;
                case PopOutGlyph.StepKind.Line:
                    cr.LineTo(x, y);
                    break;
                default:
                    // arc angles are y-down and clockwise, like SVG's; negative sweeps run
                    // counter-clockwise
                    var from = step.Start * System.Math.PI / 180;
                    var to = (step.Start + step.Sweep) * System.Math.PI / 180;
                    // A zero sweep takes this branch and draws no curve. Either way Cairo first
                    // joins the current point to the arc's start with a straight line.
                    if (step.Sweep >= 0)
                    {
                        cr.Arc(x, y, step.Radius * scale, from, to);
                    }
                    else
                    {
                        cr.ArcNegative(x, y, step.Radius * scale, from, to);
                    }
                    break;
            }
        }
        // Stroking once means overlapping segments don't double the ink where they cross.
        cr.Stroke();
    }
}
