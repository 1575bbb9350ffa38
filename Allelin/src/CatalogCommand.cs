namespace Allelin;

/// <summary>
/// One command of the shortcuts catalog: its id, where the menus file it ("Edit ▸ Align"), its
/// title, its default keys per platform, the tool it selects (tools only) and whether its key
/// is fixed.
/// </summary>
internal sealed record CatalogCommand(string Id, string Menu, string Title, string Mac, string Win, string? Tool, bool Fixed)
{
    public bool IsTool => Tool != null;

    /// <summary>The title as the menus show it, without mnemonics or trailing dots.</summary>
    public string DisplayTitle => ShortcutCatalog.CleanTitle(Title);

    /// <summary>The top-level menu it is filed under.</summary>
    public string Group => Menu.Split(" ▸ ")[0];

    /// <summary>The row's name in the shortcuts sheet: a submenu item keeps its submenu.</summary>
    public string RowTitle => Menu.Split(" ▸ ") is { Length: > 1 } path ? path[^1] + " ▸ " + DisplayTitle : DisplayTitle;

    /// <summary>The key it has with no override (this program reads the Windows/Linux column).</summary>
    public KeySpec? DefaultKey => KeySpec.Parse(Win);
}
