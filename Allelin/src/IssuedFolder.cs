namespace Allelin;

/// <summary>
/// A folder of issued copies ("Issued", "Issued 2024-05-01", "issued_for_permit"): documents in
/// one are records of what went out, never linked to a project or matched as newer issues.
/// </summary>
internal static class IssuedFolder
{
    public static bool IsIssued(string folderName)
    {
        var name = folderName.Trim();
        return name.StartsWith("issued", StringComparison.OrdinalIgnoreCase)
            && (name.Length == 6 || !char.IsLetterOrDigit(name[6]));
    }

    // The folder StartFolder made for the dialog, until AfterSave sees what was saved.
    private static string? s_made;

    /// <summary>Where the save dialog for a set's issued copy starts: the set's issued folder,
    /// made as "Issued" when the set has none (the set folder itself when it can't be made).</summary>
    public static string StartFolder(string setFolder)
    {
        try
        {
            if (Directory.EnumerateDirectories(setFolder).FirstOrDefault(d => IsIssued(Path.GetFileName(d))) is { } existing)
                return existing;
            var made = Path.Combine(setFolder, "Issued");
            Directory.CreateDirectory(made);
            s_made = made;
            return made;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return setFolder; }
    }

    /// <summary>After the dialog, cancelled (null) or not: the folder made for it goes again when
    /// nothing is to be saved into it.</summary>
    public static void AfterSave(string setFolder, string? target)
    {
        if (s_made is not { } made) return;
        s_made = null;
        if (target != null && AppSettings.SamePath(Path.GetDirectoryName(Path.GetFullPath(target)) ?? "", made)) return;
        try
        {
            if (Directory.Exists(made) && !Directory.EnumerateFileSystemEntries(made).Any()) Directory.Delete(made);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Whether the document's own folder is an issued folder.</summary>
    public static bool Holds(string documentPath) =>
        Path.GetDirectoryName(Path.GetFullPath(documentPath)) is { } folder && IsIssued(Path.GetFileName(folder));
}
