namespace Allelin;

/// <summary>A report written to its own folder: its id, the folder, the draft it came from and the files in it.</summary>
internal sealed record WrittenReport(string Id, string Folder, BugReportDraft Draft, IReadOnlyList<string> Files);
