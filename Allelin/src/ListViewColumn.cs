namespace Allelin;

/// <summary>One column of a saved Markups List view: the column's key and its width in pixels.</summary>
internal sealed record ListViewColumn(string Key, int Width);
