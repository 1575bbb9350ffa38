namespace Allelin;

/// <summary>The page's "sheetLabels" message: the sheets' labels by page (null: the page number again), and
/// their titles when the page read them.</summary>
internal sealed record SheetLabelUpdate(IReadOnlyDictionary<int, string?> Labels, IReadOnlyDictionary<int, string>? Titles);
