namespace Allelin;

/// <summary>One titled menu-bar item for the command palette: its path, its action and its accelerator.
/// The Windows menu's items carry their own state and <see cref="Run"/> instead of an action name.</summary>
internal sealed record PaletteMenuItem(string Title, string? Action, string? Accel)
{
    public PaletteMenuItem(IReadOnlyList<string> path, string label, string keys, bool enabled, bool @checked, string id, Action run)
        : this(string.Join("  ›  ", [.. path, label]), null, keys) => (Enabled, Checked, Id, Run) = (enabled, @checked, id, run);

    public bool Enabled { get; init; } = true;
    public bool Checked { get; init; }
    public string? Id { get; init; }
    public Action? Run { get; init; }
}
