using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The Markups Table: its columns (its own, the list's custom and RFI ones), how a saved layout
/// arranges them (order, widths, hidden), each cell's text, the rows its filters leave in its sort,
/// and the layout changes its headers make.
/// </summary>
internal static class MarkupsTable
{
    /// <summary>The table's own columns, in their first order; all but Type, Layer, Space and Replies show at first.</summary>
    public static readonly IReadOnlyList<MarkupsTableColumn> FixedColumns =
    [
        new("colour", "", 34, false, "colour", "", false),
        new("subject", "Subject", 150, false, "text", "", false),
        new("page", "Page", 56, false, "number", "", false),
        new("sheet", "Sheet", 80, false, "text", "", false),
        new("comments", "Comments", 240, false, "text", "", false),
        new("author", "Author", 110, false, "text", "", false),
        new("date", "Date", 130, false, "date", "", false),
        new("status", "Status", 90, false, "text", "", false),
        new("measurement", "Measurement", 110, false, "text", "", false),
        new("type", "Type", 100, false, "text", "", false),
        new("layer", "Layer", 100, false, "text", "", false),
        new("space", "Space", 100, false, "text", "", false),
        new("replies", "Replies", 60, false, "number", "", false),
    ];

    private static readonly HashSet<string> HiddenAtFirst = new(StringComparer.Ordinal) { "type", "layer", "space", "replies" };

    /// <summary>The heights the docked table keeps between.</summary>
    public const int MinHeight = 120;

    public static int DefaultWidthOf(string id) =>
        FixedColumns.FirstOrDefault(c => c.Id == id)?.Width
        ?? RfiRules.TableColumns.FirstOrDefault(c => c.Id == id)?.Width
        ?? 120;

    /// <summary>The columns the table can show: its own, then the list's others (RFI and custom ones).</summary>
    public static List<MarkupsTableColumn> Columns(IReadOnlyList<MarkupColumn> listColumns)
    {
        var columns = FixedColumns.ToList();
        foreach (var c in listColumns.Where(c => columns.All(k => k.Id != c.Key)))
            columns.Add(RfiRules.TableColumns.FirstOrDefault(r => r.Id == c.Key)
                        ?? new MarkupsTableColumn(c.Key, c.Title, 120, c.Custom, c.Type, "", true));
        return columns;
    }

    /// <summary>The columns in the layout's order (others after, as they come), each with its width and whether it is hidden.</summary>
    public static List<(MarkupsTableColumn Column, int Width, bool Hidden)> Arranged(IReadOnlyList<MarkupsTableColumn> available, MarkupsTableLayout layout)
    {
        var ordered = layout.Order.Select(id => available.FirstOrDefault(c => c.Id == id)).OfType<MarkupsTableColumn>()
            .Concat(available.Where(c => !layout.Order.Contains(c.Id)));
        return ordered.Select(c =>
        {
            var state = layout.Columns.FirstOrDefault(s => s.Id == c.Id);
            return (c, state is { Width: > 0 } kept ? kept.Width : c.Width, state?.Hidden ?? (HiddenAtFirst.Contains(c.Id) || c.Extra));
        }).ToList();
    }

    private static MarkupsTableLayout WithState(MarkupsTableLayout layout, string id, Func<MarkupsTableColumnState?, MarkupsTableColumnState> change)
    {
        var columns = layout.Columns.Where(s => s.Id != id).ToList();
        columns.Add(change(layout.Columns.FirstOrDefault(s => s.Id == id)));
        return layout with { Columns = columns };
    }

    public static MarkupsTableLayout WithWidth(MarkupsTableLayout layout, string id, int width) =>
        WithState(layout, id, s => (s ?? new MarkupsTableColumnState(id, width, HiddenAtFirst.Contains(id))) with { Width = width });

    public static MarkupsTableLayout WithHidden(MarkupsTableLayout layout, IReadOnlyList<MarkupsTableColumn> available, string id, bool hidden)
    {
        // The last shown column stays: a table needs one.
        if (hidden && Arranged(available, layout).Count(a => !a.Hidden && a.Column.Id != id) == 0) return layout;
        return WithState(layout, id, s => (s ?? new MarkupsTableColumnState(id, DefaultWidthOf(id), hidden)) with { Hidden = hidden });
    }

    public static MarkupsTableLayout WithOrder(MarkupsTableLayout layout, IReadOnlyList<string> order) => layout with { Order = order.ToList() };

    /// <summary>A column's filter text; an empty one takes the filter off.</summary>
    public static MarkupsTableLayout WithFilter(MarkupsTableLayout layout, string id, string text)
    {
        var filters = layout.Filters.Where(f => f.Key != id).ToDictionary(f => f.Key, f => f.Value);
        if (text.Trim().Length > 0) filters[id] = text;
        return layout with { Filters = filters };
    }

    public static MarkupsTableLayout ClearedFilters(MarkupsTableLayout layout) => layout with { Filters = new Dictionary<string, string>() };

    /// <summary>Widths, order and hidden columns back to how the table starts; filters and sort stay.</summary>
    public static MarkupsTableLayout ResetColumns(MarkupsTableLayout layout) => layout with { Columns = [], Order = [] };

    /// <summary>A click on the sorted column's header: ascending, then descending, then not sorted.</summary>
    public static MarkupsTableLayout NextSort(MarkupsTableLayout layout, string id) =>
        layout.SortId != id ? layout with { SortId = id, SortDir = "asc" }
        : !layout.Descending ? layout with { SortDir = "desc" }
        : layout with { SortId = "", SortDir = "asc" };

    public static string Serialize(MarkupsTableLayout layout) => JsonSerializer.Serialize(layout);

    public static bool RightAligned(MarkupsTableColumn column) => column.Type == "number";

    /// <summary>What a cell shows.</summary>
    public static string CellText(MarkupRow row, string id, CultureInfo culture, IReadOnlyList<MarkupsTableColumn> available) => id switch
    {
        "colour" => "",
        "page" => (row.Page + 1).ToString(culture),
        "subject" => row.Subject,
        "comments" => row.Comments,
        "author" => row.Author,
        "status" => row.Status,
        "space" => row.Space,
        "date" => MarkupTable.FormatDate(row.Text("date", CultureInfo.InvariantCulture), culture),
        _ when RfiRules.IsColumn(id) => RfiRules.CellText(row, id, culture),
        _ => row.Text(id, culture),
    };

    /// <summary>The rows the filters leave (every filter's text in its column, any case), in the layout's sort.</summary>
    public static List<MarkupRow> Apply(IReadOnlyList<MarkupRow> rows, MarkupsTableLayout layout, CultureInfo culture, IReadOnlyList<MarkupsTableColumn> available)
    {
        var filters = layout.Filters.Where(f => f.Value.Trim().Length > 0).ToList();
        var kept = rows.Where(r => filters.All(f =>
            CellText(r, f.Key, culture, available).Contains(f.Value.Trim(), StringComparison.CurrentCultureIgnoreCase))).ToList();
        if (!layout.Sorted) return kept;
        string id = layout.SortId;
        Comparison<MarkupRow> compare = RfiRules.IsColumn(id)
            ? (a, b) => RfiRules.Compare(a, b, id, culture)
            : id switch
            {
                "page" => (a, b) => a.FileIndex != b.FileIndex ? a.FileIndex.CompareTo(b.FileIndex) : a.Page.CompareTo(b.Page),
                "date" => (a, b) => string.CompareOrdinal(a.Text("date", CultureInfo.InvariantCulture), b.Text("date", CultureInfo.InvariantCulture)),
                _ => (a, b) => NaturalCompare(CellText(a, id, culture, available), CellText(b, id, culture, available), culture),
            };
        // Stable: equal rows keep the list's order.
        var sorted = kept.Select((r, i) => (Row: r, Index: i)).ToList();
        sorted.Sort((x, y) => compare(x.Row, y.Row) is var c && c != 0 ? (layout.Descending ? -c : c) : x.Index.CompareTo(y.Index));
        return sorted.Select(x => x.Row).ToList();
    }

    /// <summary>Text order with runs of digits compared as numbers: "A-2" before "A-10".</summary>
    public static int NaturalCompare(string a, string b, CultureInfo culture)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                string na = a[si..i].TrimStart('0'), nb = b[sj..j].TrimStart('0');
                int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                if (c != 0) return c;
                continue;
            }
            int ti = i, tj = j;
            while (i < a.Length && !char.IsAsciiDigit(a[i])) i++;
            while (j < b.Length && !char.IsAsciiDigit(b[j])) j++;
            int t = string.Compare(a[ti..i], b[tj..j], culture, CompareOptions.IgnoreCase);
            if (t != 0) return t;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }

    /// <summary>The docked table's height within the window: at least the minimum, leaving as much for the drawing.</summary>
    public static int ClampHeight(int stored, int total) =>
        total <= 2 * MinHeight ? Math.Max(0, total / 2) : Math.Clamp(stored, MinHeight, total - MinHeight);

    /// <summary>The cells typed into in place: the comments.</summary>
    public static bool EditsInPlace(MarkupRow row, string id) => id == "comments";

    /// <summary>The row menu's commands after the edit operations (null: a separator).</summary>
    public static IReadOnlyList<Command?> RowMenu(bool pro) =>
        pro ? [Command.Copy, Command.Duplicate, null, Command.Lock, Command.Unlock, null, Command.Delete] : [Command.Copy];
}
