namespace Allelin;

/// <summary>What writing the labels did: the sheets labelled, the sheets that kept a label already set,
/// the sheets with nothing to write, the bookmarks made, and the sheets that failed.</summary>
internal sealed record TitleBlockOutcome(int Labels, int Kept, int Blank, int Bookmarks, int Failed);
