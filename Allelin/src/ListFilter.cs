using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>
/// The Markups List's filter menu: the choices the markups offer, which are on, turning them on
/// and off, how many are on, and which rows they leave. Statuses match regardless of case;
/// authors, sheets and layers exactly.
/// </summary>
internal static class ListFilter
{
    /// <summary>The profile's statuses first, then any other status a markup holds, in name order.</summary>
    public static List<string> StatusChoices(IEnumerable<string>? statuses, IEnumerable<MarkupRow>? rows)
    {
        var list = new List<string>();
        foreach (var s in statuses ?? [])
            if (!string.IsNullOrWhiteSpace(s) && !Has(list, s, true)) list.Add(s.Trim());
        foreach (var s in Distinct((rows ?? []).Select(r => r.Status), true))
            if (!Has(list, s, true)) list.Add(s);
        return list;
    }

    /// <summary>The authors of the markups, in name order.</summary>
    public static List<string> AuthorChoices(IEnumerable<MarkupRow>? rows) =>
        Distinct((rows ?? []).Select(r => r.Author), false);

    /// <summary>The sheets the markups lie on, in sheet order.</summary>
    public static List<string> SheetChoices(IEnumerable<MarkupRow>? rows)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return (rows ?? []).OrderBy(r => r.FileIndex).ThenBy(r => r.Page)
            .Select(Sheet).Where(s => s.Length > 0 && seen.Add(s)).ToList();
    }

    /// <summary>The layers the markups are on, in name order.</summary>
    public static List<string> LayerChoices(IEnumerable<MarkupRow>? rows) =>
        Distinct((rows ?? []).Select(Layer), false);

    private static List<string> Distinct(IEnumerable<string> values, bool ignoreCase)
    {
        var comparer = ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        return values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim())
            .Distinct(comparer).OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Whether the list holds the value.</summary>
    public static bool Has(IEnumerable<string> list, string value, bool ignoreCase) =>
        list.Contains(value, ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private static IReadOnlyList<string> Toggle(IReadOnlyList<string> list, string value, bool ignoreCase) =>
        Has(list, value, ignoreCase)
            ? list.Where(v => !string.Equals(v, value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)).ToList()
            : [.. list, value];

    public static ListArrangement ToggleStatus(ListArrangement a, string status) => a with { Statuses = Toggle(a.Statuses, status, true) };
    public static ListArrangement ToggleAuthor(ListArrangement a, string author) => a with { Authors = Toggle(a.Authors, author, false) };
    public static ListArrangement ToggleSheet(ListArrangement a, string sheet) => a with { Sheets = Toggle(a.Sheets, sheet, false) };
    public static ListArrangement ToggleLayer(ListArrangement a, string layer) => a with { Layers = Toggle(a.Layers, layer, false) };

    public static ListArrangement WithStatus(ListArrangement a, string status, bool on) =>
        StatusShown(a, status) == on ? a : ToggleStatus(a, status);
    public static ListArrangement WithAuthor(ListArrangement a, string author, bool on) =>
        AuthorShown(a, author) == on ? a : ToggleAuthor(a, author);
    public static ListArrangement WithSheet(ListArrangement a, string sheet, bool on) =>
        SheetShown(a, sheet) == on ? a : ToggleSheet(a, sheet);

    public static bool StatusShown(ListArrangement a, string status) => Has(a.Statuses, status, true);
    public static bool AuthorShown(ListArrangement a, string author) => Has(a.Authors, author, false);
    public static bool SheetShown(ListArrangement a, string sheet) => Has(a.Sheets, sheet, false);

    public static ListArrangement ToggleMeasurements(ListArrangement a) => a with { MeasurementsOnly = !a.MeasurementsOnly };
    public static ListArrangement TogglePhotos(ListArrangement a) => a with { PhotosOnly = !a.PhotosOnly };
    public static ListArrangement ToggleRfi(ListArrangement a) => a with { RfiOnly = !a.RfiOnly };

    /// <summary>Whether the list shows exactly the one sheet.</summary>
    public static bool IsThisSheet(ListArrangement a, string? sheet) =>
        !string.IsNullOrEmpty(sheet) && a.Sheets.Count == 1 && a.Sheets[0] == sheet;

    /// <summary>Only that sheet; no sheet label leaves every sheet.</summary>
    public static ListArrangement OnlySheet(ListArrangement a, string? sheet) =>
        a with { Sheets = string.IsNullOrEmpty(sheet) ? [] : [sheet] };

    public static ListArrangement EverySheet(ListArrangement a) => a with { Sheets = [] };

    /// <summary>Every row filter off; the sort, grouping, columns, search and table stay.</summary>
    public static ListArrangement Cleared(ListArrangement a) => a with
    {
        Statuses = [], Authors = [], Sheets = [], Layers = [],
        MeasurementsOnly = false, PhotosOnly = false, RfiOnly = false, ChangedSince = null,
    };

    /// <summary>How many filters are on: each field with a choice, each kind, and the changed-since time.</summary>
    public static int Count(ListArrangement a, bool changedSince) =>
        (a.Statuses.Count > 0 ? 1 : 0) + (a.Authors.Count > 0 ? 1 : 0) + (a.Sheets.Count > 0 ? 1 : 0)
        + (a.Layers.Count > 0 ? 1 : 0) + (a.MeasurementsOnly ? 1 : 0) + (a.PhotosOnly ? 1 : 0)
        + (a.RfiOnly ? 1 : 0) + (changedSince ? 1 : 0);

    /// <summary>The filter button's caption: "Filter", or "Filter (2)" while two are on.</summary>
    public static string Title(int count) =>
        count > 0 ? "Filter (" + count.ToString(CultureInfo.CurrentCulture) + ")" : "Filter";

    /// <summary>The filter button's tip.</summary>
    public static string ButtonTip(int count) => count switch
    {
        0 => "Show only some markups: by status, author, sheet or layer, only measurements, or changed since a time",
        1 => "1 filter on. Click to change or clear it",
        _ => count.ToString(CultureInfo.CurrentCulture) + " filters on. Click to change or clear them",
    };

    /// <summary>
    /// The count the caption's "of" names: every markup when row filters are on (the list holds
    /// fewer), else the list's own rows.
    /// </summary>
    public static int Total(int unfiltered, int listed, ListArrangement a) =>
        a.HasRowFilters ? unfiltered : listed;

    /// <summary>The row's sheet label, or its page number when it has none.</summary>
    public static string Sheet(MarkupRow row)
    {
        var s = row.Text("sheet", CultureInfo.CurrentCulture);
        return s.Length > 0 ? s : (row.Page + 1).ToString(CultureInfo.CurrentCulture);
    }

    public static string Layer(MarkupRow row) => row.Text("layer", CultureInfo.InvariantCulture);

    /// <summary>Whether the row is a measurement: it has a measured value.</summary>
    public static bool IsMeasurement(MarkupRow row) =>
        row.Text("measurement", CultureInfo.InvariantCulture).Length > 0;

    /// <summary>Whether the row carries photos.</summary>
    public static bool HasPhotos(MarkupRow row) =>
        row.Values.TryGetValue("photos", out var n) && n is System.Text.Json.Nodes.JsonValue v
        && v.TryGetValue(out int count) && count > 0;

    /// <summary>Whether the row passes every row filter of the arrangement.</summary>
    public static bool Passes(MarkupRow row, ListArrangement a) =>
        (a.Statuses.Count == 0 || Has(a.Statuses, row.Status, true))
        && (a.Authors.Count == 0 || Has(a.Authors, row.Author, false))
        && (a.Sheets.Count == 0 || Has(a.Sheets, Sheet(row), false))
        && (a.Layers.Count == 0 || Has(a.Layers, Layer(row), false))
        && (!a.MeasurementsOnly || IsMeasurement(row))
        && (!a.PhotosOnly || HasPhotos(row))
        && (!a.RfiOnly || row.Rfi is not null);
}
