using System.Globalization;

namespace Allelin;

/// <summary>
/// The sheets strip's arithmetic apart from GTK: its sheets from the document, which tile a
/// point falls on, where to scroll to show one, stepping with the arrows, the tiles in view,
/// and fitting a picture into a box.
/// </summary>
internal static class FilmstripLayout
{
    /// <summary>The strip's sheets: each one's label, title, shape and markup count.</summary>
    public static IReadOnlyList<StripSheet> Sheets(DocumentModel model, int count)
    {
        var counts = model.CountsByPage();
        var sheets = new List<StripSheet>(count);
        for (var i = 0; i < count; i++)
        {
            var info = model.PageInfo(i);
            var width = PageTools.Num(info?["width"], 0);
            var height = PageTools.Num(info?["height"], 0);
            sheets.Add(new StripSheet(i, model.LabelFor(i), model.TitleFor(i),
                width > 0 && height > 0 ? width / height : double.NaN,
                counts.GetValueOrDefault(i)));
        }
        return sheets;
    }

    public static StripTile? Find(IReadOnlyList<StripTile> tiles, int index) =>
        tiles.FirstOrDefault(t => t.Index == index);

    /// <summary>The far end of the last tile plus the 8 px the first one starts in.</summary>
    public static double ContentWidth(IReadOnlyList<StripTile> tiles) =>
        tiles.Count == 0 ? 16 : tiles.Max(t => t.X + t.Width) + 8;

    /// <summary>The sheet under a point along the strip; null in a gap or past the ends.</summary>
    public static int? HitTest(IReadOnlyList<StripTile> tiles, double along)
    {
        foreach (var t in tiles)
            if (along >= t.X && along < t.X + t.Width) return t.Index;
        return null;
    }

    /// <summary>The scroll that shows the whole tile with the margin round it, moving as
    /// little as it can, kept within the content.</summary>
    public static double ScrollToShow(StripTile tile, double value, double viewport, double content, double margin)
    {
        var max = Math.Max(0, content - viewport);
        var target = value;
        if (tile.X - margin < value) target = tile.X - margin;
        else if (tile.X + tile.Width + margin > value + viewport) target = tile.X + tile.Width + margin - viewport;
        return Math.Clamp(target, 0, max);
    }

    /// <summary>The sheet an arrow key moves to from the current one; null when there is
    /// nowhere to go.</summary>
    public static int? Step(IReadOnlyList<StripTile> tiles, int current, StripKey key)
    {
        if (tiles.Count == 0) return null;
        var at = tiles.ToList().FindIndex(t => t.Index == current);
        var to = key switch
        {
            StripKey.Home => 0,
            StripKey.End => tiles.Count - 1,
            StripKey.Left => at < 0 ? 0 : at - 1,
            _ => at < 0 ? 0 : at + 1,
        };
        return to < 0 || to >= tiles.Count || to == at ? null : tiles[to].Index;
    }

    /// <summary>The sheets whose tiles overlap the viewport.</summary>
    public static IReadOnlyList<int> VisibleSheets(IReadOnlyList<StripTile> tiles, double value, double viewport) =>
        tiles.Where(t => t.X + t.Width > value && t.X < value + viewport).Select(t => t.Index).Distinct().ToList();

    public static string Tooltip(StripSheet sheet) =>
        sheet.Title.Length > 0 ? sheet.Label + " · " + sheet.Title : sheet.Label;

    /// <summary>The markup count on a tile: nothing for none, 99+ past 99.</summary>
    public static string Badge(int count) =>
        count <= 0 ? "" : count > 99 ? "99+" : count.ToString(CultureInfo.InvariantCulture);

    /// <summary>A picture fitted in a box keeping its shape, centred: its place and size in
    /// whole pixels. Smaller pictures keep their size unless upscaled; an empty box or
    /// picture fits to nothing.</summary>
    public static (int X, int Y, int Width, int Height) FitPixels(int boxWidth, int boxHeight, int width, int height, bool upscale = false)
    {
        if (boxWidth <= 0 || boxHeight <= 0 || width <= 0 || height <= 0) return (0, 0, 0, 0);
        var scale = Math.Min((double)boxWidth / width, (double)boxHeight / height);
        if (!upscale) scale = Math.Min(1, scale);
        var w = Math.Clamp((int)Math.Round(width * scale), 1, boxWidth);
        var h = Math.Clamp((int)Math.Round(height * scale), 1, boxHeight);
        return ((boxWidth - w) / 2, (boxHeight - h) / 2, w, h);
    }
}
