namespace Allelin;

using System;
using Gtk;

/// Keep print glyphs visually centered inside their option rows and cap-height strings
/// line-centered.
internal static class OpticalCentre {

    /// Glyphs-only labels: shift them additively so the glyph center meets the row center.
    /// Additive keeps the suggested width, so a cell at minimum content width never resizes.
    public static T Glyphs<T>(T label) where T: Label {
        int top = label.GetMarginTop();
        int bottom = label.GetMarginBottom();
        label.OnRealize += (_, _) => {
            int offset = GlyphOffset(label);
            // Adding 2 × offset to one side moves the centred label by offset pixels while its
            // width stays the same. An offset of -1 adds 2 to the top margin.
            label.SetMarginTop(top + (offset < 0 ? -2 * offset : 0));
            label.SetMarginBottom(bottom + (offset > 0 ? 2 * offset : 0));
        };
        return label;
    }

    /// The additive margin shift that meets the mark's ink center with the row center:
    /// zero for anything that is not glyphs-only. The measured ink rect uses the widget's
    /// text.
    public static int GlyphOffset(Label label) {
        if (!RowLine.GlyphsOnly(label.GetText())) { return 0; }
        var layout = label.CreatePangoLayout(label.GetText());
        layout.GetExtents(out var ink, out _);
        const double Scale = Pango.Constants.SCALE;
        double inkCenter = (ink.Y + ink.Height / 2.0) / Scale;
        double baseline = layout.GetBaseline() / Scale;
        double cap = RowLine.Cap(label) / 2.0;
        // AwayFromZero turns 0.5 into 1 and -0.5 into -1, so a half-pixel offset still shifts the
        // label.
        return (int)double.Round(inkCenter - (baseline - cap), MidpointRounding.AwayFromZero);
    }

    /// Cap-height strings: shift them additively so the cap's visual center meets the row's
    /// center, which `Valign = .Center` centers on the descent-inclusive content box instead.
    /// Additive keeps the suggested width. The baseline comes from the label's measurement.
    public static T Caps<T>(T label, int rowHeight) where T: Label {
        int top = label.GetMarginTop();
        int bottom = label.GetMarginBottom();
        label.OnRealize += (_, _) => {
            // The base margins come back first, so the shifts from one realize never add to those
            // from an earlier one.
            label.SetMarginTop(top);
            label.SetMarginBottom(bottom);
            label.Measure(Orientation.Vertical, -1,
                out _, out int height, out _, out int baseline);
            // Height and baseline are taken without the base margins so they describe the text box
            // alone.
            height -= top + bottom;
            // A negative baseline means the label reported none, so the margins stay at their base
            // values.
            if (baseline < 0) { return; }
            baseline -= top;
            double ascent = RowLine.Ascent(label);
            double baselineOffset =
                baseline
                + (ascent - double.Floor(ascent))
                - RowLine.Cap(label) / 2.0;
            // This is where the content box lands when centred in the row, plus the distance to
            // the cap's centre. Row 24 with height 17 and no margins gives floor(3.5) = 3 before
            // the baseline offset.
            double capTop = double.Floor((rowHeight - top - bottom - height) / 2.0) + top + baselineOffset;
            int offset = (int)double.Round(rowHeight / 2.0 - capTop, MidpointRounding.AwayFromZero);
            label.SetMarginTop(top + (offset > 0 ? 2 * offset : 0));
            label.SetMarginBottom(bottom + (offset < 0 ? -2 * offset : 0));
        };
        return label;
    }
}
