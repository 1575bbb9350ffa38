namespace Allelin;

/// <summary>A table column as the saved layout keeps it: its width and whether it is hidden.</summary>
internal sealed record MarkupsTableColumnState(string Id, int Width, bool Hidden);
