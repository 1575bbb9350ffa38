using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>Move between a folder's sheets: the go-to field's own contract, with no
/// window and no widget.</summary>
internal static class SheetJump
{
    /// <summary>How long an ask that did not land holds the mark that shakes the
    /// field; the jump itself never waits on it.</summary>
    public const int MissMs = 2500;

    /// <summary>The empty field's placeholder, naming what the field takes.</summary>
    public const string Placeholder = "Number or label";

    /// <summary>The field is named for what it does, not for the arrows beside it.</summary>
    public const string FieldName = "Go to sheet";

    /// <summary>The sheet button's hover help.</summary>
    public const string SheetTip = "Go to Sheet (Ctrl+Alt+G): click to type a sheet number or label";

    /// <summary>The previous arrow's hover help.</summary>
    public const string PreviousTip = "Previous Sheet (Ctrl+Up)";

    /// <summary>The next arrow's hover help.</summary>
    public const string NextTip = "Next Sheet (Ctrl+Down)";

    /// <summary>The field's width request.</summary>
    public const double FieldWidth = 104;

    /// <summary>The arrows' cell and the gap between them.</summary>
    public const double ArrowCell = 20;
    /// <summary>
    /// Zero means the two arrow cells sit edge to edge.
    /// </summary>
    public const double ArrowGap = 0;

    /// <summary>The gap between the arrow pair and the field.</summary>
    public const double MissGap = 6;

    /// <summary>The one match rule: an exact label, then a 1-based number, then the
    /// case- and punctuation-folded label, whole and then as a prefix.</summary>
    public static int? Find(string? text, int count, Func<int, string?> label)
    {
        // Null text reads as empty, and surrounding spaces never count.
        var wanted = (text ?? "").Trim();
        // Blank text or no sheets finds nothing, and label is then never called.
        if (wanted.Length == 0 || count <= 0) return null;
        // Each label is fetched once. A null label becomes empty, and every match below skips
        // empty labels.
        var labels = Enumerable.Range(0, count).Select(i => (label(i) ?? "").Trim()).ToArray();
        // The label pass runs before the number pass, so a sheet labelled "3" wins over the third
        // sheet. This comparison ignores case.
        for (var i = 0; i < count; i++)
            if (labels[i].Length > 0 && string.Equals(labels[i], wanted, StringComparison.OrdinalIgnoreCase))
                return i;
        // NumberStyles.None accepts bare digits only, so "+3", "3.0" and an overflowing number all
        // fail to parse. A number out of range falls through to the folded label passes.
        if (int.TryParse(wanted, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number >= 1 && number <= count)
            return number - 1;
        var folded = Loose(wanted);
        // Text with no letter or digit, such as "--", finds nothing here; an empty prefix would
        // otherwise match the first labelled sheet.
        if (folded.Length == 0) return null;
        for (var i = 0; i < count; i++)
            if (labels[i].Length > 0 && Loose(labels[i]) == folded) return i;
        // Prefix matches are tried only after no whole folded label matched, and the first sheet
        // in order wins.
        for (var i = 0; i < count; i++)
            if (labels[i].Length > 0 && Loose(labels[i]).StartsWith(folded, StringComparison.Ordinal))
                return i;
        return null;
    }

    /// <summary>Lower-cased, keeping letters and digits only: "Sheet A2" and "sheet-a2" meet.</summary>
    public static string Loose(string s) =>
        new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>The spoken wording of the ask that found nothing, named with the text as
    /// typed.</summary>
    public static string Miss(string text) => "No sheet " + text.Trim();

    /// <summary>What the field shows on opening: the current sheet's own name, the
    /// 1-based number when it is unnamed.</summary>
    public static string Start(int index, string? label) =>
        string.IsNullOrWhiteSpace(label) ? (index + 1).ToString(CultureInfo.InvariantCulture) : label.Trim();

    /// <summary>The previous arrow is dead on the first sheet and the next on the last.</summary>
    public static bool CanGoBack(int index, int count) => count > 0 && index > 0;
    /// <summary>
    /// With a count of zero both arrows are dead whatever the index.
    /// </summary>
    public static bool CanGoForward(int index, int count) => count > 0 && index < count - 1;

    /// <summary>The miss shake's keyframes: -6, +6, -4, +4, -2, +2, back to 0.</summary>
    public static readonly IReadOnlyList<int> Shake = [-6, 6, -4, 4, -2, 2, 0];
}

/// <summary>The chooser's one row: a title column reserving the widest of its names,
/// then the trailing groups.</summary>
internal static class RowRules
{
    /// <summary>The row's height.</summary>
    public const double Height = 32;

