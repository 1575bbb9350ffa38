namespace Allelin;

/// <summary>The other files overlaid in this session, across windows, in the order they were first chosen.</summary>
internal sealed class OverlayFileList
{
    private readonly List<string> _files = [];

    /// <summary>The files other than <paramref name="thisPath"/>.</summary>
    public IReadOnlyList<string> Others(string? thisPath)
        => _files.Where(f => thisPath == null || !AppSettings.SamePath(f, thisPath)).ToList();

    public void Add(string path)
    {
        if (!_files.Any(f => AppSettings.SamePath(f, path))) _files.Add(path);
    }
}
