namespace Allelin;

/// <summary>
/// One thing the Command Palette can find and run: a menu command, a setting, a tool, a stamp, a
/// sheet or a markup. <see cref="Sheet"/> is the sheet's index for sheet rows (its thumbnail),
/// −1 otherwise; <see cref="Glyph"/> names the row's tile ("swatch", "tool:&lt;name&gt;" or an
/// icon name).
/// </summary>
internal sealed record PaletteEntry(PaletteKind Kind, string Id, string Title, string Path, Action? Run)
{
    public string Keys { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public int Sheet { get; init; } = -1;
    public string Glyph { get; init; } = "";
    public string? Stroke { get; init; }
    public string? Fill { get; init; }

    /// <summary>Commands, settings, tools and stamps are listed again under Recently Run;
    /// a document's sheets and markups are not.</summary>
    public bool Remembered => Kind is PaletteKind.Menu or PaletteKind.Setting or PaletteKind.Tool or PaletteKind.Stamp;

    /// <summary>What a screen reader says for the row.</summary>
    public string Spoken => string.Join(", ", new[] { Title, Path, Keys.Length > 0 ? KeyText.Spoken(Keys) : "",
        Checked ? "checked" : "", Enabled ? "" : "not available right now" }.Where(s => s.Length > 0));
}
