using System.Globalization;

namespace Allelin;

/// <summary>
/// Pure geometry, type and colour maps for the native UI.
/// </summary>
internal static class Look
{
    /// <summary>
    /// Every row well is 3 wider than its content and always 32 tall, whatever the content's own
    /// height.
    /// </summary>
    public const double WellHeight = 32;
    public const double WellOverhang = 1.5;
    public const double WellRadius = 10;
    public const double WellEdge = 1;
    public const double ClusterRuleHeight = 16;
    public const double HoverAlpha = 0.75;
    public const double HoverInsetX = 1, HoverInsetY = 2;
    public const double ButtonRadius = 6;
    public const double ToolInsetX = 2, ToolInsetY = 3;
    public const double ToolRadius = 5;
    public const double HaloInsetX = 0.5, HaloInsetY = 1.5;
    public const double HaloRadius = 6.5, HaloWidth = 1;
    public const double HaloAlpha = 0.3;
    public const double SegmentInsetX = 1.5, SegmentInsetY = 2.5;
    public const double SegmentRadius = 5.5;

    /// <summary>
    /// A pill of ZoomPillHeight 22 gets a PillRadius of 11, so its ends are full semicircles.
    /// </summary>
    public const double ZoomPillWidth = 54, ZoomPillHeight = 22, ZoomPillFont = 11;

    public const double CaptionTracking = 1.2, CaptionFontSize = 10;
    public const double CaptionPad = 3;
    public const double TickWidth = 12, TickHeight = 1.5, TickRadius = 0.75;
    /// The tick sits 2pt inside the label.
    public const double TickInset = 2;

    public const double PaneTopInset = 7;
    public const double MaterialAlpha = 0.72;
    public const int MaterialFadeMs = 220;

    public const double TileRadius = 6, TileLift = 1;
    public const double RingWidth = 1.5, RingGap = 2, RingRadius = 8;
    public const double BadgeFontSize = 10, BadgeEdgeAlpha = 0.85;

    /// <summary>
    /// BandGradient's top stop is Bar moved 14% of the way toward BarMuted; the bottom stop is
    /// plain Bar.
    /// </summary>
    public const double BandHeight = 32, BandLiftFraction = 0.14;
    public const double BandTopLineAlpha = 0.14;

    public const double BandZoomHeight = 18, BandZoomMinWidth = 48;
    public const double BandZoomFillAlpha = 0.12, BandZoomEdgeAlpha = 0.35;
    public const double BandZoomMargin = 4;
    /// An em space and a thin space separating the band's pieces.
    public const string BandSeparator = "\u2003\u2009";
    public const double ListRowHeight = 24;
    public const double SwatchSize = 14, SwatchRadius = 4;
    public const double SelectionBarWidth = 2, SelectionBarRadius = 1;
    public const double SelectionBarInset = 3;
    public const double PanelRowContent = 8, PanelFilterEdge = 10;
    public const double GroupChevronSize = 10, GroupChevronGap = 8;
    public const double GroupCountGap = 4, GroupTotalsGap = 10;
    public const double PullDownWidth = 34, PullDownHeight = 22, PullDownInset = 1;
    public const double EmptyStateTop = 28, EmptyStateMargin = 12;
    public const double EmptyTitleFont = 12, EmptyNoteFont = 11, EmptyStateGap = 3;
    public const double SectionChevronWidth = 10, SectionChevronGap = 8;
    public const double SectionCaptionLeft = 18;
    public const double PillFieldWidth = 64, DepthPillWidth = 56, PillTextInset = 8;

    public const double FieldRadius = 4, FieldTextInset = 6, FieldChevronWidth = 18;
    public const double ColourPillWidth = 36;
    public const int HoverFadeMs = 90;

    /// Optical centring of a line's ink in its box, and GDI's ascent share.
    public const double CapCentreEm = 0.35, GdiAscentEm = 1.079;
    public const double ToggleGlyph = 13;

    public const double NoteHeight = 15, NoteGap = 2;
    public const double NoteBeside = 6, LeadNoteGap = 16;

    /// <summary>
    /// Arguments run alpha, blur, vertical offset, the order TileShadow interpolates them in.
    /// </summary>
    public static readonly LookShadow TileRest = new(0.18, 2, 1);
    public static readonly LookShadow TileLifted = new(0.28, 4, 2);
    public static readonly LookShadow CurrentGlow = new(0.45, 6, 0);
    /// Optical-size rungs, ordered ascending.
    public static readonly IReadOnlyList<double> TablePoints = new double[] { 7.5, 8.25, 9, 9.75 };

