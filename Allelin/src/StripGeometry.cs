using System;
using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Strip column geometry as pure data, so it can be tested without
/// GTK. Each column holds a thumbnail whose width is its page's aspect
/// times the selected paper height.
/// </summary>
internal static class StripGeometry
{
    public const double LabelGap = 3;    // hairline / label ink
    public const double LabelInk = 13;   // one centered numeral
    public const double TitledLabelInk = 21;  // the "1 Title" column
    public const double RingAbove = 2;   // hairline above the paper

    /// <summary>One page's thumbnail width: the aspect (1.5 when not a
    /// positive finite number) clamped to 0.6..2.2, times the paper,
    /// rounded.</summary>
    public static double ThumbWidth(double aspect, double paper) =>
        Math.Round(paper * Math.Clamp(
            double.IsFinite(aspect) && aspect > 0 ? aspect : 1.5, 0.6, 2.2));

    /// <summary>One tile per sheet, x advancing by each column's width
    /// (the thumbnail, at least 44, plus 12) plus a 2 px gap.</summary>
    public static IReadOnlyList<StripTile> Tiles(
        IReadOnlyList<StripSheet> sheets, double paper)
    {
        var tiles = new List<StripTile>(sheets.Count);
        // The first column starts 8 px in.
        double x = 8;
        foreach (var s in sheets)
        {
            double thumb = ThumbWidth(s.Aspect, paper);
            // Columns are at least 56 wide, so a 30 px thumbnail still gets a 56 px column.
            // Example widths: aspect 1 at paper 96 is 96; NaN becomes 1.5, giving 144; aspect 3
            // clamps to 2.2, giving 211.
            var tile = new StripTile(s.Index, x,
                Math.Max(thumb, 44) + 12, thumb, 0);
            tiles.Add(tile);
            x += tile.Width + 2;
        }
        return tiles;
    }

    /// <summary>The strip's content height: paper plus the status and
    /// ring reserve.</summary>
    public static double ContentHeight(double paper) => paper + 32 - 1;

    /// <summary>The paper's top: the ring's 2 px reserve plus the
    /// column's label ink, centered over the content, rounded to a
    /// device pixel and floored at 4.</summary>
    public static double PaperTop(double paper, bool hasTitles,
                                  int scaleFactor)
    {
        double label = hasTitles ? TitledLabelInk : LabelInk;
        double content = RingAbove + paper + label;
        // The paper cancels out, so slack is always 10 plain or 6 titled. It is then snapped to
        // the device pixel grid.
        double slack = (ContentHeight(paper) - content) / 2 + RingAbove;
        double scale = Math.Max(1, scaleFactor);
        return Math.Max(4, Math.Round(slack * scale) / scale);
    }
}
