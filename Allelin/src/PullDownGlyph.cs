/*
 * Draws the small glyph shown inside a pull-down menu button: three dots or a circle holding three
 * narrowing lines, then a muted chevron to its right. The drawing area takes no input and is
 * marked presentational, so the enclosing button handles clicks and accessibility. Setting Active
 * queues a redraw, which for the filter kind fills the circle.
 */
using Graphene;
using Gsk;
using Gtk;

namespace Allelin;

internal sealed class PullDownGlyph
{
    public enum Kind { More, Filter }
    public Gtk.DrawingArea Area { get; } = Gtk.DrawingArea.New();
    private readonly Kind _kind;
    private bool _active;

    public PullDownGlyph(Kind kind)
    {
        _kind = kind;
        Area.SetContentWidth(34); Area.SetContentHeight(22);
        Area.SetCanTarget(false);
        A11y.Role(Area, AccessibleRole.Presentation);
        Area.SetDrawFunc((_, cr, w, h) => Draw(cr, w, h));
    }

    public bool Active
    {
        get => _active;
        // Only a real change queues a redraw.
        set { if (_active != value) { _active = value; Area.QueueDraw(); } }
    }

    public static void Apply(Gtk.MenuButton button, PullDownGlyph glyph)
    {
        button.SetChild(glyph.Area);
        button.AddCssClass("flat");
        button.AddCssClass("rs-pulldown");
        button.SetValign(Align.Center);
        button.SetHasFrame(false);
    }

    private void Draw(Cairo.Context cr, int width, int height)
    {
        var palette = Theme.For(Chrome.IsDark);
        // A null colour from the theme falls back to black ink, ink-coloured muted and white
        // canvas.
        var ink = Theme.Rgb(palette.Text) ?? (0, 0, 0);
        var muted = Theme.Rgb(palette.TextMuted) ?? ink;
        var canvas = Theme.Rgb(palette.Canvas) ?? (255, 255, 255);
        var arrowWidth = 14.0;
        var gap = 3.0;
        var label = 6.0;
        // Centres the 23-unit group of symbol, gap and chevron: at width 34, left is (34 − 23) / 2
        // = 5.5.
        var left = (width - (arrowWidth + gap + label)) / 2;
        var middle = height / 2.0;
        var line = 1.3;
        cr.LineCap = Cairo.LineCap.Round; cr.LineJoin = Cairo.LineJoin.Round; cr.LineWidth = line;

        var circleX = left + arrowWidth / 2;
        if (_kind == Kind.More)
        {
            cr.SetSourceRgb(ink.Red / 255.0, ink.Green / 255.0, ink.Blue / 255.0);
            foreach (var offset in new[] { -4.5, 0.0, 4.5 })
            {
                cr.NewPath(); cr.Arc(circleX + offset, middle, 1.15, 0, Math.PI * 2); cr.Fill();
            }
        }
        else
        {
            cr.SetSourceRgb(ink.Red / 255.0, ink.Green / 255.0, ink.Blue / 255.0);
            // A circle with three narrowing lines inside.
            cr.NewPath();
            // The radius is inset by half the line width (7 − 0.65) so the stroke stays inside the
            // 14-unit slot.
            cr.Arc(circleX, middle, arrowWidth / 2 - line / 2, 0, Math.PI * 2);
            if (_active) cr.Fill(); else cr.Stroke();
            // Over a filled circle the lines switch to the canvas colour so they stay visible.
            if (_active) cr.SetSourceRgb(canvas.Red / 255.0, canvas.Green / 255.0, canvas.Blue / 255.0);
            for (var i = 0; i < 3; i++)
            {
                // Radii 3.2, 2.1 and 1.0 at offsets −2.6, 0 and +2.6, so each lower line is
                // shorter.
                var radius = 3.2 - i * 1.1;
                var y = middle + (i - 1) * 2.6;
                cr.MoveTo(circleX - radius, y);
                cr.LineTo(circleX + radius, y);
                cr.Stroke();
            }
        }

        cr.SetSourceRgb(muted.Red / 255.0, muted.Green / 255.0, muted.Blue / 255.0);
        // At width 34 the chevron centres at 5.5 + 14 + 3 + 3 = 25.5.
        var chevronX = left + arrowWidth + gap + label / 2;
        var chevron = 1.8;
        cr.MoveTo(chevronX - 2.6, middle - chevron * 0.6);
        cr.LineTo(chevronX, middle + chevron * 0.6);
        cr.LineTo(chevronX + 2.6, middle - chevron * 0.6);
        cr.Stroke();
    }
}
