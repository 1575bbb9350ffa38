namespace Allelin;

/// <summary>Paths within a set: how they compare (without case on Windows only), and how a file is named
/// relative to its set's folder.</summary>
internal static class SetPaths
{
    public static readonly StringComparer Comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The path under the folder ("Arch/A-101.pdf"); the path as given when it is outside it.</summary>
    public static string Relative(string folder, string path)
        => IsInside(folder, path) ? Path.GetRelativePath(folder, path) : path;

    /// <summary>Whether the path lies within the folder (the folder itself is not within).</summary>
    public static bool IsInside(string folder, string path)
    {
        var root = Path.GetFullPath(folder).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
