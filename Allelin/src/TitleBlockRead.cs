namespace Allelin;

/// <summary>What reading the title blocks found: the rows, how many sheets there are, and how many
/// bookmarks the document already has.</summary>
internal sealed record TitleBlockRead(IReadOnlyList<TitleBlockRow> Rows, int Count, int Bookmarks);
