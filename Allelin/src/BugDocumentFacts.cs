namespace Allelin;

/// <summary>The open document's shape for the diagnostics: never its content.</summary>
internal sealed record BugDocumentFacts(string Name, long? Bytes, int Pages, IReadOnlyList<(double Width, double Height)> PageSizes, bool Unsaved, string? Path);
