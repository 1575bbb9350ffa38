namespace Allelin;

/// <summary>Sheets copied with Copy Sheets: the file they were written to, how many, their
/// labels and titles (null where a sheet has none), and the document they came from (its name
/// without extension, "" when unsaved, and its folder).</summary>
internal sealed record CopiedSheets(
    string File, int Count, IReadOnlyList<string?> Labels, IReadOnlyList<string?> Titles,
    string Source, string? Folder);
