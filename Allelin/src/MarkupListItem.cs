namespace Allelin;

/// <summary>One line of the Markups List: a markup's row, or (with no row) the header of group <see cref="Group"/>.</summary>
internal sealed record MarkupListItem(MarkupRow? Row, int Group)
{
    public bool IsHeader => Row is null;
}
