namespace Allelin;

/// <summary>What the Overlay Pages dialog knows of the documents: the open one (its name, path and sheet
/// titles), the other files overlaid before (shared by every window), and how many sheets each of those
/// has, learned as files are chosen.</summary>
internal sealed class OverlayContext
{
    private readonly IReadOnlyList<string> _thisSheets;
    private readonly OverlayFileList _files;
    private readonly Dictionary<string, int> _counts;

    public OverlayContext(string thisName, string? thisPath, IReadOnlyList<string> thisSheets,
        OverlayFileList files, Dictionary<string, int> counts)
    {
        ThisName = thisName;
        ThisPath = thisPath;
        _thisSheets = thisSheets;
        _files = files;
        _counts = counts;
    }

    public string ThisName { get; }

    public string? ThisPath { get; }

    public int SheetCount => _thisSheets.Count;

    /// <summary>The other files, in the order they were first chosen.</summary>
    public IReadOnlyList<string> Others => _files.Others(ThisPath);

    public bool IsThisDocument(string path) => ThisPath != null && AppSettings.SamePath(path, ThisPath);

    /// <summary>The sheet titles of a file (null: the open document); "Sheet n" for another file, whose
    /// sheets are only counted.</summary>
    public IReadOnlyList<string> SheetItems(string? file)
        => file == null || IsThisDocument(file) ? _thisSheets
            : Enumerable.Range(1, _counts.TryGetValue(file, out var n) ? n : 1).Select(i => $"Sheet {i}").ToList();

    /// <summary>Keeps a newly chosen file and its count of sheets.</summary>
    public void Learn(string path, int count)
    {
        _counts[path] = Math.Max(1, count);
        _files.Add(path);
    }
}
