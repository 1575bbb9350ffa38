using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// How the Markups List stands, as a saved view remembers it: the row filters (statuses,
/// authors, sheets, layers, measurements, photos, RFIs only), the sort and grouping, the
/// modified-by column, the search text, the changed-since time, the scope and the table layout.
/// </summary>
internal sealed record ListArrangement
{
    public IReadOnlyList<string> Statuses { get; init; } = [];
    public IReadOnlyList<string> Authors { get; init; } = [];
    public IReadOnlyList<string> Sheets { get; init; } = [];
    public IReadOnlyList<string> Layers { get; init; } = [];
    public bool MeasurementsOnly { get; init; }
    public bool PhotosOnly { get; init; }
    public bool RfiOnly { get; init; }
    /// <summary>The list's order, one of <see cref="MarkupList.Sorts"/> or an RFI sort.</summary>
    public string Sort { get; init; } = "sheet";
    public bool Groups { get; init; } = true;
    public bool ModifiedBy { get; init; }
    /// <summary>The search text.</summary>
    public string Filter { get; init; } = "";
    public DateTimeOffset? ChangedSince { get; init; }
    public bool WholeSet { get; init; }
    /// <summary>The list columns the view shows; empty keeps the list's own.</summary>
    public IReadOnlyList<ListViewColumn> Columns { get; init; } = [];
    /// <summary>The table's layout; null leaves the table as it is.</summary>
    public MarkupsTableLayout? Table { get; init; }

    /// <summary>Whether any filter drops rows before the search: status, author, sheet, layer or a kind.</summary>
    public bool HasRowFilters =>
        Statuses.Count > 0 || Authors.Count > 0 || Sheets.Count > 0 || Layers.Count > 0
        || MeasurementsOnly || PhotosOnly || RfiOnly;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>The arrangement as JSON, the same for equal arrangements.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>An arrangement read from JSON; null when it does not read.</summary>
    public static ListArrangement? FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<ListArrangement>(json, Json); }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>Whether two arrangements hold the same things (lists compared item by item).</summary>
    public bool Same(ListArrangement? other) => other != null && ToJson() == other.ToJson();
}
