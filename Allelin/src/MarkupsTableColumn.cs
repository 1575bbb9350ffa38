namespace Allelin;

/// <summary>
/// A column the Markups Table can show: its key, heading, default width, whether it is a custom
/// column, its value type ("text", "number", "date"…), the unit its values carry, and whether it
/// comes beyond the list's own columns.
/// </summary>
internal sealed record MarkupsTableColumn(string Id, string Title, int Width, bool Custom, string Type, string Unit, bool Extra);
