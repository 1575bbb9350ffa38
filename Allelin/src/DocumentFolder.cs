namespace Allelin;

/// <summary>The folder Open Document Folder reveals: the open document's, else the picture's
/// the window was opened with; none for a cloud document's local copy, an unsaved window, a
/// folder under <c>temp</c>, or a folder that isn't there.</summary>
internal static class DocumentFolder
{
    public static string? Target(string? path, string? picture, bool cloud, string? temp)
    {
        var file = (cloud ? null : path) ?? picture;
        if (file is null || Path.GetDirectoryName(Path.GetFullPath(file)) is not { Length: > 0 } folder) return null;
        if (temp is not null && folder.StartsWith(Path.GetFullPath(temp), StringComparison.Ordinal)) return null;
        return Directory.Exists(folder) ? folder : null;
    }
}
