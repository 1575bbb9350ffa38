/*
 * Shows an InkPad signature model inside a GTK DrawingArea. A primary-button drag turns widget
 * pixels into canvas units by dividing by the current fit-to-width scale, feeds them to the pad,
 * and queues a redraw. Draw then paints, in canvas units, a grey signing line marked with ×, a
 * placeholder while the pad is empty, and each stroke as smoothed Bézier curves in the ink colour.
 */
using System;
using System.Linq;
using Cairo;
using Gtk;

namespace Allelin;

/// <summary>A basic signature pad: records strokes drawn with the mouse or trackpad and draws
/// them smoothed over a signing line.
/// </summary>
internal sealed class InkPadArea
{
    /// <summary>
    /// Read only by Draw, which converts it through InkPad.Hex; set it through Ink so the pad
    /// redraws.
    /// </summary>
    private string _ink;      // #RRGGBB
    /// <summary>
    /// Drag start in widget pixels, kept because update events report only offsets from it.
    /// </summary>
    private double _startX, _startY;

    public InkPad Pad { get; }
    public DrawingArea Area { get; } = DrawingArea.New();
    public string Placeholder { get; set; } = "Sign here";

    public InkPadArea(int width, int height)
    {
        Pad = new InkPad(width, height);
        Area.SetContentWidth(width);
        Area.SetContentHeight(height);
        Area.SetHalign(Align.Fill);
        Area.SetOverflow(Overflow.Visible);
        Area.AddCssClass("card");
        Area.SetFocusable(true);
        A11y.Label(Area, "Signature pad: draw with the trackpad or mouse");
        Area.SetDrawFunc((_, cr, w, h) => Draw(cr, w, h));
        // Redraws for pad changes that do not come through the drag handlers.
        Pad.Changed += () => Area.QueueDraw();

        var drag = GestureDrag.New();
        drag.SetButton(1);
        drag.OnDragBegin += (_, e) =>
        {
            Area.GrabFocus();
            _startX = e.StartX; _startY = e.StartY;
            // For example, a 600 px wide area on a 300-unit pad gives s = 2, so a press at (100,
            // 40) becomes canvas point (50, 20).
            double s = Scale(Area.GetWidth());
            Pad.Begin(e.StartX / s, e.StartY / s);
            Area.QueueDraw();
        };
        drag.OnDragUpdate += (_, e) =>
        {
            double s = Scale(Area.GetWidth());
            Pad.Extend((_startX + e.OffsetX) / s, (_startY + e.OffsetY) / s);
            Area.QueueDraw();
        };
        drag.OnDragEnd += (_, _) => Pad.End();
        Area.AddController(drag);
    }

    /// <summary>The ink color; changing it redraws.</summary>
    public string Ink { get => _ink; set { _ink = value; Area.QueueDraw(); } }

    // The pad scales to fit its width; input converts back to canvas units.
    private double Scale(int width) => width <= 0 ? 1 : width / Pad.Width;

    private void Draw(Context cr, int width, int height)
    {
        // The white fill runs before scaling so it covers the whole widget; Save and Restore keep
        // the scale out of later drawing.
        double s = Scale(width);
        cr.SetSourceRgb(1, 1, 1);
        cr.Paint();
        cr.Save();
        cr.Scale(s, s);

        double baseline = Pad.BaselineY;
        cr.SetSourceRgb(0.8, 0.8, 0.8);
        cr.LineWidth = 1;
        cr.MoveTo(16, baseline);
        cr.LineTo(Pad.Width - 16, baseline);
        cr.Stroke();
        cr.SelectFontFace("Sans", FontSlant.Normal, FontWeight.Normal);
        cr.SetFontSize(14);
        cr.SetSourceRgb(0.6, 0.6, 0.6);
        cr.MoveTo(18, baseline - 4);
        cr.ShowText("×");

        if (Pad.IsEmpty)
        {
            cr.SetFontSize(12);
            cr.SetSourceRgb(0.62, 0.62, 0.62);
            cr.TextExtents(Placeholder, out var ext);
            // Centres the placeholder horizontally by its advance width.
            cr.MoveTo((Pad.Width - ext.XAdvance) / 2, Pad.Height / 2.0 - 4);
            cr.ShowText(Placeholder);
        }

        // Hex yields 0–255 components, divided here into Cairo's 0–1 range.
        var (r, g, b) = InkPad.Hex(_ink);
        cr.SetSourceRgb(r / 255.0, g / 255.0, b / 255.0);
        cr.LineWidth = 2.4;
        cr.LineCap = LineCap.Round;
        cr.LineJoin = LineJoin.Round;
        foreach (var stroke in Pad.Strokes)
        {
            if (stroke.Count == 0) continue;
            // A single-point stroke (a tap) has no length to stroke, so it is filled as a dot of
            // radius 1.2.
            if (stroke.Count == 1)
            {
                cr.NewPath();
                cr.Arc(stroke[0].X, stroke[0].Y, 1.2, 0, 2 * Math.PI);
                cr.Fill();
                continue;
            }
            // Smooth returns a start point plus cubic segments, each with two control points and
            // an end point.
            var path = InkPad.Smooth(stroke.ToList());
            cr.NewPath();
            cr.MoveTo(path.Start.X, path.Start.Y);
            foreach (var seg in path.Segments)
                cr.CurveTo(seg.C1.X, seg.C1.Y, seg.C2.X, seg.C2.Y, seg.End.X, seg.End.Y);
            cr.Stroke();
        }
        cr.Restore();
    }
}
