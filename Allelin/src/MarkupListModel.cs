using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Allelin;

/// <summary>
/// The Markups List as a model: the rows in the chosen order, those the search leaves, their
/// groups with headers that fold, the totals the page sums for all of them and for each group, and
/// the same rows as CSV.
/// </summary>
internal sealed class MarkupListModel
{
    /// <summary>What the list asks the page to total: every listed row first, then each group.</summary>
    public sealed record Request(IReadOnlyList<IReadOnlyList<string>> Sets);

    /// <summary>What an in-place change touched: the item positions to redraw, and whether the totals may have moved.</summary>
    public sealed record Change(IReadOnlyList<int> Items, bool Totals);

    private List<MarkupRow> _all = new();
    private List<MarkupRow> _rows = new();
    private List<MarkupListGroup> _groups = new();
    private List<MarkupListItem> _items = new();
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    private string[] _words = [];
    private IReadOnlyList<MarkupColumn> _columns = [];
    private CultureInfo _culture = CultureInfo.CurrentCulture;
    private IReadOnlyList<MeasureTotal> _totals = [];
    private Dictionary<int, IReadOnlyList<MeasureTotal>> _groupTotals = new();

    public bool ShowGroups { get; set; } = true;

    /// <summary>The order, one of <see cref="MarkupList.Sorts"/>; by sheet until another is chosen.</summary>
    public string Sort { get; private set; } = "sheet";

    public bool Grouped => ShowGroups && _groups.Count > 0;

    /// <summary>Every row given, in the list's order.</summary>
    public IReadOnlyList<MarkupRow> All => _all;

    /// <summary>The rows the search leaves, in order.</summary>
    public IReadOnlyList<MarkupRow> Rows => _rows;

    public IReadOnlyList<MarkupListGroup> Groups => _groups;

    /// <summary>What the list shows: group headers and the rows of open groups (without headers, every row).</summary>
    public IReadOnlyList<MarkupListItem> Items => _items;

    /// <summary>What an export writes: every row the search leaves, folded or not, and the groups when grouped.</summary>
    public IReadOnlyList<MarkupRow> CsvRows => _rows;
    public IReadOnlyList<MarkupListGroup> CsvGroups => Grouped ? _groups : [];

    public IReadOnlyList<MeasureTotal> Totals => _totals;

    public void SetSort(string sort)
    {
        if (MarkupList.Sorts.Any(s => s.Sort == sort)) Sort = sort;
    }

    /// <summary>Takes new rows and search text, and orders, filters and groups them.</summary>
    public void Update(IReadOnlyList<MarkupRow> rows, string search, IReadOnlyList<MarkupColumn> columns, CultureInfo culture)
    {
        _columns = columns;
        _culture = culture;
        _words = MarkupTable.FilterWords(search);
        var today = DateOnly.FromDateTime(DateTime.Today);
        _all = RfiRules.IsSort(Sort)
            ? RfiRules.Order(rows, Sort, today)
            : rows.Select((r, i) => (Row: r, Index: i))
                .OrderBy(x => GroupOf(x.Row).Key, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Index)
                .Select(x => x.Row).ToList();
        _rows = _all.Where(Matches).ToList();
        _groups = _rows.GroupBy(r => GroupOf(r).Key, StringComparer.Ordinal)
            .Select(g => new MarkupListGroup(g.Key, GroupOf(g.First()).Title, g.ToList())).ToList();
        _groupTotals.Clear();
        Lay();
    }

    // The items from the groups: a header per group, then its rows while it is open.
    private void Lay()
    {
        _items = new List<MarkupListItem>();
        for (int g = 0; g < _groups.Count; g++)
        {
            if (ShowGroups) _items.Add(new MarkupListItem(null, g));
            if (!ShowGroups || !_collapsed.Contains(_groups[g].Key))
                _items.AddRange(_groups[g].Rows.Select(r => new MarkupListItem(r, g)));
        }
    }

