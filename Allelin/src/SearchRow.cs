namespace Allelin;

/// <summary>One row of the search results list: a file heading, a sheet heading (each with its count of
/// hits), or a hit (<see cref="Hit"/>, its index in the search's hits; -1 for a heading).</summary>
internal sealed record SearchRow(SearchRowKind Kind, string Title, int Count, int Hit = -1, string Key = "");
