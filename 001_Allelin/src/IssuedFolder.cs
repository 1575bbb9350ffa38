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

    /// <summary>Whether the document's own folder is an issued folder.</summary>
    public static bool Holds(string documentPath) =>
        Path.GetDirectoryName(Path.GetFullPath(documentPath)) is { } folder && IsIssued(Path.GetFileName(folder));
}
