namespace Allelin;

/// The decoded-pixel budget the warm thumbnails share: the cache sums the bytes
/// of its entries, and past the ceiling the entries farthest from the near index
/// leave outright. Pure; the surfaces own the caches and the regenerations.
internal sealed class ThumbnailBudget
{
    /// <summary>
    /// 160 MiB: room for 640 entries of 256 by 256 at four bytes each.
    /// </summary>
    public const long DefaultBytes = 160L * 1024 * 1024;

    private readonly Dictionary<int, long> _bytes = [];
    private readonly HashSet<int> _evicted = [];

    public ThumbnailBudget(long budget = DefaultBytes) => Budget = budget;

    public long Budget { get; }
    public long Total { get; private set; }
    public IReadOnlyCollection<int> Held => _bytes.Keys;

    /// Adopt or replace an entry, then evict down to seven eighths of the budget
    /// if over it — farthest from `near` first — and return the evicted indexes.
    public IReadOnlyList<int> Set(int index, long bytes, int near)
    {
        // Subtract the old size so a replaced entry counts only once.
        if (_bytes.TryGetValue(index, out var old)) Total -= old;

        _bytes[index] = Math.Max(0, bytes);
        Total += Math.Max(0, bytes);
        _evicted.Remove(index);

        var released = new List<int>();

        if (Total <= Budget) return released;

        // Farthest first, with the higher index first on ties. ToList copies the keys because the
        // loop removes them. The new entry can be evicted too.
        foreach (var key in _bytes.Keys.OrderByDescending(k => Math.Abs(k - near)).ThenByDescending(k => k).ToList())
        {
            // Stops at seven eighths, 140 MiB of the default 160, not at the budget itself.
            if (Total <= Budget * 7 / 8) break;

            Total -= _bytes[key];
            _bytes.Remove(key);
            _evicted.Add(key);
            released.Add(key);
        }

        return released;
    }

    /// The entries evicted and since wanted, consumed: their owner decodes afresh.
    public IReadOnlyList<int> TakeEvicted(IEnumerable<int> wanted)
    {
        var out_ = wanted.Where(_evicted.Contains).ToList();
        _evicted.ExceptWith(out_);

        return out_;
    }

    public bool Has(int index) => _bytes.ContainsKey(index);

    public void Remove(int index)
    {
        if (_bytes.Remove(index, out var old)) Total -= old;
    }

    public void Clear()
    {
        _bytes.Clear();
        _evicted.Clear();
        Total = 0;
    }

    /// <summary>
    /// Widening to long before multiplying keeps large sizes from overflowing int; negative sides
    /// count as zero.
    /// </summary>
    public static long Bytes(int width, int height) => (long)Math.Max(0, width) * Math.Max(0, height) * 4;
}
