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
}
