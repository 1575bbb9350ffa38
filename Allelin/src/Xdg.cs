namespace Allelin;

/// <summary>
/// Where things live on the Linux desktop, by the freedesktop rules.
/// </summary>
internal static class Xdg
{
    /// <summary>
    /// Comes from AppSettings rather than XDG_CONFIG_HOME.
    /// </summary>
    public static string ConfigFolder => AppSettings.AppDataFolder;

    public static string DataFolder => Path.Combine(BaseDir("XDG_DATA_HOME", ".local/share"), "allelin");
    public static string CacheFolder => Path.Combine(BaseDir("XDG_CACHE_HOME", ".cache"), "allelin");

    public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>A base directory, falling back when the XDG variable is unset,
    /// empty, or relative (ignoring a malformed one is what the spec asks).</summary>
    public static string BaseDir(string variable, string fallback)
        => BaseDir(Environment.GetEnvironmentVariable(variable), Home, fallback);

    /// <summary>
    /// A value of "data" is relative, so the result is ~/.local/share. DataFolder then adds
    /// "allelin".
    /// </summary>
    public static string BaseDir(string? value, string home, string fallback)
        => string.IsNullOrEmpty(value) || !Path.IsPathRooted(value)
            ? Path.Combine(home, fallback)
            : value;

    /// <summary>
    /// Make sure Allelin's folders exist, owner-only, and tighten the ones that
    /// already did.
    /// </summary>
    public static void PrepareFolders()
    {
        // The cache folder is not prepared here. Failures are swallowed so startup goes on; each
        // private write calls EnsurePrivateFolder again.
        foreach (var dir in new[] { ConfigFolder, DataFolder })
        {
            try { EnsurePrivateFolder(dir); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    public static void EnsurePrivateFolder(string dir)
    {
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir, PrivateDir);
            return;
        }
        // A folder that already exists is tightened to owner-only on every call.
        File.SetUnixFileMode(dir, PrivateDir);
    }

    public static void WritePrivateFile(string path, byte[] data)
    {
        EnsurePrivateFolder(Path.GetDirectoryName(path)!);
        // Writing beside the target and then moving it over means the path never holds a partly
        // written file.
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write,
            UnixCreateMode = PrivateFile,
        }))
            stream.Write(data);
        // A temp file that was already there keeps its old permissions.
        File.SetUnixFileMode(temp, PrivateFile);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>Tighten a file to owner-only if it exists, without failing
    /// the store that wrote it.</summary>
    public static void RestrictFile(string path)
    {
        try { if (File.Exists(path)) File.SetUnixFileMode(path, PrivateFile); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Open with whatever the desktop says owns the kind of thing
    /// (through Gio); xdg-open is the fallback when that fails.</summary>
    public static bool Open(string target)
    {
        try
        {
            // Absolute non-file URIs are passed through as given. Paths, including relative ones
            // resolved against the current directory, become file URIs.
            var uri = Uri.TryCreate(target, UriKind.Absolute, out var parsed) && !parsed.IsFile
                ? target
                : new Uri(Path.GetFullPath(target)).AbsoluteUri;
            if (Gio.AppInfoHelper.LaunchDefaultForUri(uri, null))
                return true;
        }
        catch (Exception e) when (e is GLib.GException or UriFormatException or ArgumentException) { }
        // xdg-open gets the target as given, not the built URI.
        return Run("xdg-open", target);
    }

    /// <summary>Start a helper without waiting for it; true if it started.</summary>
    public static bool Run(string program, params string[] args)
    {
        try
        {
            // With no shell, each argument reaches the program whole, spaces included.
            var info = new System.Diagnostics.ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            // Disposing the handle doesn't stop the child; it keeps running.
            using var process = System.Diagnostics.Process.Start(info);
            return process != null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>The first file called <paramref name="name"/> on $PATH,
    /// or null.</summary>
    public static string? FindOnPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Empty entries are skipped. The first folder holding a file of that name wins.
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(dir, name);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// rwx for the owner only, 0700. The file mode below is 0600.
    /// </summary>
    const UnixFileMode PrivateDir = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
}
