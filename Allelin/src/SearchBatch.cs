namespace Allelin;

/// <summary>The page's "searchResults" message: the hits one file gave for a query, keyed by that file
/// (empty: the open document), with the error when the file couldn't be searched.</summary>
internal sealed record SearchBatch(string Query, string Key, string File, IReadOnlyList<TextHit> Hits, string Error = "");
