using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Rules for RFI and submittal markups: due dates, columns, grouping, ordering
/// and the RFI log view.
/// </summary>
internal static class RfiRules
{
    public const string RfiKind = "rfi";
    public const string SubmittalKind = "submittal";

    // The sorts are fields of the annotation; consts because more than one
    // place has to say the same word.
    public const string NumberSort = "rfiNumber";
    public const string DueSort = "rfiDue";

    // The fields, by the key the page stores them under.
    public const string NumberKey = "rfiNumber";
    public const string AssignedKey = "rfiAssignedTo";
    public const string DueKey = "rfiDue";
    public const string LocationKey = "rfiLocation";

    public const string ErrorLight = "#C62828";
    public const string ErrorDark = "#FF6B6B";
    public static string ErrorHex(bool dark) => dark ? ErrorDark : ErrorLight;

    /// <summary>
    /// This is the local date, so overdue flips at local midnight.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Only an exact yyyy-MM-dd after trimming parses; anything else, blank or null means no due
    /// date.
    /// </summary>
    public static DateOnly? DueDate(string due) =>
        DateOnly.TryParseExact((due ?? "").Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// A blank status, "None" or "Open" in any case counts as open. Every other status is closed.
    /// </summary>
    public static bool IsOpen(string status)
    {
        var s = (status ?? "").Trim();
        return s.Length == 0 || s.Equals("None", StringComparison.OrdinalIgnoreCase)
            || s.Equals("Open", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Overdue means strictly before today. An item due today is not overdue, and a closed one
    /// never is.
    /// </summary>
    public static bool IsOverdue(string status, string due, DateOnly today) =>
        IsOpen(status) && DueDate(due) is { } d && d < today;

    public static bool IsOverdue(MarkupRow row, DateOnly today) =>
        row.Rfi is { } r && IsOverdue(row.Status, r.Due, today);

    public static string ShortDate(DateOnly date, CultureInfo culture)
    {
        // The culture's month-day pattern is kept, with the full month name shortened, e.g. "MMMM
        // d" becomes "MMM d".
        var pattern = culture.DateTimeFormat.MonthDayPattern
            .Replace("MMMM", "MMM", StringComparison.Ordinal);
        return date.ToString(pattern, culture);
    }

    public static string DueText(string due, CultureInfo culture) =>
        DueDate(due) is { } d ? ShortDate(d, culture) : "";

    /// <summary>The assignee and the due date, joined into a one-line detail.</summary>
    public static string Detail(RfiFields f, CultureInfo culture)
    {
        var parts = new List<string>();
        // A blank assignee is left out. With neither part, the detail is "".
        if (f.AssignedTo.Trim().Length > 0) parts.Add(f.AssignedTo.Trim());
        var due = DueText(f.Due, culture);
        if (due.Length > 0) parts.Add("Due " + due);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The row's location: the one the reviewer gave, else the row's space.
    /// </summary>
    public static string Location(MarkupRow row)
    {
        if (row.Rfi is not { } f) return "";
        // A given location is returned untrimmed. A blank one falls back to the row's space.
        return f.Location.Trim().Length > 0 ? f.Location : row.Space;
    }

    /// <summary>
    /// The comparable text of a fixed column; a due date is given in ISO form.
    /// </summary>
    public static string ListText(MarkupRow row, string key)
    {
        // ISO form makes plain text order match date order. An unreadable due date gives "".
        return row.Rfi is not { } f ? "" : key switch
        {
            NumberKey => f.Number,
            AssignedKey => f.AssignedTo,
            DueKey => DueDate(f.Due) is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "",
            LocationKey => Location(row),
            _ => ""
        };
    }

    public static bool IsColumn(string id)
    {
        return ColumnKeys.Contains(id);
    }

    public static string CellText(MarkupRow row, string id, CultureInfo culture)
    {
        return row.Rfi is not { } f ? "" : id switch
        {
            NumberKey => f.Number,
            AssignedKey => f.AssignedTo,
            DueKey => DueText(f.Due, culture),
            LocationKey => Location(row),
            _ => ""
        };
    }

    /// <summary>Order two rows by a fixed column, in the order the table shows them.</summary>
    public static int Compare(MarkupRow a, MarkupRow b, string id, CultureInfo culture)
    {
        // Rows with a readable date come before those without, and two undated rows are equal.
        if (id == DueKey)
        {
            var aDue = a.Rfi is { } af ? DueDate(af.Due) : null;
            var bDue = b.Rfi is { } bf ? DueDate(bf.Due) : null;
            if (aDue is { } ad && bDue is { } bd) return ad.CompareTo(bd);
            return aDue is null ? (bDue is null ? 0 : 1) : -1;
        }
        // Every other column compares the text the table shows.
        return MarkupsTable.NaturalCompare(CellText(a, id, culture), CellText(b, id, culture), culture);
    }

    /// <summary>
    /// Order two number strings naturally, independent of culture.
    /// </summary>
    public static int CompareNumbers(string a, string b) =>
        MarkupsTable.NaturalCompare(a, b, CultureInfo.InvariantCulture);

    public static bool IsSort(string sort) => sort is NumberSort or DueSort;

    public static List<MarkupRow> Order(IEnumerable<MarkupRow> rows, string sort, DateOnly today)
    {
        // Group keys are computed once per row. The input index gives a stable final tie-break,
        // since List.Sort alone is not stable.
        var items = rows.Select((r, i) => (Row: r, Group: GroupOf(r, sort, today).Key, Index: i)).ToList();
        items.Sort((a, b) =>
        {
            // Group keys are digit strings, so ordinal order puts other markups ("9") after every
            // RFI group.
            int c = string.CompareOrdinal(a.Group, b.Group);
            if (c != 0) return c;
            // RFI groups never share a key with other markups, so this branch runs only when both
            // rows are non-RFI.
            if (a.Row.Rfi is not { } fa || b.Row.Rfi is not { } fb)
            {
                // Other markups keep file, page and then list order.
                c = a.Row.FileIndex != b.Row.FileIndex
                    ? a.Row.FileIndex.CompareTo(b.Row.FileIndex)
                    : a.Row.Page.CompareTo(b.Row.Page);
                return c != 0 ? c : a.Index.CompareTo(b.Index);
            }
            // Under the due sort, two different readable dates decide the order. Otherwise kind
            // and then number decide.
            if (sort == DueSort && DueDate(fa.Due) is { } da && DueDate(fb.Due) is { } db && da != db)
                return da.CompareTo(db);
            // RFIs come before submittals whenever they share a group.
            if (fa.IsSubmittal != fb.IsSubmittal) return fa.IsSubmittal ? 1 : -1;
            c = CompareNumbers(fa.Number, fb.Number);
            return c != 0 ? c : a.Index.CompareTo(b.Index);
        });
        return items.Select(x => x.Row).ToList();
    }

    public static (string Key, string Label) GroupOf(
        MarkupRow row, string sort, DateOnly today)
    {
        // Key "9" keeps other markups after every RFI group under either sort.
        if (row.Rfi is not { } f) return ("9", "Other Markups");
        // By due date: overdue, then due, then those with no date that reads.
        if (sort == DueKey) return IsOverdue(row.Status, f.Due, today) ? ("1", "Overdue")
            : (DueDate(f.Due) is null ? ("3", "No Due Date") : ("2", "Due"));
        // Any sort other than due groups RFIs ("1") ahead of submittals ("2").
        return f.IsSubmittal ? ("2", "Submittals") : ("1", "RFIs");
    }

    /// <summary>
    /// Whether two rows hold the same RFI on the same page with the same overdue state.
    /// </summary>
    public static bool SamePlace(MarkupRow a, MarkupRow b, DateOnly today) =>
        Equals(a.Rfi, b.Rfi) && a.Page == b.Page
        && IsOverdue(a, today) == IsOverdue(b, today);

    /// <summary>
    /// The log's default column order and shown columns: the shown ones first,
    /// then the table's other fixed columns, hidden.
    /// </summary>
    public static MarkupsTableLayout ViewTable()
    {
        string[] shown = { NumberKey, "page", LocationKey, "comments", AssignedKey, DueKey, "status" };
        // Hidden columns keep the order of the table's fixed columns.
        var rest = MarkupsTable.FixedColumns.Select(c => c.Id).Where(id => !shown.Contains(id));
        // The last argument is the hidden flag: false for the shown columns, true for the rest.
        var columns = shown.Select(id => new MarkupsTableColumnState(id, MarkupsTable.DefaultWidthOf(id), false))
            .Concat(rest.Select(id => new MarkupsTableColumnState(id, MarkupsTable.DefaultWidthOf(id), true)))
            .ToList();
        return new MarkupsTableLayout
        {
            Columns = columns,
            Order = shown,
            SortId = NumberKey,
            SortDir = "asc",
        };
    }

    /// <summary>
    /// Each read builds a new view with a new table layout.
    /// </summary>
    public static SavedListView View => new(
        "RFI Log",
        new ListArrangement
        {
            Sort = NumberKey,
            Groups = true,
            RfiOnly = true,
            Columns = ViewColumns,
            Table = ViewTable(),
        });

    /// <summary>
    /// A page size the sheet can be laid out on: the stored one when it is known,
    /// else letter.
    /// </summary>
    public static string PageSizeOrDefault(string? stored) =>
        RfiText.PageSizes.Any(p => p.Item1 == (stored ?? "").Trim().ToLowerInvariant())
            ? stored!.Trim().ToLowerInvariant() : "letter";

    /// <summary>
    /// Only an object under "draft" marks a draft; any other value does not.
    /// </summary>
    public static bool IsDraft(JsonObject m) => m["draft"] is JsonObject;

    internal static string Str(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Fractions are truncated and out-of-range values clamped, e.g. 3.7 gives 3 and 1e12 gives
    /// int.MaxValue. Non-numbers, NaN and infinities give 0.
    /// </summary>
    internal static int Int(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetDouble(out var d) && double.IsFinite(d)
            ? (int)Math.Clamp(d, int.MinValue, int.MaxValue) : 0;

    /// <summary>
    /// Only a JSON true counts; the string "true" or the number 1 is false.
    /// </summary>
    internal static bool Bool(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>The RFI column keys, in order.</summary>
    public static readonly IReadOnlyList<string> ColumnKeys =
        [NumberKey, AssignedKey, DueKey, LocationKey];

    public static readonly IReadOnlyList<MarkupColumn> ListColumns =
    [
        new(NumberKey, "No.", false, "text"),
        new(AssignedKey, "Assigned To", false, "text"),
        new(DueKey, "Due", false, "text"),
        new(LocationKey, "Location", false, "text"),
    ];

    // The columns the log table has beyond what the list already shows.
    public static readonly IReadOnlyList<MarkupsTableColumn> TableColumns =
    [
        new(NumberKey, "No.", 70, false, "text", "", true),
        new(AssignedKey, "Assigned To", 130, false, "text", "", true),
        new(DueKey, DueKey.Replace("rfiD", "D", StringComparison.Ordinal), 90, false, "text", "", true),
        new(LocationKey, "Location", 130, false, "text", "", true),
    ];

    // The columns a grouped, RFI-only view shows.
    public static readonly IReadOnlyList<ListViewColumn> ViewColumns =
    [
        new("subject", 150), new("sheet", 70), new("comments", 240), new("status", 80),
        new("replies", 60), new(NumberKey, 70), new(AssignedKey, 130), new(DueKey, 90), new(LocationKey, 130),
    ];
}
