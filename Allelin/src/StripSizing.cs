namespace Allelin;

/// <summary>The sheets strip's size as the settings and the docked column keep it: whole
/// pixels over the rules of <see cref="ThumbnailSizes"/>.</summary>
internal static class StripSizing
{
    /// <summary>The paper heights the strip steps through.</summary>
    public static readonly IReadOnlyList<int> PaperSteps = [.. ThumbnailSizes.PaperSteps.Select(p => (int)p)];

    /// <summary>A remembered strip height brought into range; none kept (0) is the default.</summary>
    public static int StoredHeight(int height) =>
        height <= 0 ? (int)ThumbnailSizes.DefaultStrip
            : (int)Math.Clamp(height, ThumbnailSizes.MinStrip, ThumbnailSizes.MaxStrip);

    /// <summary>The next paper step up (+1) or down; null past the ends.</summary>
    public static int? Step(int paper, int direction) => (int?)ThumbnailSizes.NextPaper(paper, direction);

    /// <summary>The paper a strip of this height holds.</summary>
    public static int Paper(int stripHeight) => (int)ThumbnailSizes.Paper(stripHeight);

    /// <summary>The strip height that holds this paper.</summary>
    public static int Height(int paper) => (int)ThumbnailSizes.StripHeight(paper);

    /// <summary>The width a thumbnail of this paper is asked for.</summary>
    public static int RequestWidth(int paper) => ThumbnailSizes.BoxWidth(paper);

    /// <summary>The tallest the strip may be in a column this high, less the band's other rows.</summary>
    public static int MaxStrip(int columnHeight, int otherRows) => (int)ThumbnailSizes.MaxStripFor(columnHeight - otherRows);

    /// <summary>Where a dragged edge lands: never below the minimum strip nor past <paramref name="max"/>.</summary>
    public static int Drag(double height, int max) => (int)Math.Round(Math.Min(max, Math.Max(ThumbnailSizes.MinStrip, height)));

    /// <summary>The height a stored strip is laid at: as stored, as far as the column's room lets it.</summary>
    public static int Laid(int stored, int columnHeight, int otherRows) =>
        columnHeight <= 0 ? StoredHeight(stored) : Math.Min(StoredHeight(stored), MaxStrip(columnHeight, otherRows));

    /// <summary>The oversample factor: a forced one (1 to 8) wins, else <see cref="ThumbnailSizes.Oversample"/>'s.</summary>
    public static int Oversample(double dpiScale, int height, int? forced) =>
        forced is >= 1 and <= 8 ? forced.Value : ThumbnailSizes.Oversample((int)Math.Ceiling(dpiScale), height);

    /// <summary>The page's thumbnail request options (<see cref="ThumbnailSizes.OptionsJson"/>'s fields).</summary>
    public static System.Text.Json.Nodes.JsonObject RequestOptions(int height, double dpiScale, int oversample) =>
        new() { ["height"] = height, ["dpr"] = Math.Max(1, dpiScale), ["oversample"] = oversample };
}
