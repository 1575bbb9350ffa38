namespace Allelin;

/// <summary>One section of the shortcuts overlay and page: a menu's name and its shortcuts.</summary>
internal sealed record ShortcutGroup(string Name, IReadOnlyList<MenuShortcut> Items);
