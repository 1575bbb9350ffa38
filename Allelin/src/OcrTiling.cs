namespace Allelin;

/// <summary>Cuts the pixels to read into tiles no larger than the engine takes well, each overlapping
/// its neighbours so a word cut at one tile's edge is whole in the next.</summary>
internal static class OcrTiling
{
    public static List<OcrTile> Tiles((double X, double Y, double Width, double Height) area, int max, int overlap)
    {
        var tiles = new List<OcrTile>();
        // Whole pixels, nearest: 792 points at 300 dpi is 3300 pixels, not 3300.0000000000005 rounded up.
        int x0 = (int)Math.Round(area.X), y0 = (int)Math.Round(area.Y);
        int x1 = (int)Math.Round(area.X + area.Width), y1 = (int)Math.Round(area.Y + area.Height);
        if (x1 <= x0 || y1 <= y0) return tiles;
        foreach (var (y, h) in Spans(y0, y1, max, overlap))
            foreach (var (x, w) in Spans(x0, x1, max, overlap))
                tiles.Add(new OcrTile(x, y, w, h));
        return tiles;
    }

    private static IEnumerable<(int Start, int Length)> Spans(int from, int to, int max, int overlap)
    {
        for (var start = from; ; start += max - overlap)
        {
            var length = Math.Min(max, to - start);
            yield return (start, length);
            if (start + length >= to) yield break;
        }
    }
}
