using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// The Markups Table's saved layout: column widths and hidden flags, the column order, the sort
/// (a column id and "asc" or "desc"; no id: unsorted) and the text filter per column.
/// </summary>
internal sealed record MarkupsTableLayout
{
    public IReadOnlyList<MarkupsTableColumnState> Columns { get; init; } = Array.Empty<MarkupsTableColumnState>();
    public IReadOnlyList<string> Order { get; init; } = Array.Empty<string>();
    public string SortId { get; init; } = "";
    public string SortDir { get; init; } = "asc";
    public IReadOnlyDictionary<string, string> Filters { get; init; } = new Dictionary<string, string>();

    public bool Sorted => SortId.Length > 0;
    public bool Descending => SortDir == "desc";
    public bool HasFilters => Filters.Values.Any(f => !string.IsNullOrWhiteSpace(f));
}
