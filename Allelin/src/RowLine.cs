using Gtk;

namespace Allelin;

/// <summary>Seats the labels of one row on a shared baseline, worked out once the row is realized from the row's height and
/// the cap height of the measured label. Labels of glyphs only and pictures are centred on the capitals of the words beside
/// them.</summary>
sealed class RowLine
{
    /// <summary>
    /// -1 until the row is realized and Apply has run.
    /// </summary>
    public int Baseline { get; private set; } = -1;
    readonly int _height;
    readonly Label _main;
    readonly Label? _measure;
    readonly int _lineHeight;
    readonly List<(Label Label, bool Box)> _labels = [];
    readonly List<(Widget Glyph, Label Words)> _glyphs = [];

    public RowLine(Box row, int height, Label main, Label? measure = null, int lineHeight = 0)
    {
        _height = height; _main = main; _measure = measure;
        // A line height of 0 or less means the whole row; a larger one is capped at the row, and
        // the line sits at the row's bottom.
        _lineHeight = lineHeight > 0 ? Math.Min(lineHeight, height) : height;
        row.SetBaselinePosition(BaselinePosition.Top);
        Add(main);
        row.OnRealize += (_, _) => Apply();
    }

    /// <summary>A label that sits on the row's baseline.</summary>
    public void Add(Label label) { label.SetValign(Align.Baseline); _labels.Add((label, false)); }

    /// <summary>A label placed from the top, so that its own ascent meets the row's baseline.</summary>
    public void AddBox(Label box) { box.SetValign(Align.Start); _labels.Add((box, true)); }

    /// <summary>A picture centred on the capitals of the words beside it.</summary>
    public void Centre(Widget glyph, Label words) { glyph.SetValign(Align.Start); _glyphs.Add((glyph, words)); }

    void Apply()
    {
        foreach (var (label, _) in _labels)
            if (!GlyphsOnly(label.GetText())) OnOwnLine(label);     // before the metrics below, which they set
        var measured = _measure ?? _main;
        var measuredAscent = Ascent(measured);
        Baseline = _height - _lineHeight
                   + (int)Math.Round(_lineHeight / 2.0 + Cap(measured) / 2
                                     - (measuredAscent - Math.Floor(measuredAscent)), MidpointRounding.AwayFromZero);
        var anchor = _main;             // glyph-only pieces are centred on the words ahead of them
        foreach (var (label, box) in _labels)
            if (GlyphsOnly(label.GetText()))
            {
                label.SetValign(Align.Start);
                label.SetYalign(0f);                    // so its ink comes from the top of its line
                // Margins are clamped at 0, so a piece whose ink middle is already below the
                // anchor's cap middle stays at the top.
                label.SetMarginTop(Math.Max(0, (int)Math.Round(CapMiddle(anchor) - InkMiddle(label), MidpointRounding.AwayFromZero)));
            }
            else if (box)
            {
                label.SetValign(Align.Start);
                label.SetYalign(0f);
                // The baseline less the label's inset and whole ascent puts the top of its line
                // where its ascent ends on the row's baseline.
                label.SetMarginTop(Math.Max(0, Baseline - Inset(label) - (int)Math.Floor(Ascent(label))));
                anchor = label;
            }
            else
            {
                label.SetValign(Align.Baseline);
                // The margin fills the gap from the top to the row's baseline over what the label
                // reaches above its own.
                label.SetMarginTop(Math.Max(0, Baseline - Above(label)));
                anchor = label;
            }
        foreach (var (glyph, words) in _glyphs)
        {
            var drawn = Height(glyph);
            // For example, a cap middle of 11.7 and a glyph 16 high give a margin of round(3.7) =
            // 4.
            glyph.SetMarginTop(Math.Max(0, (int)Math.Round(CapMiddle(words) - drawn / 2.0, MidpointRounding.AwayFromZero)));
        }
    }

