namespace Allelin;

/// <summary>Where the Help menu's pages are: the bundled user guide and release notes beside the
/// program, or else their web pages.</summary>
internal static class HelpText
{
    /// <summary>Help ▸ Allelin PDF Help (F1): the given guide, else the first bundled one, else the web guide.</summary>
    public static string GuideTarget(string baseDirectory, string? bundled) =>
        bundled ?? WelcomeText.UserGuideFiles.Select(f => Path.Combine(baseDirectory, f)).FirstOrDefault(File.Exists)
        ?? "https://www.product.example/guide";

    /// <summary>Help ▸ What’s New: the release notes, as the Welcome window opens them.</summary>
    public static string WhatsNewTarget(string baseDirectory, string? bundled) => WelcomeText.ReleaseNotesTarget(baseDirectory, bundled);
}