    /// A row's well: the union of a group's rects with a width, 1.5 outboard
    /// left and right, 32 tall about its rounded vertical centre.
    public static IReadOnlyList<LookRect> Wells(IEnumerable<IEnumerable<LookRect>> groups)
    {
        var wells = new List<LookRect>();
        foreach (var group in groups)
        {
            LookRect? union = null;
            foreach (var r in group)
            {
                // Rects with no positive width are skipped, so they neither start nor widen the
                // union. Example: X 10 width 20 and X 40 width 10 union to X 10 width 40.
                if (r.Width > 0) union = (union is { } u) ? u.Union(r) : r;
            }
            // A group with no usable rect adds no well, so the result can be shorter than the
            // input. With MidY 20.3 the example well is X 8.5, Y 4, width 43, height 32.
            // Math.Round here sends .5 ties to the even integer.
            if (union is { } box)
                wells.Add(new LookRect(
                    box.X - WellOverhang, Math.Round(box.MidY - WellHeight / 2),
                    box.Width + WellOverhang * 2, WellHeight));
        }
        return wells;
    }

    /// A column's well: the union of a group's rects with a height, 1.5 outboard
    /// top and bottom, 32 wide about its rounded horizontal centre.
    public static IReadOnlyList<LookRect> ColumnWells(IEnumerable<IEnumerable<LookRect>> groups)
    {
        var wells = new List<LookRect>();
        foreach (var group in groups)
        {
            LookRect? union = null;
            foreach (var r in group)
            {
                // Same rule as rows, applied to height: rects with no positive height are ignored.
                if (r.Height > 0) union = (union is { } u) ? u.Union(r) : r;
            }
            if (union is { } box)
                wells.Add(new LookRect(
                    Math.Round(box.X + box.Width / 2 - 16), box.Y - WellOverhang,
                    32, box.Height + WellOverhang * 2));
        }
        return wells;
    }

    /// A fully rounded pill's corner radius: half its height.
    public static double PillRadius(double height) => height / 2;

    /// A caption's tick: 12x1.5, its top edge 0.5 above the caption's own box
    /// bottom and its left edge 2pt inside the label.
    public static LookRect CaptionTick(LookRect box) => new(
        box.X + TickInset, box.Bottom - TickHeight - 0.5, TickWidth, TickHeight);

    /// The caption unit's height: the label line plus its padding above and below.
    public static double CaptionHeight(double lineHeight) => lineHeight + CaptionPad * 2;

    /// The wash behind the quick row and panes.
    public static string Material(ThemePalette p) => Blend(p.Canvas, p.Overlay, MaterialAlpha);

    /// The shade's (offset, alpha) stops.
    public static IReadOnlyList<(double Offset, double Alpha)> ShadeStops(bool dark)
    {
        double a = PanelLayout.ShadeAlpha(dark);
        // Full shade alpha at the top edge, a third of it at 37.5%, clear at the end. With an
        // alpha of 0.3: 0.3, 0.1, 0.
        return new[] { (0.0, a), (0.375, a / 3), (1.0, 0.0) };
    }

    /// The CSS gradient string for the shade, ordered by ``ShadeStops``.
    public static string ShadeCss(bool dark) => string.Join(", ",
        ShadeStops(dark).Select(s => FormattableString.Invariant($"rgba(0,0,0,{Math.Round(s.Alpha, 4)}) {Math.Round(s.Offset * 100, 2)}%")));

    /// The tile's shadow, interpolated from rest to lifted by ``lift``.
    public static LookShadow TileShadow(double lift)
    {
        // NaN or infinite lift counts as rest, and the rest is clamped to 0..1. Lift 0.5 gives
        // alpha 0.23, blur 3, offset 1.5.
        double l = Math.Clamp(double.IsFinite(lift) ? lift : 0, 0, 1);
        return new LookShadow(Lerp(TileRest.Alpha, TileLifted.Alpha, l),
            Lerp(TileRest.Blur, TileLifted.Blur, l),
            Lerp(TileRest.OffsetY, TileLifted.OffsetY, l));
    }

    /// A tile's ring: the plate grown by the ring gap.
    public static LookRect Ring(LookRect box) => box.Inflate(RingGap, RingGap);

    /// The band's gradient stops: Bar toward BarMuted at 14%, then Bar.
    public static (string Top, string Bottom) BandGradient(ThemePalette p)
        => (Blend(p.Bar, p.BarMuted, BandLiftFraction), p.Bar);

    /// The band's left run: position, label, scale, comparison. Pro says
    /// "No scale" when there is none; Standard leaves it out.
    public static IReadOnlyList<string> BandLeft(int sheet, int count, string label, string scale, string comparison, bool pro)
    {
        // The position is always present and first, even when every other piece is empty.
        var parts = new List<string>
        {
            string.Create(CultureInfo.CurrentCulture, $"Sheet {sheet} of {count}"),
        };
        if (!string.IsNullOrEmpty(label)) parts.Add(label);
        // A missing scale adds the fallback only in Pro, so Standard can return the position
        // alone.
        if (!string.IsNullOrEmpty(scale)) parts.Add(scale);
        else if (pro) parts.Add("No scale");
        if (!string.IsNullOrEmpty(comparison)) parts.Add(comparison);
        return parts;
    }

