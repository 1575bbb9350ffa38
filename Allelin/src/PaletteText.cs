namespace Allelin;

/// <summary>The Command Palette's words and its card's place over the window.</summary>
internal static class PaletteText
{
    /// <summary>The hint strip: keys and what they do; the last three are the scope prefixes.</summary>
    public static readonly IReadOnlyList<(string Key, string Explanation)> Hints =
    [
        ("↑↓", "move"), ("↵", "run"), ("Esc", "close"), (">", "sheets"), ("@", "tools"), ("#", "markups"),
    ];

    /// <summary>A section's caption.</summary>
    public static string KindTitle(PaletteKind kind) => kind switch
    {
        PaletteKind.Recent => "Recently Run",
        PaletteKind.Menu => "Commands",
        PaletteKind.Setting => "Settings",
        PaletteKind.Tool => "Tools",
        PaletteKind.Sheet => "Sheets",
        PaletteKind.Stamp => "Stamps",
        _ => "Markups",
    };

    /// <summary>The card's width: 640, or the window less 32 a side when narrower (never under 280).</summary>
    public static int CardWidth(int windowWidth) => Math.Max(280, Math.Min(640, windowWidth - 64));

    /// <summary>The card's top margin: a sixth of the window's height, 24 to 120.</summary>
    public static int Top(int windowHeight) => Math.Clamp(windowHeight / 6, 24, 120);
}
