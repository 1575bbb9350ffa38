namespace Allelin;

/// <summary>What the Copy/Move Sheet To form chose: the document (an index into the open documents, 0 being
/// this one), whether it is another file instead, the pages to copy onto, and whether to fit the sheet to
/// the page or keep it at real size.</summary>
internal sealed record TraceCopyChoice(int Document, bool AnotherFile, IReadOnlyList<int> Pages, bool Fit, bool RealSize);
