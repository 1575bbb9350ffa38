using System.Text.Json;

namespace Allelin;

/// <summary>
/// The cache's record of where each cached document came from, by full local path, kept in one
/// JSON file beside the cached files and rewritten whole on every change.
/// </summary>
internal sealed class CloudOrigins(string file)
{
    /// <summary>Local paths compare as the file system does: exactly, on Linux.</summary>
    public static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    readonly object _gate = new();
    Dictionary<string, CloudOrigin>? _byPath;

    Dictionary<string, CloudOrigin> Map()
    {
        if (_byPath != null) return _byPath;
        _byPath = new(PathComparer);
        try
        {
            if (File.Exists(file) && JsonSerializer.Deserialize<Dictionary<string, CloudOrigin>>(File.ReadAllBytes(file)) is { } read)
                foreach (var (path, origin) in read) _byPath[path] = origin;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { }
        return _byPath;
    }

    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var scratch = file + ".tmp";
        File.WriteAllBytes(scratch, JsonSerializer.SerializeToUtf8Bytes(_byPath));
        File.Move(scratch, file, overwrite: true);
    }

    public CloudOrigin? Origin(string path)
    {
        lock (_gate) return Map().GetValueOrDefault(Path.GetFullPath(path));
    }

    public void Set(string path, CloudOrigin origin)
    {
        lock (_gate) { Map()[Path.GetFullPath(path)] = origin; Save(); }
    }

    /// <summary>The origin changed by <paramref name="change"/> and kept; null when the path has none.</summary>
    public CloudOrigin? Update(string path, Func<CloudOrigin, CloudOrigin> change)
    {
        lock (_gate)
        {
            var key = Path.GetFullPath(path);
            if (Map().GetValueOrDefault(key) is not { } origin) return null;
            var changed = _byPath![key] = change(origin);
            Save();
            return changed;
        }
    }

    public void Remove(string path)
    {
        lock (_gate) { if (Map().Remove(Path.GetFullPath(path))) Save(); }
    }

    public IReadOnlyList<(string Path, CloudOrigin Origin)> All
    {
        get { lock (_gate) return [.. Map().Select(p => (p.Key, p.Value))]; }
    }
}
