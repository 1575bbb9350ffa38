namespace Allelin;

/// <summary>What one search shows: the rows, the row selected at first (−1 with none) and the
/// scope a prefix chose ("Sheets", "Tools", "Markups"), or null.</summary>
internal sealed record PaletteResult(IReadOnlyList<PaletteRow> Rows, int First, string? Scope)
{
    /// <summary>The foot's count of entries found.</summary>
    public string CountText => Rows.Count(r => !r.IsHeader) switch
    {
        0 => "No results",
        1 => "1 result",
        var n => $"{n} results",
    };

    /// <summary>The entry row <paramref name="by"/> entries on from <paramref name="from"/>,
    /// over the captions, stopping at the first and last; −1 when there is none.</summary>
    public int Step(int from, int by)
    {
        var entries = Enumerable.Range(0, Rows.Count).Where(i => !Rows[i].IsHeader).ToList();
        if (entries.Count == 0) return -1;
        var at = entries.IndexOf(from);
        if (at < 0) return First;
        return entries[Math.Clamp(at + by, 0, entries.Count - 1)];
    }
}
