using GdkPixbuf;

namespace Allelin;

/// <summary>The bitmaps held for a grid's visible cells, kept inside a byte budget. A thumbnail dropped from here is no
/// longer held by it, so a scrolled grid holds what it is showing rather than every drawing it has opened.</summary>
sealed class ScaledThumbnails
{
    readonly Dictionary<int, Pixbuf> _images = new();
    readonly HashSet<int> _evicted = new();
    long _bytes;                       // sum of rowstride*height over the held pixbufs, kept for the budget

    public long Bytes => _bytes;
    public bool Has(int index) => _images.ContainsKey(index);
    public Pixbuf? Get(int index) => _images.GetValueOrDefault(index);

    /// <summary>
    /// Rowstride counts any row padding; the cast to long keeps a large bitmap from overflowing
    /// int.
    /// </summary>
    static long SizeOf(Pixbuf p) => (long)p.GetRowstride() * p.GetHeight();

    /// <summary>Holds a decoded thumbnail and returns the indexes dropped to stay within the budget, farthest from `near`
    /// first.</summary>
    public IReadOnlyList<int> Set(int index, Pixbuf image, int near, long budget)
    {
        // Replacing a held image first takes the old one's bytes off the total.
        if (_images.Remove(index, out var old)) _bytes -= SizeOf(old);
        _images[index] = image;
        _bytes += SizeOf(image);
        // A fresh image means this index no longer waits to be repainted.
        _evicted.Remove(index);
        // The new image is itself dropped if it lies far enough from `near`; its index is then in
        // the list returned.
        return Trim(near, budget);
    }

    /// <summary>Drops held thumbnails farthest from `near` until the total fits the budget, returning what was dropped.</summary>
    public IReadOnlyList<int> Trim(int near, long budget)
    {
        var evicted = new List<int>();
        if (_bytes <= budget) return evicted;
        // The keys are copied because the loop removes from the dictionary; for near 10, keys 2,
        // 9, 10 and 15 go in the order 2, 15, 9, 10.
        foreach (var index in _images.Keys.OrderByDescending(i => Math.Abs(i - near)).ToList())
        {
            if (_bytes <= budget) break;
            // `near` sorts last, so it is reached only after all others have gone, and the total
            // may then stay over the budget.
            if (index == near) break;      // the nearest one is kept
            if (_images.Remove(index, out var image)) _bytes -= SizeOf(image);
            _evicted.Add(index);           // repainted when it next comes into view
            evicted.Add(index);
        }
        return evicted;
    }

    /// <summary>The evicted indexes among these, taken so they are repainted once.</summary>
    public IReadOnlyList<int> TakeEvicted(IEnumerable<int> visible)
    {
        var got = visible.Where(_evicted.Contains).ToList();
        foreach (var index in got) _evicted.Remove(index);
        return got;
    }

    public void Clear()
    {
        _images.Clear();
        _evicted.Clear();
        _bytes = 0;
    }

    /// <summary>Re-keys the held thumbnails when the rows have been reordered, so a sorted grid does not repaint every drawing.
    /// `order[row]` is where that row came from (null for a new row), and `refresh` those whose own bitmap was regenerated.
    /// Byte accounting is rebuilt from what is kept.</summary>
    public void Remap(IReadOnlyList<int?> order, ISet<int> refresh)
    {
        var kept = new Dictionary<int, Pixbuf>();
        for (var row = 0; row < order.Count; row++)
        {
            // A new row has no bitmap to carry over.
            if (order[row] is not { } old) continue;
            // A regenerated row's old bitmap is out of date and is not carried.
            if (refresh.Contains(row)) continue;
            if (_images.TryGetValue(old, out var image)) kept[row] = image;
        }
        _images.Clear();
        // Evicted marks name old row positions, so they are dropped rather than carried over.
        _evicted.Clear();
        _bytes = 0;
        foreach (var (row, image) in kept)
        {
            _images[row] = image;
            _bytes += SizeOf(image);
        }
    }
}
