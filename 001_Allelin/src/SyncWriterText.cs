namespace Allelin;

/// <summary>The status notes for the sync writer's messages.</summary>
internal static class SyncWriterText
{
    public static string Written(string label) => $"{label} saved the file";

    public static string Saved(string? writer) => writer is null ? "Saved with the project's latest" : $"Saved with {writer}'s latest";

    /// <summary>"New issue uploaded: A-101 → 12 sheets"; null when the issue carried no sheets.</summary>
    public static string? Issue(SyncIssue issue, string arrow) =>
        issue.Sheets == 0 ? null
        : "New issue uploaded" + (issue.Label is { } l ? $": {l} {arrow} " : ": ") + (issue.Sheets == 1 ? "1 sheet" : $"{issue.Sheets} sheets");

    public static string? Imported(int imported) =>
        imported switch { 0 => null, 1 => "1 markup came in from another writer", _ => $"{imported} markups came in from other writers" };
}
