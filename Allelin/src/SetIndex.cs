using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The set's index, kept in <c>.allelin/index.json</c> of its folder: each file's markup count and
/// totals with the stamp it had when read, so the set list shows counts without reading every file.</summary>
internal sealed record SetIndex(string Folder, string Updated, int Version, IReadOnlyList<SetIndexEntry> Entries)
{
    public const int CurrentVersion = 1;

    public static string PathIn(string folder) => Path.Combine(folder, ".allelin", "index.json");

    /// <summary>The index on disk; null when there is none, it can't be read, or it is of another version.</summary>
    public static SetIndex? Read(string? folder)
    {
        if (folder == null) return null;
        try
        {
            if (!File.Exists(PathIn(folder)) || JsonNode.Parse(File.ReadAllText(PathIn(folder))) is not JsonObject o) return null;
            if (PageTools.Int(o["version"], 0) != CurrentVersion) return null;
            var entries = (o["files"] as JsonArray ?? []).Select(SetIndexEntry.FromJson).OfType<SetIndexEntry>().ToList();
            return new SetIndex(folder, PageTools.Str(o["updated"]), CurrentVersion, entries);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>The new entries over the old index's, for the set's files only (files gone are dropped, and
    /// an old entry stays only while its file is unchanged).</summary>
    public static SetIndex Merge(string folder, SetIndex? old, IReadOnlyList<SetIndexEntry> entries,
        IReadOnlyList<SetFile> files, Func<string, string> stampOf, DateTimeOffset now)
    {
        var merged = new List<SetIndexEntry>();
        foreach (var f in files)
        {
            var rel = SetPaths.Relative(folder, f.Path).Replace('\\', '/');
            var entry = entries.FirstOrDefault(e => SetPaths.Comparer.Equals(e.File, rel))
                ?? old?.Entries.FirstOrDefault(e => SetPaths.Comparer.Equals(e.File, rel) && e.Stamp == stampOf(f.Path));
            if (entry != null) merged.Add(entry);
        }
        return new SetIndex(folder, now.ToString("o", CultureInfo.InvariantCulture), CurrentVersion, merged);
    }

    /// <summary>Writes the index through a temporary file; a failed write leaves the old one.</summary>
    public void Write(string folder)
    {
        try
        {
            var o = new JsonObject
            {
                ["version"] = Version,
                ["updated"] = Updated,
                ["files"] = new JsonArray([.. Entries.Select(e => (JsonNode)e.ToJson())]),
            };
            var path = PathIn(folder);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", o.ToJsonString(), new UTF8Encoding(false));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The counts of the files whose entry matches their stamp now.</summary>
    public SetIndexCounts Counts(string folder, IReadOnlyList<SetFile> files, Func<string, string> stampOf)
    {
        var byPath = new Dictionary<string, int>(SetPaths.Comparer);
        foreach (var f in files)
        {
            var rel = SetPaths.Relative(folder, f.Path).Replace('\\', '/');
            if (Entries.FirstOrDefault(e => SetPaths.Comparer.Equals(e.File, rel)) is { } e && e.Stamp.Length > 0 && e.Stamp == stampOf(f.Path))
                byPath[f.Path] = e.Markups;
        }
        return new SetIndexCounts(byPath, files.Count > 0 && byPath.Count == files.Count, byPath.Values.Sum());
    }
}
