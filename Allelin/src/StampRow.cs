namespace Allelin;

/// One card in the page's symbol list: a heading or one catalogued symbol.
internal sealed record StampRow(string Title, ToolPreset Entry, StampRowKind Kind, string Key = "")
{
    /// Headings do not catch the pointer.
    public bool Selectable => Kind != StampRowKind.Header;
}
