namespace Allelin;

/// <summary>One line of the palette's results: a section caption (its kind and how many it
/// heads) or an entry with the title's matched characters.</summary>
internal sealed record PaletteRow(PaletteKind Kind, int Count, PaletteEntry? Entry, int[] Hits)
{
    public bool IsHeader => Entry is null;

    public static PaletteRow Header(PaletteKind kind, int count) => new(kind, count, null, []);
}
