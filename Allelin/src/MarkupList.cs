using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>The Markups List's words: a row's title, detail and trailing text, the group headers, the caption and the empty list.</summary>
internal static class MarkupList
{
    /// <summary>The orders (and groupings) the list offers, with their menu names.</summary>
    public static readonly IReadOnlyList<(string Sort, string Name)> Sorts =
    [
        ("sheet", "By Sheet"), ("subject", "By Subject"), ("type", "By Type"), ("author", "By Author"),
        ("status", "By Status"), ("date", "By Date"), ("layer", "By Layer"), ("space", "By Space"),
        (RfiRules.NumberSort, "By RFI Number"), (RfiRules.DueSort, "By Due Date"),
    ];

    public const string EmptyAction = "Draw a Rectangle";

    /// <summary>The subject, else the kind of markup.</summary>
    public static string Title(MarkupRow row) =>
        row.Subject.Length > 0 ? row.Subject : row.Text("type", CultureInfo.CurrentCulture) is { Length: > 0 } type ? type : row.Type;

    /// <summary>The measurement and the comments' first line, then the RFI's own line.</summary>
    public static string Detail(MarkupRow row, IReadOnlyList<MarkupColumn> columns)
    {
        var parts = new List<string>();
        if (row.Text("measurement", CultureInfo.CurrentCulture) is { Length: > 0 } measure) parts.Add(measure);
        if (row.Comments.Split('\n')[0].Trim() is { Length: > 0 } comments) parts.Add(comments);
        if (row.Rfi is { } rfi && columns.Any(c => RfiRules.IsColumn(c.Key))) parts.Add(RfiRules.Detail(rfi, CultureInfo.CurrentCulture));
        return string.Join(" · ", parts.Where(p => p.Length > 0));
    }

    /// <summary>The sheet the row is on, when the list spans sheets.</summary>
    public static string Trailing(MarkupRow row, bool showSheet) =>
        showSheet ? row.Text("sheet", CultureInfo.CurrentCulture) is { Length: > 0 } sheet ? sheet : (row.Page + 1).ToString(CultureInfo.CurrentCulture) : "";

    /// <summary>"12 Markups", or "3 of 12 Markups" while some are filtered out.</summary>
    public static string Caption(int shown, int total, CultureInfo culture) =>
        shown == total ? Count(total, culture) : $"{shown.ToString(culture)} of {Count(total, culture)}";

    private static string Count(int n, CultureInfo culture) => n == 1 ? "1 Markup" : $"{n.ToString(culture)} Markups";

    public static string CountText(MarkupListGroup group, CultureInfo culture) => group.Count.ToString(culture);

    public static string CountTip(MarkupListGroup group) => MeasureTotals.CountText(group.Count) + " in this group";

    public static string HeaderTip(MarkupListGroup group, bool open) => (open ? "Fold " : "Unfold ") + group.Title;

    /// <summary>What the empty list says (title and hint); null while it shows rows.</summary>
    public static (string Title, string Hint)? EmptyState(int items, int total, bool set, bool busy) =>
        items > 0 ? null
        : busy ? ("Reading markups…", "")
        : total == 0 ? ("No markups yet", set ? "No file of the set has markups." : "Markups you draw are listed here.")
        : ("No markups match", "Clear the search or the filters to see them all.");
}