    /// <summary>The titles' leading inset.</summary>
    public const double TitleX = 12;
    /// <summary>
    /// This is the gap after the title column. Example: a column 150 wide anchors the groups at 12
    /// + 150 + 6 = 168, which leaves a 400-wide row 400 - 168 - 8 = 224 for them.
    /// </summary>
    public const double TitleGap = 6;
    public const double RowInset = 8;

    /// <summary>The minimum gap between the titles and the trailing content.</summary>
    public const double MinimumGap = 8;
    public const double WellHeight = 26;
    public const double WellRadius = 7;
    public const double WellOverhang = 1.5;

    /// <summary>A newly applicable row's groups reveal at this duration.</summary>
    public const int RevealMs = 140;

    /// <summary>The column's type names, ending with the tally's sample.</summary>
    public static readonly IReadOnlyList<string> TypeTitles =
    [
        "Rectangle", "Ellipse", "Line", "Arrow", "Polyline", "Polygon", "Cloud", "Pen", "Highlight",
        "Underline", "Strikeout", "Text Box", "Callout", "Cloud Callout", "Note", "Stamp", "Snapshot",
        "Length Measurement", "Polylength Measurement", "Area Measurement", "Perimeter Measurement",
        "Count Measurement", "Volume Measurement", "Angle Measurement", "Radius Measurement",
        "Legend", "Revision", "Revision Cloud", "Markup", "888 markups",
    ];

    /// <summary>The column's names in first-listed order: every tool's title, then
    /// the type names and the tally.</summary>
    public static IReadOnlyList<string> TitleNames() =>
        [..Tools.Listed.Select(t => t.Title).Concat(TypeTitles).Distinct(StringComparer.Ordinal)];

    /// <summary>The width the column reserves for every title: the widest of the
    /// names, each ceiled, or 120 when there are none.</summary>
    public static double TitleColumnWidth(Func<string, double> measure) =>
        TitleNames().Select(n => Math.Ceiling(measure(n))).DefaultIfEmpty(120).Max();

    /// <summary>The groups' anchor: the titles' end plus the anchoring gap.</summary>
    public static double AnchorX(double titleColumnWidth) => TitleX + titleColumnWidth + TitleGap;

    /// <summary>The trailing grid's width: the row minus the groups' anchor and
    /// the trailing gap, never negative.</summary>
    public static double GroupsWidth(double rowWidth, double titleColumnWidth) =>
        Math.Max(0, rowWidth - AnchorX(titleColumnWidth) - MinimumGap);

    /// <summary>The title shown for a row: empty when the row has no options.</summary>
    public static string ShownTitle(string title, bool hasOptions) => hasOptions ? title : "";

    /// <summary>Whether dynamic content animates before showing it: only once the
    /// window is shown, motion is allowed and the content changed.</summary>
    public static bool Reveals(bool hasOptions, bool contentChanged, bool reduceMotion, bool windowShown, double fullWidth) =>
        hasOptions && contentChanged && !reduceMotion && windowShown && fullWidth > 0;

    /// <summary>The width to display at normalized reveal time under <see cref="Theme.Ease"/>; a non-finite time counts as done.</summary>
    public static double RevealWidth(double fullWidth, double t) => fullWidth * Theme.Ease(Math.Clamp(double.IsFinite(t) ? t : 1, 0, 1));
}
