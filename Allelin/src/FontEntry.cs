namespace Allelin;

/// One line the font box shows: a choice, or a separator above the favourites.
internal sealed record FontEntry(string Value, string Title, FontEntryKind Kind)
{
    /// <summary>
    /// Only choices can be picked; the heading is the separator above the favourites.
    /// </summary>
    public bool Selectable => Kind != FontEntryKind.Header;
}
