using System.Numerics;
using System.Runtime.InteropServices;

namespace Allelin;

/// <summary>The pop-out and dock glyphs on a 16-unit grid.</summary>
internal static class PopOutGlyph
{
    public enum StepKind { Move, Line, Arc }

    /// <summary>One path-building step: a move, a line, or an arc about its
    /// centre (X, Y) from Start sweeping by Sweep degrees.</summary>
    public readonly record struct Step(StepKind Kind, double X, double Y,
        double Radius = 0, double Start = 0, double Sweep = 0)
    {
        /// <summary>
        /// Angles are degrees with y pointing down, so 270 is straight up. Example: centre (4.5,
        /// 6), radius 2, start 270, sweep -90 ends at (2.5, 6), where the next line begins.
        /// </summary>
        public (double X, double Y) End => Kind == StepKind.Arc
            ? (X + Radius * Math.Cos((Start + Sweep) * Math.PI / 180),
               Y + Radius * Math.Sin((Start + Sweep) * Math.PI / 180))
            : (X, Y);
    }

    public const double Grid = 16, Stroke = 1.2;
    // The box with rounded corners, open between its top start and right end.
    private static IEnumerable<Step> Box(double topStart, double rightEnd) =>
    [
        new(StepKind.Move, topStart, 4), new(StepKind.Line, 4.5, 4),
        new(StepKind.Arc, 4.5, 6, 2, 270, -90), new(StepKind.Line, 2.5, 11.5),
        new(StepKind.Arc, 4.5, 11.5, 2, 180, -90), new(StepKind.Line, 10, 13.5),
        new(StepKind.Arc, 10, 11.5, 2, 90, -90), new(StepKind.Line, 12, rightEnd),
    ];
    /// <summary>
    /// The box is open from (7.5, 4) round to (12, 8.5); the arrow leaves (7.5, 8.5) and its head
    /// meets at (13.5, 2.5).
    /// </summary>
    public static readonly IReadOnlyList<Step> PopOut = Box(7.5, 8.5).Concat(
        new Step[]
        {
            new(StepKind.Move, 7.5, 8.5), new(StepKind.Line, 13.5, 2.5),
            new(StepKind.Move, 9.6, 2.5), new(StepKind.Line, 13.5, 2.5), new(StepKind.Line, 13.5, 6.4),
        }).ToList();
    /// <summary>
    /// The arrow is reversed: it runs in from (13.5, 2.5) to a head at (8, 8), inside a box open
    /// from (6, 4) to (12, 10).
    /// </summary>
    public static readonly IReadOnlyList<Step> Dock = Box(6, 10).Concat(
        new Step[]
        {
            new(StepKind.Move, 13.5, 2.5), new(StepKind.Line, 8, 8),
            new(StepKind.Move, 8, 4.6), new(StepKind.Line, 8, 8), new(StepKind.Line, 11.4, 8),
        }).ToList();
    public static IReadOnlyList<Step> For(bool dock) => dock ? Dock : PopOut;
}

/// <summary>The panel banner's glyphs on a 14-unit grid.</summary>
internal static class BandGlyph
{
    public const double Size = 14;
    private static PopOutGlyph.Step M(double x, double y) => new(PopOutGlyph.StepKind.Move, x, y);
    private static PopOutGlyph.Step L(double x, double y) => new(PopOutGlyph.StepKind.Line, x, y);
    /// <summary>
    /// Corners go clockwise from the top edge, each arc sweeping +90; the last arc ends at (x0 + r,
    /// y0), closing the outline without a separate close step.
    /// </summary>
    private static IEnumerable<PopOutGlyph.Step> Box(double x0, double y0, double x1, double y1, double r) =>
    [
        M(x0 + r, y0), L(x1 - r, y0), new PopOutGlyph.Step(PopOutGlyph.StepKind.Arc, x1 - r, y0 + r, r, 270, 90),
        L(x1, y1 - r), new PopOutGlyph.Step(PopOutGlyph.StepKind.Arc, x1 - r, y1 - r, r, 0, 90), L(x0 + r, y1),
        new PopOutGlyph.Step(PopOutGlyph.StepKind.Arc, x0 + r, y1 - r, r, 90, 90), L(x0, y0 + r),
        new PopOutGlyph.Step(PopOutGlyph.StepKind.Arc, x0 + r, y0 + r, r, 180, 90),
    ];
    /// <summary>
    /// When x1 equals x0 the line is stretched to 0.01 so it still has a direction; Markups uses
    /// this for its bullets at 4.4.
    /// </summary>
    private static IEnumerable<PopOutGlyph.Step> Dash(double x0, double x1, double y) =>
        [M(x0, y), L(Math.Max(x1, x0 + 0.01), y)]; // the zero-length round-cap mark
    // Sheets: a box, a divider, three rules on the left.
    public static readonly IReadOnlyList<PopOutGlyph.Step> Sheets = Box(1.5, 3, 14.5, 13, 2)
        .Concat([M(6, 3), L(6, 13)])
        .Concat(Dash(3.4, 4.4, 5.5)).Concat(Dash(3.4, 4.4, 7.5)).Concat(Dash(3.4, 4.4, 9.5)).ToList();
    // Properties: a box, a divider, three rules on the right.
    public static readonly IReadOnlyList<PopOutGlyph.Step> Properties = Box(1.5, 3, 14.5, 13, 2)
        .Concat([M(10, 3), L(10, 13)])
        .Concat(Dash(11.6, 12.6, 5.5)).Concat(Dash(11.6, 12.6, 7.5)).Concat(Dash(11.6, 12.6, 9.5)).ToList();
    // Markups: a box with three bulleted lines.
    public static readonly IReadOnlyList<PopOutGlyph.Step> Markups = Box(1.5, 3, 14.5, 13, 2)
        .Concat(Dash(4.4, 4.4, 6)).Concat(Dash(6.5, 11.5, 6))
        .Concat(Dash(4.4, 4.4, 8)).Concat(Dash(6.5, 11.5, 8))
        .Concat(Dash(4.4, 4.4, 10)).Concat(Dash(6.5, 11.5, 10)).ToList();
    // Layers: a stack of three.
    public static readonly IReadOnlyList<PopOutGlyph.Step> Layers = new PopOutGlyph.Step[]
    {
        M(8, 2), L(14, 5), L(8, 8), L(2, 5), L(8, 2), M(2, 8), L(8, 11), L(14, 8),
        M(2, 11), L(8, 14), L(14, 11),
    };
    /// <summary>
    /// Unknown keys give null. "palette" reuses the pop-out glyph, laid out on a 16-unit grid
    /// rather than Size.
    /// </summary>
    public static IReadOnlyList<PopOutGlyph.Step>? For(string key) => key switch
    {
        "palette" => PopOutGlyph.PopOut,
        "sheets" => Sheets, "markups" => Markups, "properties" => Properties, "layers" => Layers,
        _ => null,
    };
    /// <summary>
    /// Lists every key For maps to a glyph; the two must be kept in step.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys = ["palette", "sheets", "markups", "properties", "layers"];
}
