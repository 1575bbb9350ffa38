namespace Allelin;

/// <summary>Which sheets' thumbnails are drawn first: those whose rows are in view.</summary>
internal static class ThumbnailPriority
{
    /// <summary>The rows a list shows from its first visible row over a page of pixels, every
    /// row taken as <paramref name="rowHeight"/> high, within the list.</summary>
    public static IReadOnlyList<int> VisibleRows(int first, int pageSize, int rowHeight, int count)
    {
        if (rowHeight <= 0 || count <= 0) return [];
        var from = Math.Clamp(first, 0, count - 1);
        var shown = (int)Math.Ceiling((double)Math.Max(0, pageSize) / rowHeight) + 1;
        return Enumerable.Range(from, Math.Min(shown, count - from)).ToList();
    }
}
