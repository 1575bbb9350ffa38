namespace Allelin;

/// <summary>A named, saved way of showing the Markups List (and its table).</summary>
internal sealed record SavedListView(string Name, ListArrangement Arrangement);
