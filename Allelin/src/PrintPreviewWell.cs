/*
 * Shows a print preview as a rounded sunken well holding a white artboard with the decoded preview
 * bitmap painted onto a card inside it, or a centred message when there is no preview. Show takes
 * a new state and decodes its PNG once, and Draw repaints from those fields on each frame. A
 * scaled copy of the bitmap is cached by device-pixel size, so it is only resampled again after
 * the card's size changes or Show is called.
 */
using Cairo;
using GdkPixbuf;
using Gtk;

namespace Allelin;

/// <summary>
/// The print sheet's preview well: a sunken well with a white artboard, a soft shadow under it, and
/// the preview bitmap resampled onto the card inside.
/// </summary>
sealed class PrintPreviewWell
{
    public DrawingArea Widget { get; } = DrawingArea.New();

    private PrintPreviewState? _state;
    private string _message = "";
    private Pixbuf? _pixels;
    private Pixbuf? _scaled;
    private (int W, int H) _scaledFor;

    public PrintPreviewWell(int width, int height)
    {
        Widget.SetContentWidth(width);
        Widget.SetContentHeight(height);
        Widget.SetDrawFunc((_, cr, w, h) => Draw(cr, w, h));
        A11y.Label(Widget, "Print preview");
    }

    public void Show(PrintPreviewState? state, string message = "")
    {
        _state = state;
        // A message is kept only when there is no state; a message passed together with a state is
        // dropped.
        _message = state == null ? message : "";
        // Both bitmaps are cleared first, so a failed decode leaves no stale image and the size
        // cache starts over for the new pixels.
        _pixels = null;
        _scaled = null;
        if (state != null)
        {
            try
            {
                _pixels = ThumbnailTextures.Decode(state.Image.Png);
            }
            catch (System.Exception e) when (e is GLib.GException or System.ArgumentException)
            {
                // Dropping the state sends Draw down its message path, so an undecodable PNG shows
                // "No preview" inside the well.
                _state = null;
                _message = "No preview";
            }
        }
        // The tooltip is the state's text, otherwise the message, and no tooltip when both are
        // empty.
        Widget.SetTooltipText(_state?.Text ?? (_message.Length > 0 ? _message : null));
        Widget.QueueDraw();
    }

    private static void Source(Context cr, string hex, double alpha = 1)
    {
        var (r, g, b) = Theme.Rgb(hex) ?? (0, 0, 0);
        cr.SetSourceRgba(r / 255.0, g / 255.0, b / 255.0, alpha);
    }

    private static void RoundedRect(Context cr, double x, double y, double w, double h, double r)
    {
        // Clamps the radius to half the shorter side: w=6, h=20, r=10 gives r=3, so the four
        // corner arcs never cross.
        r = System.Math.Max(0, System.Math.Min(r, System.Math.Min(w, h) / 2));
        cr.NewPath();
        cr.Arc(x + w - r, y + r, r, -System.Math.PI / 2, 0);
        cr.Arc(x + w - r, y + h - r, r, 0, System.Math.PI / 2);
        cr.Arc(x + r, y + h - r, r, System.Math.PI / 2, System.Math.PI);
        cr.Arc(x + r, y + r, r, System.Math.PI, 3 * System.Math.PI / 2);
        cr.ClosePath();
    }

    private void Draw(Context cr, int width, int height)
    {
        var pal = Theme.For(Chrome.IsDark);
        // The half-pixel inset keeps the 1px border stroke on whole device pixels and inside the
        // widget's bounds.
        RoundedRect(cr, 0.5, 0.5, width - 1, height - 1, 10);
        Source(cr, pal.Sunken);
        cr.FillPreserve();
        Source(cr, pal.BorderSubtle);
        cr.LineWidth = 1;
        cr.Stroke();
        if (_state == null)
        {
            if (_message.Length == 0)
            {
                return;
            }
            var layout = PangoCairo.Functions.CreateLayout(cr);
            var family = Widget.GetPangoContext()?.GetFontDescription()?.GetFamily() ?? "Sans";
            layout.SetFontDescription(Pango.FontDescription.FromString(family + " 13px"));
            layout.SetText(_message, -1);
            layout.GetPixelSize(out var lw, out var lh);
            cr.MoveTo((width - lw) / 2d, (height - lh) / 2d);
            Source(cr, pal.TextFaint);
            PangoCairo.Functions.ShowLayout(cr, layout);
            return;
        }
        var (art, card) = _state.InWell(width, height);
        // Card shadow: four stacked bands offset 2px down, stronger in dark mode.
        for (var k = 4; k >= 1; k--)
        {
            // Band k grows by k on every side and has radius k; the translucent fills stack, so
            // the shadow is darkest where all four overlap at the artboard's edge and fades
            // outward.
            RoundedRect(cr, art.X - k, art.Y - k + 2, art.Width + 2 * k, art.Height + 2 * k, k);
            cr.SetSourceRgba(0, 0, 0, Chrome.IsDark ? 0.16 : 0.055);
            cr.Fill();
        }
        cr.Rectangle(art.X, art.Y, art.Width, art.Height);
        cr.SetSourceRgb(1, 1, 1);      // artboard: never themed
        cr.Fill();
        if (_pixels == null || card.Width < 1 || card.Height < 1)
        {
            return;
        }
        // Resample the bitmap to the device pixels the card occupies, once per size.
        var scale = System.Math.Max(1, Widget.GetScaleFactor());
        // A card 120.4 wide at scale factor 2 becomes 241 device pixels, and never less than 1.
        var targetW = System.Math.Max(1, (int)System.Math.Round(card.Width * scale));
        var targetH = System.Math.Max(1, (int)System.Math.Round(card.Height * scale));
        if (_scaled == null || _scaledFor != (targetW, targetH))
        {
            // If ScaleSimple returns null, the original bitmap is used and the Scale call below
            // stretches it to the card instead.
            _scaled = (_pixels.GetWidth() != targetW || _pixels.GetHeight() != targetH)
                ? _pixels.ScaleSimple(targetW, targetH, InterpType.Hyper) ?? _pixels
                : _pixels;
            _scaledFor = (targetW, targetH);
        }
        cr.Save();
        // The clip keeps any part of the card that lies outside the artboard from being painted.
        cr.Rectangle(art.X, art.Y, art.Width, art.Height);
        cr.Clip();
        cr.Translate(card.X, card.Y);
        // Maps the bitmap's pixels onto the card's size in user units: 240 pixels on a 120-wide
        // card gives a factor of 0.5, one bitmap pixel per device pixel at scale 2.
        cr.Scale(card.Width / _scaled.GetWidth(), card.Height / _scaled.GetHeight());
        Gdk.Functions.CairoSetSourcePixbuf(cr, _scaled, 0, 0);
        cr.Paint();
        cr.Restore();
        cr.Save();
        cr.Rectangle(art.X, art.Y, art.Width, art.Height);
        cr.Clip();
        cr.Rectangle(card.X + 0.5, card.Y + 0.5, System.Math.Max(0, card.Width - 1), System.Math.Max(0, card.Height - 1));
        cr.SetSourceRgba(0, 0, 0, 0.12);          // the card's 1px border ring
        cr.LineWidth = 1;
        cr.Stroke();
        cr.Restore();
    }
}