    /// <summary>Gives a label whose line differs from one in the widget's own font a fixed line height: that of an
    /// unscaled line in the widget's font.</summary>
    static void OnOwnLine(Label label)
    {
        var unscaled = label.CreatePangoLayout("H");            // the cell's own line in its own font, before its attributes
        // An equal baseline means the line is the font's own size and needs no fixed height.
        if (label.GetLayout().GetBaseline() == unscaled.GetBaseline()) return;      // a piece whose size is the cell's
        unscaled.GetExtents(out _, out var logical);
        // A copy is changed and then set, so the label is handed a new list, and one with no
        // attributes starts empty.
        var attrs = label.GetAttributes()?.Copy() ?? Pango.AttrList.New();
        // Logical extents are in Pango units, the unit the absolute line height takes.
        attrs.Insert(Pango.Functions.AttrLineHeightNewAbsolute(logical.Height));
        label.SetAttributes(attrs);
    }

    /// <summary>Where the middle of the words' capitals sits, from the row's baseline and the words' own ascent.</summary>
    double CapMiddle(Label words)
    {
        var ascent = Ascent(words);
        return Baseline + (ascent - Math.Floor(ascent)) - Cap(words) / 2;
    }

    /// <summary>Where the middle of a label's ink sits, from the top of the label.</summary>
    static double InkMiddle(Label label)
    {
        label.GetLayout().GetExtents(out var ink, out _);
        return Inset(label) + (ink.Y + ink.Height / 2.0) / Pango.Constants.SCALE;
    }

    /// <summary>How far the label's measured baseline lies below its layout's own ascent, past its top margin; 0 while it
    /// reports no baseline.</summary>
    static int Inset(Label label)
    {
        label.Measure(Orientation.Vertical, -1, out _, out _, out _, out var baseline);
        if (baseline < 0) return 0;
        const int scale = Pango.Constants.SCALE;
        // Adding scale - 1 before dividing rounds the layout ascent up: 11571 units is 12 pixels.
        return Math.Max(0, baseline - label.GetMarginTop()
                        - (label.GetLayout().GetBaseline() + scale - 1) / scale);
    }

    /// <summary>How far above its baseline a label reaches, past its top margin; its ascent while it reports no
    /// baseline.</summary>
    static int Above(Label label)
    {
        label.Measure(Orientation.Vertical, -1, out _, out _, out _, out var baseline);
        return baseline < 0 ? (int)Math.Floor(Ascent(label)) : baseline - label.GetMarginTop();
    }

    /// <summary>A widget's natural height without its vertical margins.</summary>
    static int Height(Widget w)
    {
        w.Measure(Orientation.Vertical, -1, out _, out var natural, out _, out _);
        return natural - w.GetMarginTop() - w.GetMarginBottom();
    }

    /// <summary>True for text with something visible but no letter or digit.</summary>
    public static bool GlyphsOnly(string? text) =>
        text is not null && text.Any(ch => !char.IsWhiteSpace(ch)) && !text.Any(char.IsLetterOrDigit);

    /// <summary>A label's layout baseline, in pixels.</summary>
    public static double Ascent(Label label) => label.GetLayout().GetBaseline() / (double)Pango.Constants.SCALE;

    /// <summary>
    /// The height of an "H" above the baseline in the widget's font, in pixels, never below 0.
    /// </summary>
    public static double Cap(Widget w)
    {
        var layout = w.CreatePangoLayout("H");
        layout.GetExtents(out var ink, out _);
        var cap = (layout.GetBaseline() - ink.Y) / (double)Pango.Constants.SCALE;
        return cap > 0 ? cap : 0;
    }

    /// <summary>Centres a glyph on the capitals of a field's text that is centred in a line of the given height.</summary>
    public static void CentreOnCentredLine(Widget glyph, Widget field, int height)
    {
        var layout = field.CreatePangoLayout("H");
        layout.GetPixelExtents(out var ink, out _);
        var baseline = layout.GetBaseline() / (double)Pango.Constants.SCALE;
        // Ink top centred in the line, less ink.Y gives the layout top, plus the baseline, less
        // half the cap: for height 30, ink 9 at y 4, baseline 13, cap 9: 10 - 4 + 13 - 4.5 = 14.5.
        var drawnAt = Math.Floor((height - ink.Height) / 2.0) - ink.Y + baseline - Cap(field) / 2;
        var drawn = Height(glyph);
        glyph.SetValign(Align.Start);
        glyph.SetMarginTop(Math.Max(0, (int)Math.Round(drawnAt - drawn / 2.0, MidpointRounding.AwayFromZero)));
    }
}
