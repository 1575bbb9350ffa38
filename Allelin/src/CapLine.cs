using Gtk;

namespace Allelin;

/// <summary>
/// Holds a caption and its companion glyph on one visual line: the mover's top margin is nudged by
/// the measured difference between the two lines once layout has settled.
/// </summary>
static class CapLine
{
    // The Pango units a GtkLabel's layout numbers are scaled by.
    private const double Pango = 1024;

    /// <summary>
    /// A label's cap-height centre in <paramref name="frame"/>'s coordinates: its baseline raised
    /// by half the ink height of a capital H.
    /// </summary>
    public static double? CapCentre(Label label, Widget frame)
    {
        // Null means the label can't be measured yet: it is unmapped, has no height, or has no
        // common ancestor with frame.
        if (!label.GetMapped() || label.GetHeight() <= 0 || !label.TranslateCoordinates(frame, 0, 0, out _, out var rel))
        {
            return null;
        }
        label.GetLayoutOffsets(out _, out var y);
        var ink = label.CreatePangoLayout("H");
        ink.GetExtents(out var resting, out _);
        // Cap height in pixels is the baseline minus the ink top of "H", divided by 1024. A
        // baseline of 11264 with an ink top of 2048 gives 9. It is clamped at 0 for odd fonts.
        var capHeight = System.Math.Max(0, (ink.GetBaseline() - resting.Y) / Pango);
        // The label's offset in frame, its layout offset and its baseline, minus half the cap
        // height. For example 10 + 2 + 12 − 4.5 = 19.5.
        return rel + y + label.GetLayout().GetBaseline() / Pango - capHeight / 2;
    }

    /// <summary>A label's baseline in <paramref name="frame"/>'s coordinates.</summary>
    public static double? Baseline(Label label, Widget frame)
    {
        if (!label.GetMapped() || label.GetHeight() <= 0 ||
            !label.TranslateCoordinates(frame, 0, 0, out _, out var rel))
        {
            return null;
        }
        label.GetLayoutOffsets(out _, out var y);
        return y + label.GetLayout().GetBaseline() / Pango + rel;
    }

    /// <summary>A widget's vertical middle in <paramref name="frame"/>'s coordinates.</summary>
    public static double? BoxCentre(Widget w, Widget frame)
    {
        if (!w.GetMapped() || w.GetHeight() <= 0 ||
            !w.TranslateCoordinates(frame, 0, 0, out _, out var rel))
        {
            return null;
        }
        return rel + w.GetHeight() / 2d;
    }

    /// <summary>
    /// Moves <paramref name="mover"/>'s margin-top by <paramref name="error"/> (in pixels), measured
    /// whenever the mover maps or any trigger maps or unmaps.
    /// </summary>
    public static void Hold(Widget mover, System.Func<double?> error, params Widget[] triggers)
    {
        // Anchored at the top so the margin alone moves it.
        mover.SetValign(Align.Start);
        // Repeated map and unmap events are merged into one queued measurement until it finishes.
        var pending = false;                // a measurement is already queued
        void Run()
        {
            if (pending)
            {
                return;
            }
            pending = true;
            var frames = 0;
            // Let layout settle a frame before measuring; an unreadable line is retried for a
            // while as long as the mover stays mapped.
            mover.AddTickCallback((_, _) =>
            {
                // The first tick is skipped, so the first measurement happens on the second frame.
                if (++frames < 2)
                {
                    return true;
                }
                if (error() is not { } delta)
                {
                    // An unreadable measurement is retried until frame 30 while the mover stays
                    // mapped, then given up. Clearing pending lets a later map try again.
                    if (frames < 30 && mover.GetMapped())
                    {
                        return true;
                    }
                    pending = false;
                    return false;
                }
                // The error is relative to where the mover sits now, so it is added to the current
                // margin. It rounds away from zero (2.5 → 3, −2.5 → −3). The margin never goes
                // below 0.
                var margin = System.Math.Max(0, mover.GetMarginTop() + (int)System.Math.Round(delta, System.MidpointRounding.AwayFromZero));
                if (margin != mover.GetMarginTop())
                {
                    mover.SetMarginTop(margin);
                }
                pending = false;
                return false;
            });
        }
        mover.OnMap += (_, _) => Run();
        foreach (var trigger in triggers)
        {
            trigger.OnMap += (_, _) => Run();
            trigger.OnUnmap += (_, _) => Run();
        }
    }

    /// <summary>
    /// Insets <paramref name="caption"/> by 3 at the top and keeps its cap centre on the middle of
    /// the mark <paramref name="reference"/> returns.
    /// </summary>
    public static void Caption(Label caption, Widget row, System.Func<Widget?> reference,
                               params Widget[] triggers)
    {
        // The starting inset of 3 lets the caption move up by as much as 3 before the zero clamp
        // stops it.
        caption.SetMarginTop(3);
        Hold(caption, () =>
        {
            if (reference() is not { } mark ||
                CapLine.BoxCentre(mark, row) is not { } markY ||
                CapLine.CapCentre(caption, row) is not { } capY)
            {
                return null;
            }
            // A positive result pushes the caption down toward the mark's middle.
            return markY - capY;
        }, triggers);
    }

    /// <summary>
    /// Keeps a draw-based glyph mark centred on a GtkLabel caption's cap centre.
    /// </summary>
    public static void Glyph(Widget glyph, Label words, Widget row)
    {
        Hold(glyph, () =>
        {
            if (CapLine.CapCentre(words, row) is not { } lineY ||
                CapLine.BoxCentre(glyph, row) is not { } boxY)
            {
                return null;        // unmeasurable: keep the current margin
            }
            return lineY - boxY;
        }, words);
    }
}
