using System.Globalization;

namespace Allelin;

/// <summary>
/// The files Combine Files joins, in order. The sheet edits it in place: insert, remove,
/// nudge and move rows; it says whether the list can be combined and where the result goes.
/// </summary>
internal sealed class CombineList
{
    private readonly List<string> _files;

    public CombineList(IEnumerable<string> files) => _files = files.ToList();

    public IReadOnlyList<string> Files => _files;

    public int Count => _files.Count;

    /// <summary>The list a new sheet opens on: the folder set's files when the open document
    /// is one of them, else the open document alone.</summary>
    public static CombineList Initial(string? path, IReadOnlyList<string> inSet) =>
        inSet.Count > 0 && (path is null || inSet.Any(f => AppSettings.SamePath(f, path)))
            ? new CombineList(inSet)
            : new CombineList(path is null ? [] : [path]);

    public static bool IsPdf(string path) => Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public static string WithPdfExtension(string path) => IsPdf(path) ? path : path + ".pdf";

    public static string RowText(int index, string path) =>
        (index + 1).ToString(CultureInfo.InvariantCulture) + ". " + Path.GetFileName(path);

    public static string FolderText(string path) => Path.GetFileName(Path.GetDirectoryName(path)) ?? "";

    public bool Contains(string path) => _files.Any(f => AppSettings.SamePath(f, path));

    public string Summary => Count == 1 ? "1 file" : string.Create(CultureInfo.InvariantCulture, $"{Count} files");

    /// <summary>Why Combine is off, or null when it can run.</summary>
    public string? Problem =>
        Count < 2 ? "Add at least two files to combine."
        : _files.FirstOrDefault(f => !IsPdf(f)) is { } other ? Path.GetFileName(other) + " isn't a PDF."
        : null;

    public bool CanCombine => Problem is null;

    /// <summary>Inserts the files at a row, clamped into the list; how many went in.</summary>
    public int Insert(IEnumerable<string> files, int at)
    {
        var list = files.ToList();
        _files.InsertRange(Math.Clamp(at, 0, Count), list);
        return list.Count;
    }

    public void Remove(IReadOnlyList<int> rows)
    {
        foreach (var row in rows.Where(r => r >= 0 && r < Count).Distinct().OrderDescending())
            _files.RemoveAt(row);
    }

    /// <summary>Moves the rows one step up (-1) or down (+1) together; their new rows, or null
    /// when one of them is already at the edge.</summary>
    public IReadOnlyList<int>? Nudge(IReadOnlyList<int> rows, int delta)
    {
        if (rows.Count == 0) return null;
        var sorted = rows.Distinct().Order().ToList();
        if (sorted[0] + delta < 0 || sorted[^1] + delta >= Count) return null;
        return Move(sorted, delta < 0 ? sorted[0] + delta : sorted[^1] + delta + 1);
    }

    /// <summary>Moves the rows, in their order, into the gap before row <paramref name="gap"/>
    /// (the list's count is the end); their new rows.</summary>
    public IReadOnlyList<int> Move(IReadOnlyList<int> rows, int gap)
    {
        var sorted = rows.Where(r => r >= 0 && r < Count).Distinct().Order().ToList();
        var moving = sorted.Select(r => _files[r]).ToList();
        var at = Math.Clamp(gap, 0, Count) - sorted.Count(r => r < gap);
        Remove(sorted);
        _files.InsertRange(at, moving);
        return Enumerable.Range(at, moving.Count).ToList();
    }

    /// <summary>Adds the open documents not yet listed, after the last selected row or at the
    /// end; their rows.</summary>
    public IReadOnlyList<int> AddOpen(IReadOnlyList<string> paths, IReadOnlyList<int> selected)
    {
        var fresh = paths.Where(p => !Contains(p)).ToList();
        var at = selected.Count > 0 ? selected.Max() + 1 : Count;
        var count = Insert(fresh, at);
        return Enumerable.Range(Math.Clamp(at, 0, Count), count).ToList();
    }

    /// <summary>Replaces the list with the folder set's files.</summary>
    public void UseSet(IReadOnlyList<string> setFiles)
    {
        _files.Clear();
        _files.AddRange(setFiles);
    }

    public string? MissingProblem(Func<string, bool> exists)
    {
        var missing = _files.Where(f => !exists(f)).Select(Path.GetFileName).ToList();
        return missing.Count switch
        {
            0 => null,
            1 => missing[0] + " is no longer there. Remove it from the list, or put it back.",
            _ => string.Join(", ", missing) + " are no longer there. Remove them from the list, or put them back.",
        };
    }

    /// <summary>The listed files that have unsaved changes in an open window.</summary>
    public IReadOnlyList<string> Unsaved(IReadOnlyList<string> dirty) =>
        _files.Where(f => dirty.Any(d => AppSettings.SamePath(d, f))).Distinct().ToList();

    public string? SuggestedFolder => Count > 0 ? Path.GetDirectoryName(_files[0]) : null;

    public string SuggestedName => Count > 0 ? Path.GetFileNameWithoutExtension(_files[0]) + " combined.pdf" : "Combined.pdf";

    /// <summary>Refuses a target that is one of the files being combined.</summary>
    public string? NameProblem(string target) =>
        Contains(target) ? Path.GetFileName(target) + " is one of the files being combined. Choose another name." : null;
}
