namespace Allelin;

/// <summary>Which files an assistant may read: the folders the settings list, compared as resolved paths.</summary>
internal static class McpScope
{
    /// <summary>The full path with links followed and no trailing separator, as folders are stored and compared.</summary>
    public static string Resolved(string path)
    {
        var full = Path.GetFullPath(path);
        try
        {
            if (new DirectoryInfo(full).ResolveLinkTarget(returnFinalTarget: true) is { } target) full = target.FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var root = Path.GetPathRoot(full) ?? "";
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    /// <summary>Whether a file lies inside one of the folders (at any depth).</summary>
    public static bool Within(IEnumerable<string> folders, string file)
    {
        var path = Path.GetFullPath(file);
        foreach (var folder in folders)
        {
            var root = Resolved(folder);
            var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                return true;
        }
        return false;
    }
}
