namespace Allelin;

/// <summary>The crash files a run leaves in the crash folder (one "crash-*.txt" per crash).</summary>
internal static class CrashFiles
{
    /// <summary>The newest crash file, or null when there is none.</summary>
    public static BugCrash? Latest(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return null;
            return new DirectoryInfo(folder).EnumerateFiles("crash-*.txt")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new BugCrash(f.FullName, f.LastWriteTimeUtc))
                .FirstOrDefault();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
