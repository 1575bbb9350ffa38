namespace Allelin;

/// <summary>One titled menu-bar item for the command palette: its path, its action and its accelerator.</summary>
internal sealed record PaletteMenuItem(string Title, string? Action, string? Accel);
