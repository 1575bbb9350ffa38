namespace Allelin;

/// <summary>One row of a drawing index: whether to apply it, the sheet number, title and revision it lists,
/// and the sheets it matches (indexes into the sheets it was checked against; empty: none, more than one:
/// ambiguous).</summary>
internal sealed record IndexRow(bool Use, string Number, string Title, string Rev, IReadOnlyList<int> Match)
{
    public IndexRow(string number, string title, string rev = "") : this(true, number, title, rev, []) { }
}