    /// <summary>The group a row belongs to under the current order: its key and its header's title.</summary>
    private (string Key, string Title) GroupOf(MarkupRow row)
    {
        if (RfiRules.IsSort(Sort)) return RfiRules.GroupOf(row, Sort, DateOnly.FromDateTime(DateTime.Today));
        string Or(string value, string none) => value.Length > 0 ? value : none;
        switch (Sort)
        {
            case "subject": return (Or(row.Subject, ""), Or(row.Subject, "No Subject"));
            case "type": return (row.Type, Or(row.Text("type", _culture), row.Type));
            case "author": return (row.Author, Or(row.Author, "No Author"));
            case "status": return (row.Status, Or(row.Status, "None"));
            case "layer": var layer = row.Text("layer", _culture); return (layer, Or(layer, "No Layer"));
            case "space": return (row.Space, Or(row.Space, "No Space"));
            case "date":
                if (!DateTimeOffset.TryParse(row.Text("date", _culture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                    return ("~", "No Date");
                var day = at.ToLocalTime().Date;
                return (day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), day.ToString("D", _culture));
            default:
                // By sheet: files in set order, sheets in page order.
                string key = row.FileIndex.ToString("D5", CultureInfo.InvariantCulture) + ":" + row.Page.ToString("D6", CultureInfo.InvariantCulture);
                return (key, Or(row.Text("sheet", _culture), "Sheet " + (row.Page + 1).ToString(_culture)));
        }
    }

    /// <summary>Whether every search word is in the row's words.</summary>
    private bool Matches(MarkupRow row)
    {
        if (_words.Length == 0) return true;
        string text = string.Join("\n", new[] { MarkupList.Title(row), row.Subject, row.Comments, row.Author, row.Status, row.Type, row.Space }
            .Concat(_columns.Select(c => row.Text(c.Key, _culture)))).ToLowerInvariant();
        return _words.All(text.Contains);
    }

    /// <summary>
    /// Puts changed rows in place of the old ones, keyed by id in the open file. Null when that
    /// can't be done in place: a row gone (null) or unknown, or one that moves to another group or
    /// in or out of the search.
    /// </summary>
    public Change? Patch(IReadOnlyDictionary<string, MarkupRow?> rows, CultureInfo culture)
    {
        _culture = culture;
        var swaps = new List<(MarkupRow Old, MarkupRow New)>();
        foreach (var (id, row) in rows)
        {
            if (row is null) return null;
            var old = _all.FirstOrDefault(r => r.Id == id && r.File.Length == 0);
            if (old is null || GroupOf(old).Key != GroupOf(row).Key || Matches(old) != Matches(row)) return null;
            swaps.Add((old, row));
        }
        var positions = new List<int>();
        foreach (var (old, row) in swaps)
        {
            Swap(_all, old, row);
            Swap(_rows, old, row);
            foreach (var group in _groups) if (group.Rows is List<MarkupRow> list) Swap(list, old, row);
            for (int i = 0; i < _items.Count; i++)
                if (ReferenceEquals(_items[i].Row, old)) { _items[i] = _items[i] with { Row = row }; positions.Add(i); }
        }
        return new Change(positions, swaps.Any(s => Measure.IsMeasureType(s.Old.Type) || Measure.IsMeasureType(s.New.Type)));
    }

    private static void Swap(List<MarkupRow> list, MarkupRow old, MarkupRow row)
    {
        int at = list.IndexOf(old);
        if (at >= 0) list[at] = row;
    }

    public bool IsOpen(int group) => group >= 0 && group < _groups.Count && !_collapsed.Contains(_groups[group].Key);

    public void Open(int group)
    {
        if (group >= 0 && group < _groups.Count && _collapsed.Remove(_groups[group].Key)) Lay();
    }

    public void Toggle(int group)
    {
        if (group < 0 || group >= _groups.Count) return;
        if (!_collapsed.Remove(_groups[group].Key)) _collapsed.Add(_groups[group].Key);
        Lay();
    }

    /// <summary>Every group opens again (another file, another scope).</summary>
    public void ResetCollapsed()
    {
        _collapsed.Clear();
        Lay();
    }

    public IEnumerable<string> GroupKeys(int group) =>
        group >= 0 && group < _groups.Count ? _groups[group].Rows.Select(r => r.Key) : [];

    /// <summary>The sets to total: every listed row, then each group; the ids are the rows' own.</summary>
    public IReadOnlyList<IReadOnlyList<string>> CsvTotalsSets() =>
        new[] { _rows.Select(r => r.Id).ToList() }.Concat(Grouped ? _groups.Select(g => g.Rows.Select(r => r.Id).ToList()) : [])
            .Select(ids => (IReadOnlyList<string>)ids).ToList();

    /// <summary>What to ask the page to total; null while no listed row measures anything.</summary>
    public Request? TotalsRequest() =>
        _rows.Any(r => Measure.IsMeasureType(r.Type)) ? new Request(CsvTotalsSets()) : null;

    /// <summary>Takes the page's totals, in the order of the request's sets.</summary>
    public void ApplyTotals(Request request, List<List<MeasureTotal>> results)
    {
        _totals = results.Count > 0 ? results[0] : [];
        _groupTotals = Grouped
            ? Enumerable.Range(0, Math.Min(_groups.Count, results.Count - 1)).ToDictionary(g => g, g => (IReadOnlyList<MeasureTotal>)results[g + 1])
            : new();
    }

    public IReadOnlyList<MeasureTotal>? GroupTotals(int group) => _groupTotals.GetValueOrDefault(group);

    public void ClearTotals()
    {
        _totals = [];
        _groupTotals.Clear();
    }

    /// <summary>
    /// The rows as CSV, a header of column titles first. Grouped, each group's rows follow a line
    /// naming the group, with its totals after them; the totals of all rows come last.
    /// </summary>
    public static string Csv(IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupListGroup> groups, string sort,
        IReadOnlyList<MarkupColumn> columns, CultureInfo culture, List<List<MeasureTotal>>? totals)
    {
        var csv = new StringBuilder();
        void Line(IEnumerable<string> cells) => csv.Append(string.Join(",", cells.Select(Quote))).Append("\r\n");
        void Rows(IEnumerable<MarkupRow> list)
        {
            foreach (var row in list) Line(columns.Select(c => Cell(row, c, culture)));
        }
        void Total(int set, string label)
        {
            if (totals is not null && set < totals.Count && MeasureTotals.Line(totals[set]) is { Length: > 0 } line)
                Line([label, line]);
        }
        Line(columns.Select(c => c.Title));
        if (groups.Count == 0) Rows(rows);
        else
        {
            for (int g = 0; g < groups.Count; g++)
            {
                Line([groups[g].Title]);
                Rows(groups[g].Rows);
                Total(g + 1, "Total " + groups[g].Title);
            }
        }
        Total(0, "Total");
        return csv.ToString();
    }

    private static string Cell(MarkupRow row, MarkupColumn column, CultureInfo culture) => column.Key switch
    {
        "subject" => row.Subject,
        "comments" => row.Comments,
        "date" => MarkupTable.FormatDate(row.Text("date", culture), culture),
        _ when RfiRules.IsColumn(column.Key) => RfiRules.CellText(row, column.Key, culture),
        _ => row.Text(column.Key, culture),
    };

    // Cells holding a comma, a quote or a line break go in quotes, their quotes doubled.
    private static string Quote(string cell) =>
        cell.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
}
