namespace Allelin;

/// <summary>The page's current sheet: its index, how many sheets there are, and its label.</summary>
internal sealed record PageShown(int Index, int Count, string Label);
