namespace Allelin;

/// <summary>The launch flags of the guided tour: <c>--tour [file]</c> runs it for development, and
/// a launch with no development flag at all is a clear one, where tips and the tour's offer show.</summary>
internal static class TourLaunch
{
    public static bool Requested(IEnumerable<string> args) => args.Contains("--tour");

    /// <summary>The file named after --tour, if one is.</summary>
    public static string? File(IEnumerable<string> args)
    {
        var list = args.ToList();
        var at = list.IndexOf("--tour");
        return at >= 0 && at + 1 < list.Count && !list[at + 1].StartsWith("--", StringComparison.Ordinal) ? list[at + 1] : null;
    }

    /// <summary>No development flag: only --welcome and --mcp-background, and files, are allowed.</summary>
    public static bool Clear(IEnumerable<string> args) =>
        args.All(a => !a.StartsWith("--", StringComparison.Ordinal) || a is "--welcome" or "--mcp-background");
}
