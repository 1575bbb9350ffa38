using System.Globalization;

namespace Allelin;

/// <summary>The Welcome window's words, and the choices it makes about what it is given.</summary>
internal static class WelcomeText
{
    /// <summary>The bundled user guide, the first found.</summary>
    public static readonly IReadOnlyList<string> UserGuideFiles = ["docs/user-guide.pdf", "docs/user-guide.html"];

    /// <summary>The bundled release notes (also the beta card's What's new).</summary>
    public static readonly IReadOnlyList<string> ReleaseNotesFiles = ["docs/release-notes.html"];
    public static IReadOnlyList<string> WhatsNewFiles => ReleaseNotesFiles;

    /// <summary>The beta card's guide: the beta guide, else the user guide.</summary>
    public static readonly IReadOnlyList<string> BetaGuideFiles = ["docs/beta-guide.html", .. UserGuideFiles];

    /// <summary>The beta card shows until it is dismissed ("Don't show again").</summary>
    public static bool ShowsBetaCard(bool hidden) => !hidden;

    public const string BetaDetail = "Tell us what works and what doesn't: Report a Bug sends it straight to us.";

    /// <summary>Whether the Welcome window opens a launch with nothing to reopen.</summary>
    public static bool ShowWelcomeAtLaunch(bool forced, bool setting) => forced || setting;

    /// <summary>The edition's pill: the trial, the bought program, or the free one.</summary>
    public static string EditionPill(bool pro, bool trial) => trial ? "Trial" : pro ? "Pro" : "Free";

    /// <summary>"Version 1.4.2 (beta) · development build".</summary>
    public static string Version(string label, string? channel, bool developerBuild, string pill) =>
        "Version " + label + (string.IsNullOrEmpty(channel) ? "" : $" ({channel})") + (developerBuild ? " · development build" : "");

    /// <summary>The bundled release notes, or else the web page.</summary>
    public static string ReleaseNotesTarget(string baseDirectory, string? bundled)
    {
        var path = bundled ?? System.IO.Path.Combine(baseDirectory, ReleaseNotesFiles[0]);
        return File.Exists(path) ? path : "https://www.product.example/release-notes";
    }

    /// <summary>What was dropped or chosen: folders (sets) apart from files.</summary>
    public static (List<string> Files, List<string> Folders) Sort(IEnumerable<string> paths, Func<string, bool> isFolder)
    {
        var files = new List<string>();
        var folders = new List<string>();
        foreach (var p in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
            (isFolder(p) ? folders : files).Add(p);
        return (files, folders);
    }

    /// <summary>A set is a folder of PDFs and its subfolders, one level deep.</summary>
    public static bool ContainsPdf(string folder)
    {
        try
        {
            return Directory.Exists(folder) && new[] { folder }.Concat(Directory.EnumerateDirectories(folder))
                .Any(d => Directory.EnumerateFiles(d).Any(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    public static string NoPdfsTitle(string folder) =>
        string.Create(CultureInfo.CurrentCulture, $"“{System.IO.Path.GetFileName(folder.TrimEnd(System.IO.Path.DirectorySeparatorChar))}” has no PDFs");

    /// <summary>Whether the welcome window comes up once a window closes: only when it was the last
    /// one, the app isn't quitting, and the run isn't an automated one (a dump, a tour, a listing).</summary>
    public static bool AfterLastClose(bool closingLastWindow, bool anotherWindowRemains, bool appIsEnding, bool automatedRun) =>
        closingLastWindow && !anotherWindowRemains && !appIsEnding && !automatedRun;
}
