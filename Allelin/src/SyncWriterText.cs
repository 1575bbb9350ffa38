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

    /// <summary>How long a note stays in the status band.</summary>
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(8);

    /// <summary>Who writes the file now, after the band's sync status; empty with no writer known.</summary>
    public static string StatusSuffix(SyncWriterState? writer) =>
        writer is null ? ""
        : "\u2003\u2009" + (writer.You ? "You write the file" : $"{writer.Name ?? writer.Client} writes the file")
          + (writer.Held ? ", saving" : "") + (writer.Behind ? ", behind" : "");

    public static string ConflictedBand(string arrow) => $"Conflicted copy beside the file {arrow} Sync";

    public static string RemoveConflictedTitle(int count) =>
        count == 1 ? "Remove the conflicted copy?" : $"Remove {count} conflicted copies?";

    public static string RemoveConflictedBody(IReadOnlyList<string> names, string where) =>
        string.Join("\n", names) + $"\n\nThey never sync; they go to {where}.";
}
