namespace Allelin;

/// <summary>
/// One card of the Welcome window and one line of File ▸ Open Recent: a document or a set (a
/// folder opened as one), when it was last opened, and what its last opening counted — sheets
/// (files, for a set), markups, and the first sheet's number and title.
/// </summary>
internal sealed record RecentItem(string Path, bool IsSet, DateTime Opened = default, int? Count = null,
    int? Markups = null, string? FirstSheet = null)
{
    /// <summary>Whether the file or folder is still there.</summary>
    public bool Exists => IsSet ? Directory.Exists(Path) : File.Exists(Path);

    /// <summary>The folder it is in, the home folder written "~".</summary>
    public string Folder
    {
        get
        {
            var parent = RecentsStore.Parent(Path);
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return home.Length > 0 && parent.StartsWith(home, StringComparison.Ordinal) ? "~" + parent[home.Length..] : parent;
        }
    }
}
