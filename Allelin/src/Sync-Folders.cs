/*
 * Finds the sync project for a local document by walking up its folders to the nearest marker
 * file, and reads, writes and removes those marker files. Find calls Read for each folder and
 * caches every answer, including "no marker", for CacheAge. Write and Remove call Forget, which
 * clears that cache and the cloud marker cache so the next walk reads the disk again. Other
 * helpers turn paths into slash-separated members, read the answers of the two page scripts,
 * rebuild a SyncLink, and scan a folder for PDFs that match the project's top-level drawings.
 * SyncFolderText holds the wording shown around linking and unlinking.
 */
using System.Text.Json;

namespace Allelin;

// A project's folder binding on a cloud provider: the folder, the account it is reached through and
// the document's path inside it.
internal sealed record SyncCloudFolder(CloudProvider Provider, string AccountId, CloudItem Folder, string RelativePath)
{
    public string Key => SyncCloudFolders.Key(Provider, AccountId, Folder.Id);
    /// <summary>
    /// The folder is appended to its own ancestor path, so the label ends with the bound folder
    /// itself and not with its parent.
    /// </summary>
    public string Label => CloudWords.Where(CloudProviders.Name(Provider), CloudFlows.FolderPath(Provider, Folder.Path.Append(Folder).ToList()), false);
}

// Cloud marker reads, kept as long as folder marker reads.
internal sealed class SyncCloudMarkerCache
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (ProjectMarker Marker, DateTime At)> _entries = new(StringComparer.Ordinal);
    /// <summary>
    /// Stamps each entry and also judges its age, so replacing it moves expiry for every entry at
    /// once.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    /// <summary>
    /// Entries older than SyncFolders.CacheAge are reported as missing but stay stored until Put or
    /// Clear. For example, a marker put at 10:00:00 is returned at 10:00:59 but not at 10:01:00,
    /// because the comparison is strict.
    /// </summary>
    public bool TryGet(string key, out ProjectMarker marker)
    {
        lock (_gate)
            if (_entries.TryGetValue(key, out var entry) &&
                Now() - entry.At < SyncFolders.CacheAge)
            {
                marker = entry.Marker;
                return true;
            }
        // The out value is only meaningful when the method returns true.
        marker = null!;
        return false;
    }

    public void Put(string key, ProjectMarker marker)
    {
        // A repeated key overwrites the earlier marker and restarts its age.
        lock (_gate) _entries[key] = (marker, Now());
    }

    public void Clear()
    {
        lock (_gate) _entries.Clear();
    }
}

internal static class SyncFolders
{
    // The file inside a synced folder.
    public const string FileName = ".allelin-project.json";
    /// <summary>
    /// Counts the folders examined, starting with the document's own folder as level 0.
    /// </summary>
    public const int MaxLevels = 8;

    // Finds the project's drawing for a path, or uploads the document when the project has none.
    public const string ResolveScript =
        "const docs = await window.allelin.sync.documents(server, token, project);\n" +
        "const lower = path.toLowerCase(), name = path.split('/').pop().toLowerCase();\n" +
        "let hit = docs.find(d => d.path.toLowerCase() === lower);\n" +
        "if (!hit && path.includes('/')) { const same = docs.filter(d => !d.path.includes('/') && d.path.toLowerCase() === name); if (same.length === 1) hit = same[0]; }\n" +
        "if (hit) return { path: hit.path, uploaded: false };\n" +
        "await window.allelin.sync.upload(server, token, project, path);\n" +
        "return { path, uploaded: true };";

    // The project's drawings that sit at its top level, without a folder.
    public const string MatchesScript =
        "const docs = await window.allelin.sync.documents(server, token, project);\n" +
        "return docs.filter(d => !d.path.includes('/')).map(d => d.path);";

    /// <summary>
    /// When set, this replaces the user profile as the home boundary that ends Find's walk.
    /// </summary>
    public static string HomeOverride { get; set; }

    /// <summary>
    /// The Windows choice matches Find's cache keys, which are lowercased only on Windows.
    /// </summary>
    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The trailing separator makes prefix tests match whole folder names, so "/jobs/a.pdf" is
    /// inside "/jobs/" while "/jobs2/a.pdf" is not.
    /// </summary>
    private static string WithSeparator(string folder) =>
        folder.EndsWith(Path.DirectorySeparatorChar) || folder.EndsWith(Path.AltDirectorySeparatorChar)
            ? folder : folder + Path.DirectorySeparatorChar;

