namespace Allelin;

/// <summary>
/// What the Sheet Index dialog confirms: the rows, whether titles are shown, whether the
/// sheets are reordered, and whether revisions are read.
/// </summary>
internal sealed record SheetIndexChoice(
    IReadOnlyList<IndexRow> Rows, bool Titles, bool Reorder, bool ReadRevisions = false);