    /// The band's right run: the sync progress first, then the selection
    /// count, joined by the separator.
    public static string BandRight(string sync, int selected)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(sync)) parts.Add(sync);
        // A zero or negative count is left out; with no sync text either, the result is the empty
        // string.
        if (selected > 0) parts.Add(string.Create(CultureInfo.CurrentCulture, $"{selected} selected"));
        return string.Join(BandSeparator, parts);
    }

    /// The live zoom percent, rounded half away from zero.
    public static string ZoomText(double zoom) =>
        (double.IsFinite(zoom) ? (int)Math.Round(zoom * 100, MidpointRounding.AwayFromZero) : 100)
        .ToString(CultureInfo.CurrentCulture) + "%";

    /// The selected well's selection bar: 2 wide, its top and bottom 3 inside the well.
    public static LookRect SelectionBar(LookRect tint) =>
        new(tint.X, tint.Y + SelectionBarInset, SelectionBarWidth, Math.Max(0, tint.Height - SelectionBarInset * 2));

    /// The chevron column's left inset shared by group and section captions.
    public static double GroupChevronLeft => PanelFilterEdge;
    /// The group caption column: chevron, gap, then its own left inset.
    public static double GroupCaptionLeft => GroupChevronLeft + GroupChevronSize + GroupChevronGap;

    /// Linear interpolation.
    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    /// Linear interpolation of two colours.
    public static string Blend(string a, string b, double fraction)
    {
        // Channels mix with ties away from zero: 0x00 toward 0xFF at 0.5 is 127.5, giving 128,
        // written 80.
        static int Mix(byte p, byte q, double t) => (int)Math.Round(p + (q - p) * t, MidpointRounding.AwayFromZero);
        // If either colour fails to parse, the first is returned unchanged rather than blended.
        if (Theme.Rgb(a) is not { } ca || Theme.Rgb(b) is not { } cb) return a;
        // A non-finite fraction means no blend; values outside 0..1 stop at the end colours.
        double t = Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1);
        // Invariant culture and X2 give two upper-case hex digits per channel, as in #FF8000.
        return string.Create(CultureInfo.InvariantCulture,
            $"#{Mix(ca.Item1, cb.Item1, t):X2}{Mix(ca.Item2, cb.Item2, t):X2}{Mix(ca.Item3, cb.Item3, t):X2}");
    }

    /// A colour with an alpha component.
    public static string Rgba(string hex, double alpha)
    {
        // An unparseable colour falls back to black, keeping the requested alpha.
        var (r, g, b) = Theme.Rgb(hex) ?? (new byte(), new byte(), new byte());
        return string.Create(CultureInfo.InvariantCulture,
            $"rgba({r},{g},{b},{Math.Round(Math.Clamp(alpha, 0, 1), 4)})");
    }

    /// A type role's on-screen size in pixels.
    public static double TypePx(TypeRole role) => role switch
    {
        TypeRole.Dialog => 13,
        TypeRole.List => 12,
        TypeRole.Pane => 11,
        _ => 10,
    };

    /// A type role's point size is its pixel size times three quarters.
    public static double TypePoints(TypeRole role) => TypePx(role) * 0.75;

    /// Snapping a size to the nearest ``TablePoints`` rung, ties to the smaller
    /// rung; sizes at or above the top rung pass through.
    public static double SnapPoints(double points)
    {
        // NaN and infinities pass through untouched, as do sizes of 9.75 and up; anything below
        // 7.5 snaps to 7.5.
        if (!double.IsFinite(points) || points >= TablePoints[^1]) return points;
        double best = TablePoints[0];
        foreach (double rung in TablePoints)
            if (Math.Abs(rung - points) < Math.Abs(best - points) - 1e-9) best = rung;
        return best;
    }

    /// Ties round away from zero.
    private static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// A text line's baseline y in a box: 0.35 em below the box's middle.
    public static int Baseline(double box, double textPx)
        => Round(box / 2 + CapCentreEm * textPx);

    /// The optically centred line's centre, for the baseline's inverse.
    public static double CentreLine(double baseline, double textPx)
        => baseline - CapCentreEm * textPx;

    /// The ascent-positioned text's top y, so its baseline sits at the same line.
    public static int GdiTop(int baseline, double textPx)
        => baseline - Round(GdiAscentEm * textPx);

    /// The toggle's gap: 6 on a sheet, 4 otherwise.
    public static double ToggleGap(bool sheet) => sheet ? 6 : 4;
    /// A toggle block's width: the glyph plus the gap plus its ink.
    public static double ToggleWidth(double ink, bool sheet) => ToggleGlyph + ToggleGap(sheet) + Math.Max(0, ink);
    /// A button's width: its ink plus insets each side (12 on a sheet, 8 otherwise),
    /// never under 80 for the closing control.
    public static double ButtonWidth(double ink, bool sheet, bool closing = false)
        => Math.Max(closing ? 80 : 0, Math.Max(0, ink) + 2 * (sheet ? 12 : 8));

    /// The widest of the given widths, or 0 when there are none.
    public static double Slot(IEnumerable<double> widths) => widths.DefaultIfEmpty().Max();
}
