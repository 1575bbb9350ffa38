namespace Allelin;

/// <summary>A new issue the page uploaded for this document: its label, how many sheets it carried,
/// and whether it can still be undone from this computer.</summary>
internal sealed record SyncIssue(string? Label, int Sheets, bool Undo);
