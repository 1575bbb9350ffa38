namespace Allelin;

/// <summary>The approval prompt's words for a request, free of widgets: its title and summary, the
/// change rows (at most <see cref="Shown"/>, then a "more" line), the undo line and the draft box.</summary>
internal sealed class McpApprovalView(McpApprovalRequest request)
{
    public const int Shown = 50;

    public string Title => $"Allow {Who} to change “{request.Document}”?";

    public string Summary => request.Changes.Count == 1
        ? $"{Who} asks to make one change."
        : $"{Who} asks to make {request.Changes.Count} changes.";

    public string ListName => "Changes";

    public IReadOnlyList<(string Label, string Text)> Rows =>
        [.. request.Changes.Take(Shown).Select(c => (c.Sheet, c.Text))];

    public IReadOnlyList<bool> RowDeletes => [.. request.Changes.Take(Shown).Select(c => c.Deletes)];

    public string? More => request.Changes.Count > Shown ? $"…and {request.Changes.Count - Shown} more" : null;

    public string MoreAccessibleName => $"{request.Changes.Count - Shown} more changes not listed";

    public string UndoLine => "Allowed changes can be undone with Edit ▸ Undo.";

    public string? DraftBox => request.CanDraft ? "Add them as drafts for review" : null;

    public bool DraftTicked => request.CanDraft && request.DraftDefault;

    /// <summary>The Allow button says what it does.</summary>
    public static string AllowFor(bool draft) => draft ? "Allow as Drafts" : "Allow";

    string Who => request.Client.Trim() is { Length: > 0 } c ? c : "An AI assistant";
}
