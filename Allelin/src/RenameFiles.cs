using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Rename Files from Sheets: each PDF of a set named from its first sheet's number and title by a
/// pattern ({number}, {title}, {rev}, {file}); the renames are kept in the set's .allelin/rename.json so
/// Undo Rename can put the names back.</summary>
internal static class RenameFiles
{
    public const string LogName = "rename.json";

    private static string LogPath(string folder) => Path.Combine(folder, ".allelin", LogName);

    /// <summary>A file of the set as its model knows it: its first sheet.</summary>
    public static RenameSource Source(SetFileModel m)
        => m.Sheets.Count > 0 ? new RenameSource(m.Path, m.Sheets[0].Number, m.Sheets[0].Title, m.Sheets[0].Rev) : new RenameSource(m.Path);

    /// <summary>The names in a folder, which a new name must not take.</summary>
    public static IReadOnlyCollection<string> Listing(string folder)
    {
        try { return Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName).OfType<string>().ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>The name the pattern gives a file: tokens filled in, characters a file name can't hold as
    /// "-", spaces and dashes left over at the ends trimmed, ".pdf" after it.</summary>
    public static string NameFor(RenameSource s, string pattern)
    {
        var name = pattern
            .Replace("{number}", s.Number, StringComparison.OrdinalIgnoreCase)
            .Replace("{title}", s.Title, StringComparison.OrdinalIgnoreCase)
            .Replace("{rev}", s.Rev, StringComparison.OrdinalIgnoreCase)
            .Replace("{file}", Path.GetFileNameWithoutExtension(s.Path), StringComparison.OrdinalIgnoreCase);
        var bad = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var clean = new StringBuilder();
        foreach (var c in name) clean.Append(bad.Contains(c) || char.IsControl(c) ? '-' : c);
        var text = string.Join(' ', clean.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim(' ', '-', '.');
        return text + ".pdf";
    }

    /// <summary>Each file with its new name and what happens to it: no number, the same name, a name another
    /// file has (on disk and staying, or given twice), or a rename.</summary>
    public static IReadOnlyList<RenameRow> Plan(IReadOnlyList<RenameSource> sources, string pattern, Func<string, IReadOnlyCollection<string>> listing)
    {
        var targets = sources.Select(s => s.Number.Trim().Length == 0 ? null
            : Path.Combine(Path.GetDirectoryName(s.Path) ?? ".", NameFor(s, pattern))).ToList();
        var listed = new Dictionary<string, IReadOnlyCollection<string>>(SetPaths.Comparer);
        var rows = new List<RenameRow>();
        for (var i = 0; i < sources.Count; i++)
        {
            var from = sources[i].Path;
            var to = targets[i];
            if (to == null) { rows.Add(new RenameRow(from, from, RenameStatus.NoNumber)); continue; }
            if (SetPaths.Comparer.Equals(from, to)) { rows.Add(new RenameRow(from, to, RenameStatus.Same)); continue; }
            var folder = Path.GetDirectoryName(to) ?? ".";
            if (!listed.TryGetValue(folder, out var names)) listed[folder] = names = listing(folder);
            var name = Path.GetFileName(to);
            // A name on disk is free only when the file holding it is itself renamed away.
            var taken = names.Any(n => SetPaths.Comparer.Equals(n, name))
                && !sources.Where((s, j) => j != i && targets[j] != null && !SetPaths.Comparer.Equals(targets[j], s.Path))
                    .Any(s => SetPaths.Comparer.Equals(s.Path, to));
            var twice = targets.Where((t, j) => j != i && t != null).Any(t => SetPaths.Comparer.Equals(t, to));
            rows.Add(new RenameRow(from, to, taken || twice ? RenameStatus.Conflict : RenameStatus.Rename));
        }
        return rows;
    }

    public static string StatusText(RenameRow row) => row.Status switch
    {
        RenameStatus.Rename => "Renamed",
        RenameStatus.Same => "Already so named",
        RenameStatus.Conflict => "Name taken: left as it is",
        _ => "No sheet number",
    };

    public static string Summary(IReadOnlyList<RenameRow> rows)
    {
        var parts = new List<string> { $"{SetText.Plural(rows.Count(r => r.Status == RenameStatus.Rename), "file")} to rename" };
        if (rows.Count(r => r.Status == RenameStatus.Conflict) is > 0 and var c) parts.Add($"{c} in conflict");
        if (rows.Count(r => r.Status == RenameStatus.NoNumber) is > 0 and var n) parts.Add($"{n} without a sheet number");
        if (rows.Count(r => r.Status == RenameStatus.Same) is > 0 and var s) parts.Add($"{s} already so named");
        return string.Join(", ", parts) + ".";
    }

    /// <summary>Renames the rows marked Rename, through temporary names so a chain of renames can't collide,
    /// and keeps the moves for Undo Rename.</summary>
    public static RenameOutcome Apply(string folder, IReadOnlyList<RenameRow> rows, string pattern, DateTimeOffset now)
    {
        var moves = new List<RenameMove>();
        var left = new List<(string, string)>();
        var staged = new List<(RenameRow Row, string Temp)>();
        foreach (var row in rows.Where(r => r.Status == RenameStatus.Rename))
        {
            var temp = row.From + ".renaming-" + Guid.NewGuid().ToString("N")[..8];
            try { File.Move(row.From, temp); staged.Add((row, temp)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left.Add((row.From, e.Message)); }
        }
        foreach (var (row, temp) in staged)
        {
            try
            {
                if (File.Exists(row.To)) throw new IOException("\"" + Path.GetFileName(row.To) + "\" exists.");
                File.Move(temp, row.To);
                moves.Add(new RenameMove(row.From, row.To));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                try { File.Move(temp, row.From); } catch (Exception back) when (back is IOException or UnauthorizedAccessException) { }
                left.Add((row.From, e.Message));
            }
        }
        if (moves.Count > 0) WriteLog(folder, moves, pattern, now);
        return new RenameOutcome(moves, left);
    }

    private static void WriteLog(string folder, IReadOnlyList<RenameMove> moves, string pattern, DateTimeOffset now)
    {
        try
        {
            var o = new JsonObject
            {
                ["at"] = now.ToString("o", CultureInfo.InvariantCulture),
                ["pattern"] = pattern,
                ["moves"] = new JsonArray([.. moves.Select(m => (JsonNode)new JsonObject { ["from"] = m.From, ["to"] = m.To })]),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath(folder))!);
            File.WriteAllText(LogPath(folder), o.ToJsonString(), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static IReadOnlyList<RenameMove> ReadLog(string folder)
    {
        try
        {
            return File.Exists(LogPath(folder)) && JsonNode.Parse(File.ReadAllText(LogPath(folder)))?["moves"] is JsonArray a
                ? a.OfType<JsonObject>().Select(m => new RenameMove(PageTools.Str(m["from"]), PageTools.Str(m["to"])))
                    .Where(m => m.From.Length > 0 && m.To.Length > 0).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return []; }
    }

    /// <summary>Whether the set has a rename to undo.</summary>
    public static bool CanUndo(string? folder) => folder != null && ReadLog(folder).Count > 0;

    /// <summary>Puts the last rename's names back where the renamed file is still there and its old name is
    /// free; the log goes, so one rename is undone once.</summary>
    public static RenameOutcome Undo(string folder)
    {
        var moves = new List<RenameMove>();
        var left = new List<(string, string)>();
        foreach (var m in ReadLog(folder))
        {
            if (!File.Exists(m.To)) { left.Add((m.To, "It is no longer there.")); continue; }
            if (File.Exists(m.From)) { left.Add((m.To, "\"" + Path.GetFileName(m.From) + "\" exists again.")); continue; }
            try { File.Move(m.To, m.From); moves.Add(new RenameMove(m.To, m.From)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { left.Add((m.To, e.Message)); }
        }
        try { File.Delete(LogPath(folder)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return new RenameOutcome(moves, left);
    }

    public static (string Summary, string Detail) Report(RenameOutcome o, bool undo)
    {
        var summary = (undo ? "Names put back: " : "Files renamed: ") + o.Files.Count.ToString(CultureInfo.InvariantCulture);
        var lines = o.Files.Select(m => Path.GetFileName(m.From) + " → " + Path.GetFileName(m.To)).ToList();
        if (o.Left.Count > 0)
        {
            summary += $" ({o.Left.Count} left as they were)";
            lines.Add("");
            lines.AddRange(o.Left.Select(l => Path.GetFileName(l.File) + ": " + l.Why));
        }
        return (summary, string.Join("\n", lines));
    }
}
