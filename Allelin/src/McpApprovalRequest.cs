namespace Allelin;

/// <summary>
/// An assistant's request to change a document, as the approval prompt shows it: who asks, the
/// window it names, and the changes, one line each with the sheet they are on.
/// <see cref="CanDraft"/> offers to take the changes as drafts instead.
/// </summary>
internal sealed record McpApprovalRequest(
    string Client, IMcpWindow? Window,
    IReadOnlyList<(string Sheet, string Text, bool Deletes)> Changes,
    bool CanDraft = false, bool DraftDefault = false)
{
    /// <summary>The document's file name, as the prompt names it.</summary>
    public string Document => Window?.FilePath is { Length: > 0 } path ? Path.GetFileName(path) : "this document";
}