    // A full path without a trailing separator, except that a drive root keeps its separator.
    private static string Full(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // A root such as "/" or "C:\" is no longer than its own root and is returned unchanged,
        // while "/srv/jobs/" becomes "/srv/jobs".
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    // The nearest marker-bearing folder of a document, at most MaxLevels up. Sub-folders inherit
    // their parent's project; the home folder and any folder above it never do. Each folder's
    // marker read is cached for a minute.
    public static Found Find(string document)
    {
        // Documents in an issued folder never resolve to a project.
        if (IssuedFolder.Holds(document)) return null;
        string directory;
        string home;
        try
        {
            directory = Path.GetDirectoryName(Path.GetFullPath(document));
            var profile = HomeOverride ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // An empty profile path leaves home null, and the walk then runs without a home
            // boundary.
            home = profile.Length > 0 ? WithSeparator(Full(profile)) : null;
        }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        for (var level = 0; level < MaxLevels && directory != null; level++)
        {
            var folder = Full(directory);
            // Home is never anyone's project folder, so the walk ends there.
            if (home != null && home.StartsWith(WithSeparator(folder), PathComparison)) return null;
            // The key is lowercased on Windows so that differently cased spellings of one folder
            // share a cache entry.
            var key = OperatingSystem.IsWindows() ? folder.ToLowerInvariant() : folder;
            Found answer = null;
            var cached = false;
            lock (Lock)
                if (Cache.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.At < CacheAge)
                {
                    cached = true;
                    answer = entry.Answer;
                }
            // The marker is read outside the lock, so two threads can read the same folder at
            // once; the later store wins.
            if (!cached)
            {
                var marker = Read(folder);
                answer = marker != null ? new Found(marker, folder) : null;
                // A null answer is stored too, so a folder without a marker is not read again
                // until its entry is older than CacheAge.
                lock (Lock) Cache[key] = (answer, DateTime.UtcNow);
            }
            if (answer != null) return answer;
            // The walk stops after checking a drive or file-system root.
            if (string.Equals(Path.GetPathRoot(folder), folder, PathComparison)) return null;
            var parent = Path.GetDirectoryName(folder);
            // This guards against a parent that normalizes back to the same folder, which would
            // loop on one directory.
            if (parent == null || string.Equals(Full(parent), folder, PathComparison)) return null;
            directory = parent;
        }
        // Reached when MaxLevels folders were checked without finding a marker.
        return null;
    }

    public static ProjectMarker Read(string folder)
    {
        try
        {
            var file = Path.Combine(folder, FileName);
            // A missing marker file and any of the caught read errors both mean "no project here".
            return File.Exists(file) ? ProjectMarker.Parse(File.ReadAllText(file)) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    // Writes a folder's marker through a temporary file, hidden on Windows.
    public static void Write(ProjectMarker marker, string folder)
    {
        var file = Path.Combine(folder, FileName);
        var scratch = file + ".tmp";
        // The text goes to a scratch file first, without a byte-order mark, and the move below
        // replaces the marker only after the whole text is written.
        File.WriteAllText(scratch, marker.ToJson(), new System.Text.UTF8Encoding(false));
        // Re-linking a folder already bound to another project must not fail on a read-only marker.
        if (OperatingSystem.IsWindows() && File.Exists(file))
            File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.ReadOnly);
        File.Move(scratch, file, true);
        // Hidden is set after the move because the moved file carries the scratch file's
        // attributes.
        if (OperatingSystem.IsWindows()) File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden);
        // Clearing the caches makes the next Find see the new marker immediately instead of a
        // cached answer up to 60 seconds old.
        Forget();
    }

    public static void Remove(string folder)
    {
        // File.Delete does not throw when the marker is already gone, so removing twice is
        // harmless.
        File.Delete(Path.Combine(folder, FileName));
        Forget();
    }

    public static void Forget()
    {
        lock (Lock) Cache.Clear();
        // Cloud folder markers are read again too.
        SyncCloudFolders.Cache.Clear();
    }

    /// <summary>
    /// A cloud binding's stored member path takes precedence over one computed from the local
    /// folder.
    /// </summary>
    public static string RelativePath(string document, Found found) =>
        found.Cloud?.RelativePath ?? RelativePath(document, found.Folder);

    // Slash separated and relative to the folder, for the marker's members list.
    public static string RelativePath(string document, string folder)
    {
        // With folder "C:\Jobs\A" and document "C:\Jobs\A\Sheets\S1.pdf", this gives
        // "Sheets\S1.pdf", which the next lines turn into "Sheets/S1.pdf".
        var relative = Path.GetRelativePath(Full(folder), Path.GetFullPath(document));
        if (Path.DirectorySeparatorChar != '/') relative = relative.Replace(Path.DirectorySeparatorChar, '/');
        if (Path.AltDirectorySeparatorChar != '/') relative = relative.Replace(Path.AltDirectorySeparatorChar, '/');
        // Composed form makes a name stored with decomposed accents equal the same name written
        // composed.
        return relative.Normalize(System.Text.NormalizationForm.FormC);
    }

    // Whether a document sits inside a folder, compared exactly as the walk compares folders.
    public static bool Contains(string folder, string document)
    {
        // The folder path itself does not count as inside, because the prefix includes the
        // trailing separator.
        try { return Path.GetFullPath(document).StartsWith(WithSeparator(Full(folder)), PathComparison); }
        catch (Exception error) when (error is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }
    }

    // The path a resolve answer names, or the fallback, and whether the document was uploaded.
    public static (string Path, bool Uploaded) Resolved(JsonElement value, string fallback)
    {
        // An empty path in the answer falls back to the caller's path, and "uploaded" counts only
        // when it is the JSON literal true.
        var path = PageMessage.Str(value, "path");
        return (path.Length > 0 ? path : fallback,
            value.ValueKind == JsonValueKind.Object && value.TryGetProperty("uploaded", out var uploaded) &&
            uploaded.ValueKind == JsonValueKind.True);
    }

    // What a failed request's error means for a folder waiting to sync, if anything.
    public static SyncFolderWait? WaitFor(string error)
    {
        // The HTTP status is matched as text in the error message; any other error gives no wait
        // state.
        if (error.Contains("failed: 401", StringComparison.Ordinal)) return SyncFolderWait.NotJoined;
        if (error.Contains("failed: 403", StringComparison.Ordinal) || error.Contains("failed: 404", StringComparison.Ordinal))
            return SyncFolderWait.NotMember;
        return null;
    }

    // Whether a kept link is for the same server and project.
    public static bool SameProject(SyncLink kept, string server, string project) =>
        kept != null &&
        SyncServers.Normalize(kept.Server) == SyncServers.Normalize(server) &&
        kept.Project == project;

    /// <summary>
    /// The new link always takes its server, project and path from the arguments. Head, queue,
    /// document revision and protocol carry over only when the kept link has the same server and
    /// project and its path matches ignoring case.
    /// </summary>
    public static SyncLink LinkFor(ProjectMarker marker, string server, string path, SyncLink kept)
    {
        var link = new SyncLink { Server = server, Project = marker.Project, ProjectName = marker.ProjectName, Path = path };
        if (SameProject(kept, server, marker.Project) && string.Equals(kept.Path, path, StringComparison.OrdinalIgnoreCase))
        {
            link.Head = kept.Head;
            // The queue is deep-cloned, so later edits to the new link do not change the kept one.
            link.Queue = (System.Text.Json.Nodes.JsonArray)kept.Queue.DeepClone();
            link.DocRev = kept.DocRev;
            link.Protocol = kept.Protocol;
        }
        return link;
    }

    // The string entries of a JSON array of drawing names; nothing for any other value.
    public static IReadOnlyList<string> BareNames(JsonElement value)
    {
        // Array items that are not strings are dropped, and any non-array value gives an empty
        // list.
        return value.ValueKind != JsonValueKind.Array
            ? (IReadOnlyList<string>)[]
            : value.EnumerateArray()
                .Where(v => v.ValueKind == JsonValueKind.String)
                .Select(v => v.GetString()!)
                .ToList();
    }

    // PDFs in sub-folders whose file names match the project's bare drawing names, stopping past
    // 200. Hidden entries and symbolic links are skipped.
    public static List<string> MatchedDrawings(string folder, IEnumerable<string> bareNames)
    {
        // Names are lowercased once here, and each file name is lowercased before lookup, so
        // matching ignores case.
        var names = new HashSet<string>(bareNames.Select(n => n.ToLowerInvariant()), StringComparer.Ordinal);
        var matched = new List<string>();
        if (names.Count == 0) return matched;
        var pending = new Stack<string>();
        pending.Push(folder);
        // The outer check and the inner break both let the list reach 201 entries, which is how
        // callers can tell there were more than 200. The walk is depth-first through a stack.
        while (pending.Count > 0 && matched.Count <= 200)
        {
            var directory = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = new DirectoryInfo(directory).EnumerateFileSystemInfos().ToList(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { continue; }
            // Entries are sorted within each folder, but sub-folders are pushed in ascending order
            // and popped in descending order.
            foreach (var entry in entries.OrderBy(e => e.Name, StringComparer.Ordinal))
            {
                if (entry.Name.StartsWith('.') || entry.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                if (entry is DirectoryInfo sub)
                {
                    // Reparse points, which include symbolic links and junctions, are not
                    // descended into.
                    if (!sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) pending.Push(sub.FullName);
                    continue;
                }
                if (!entry.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                var relative = RelativePath(entry.FullName, folder);
                // A '/' in the relative path means the file lies in a sub-folder, so PDFs at the
                // top level are never matched.
                if (relative.Contains('/') && !IssuedFolder.Holds(entry.FullName) && names.Contains(entry.Name.ToLowerInvariant()))
                    matched.Add(relative);
                if (matched.Count > 200) break;
            }
        }
        return matched;
    }

    private static readonly object Lock = new();
    /// <summary>
    /// Keys are folder paths, lowercased on Windows; the values are Find's answers together with
    /// the time they were read.
    /// </summary>
    private static readonly Dictionary<string, (Found Answer, DateTime At)> Cache = new();
    /// <summary>
    /// This age also governs SyncCloudMarkerCache entries.
    /// </summary>
    public static readonly TimeSpan CacheAge = TimeSpan.FromSeconds(60);

    // A marker found by walking up from a document: the project, and the folder it lives in.
    public sealed record Found(ProjectMarker Marker, string Folder)
    {
        /// <summary>
        /// Set only when the marker was found through a cloud binding; Name and RelativePath then
        /// prefer the cloud folder.
        /// </summary>
        public SyncCloudFolder Cloud { get; init; }
        public string Name => Cloud?.Folder.Name ?? SyncFolderText.FolderName(Folder);
    }
}

// Wording for linking and unlinking folders.
internal static class SyncFolderText
{
    public const string ChooseFolderPrompt =
        "Choose the job folder whose drawings sync with a project. Everyone who has joined the server and opens a PDF in it syncs, with no other step.";
    public const string LinkButton = "Link Folder";
    public const string UnlinkButton = "Unlink Folder";
    public const string CancelButton = "Cancel";
    public const string LinkFailedTitle = "Couldn't link the folder";
    public const string UnlinkFailedTitle = "Couldn't unlink the folder";
    public const string FolderSyncsTitle = "This document syncs with its folder";

    /// <summary>
    /// A disconnected project is reported before any wait state, and a null wait shows just the
    /// project name.
    /// </summary>
    internal static string Status(ProjectMarker marker, bool disconnected, SyncFolderWait? wait, string arrow)
    {
        var project = marker.DisplayName;
        if (disconnected) return "○ " + project + " · disconnected on this computer";
        return wait switch
        {
            SyncFolderWait.NotJoined => $"◌ This folder syncs with {project} · Sync {arrow} Join Server…",
            SyncFolderWait.NotMember => "◌ This folder syncs with " + project + " · ask for an invite to this project",
            SyncFolderWait.Unreachable => "○ " + project + " · server unreachable",
            _ => "◌ " + project
        };
    }

    public static string LinkTitle(string name) => "Link “" + name + "” to a project";

    public static string LinkNote(ProjectMarker existing, string server) => existing != null
        ? "This folder syncs with " + existing.ProjectName + " now. Linking it again replaces that for everyone who uses the folder."
        : "Every PDF in this folder and its sub-folders will sync with the project for everyone who has joined " + server + ". Nobody needs to connect documents one by one.";

    /// <summary>
    /// A count of 1 gives "1 drawing is", and a count of 3 gives "3 drawings are".
    /// </summary>
    public static string MatchesTitle(int count, string projectName) =>
        $"{count} drawing{(count == 1 ? " is" : "s are")} already in {projectName}";

    /// <summary>
    /// At most 12 paths are listed. With 15 matches, 12 lines are followed by "… and 3 more".
    /// </summary>
    public static string MatchesBody(IReadOnlyList<string> matched) =>
        "These PDFs in sub-folders will carry on the project's drawing of the same file name, with its markups and history:\n\n" + string.Join("\n", matched.Take(12)) + (matched.Count > 12 ? $"\n… and {matched.Count - 12} more" : "");

    public static string UnlinkTitle(string name) => "Stop syncing “" + name + "” for everyone?";

    public static string UnlinkBody(ProjectMarker marker) =>
        "Everyone who opens a drawing in this folder stops syncing with " + marker.ProjectName + ". Their markups stay in the PDFs, and the project keeps its drawings and history on the server.";

    public static string FolderSyncsBody(SyncFolders.Found found, string arrow) =>
        $"“{found.Name}” is linked to {found.Marker.ProjectName}, so its drawings sync by themselves. Sync {arrow} Unlink Folder… stops that for everyone.";

    public static string FolderName(string folder)
    {
        var trimmed = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var name = Path.GetFileName(trimmed);
        // A root such as "/" trims to nothing and is returned as it was given.
        return name.Length > 0 ? name : folder;
    }
}
