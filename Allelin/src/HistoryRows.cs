using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// <summary>The Markups List's history: only the markups changed since a time, and the Modified By column.</summary>
internal static class HistoryRows
{
    public static readonly MarkupColumn ModifiedBy = new("modifiedBy", "Modified By", false, "text");

    public static string ChangedSinceTitle(DateTimeOffset? since, CultureInfo culture) =>
        since is { } at ? $"Changed Since {at.LocalDateTime.ToString("g", culture)}…" : "Changed Since…";

    /// <summary>The rows made or changed at or after the time; all of them without one.</summary>
    public static List<MarkupRow> Filter(List<MarkupRow> rows, DateTimeOffset? since) =>
        since is not { } at ? rows
        : rows.Where(r => DateTimeOffset.TryParse(r.Text("date", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var when) && when >= at).ToList();

    public static List<MarkupColumn> Columns(List<MarkupColumn> columns, bool showModifiedBy) =>
        showModifiedBy && columns.All(c => c.Key != ModifiedBy.Key) ? [.. columns, ModifiedBy] : columns;

    public static string CaptionSuffix(DateTimeOffset since, CultureInfo culture) => $" · since {since.LocalDateTime.ToString("g", culture)}";
}
