namespace Allelin;

/// <summary>One drawing tool as the toolbar, the palette and the menus show it: its name (the
/// page's), title, text glyph, group, whether the free edition has it, its Tool menu text, and
/// its single key (a letter with Shift or Alt, 0 for none).</summary>
internal sealed record ToolInfo(string Name, string Title, string Glyph, ToolGroup Group, bool Free, string MenuText)
{
    public char Letter { get; init; }
    public bool Shift { get; init; }
    public bool Alt { get; init; }
    /// <summary>Whether using it makes a markup (calibrating, say, makes none).</summary>
    public bool Creates { get; init; } = true;

    /// <summary>The key as the tips show it: "R", "Shift+R"; "" for none.</summary>
    public string Key => Letter == 0 ? "" : (Shift ? "Shift+" : "") + (Alt ? "Alt+" : "") + char.ToUpperInvariant(Letter);
}
