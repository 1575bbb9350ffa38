using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The text indexes the page builds for whole-set search, kept on disk (one file per document, under
/// the user's cache) with the file's stamp, so an unchanged file is not read again.</summary>
internal static class TextIndexCache
{
    public static string Root => Path.Combine(
        Environment.GetEnvironmentVariable("XDG_CACHE_HOME") is { Length: > 0 } cache ? cache
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"),
        "allelin", "text-index");

    private static string PathFor(string key, string? root)
        => Path.Combine(root ?? Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32] + ".json");

    /// <summary>Keeps a file's index with its stamp; a failed write is dropped.</summary>
    public static void Write(string key, string stamp, string index, string? root = null)
    {
        try
        {
            var path = PathFor(key, root);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var o = new JsonObject { ["key"] = key, ["stamp"] = stamp, ["index"] = index };
            File.WriteAllText(path + ".tmp", o.ToJsonString(), new UTF8Encoding(false));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The index kept for a file at this stamp; null when none is, or it is of another version.</summary>
    public static string? Read(string key, string stamp, string? root = null)
    {
        try
        {
            var path = PathFor(key, root);
            if (stamp.Length == 0 || !File.Exists(path) || JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return null;
            return PageTools.Str(o["key"]) == key && PageTools.Str(o["stamp"]) == stamp ? PageTools.Str(o["index"]) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The files for searchSet: each { url, key, name, stamp } with the index kept on disk when the
    /// page doesn't hold one for it already (the open file's own is the page's); the stamps of the indexes
    /// handed over, and how many came from disk.</summary>
    public static (JsonArray Entries, Dictionary<string, string> Indexes, int Cached) Files(
        IReadOnlyList<SetFile> files, string folder, string? openKey, Func<SetFile, string> urlFor,
        TextIndexMemory memory, Func<string, string>? stampOf, string? root)
    {
        var entries = new JsonArray();
        var indexes = new Dictionary<string, string>(SetPaths.Comparer);
        var cached = 0;
        foreach (var f in files)
        {
            var stamp = (stampOf ?? FileStamp.Of)(f.Path);
            var entry = new JsonObject
            {
                ["url"] = urlFor(f),
                ["key"] = f.Path,
                ["name"] = SetPaths.Relative(folder, f.Path),
                ["stamp"] = stamp,
            };
            var open = openKey != null && SetPaths.Comparer.Equals(openKey, f.Path);
            if (!open && !memory.Has(f.Path) && Read(f.Path, stamp, root) is { } index)
            {
                entry["index"] = index;
                indexes[f.Path] = stamp;
                cached++;
            }
            entries.Add(entry);
        }
        return (entries, indexes, cached);
    }
}
