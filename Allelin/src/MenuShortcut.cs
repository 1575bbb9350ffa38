namespace Allelin;

/// <summary>One accelerator the menus show: its top-level menu, its title, its keys as shown,
/// and whether it is a tool row.</summary>
internal sealed record MenuShortcut(string Menu, string Title, string Keys, bool IsTool)
{
    /// <summary>The keys as a screen reader says them.</summary>
    public string Spoken => KeyText.Spoken(Keys);
}
