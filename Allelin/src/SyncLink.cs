using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The sync record for one local document: which server and project it is
/// connected to, the path in that project, the history head it descends from, and the
/// queue of writes the server hasn't acknowledged yet.</summary>
sealed class SyncLink
{
    /// <summary>
    /// Strings default to empty, so a record never holds null for these.
    /// </summary>
    public string Server { get; init; } = "";
    public string Project { get; init; } = "";
    public string ProjectName { get; init; } = "";
    public string Path { get; init; } = "";
    public long Head { get; set; }

    /// <summary>The history revision the open window shows, or null when that isn't
    /// known.</summary>
    public long? DocRev { get; set; }

    /// <summary>The write queue, oldest first, in its wire form.</summary>
    public JsonArray Queue { get; set; } = [];

    /// <summary>The wire protocol this connection was made under; null is a record
    /// that predates it.</summary>
    public int? Protocol { get; set; }

    /// <summary>The full path of the document this record was last saved for.</summary>
    public string? Document { get; set; }

    /// <summary>A one-line name for notices and menus: the project's name, else its
    /// id, else "sync".</summary>
    public string DisplayName =>
        ProjectName.Trim().Length > 0 ? ProjectName.Trim()
            : Project.Length > 0 ? Project
            : "sync";

    /// <summary>The record as written to disk.</summary>
    public JsonObject ToJson()
    {
        // Queue is deep-cloned because a JsonNode can have only one parent; attaching Queue itself
        // would fail on a second call.
        var o = new JsonObject
        {
            ["server"] = Server,
            ["project"] = Project,
            ["projectName"] = ProjectName,
            ["path"] = Path,
            ["head"] = Head,
            ["queue"] = Queue.DeepClone(),
        };
        // Optional fields are written only when set, and Parse reads their absence as null.
        if (DocRev is { } rev) o["docRev"] = rev;
        if (Protocol is { } proto) o["protocol"] = proto;
        if (Document is { Length: > 0 } doc) o["document"] = doc;
        return o;
    }

    /// <summary>The record is input: anything that isn't a complete, well-formed
    /// connection reads as "no connection", never as a half-configured sync.</summary>
    public static SyncLink? Parse(string json)
    {
        // An empty or whitespace-only file reads as no connection without reaching the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var link = new SyncLink
            {
                Server = PageMessage.Str(root, "server"),
                Project = PageMessage.Str(root, "project"),
                ProjectName = PageMessage.Str(root, "projectName"),
                Path = PageMessage.Str(root, "path"),
                Head = SyncMessages.Long(root, "head"),
                Queue = SyncMessages.Array(root, "queue"),
                DocRev = SyncMessages.OptionalLong(root, "docRev"),
                Protocol = SyncMessages.OptionalLong(root, "protocol") is { } p ? (int)p : null,
                Document = PageMessage.Str(root, "document") is { Length: > 0 } document
                    ? document : null,
            };
            // Server, project and path are all required. ProjectName may be empty and Head may be
            // 0.
            return link.Server.Length > 0 && link.Project.Length > 0 && link.Path.Length > 0
                ? link : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>One folder per document. The former layout beside the document is
    /// migrated here, then never read again.</summary>
    public static string FilePath(string document) =>
        System.IO.Path.Combine(SyncRecords.Folder(document), "link.json");

    /// <summary>Where the record used to be kept: `.allelin/name.pdf.sync.json` beside
    /// the document. Read once, migrated, never written again.</summary>
    public static string LegacyFilePath(string document) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(document) ?? ".",
            ".allelin", System.IO.Path.GetFileName(document) + ".sync.json");

    /// <summary>
    /// An empty file named "disconnected" in the record folder; only whether it exists matters.
    /// </summary>
    internal static string Tombstone(string document) =>
        System.IO.Path.Combine(SyncRecords.Folder(document), "disconnected");

