namespace Allelin;

/// <summary>A drawing index the page found: its rows, and the page it was read from (null: none).</summary>
internal sealed record DetectedIndex(IReadOnlyList<IndexRow> Rows, int? Page);
