/*
 * Groups the standard items under headings in display order and gives each a readable title;
 * Standards.Install uses those titles to name the items a standard locks.
 */
namespace Allelin;

/// <summary>The standards' items as the Standards page lists them, in groups, with their titles.</summary>
internal static class StandardItems
{
    /// <summary>
    /// The order of groups and of items here is the order shown; an item in no group is not listed.
    /// </summary>
    public static readonly IReadOnlyList<(string Group, IReadOnlyList<StandardItem> Items)> Groups =
    [
        ("Markups", [StandardItem.ToolStyles, StandardItem.HotColours, StandardItem.Subjects, StandardItem.Statuses, StandardItem.Author]),
        ("Measuring", [StandardItem.Scale, StandardItem.MeasureFormats]),
        ("Documents", [StandardItem.Headers, StandardItem.Legends]),
        ("Tool Chest", [StandardItem.Stamps, StandardItem.ToolSets]),
    ];

    /// <summary>
    /// A value with no case here falls back to its enum name, so a newly added item still gets a
    /// title instead of throwing.
    /// </summary>
    public static string Title(StandardItem item) => item switch
    {
        StandardItem.ToolStyles => "Tool styles",
        StandardItem.HotColours => "Hot colours",
        StandardItem.Subjects => "Subjects",
        StandardItem.Statuses => "Status values",
        StandardItem.Scale => "Default scale",
        StandardItem.MeasureFormats => "Measurement formats",
        StandardItem.Author => "Author name",
        StandardItem.Headers => "Header and footer presets",
        StandardItem.Legends => "Legend templates",
        StandardItem.Stamps => "Stamps",
        StandardItem.ToolSets => "Tool sets",
        _ => item.ToString(),
    };
}