    /// <summary>Null means no connection — not an error worth surfacing: an unreadable
    /// record is exactly how "this document has no history" reads too.</summary>
    public static SyncLink? Load(string document)
    {
        try
        {
            // An existing current-layout record always wins. If it doesn't parse, the result is
            // null and the legacy record is not consulted.
            var path = FilePath(document);
            if (System.IO.File.Exists(path))
                return Parse(System.IO.File.ReadAllText(path));

            // A tombstone stops a disconnected document from being reconnected out of its legacy
            // record.
            if (System.IO.File.Exists(Tombstone(document))) return null;
            var legacy = LegacyFilePath(document);
            if (System.IO.File.Exists(legacy) &&
                Parse(System.IO.File.ReadAllText(legacy)) is { } link)
            {
                // Legacy files are left in place. The record Save writes makes the first branch
                // take every later load.
                SyncQueueFiles.ImportLegacy(document);
                link.Save(document);
                return link;
            }
            return null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Atomic: a queue that can't be written here is a queue lost, so the
    /// file is replaced whole, never edited in place.</summary>
    public void Save(string document)
    {
        // Set before writing, so the record names the full path it was saved for.
        Document = System.IO.Path.GetFullPath(document);
        var path = FilePath(document);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Saving reconnects, so IsDisconnected turns false.
        if (System.IO.File.Exists(Tombstone(document))) System.IO.File.Delete(Tombstone(document));
        // Written to a temporary file and moved over the old one; a failed write leaves the
        // previous link.json intact.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, ToJson().ToJsonString(),
            new System.Text.UTF8Encoding(false));
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Disconnect: the record and its queued inserts go; a tombstone is left
    /// when asked for, or when a legacy record would otherwise be migrated back in.</summary>
    public static void Delete(string document, bool tombstone = false)
    {
        var path = FilePath(document);
        if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
        SyncQueueFiles.Delete(document);
        // Without a tombstone here, the next Load would migrate the legacy record back in.
        if (tombstone || System.IO.File.Exists(LegacyFilePath(document)))
        {
            System.IO.Directory.CreateDirectory(SyncRecords.Folder(document));
            System.IO.File.WriteAllBytes(Tombstone(document), System.Array.Empty<byte>());
        }
    }
}

static class SyncRecords
{
    /// <summary>Where the per-document records live: the override, else
    /// ALLELIN_SYNC_DIR, else a folder in the user's local app data.</summary>
    public static string Root => RootOverride ?? (Environment.GetEnvironmentVariable("ALLELIN_SYNC_DIR") is { Length: > 0 } dir
        ? dir
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "Allelin", "Sync"));

    /// <summary>The test seam: when set, it is the root.</summary>
    public static string? RootOverride { get; set; }

    /// <summary>
    /// Per-document folder name: the first 8 bytes of the SHA-256 of the full path, as 16 lowercase
    /// hex characters. GetFullPath makes relative and absolute spellings agree.
    /// </summary>
    public static string Key(string document)
    {
        var comparable = System.IO.Path.GetFullPath(document);
        // Windows paths are compared without case, so two spellings of one file
        // share a key there.
        if (OperatingSystem.IsWindows()) comparable = comparable.ToLowerInvariant();
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(comparable)), 0, 8).ToLowerInvariant();
    }

    public static string Folder(string document) => System.IO.Path.Combine(Root, Key(document));

    /// <summary>Whether the document was disconnected and left a tombstone behind.</summary>
    public static bool IsDisconnected(string document)
    {
        // Any failure reads as not disconnected.
        try { return System.IO.File.Exists(SyncLink.Tombstone(document)); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    public static void ClearDisconnected(string document)
    {
        // Deleting a missing file doesn't throw. Other failures are ignored, leaving the
        // tombstone.
        try { System.IO.File.Delete(SyncLink.Tombstone(document)); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>Move/Rename would otherwise leave the records under the old file's
    /// key. Rehome them to the new per-file key.</summary>
    public static void Move(string from, string to)
    {
        try
        {
            var source = Folder(from);
            var target = Folder(to);
            // The same key, as for a case-only rename on Windows, needs no move.
            if (source == target || !System.IO.Directory.Exists(source)) return;
            // Records already under the target's key are discarded in favour of the source's.
            if (System.IO.Directory.Exists(target)) System.IO.Directory.Delete(target, true);
            // Directory.Move needs the target's parent to exist.
            System.IO.Directory.CreateDirectory(Root);
            System.IO.Directory.Move(source, target);
            // Re-saved so Document names the new path.
            if (SyncLink.Load(to) is { } link) link.Save(to);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException) { }
    }
}

static class SyncQueueFiles
{
    public static string Folder(string document) => System.IO.Path.Combine(SyncRecords.Folder(document), "queue");

    public static string LegacyFolder(string document) =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(document) ?? ".", ".allelin",
            System.IO.Path.GetFileName(document) + ".sync-queue");

    /// <summary>Copy a legacy queue folder into app data when the new one doesn't
    /// exist yet.</summary>
    public static void ImportLegacy(string document)
    {
        var old = LegacyFolder(document);
        var new_ = Folder(document);
        // An existing current queue is never overwritten. Only top-level files are copied.
        if (!System.IO.Directory.Exists(old) || System.IO.Directory.Exists(new_)) return;
        System.IO.Directory.CreateDirectory(new_);
        foreach (var file in System.IO.Directory.GetFiles(old))
            System.IO.File.Copy(file, System.IO.Path.Combine(new_, System.IO.Path.GetFileName(file)));
    }

    /// <summary>
    /// Only ASCII letters, digits, '-' and '_' survive; anything else, including '/' and '.',
    /// becomes '_', so an op id can't leave the folder. E.g. "a/b.c" gives "insert-a_b_c.pdf".
    /// </summary>
    public static string FileName(string opId) =>
        "insert-" + new string(opId.Select(c => c < 128 &&
            (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_').ToArray()) + ".pdf";

    /// <summary>
    /// "inserts" maps op id to base64 content. A non-string value keeps whatever file is already on
    /// disk for that op.
    /// </summary>
    public static void Apply(string document, SyncLink link, System.Text.Json.JsonElement m)
    {
        // A message without an inserts object leaves the queue untouched.
        if (m.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !m.TryGetProperty("inserts", out var inserts) ||
            inserts.ValueKind != System.Text.Json.JsonValueKind.Object) return;
        var folder = Folder(document);
        // An empty inserts object means nothing is pending, so the whole queue folder goes.
        if (!inserts.EnumerateObject().Any()) { Delete(document); return; }
        System.IO.Directory.CreateDirectory(folder);
        var index = new JsonObject();
        foreach (var op in inserts.EnumerateObject())
        {
            var name = FileName(op.Name);
            var file = System.IO.Path.Combine(folder, name);
            if (op.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(op.Value.GetString() ?? ""); }
                catch (FormatException) { continue; }
                var tmp = file + ".tmp";
                System.IO.File.WriteAllBytes(tmp, bytes);
                System.IO.File.Move(tmp, file, overwrite: true);
            }
            // Only ops whose file exists are indexed, with the size it has on disk.
            if (System.IO.File.Exists(file))
                index[op.Name] = new JsonObject { ["file"] = name, ["size"] = new System.IO.FileInfo(file).Length };
        }
        // Files of ops no longer listed, and leftover .tmp files, are swept; only index.json and
        // indexed files survive.
        var referenced = new HashSet<string>(index.Select(e => (string)e.Value!["file"]!), StringComparer.Ordinal) { "index.json" };
        foreach (var file in System.IO.Directory.GetFiles(folder))
            if (!referenced.Contains(System.IO.Path.GetFileName(file))) System.IO.File.Delete(file);
        // Stamped with the connection so Load can refuse an index written for another server,
        // project or path.
        var doc = new JsonObject
        {
            ["server"] = link.Server, ["project"] = link.Project, ["path"] = link.Path, ["inserts"] = index,
        };
        var marker = System.IO.Path.Combine(folder, "index.json");
        // The index is written last, after every file it names exists, and replaced by a move.
        System.IO.File.WriteAllText(marker + ".tmp", doc.ToJsonString(), new System.Text.UTF8Encoding(false));
        System.IO.File.Move(marker + ".tmp", marker, overwrite: true);
    }

    /// <summary>The queued inserts, by op id, as base64 — only when the index was
    /// written for this same server, project and path; anything else yields no load.</summary>
    public static JsonObject? Load(string document, SyncLink link)
    {
        try
        {
            var folder = Folder(document);
            var marker = System.IO.Path.Combine(folder, "index.json");
            if (!System.IO.File.Exists(marker)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(marker));
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object ||
                PageMessage.Str(root, "project") != link.Project ||
                PageMessage.Str(root, "path") != link.Path ||
                SyncServers.Normalize(PageMessage.Str(root, "server")) != SyncServers.Normalize(link.Server) ||
                !root.TryGetProperty("inserts", out var inserts) ||
                inserts.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            var result = new JsonObject();
            foreach (var op in inserts.EnumerateObject())
            {
                var name = PageMessage.Str(op.Value, "file");
                // Only a bare file name is accepted, so an entry like "../x" can't point outside
                // the queue folder.
                if (name.Length == 0 || name != System.IO.Path.GetFileName(name)) continue;
                var file = System.IO.Path.Combine(folder, name);
                if (System.IO.File.Exists(file))
                    result[op.Name] = Convert.ToBase64String(System.IO.File.ReadAllBytes(file));
            }
            // An empty queue reads the same as none.
            return result.Count > 0 ? result : null;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    public static void Delete(string document)
    {
        var folder = Folder(document);
        if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
    }
}
