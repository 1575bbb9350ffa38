/*
 * Builds the wording the standards' screens show, from the profile's name, its stored standards
 * object and where those standards come from. Each method only formats text; SettingsValue also
 * counts the set and locked items through StandardRules. An empty source name leaves out the
 * "from" part.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The standards' words: the profile editor's page, the editor, the settings' readout and tips.</summary>
internal static class StandardsText
{
    /// <summary>
    /// Three cases in order: no profile chosen, a profile whose standards object is null (it sets
    /// none), and a profile that has standards.
    /// </summary>
    public static string SectionInfo(string? profile, JsonObject? std) =>
        profile == null ? "Choose a profile to see its standards."
        : std == null ? $"“{profile}” sets no standards. Capture this computer's defaults, or edit an item."
        : $"The standards of “{profile}”: locked items are the same on every seat.";

    public static string ApplyToComputer(bool done) => done ? "In Use on This Computer" : "Use on This Computer";

    public const string ApplyToComputerTip =
        "Writes the standards' defaults into this computer's settings and locks what they lock";

    public static string EditTitle(StandardItem item) => "Standard: " + StandardItems.Title(item);

    public static string EditSubtitle(string profile) => $"In the profile “{profile}”";

    /// <summary>
    /// An empty source drops the parenthesis, giving just "Include the standards".
    /// </summary>
    public static string IncludeStandards(string source) =>
        "Include the standards" + (source.Length > 0 ? $" (from “{source}”)" : "");

    public static string PresetsTip(string source) =>
        source.Length > 0 ? $"Presets from the standards of “{source}”" : "Presets from the firm's standards";

    public static string TemplatesTip(string source) =>
        source.Length > 0 ? $"Templates from the standards of “{source}”" : "Templates from the firm's standards";

    /// <summary>The settings' readout: where the standards come from and what they lock.</summary>
    public static string SettingsValue(JsonObject? current, string source)
    {
        // A null standards object reads "None" whatever the source is.
        if (current == null) return "None";
        // Tool styles count as an item only when at least one tool is styled; every other item
        // counts when its entry is not null.
        var items = ((StandardItem[])Enum.GetValues(typeof(StandardItem))).Where(i => i == StandardItem.ToolStyles
            ? StandardRules.StyledTools(current).Count > 0 : StandardRules.Item(current, i) != null).ToList();
        // Only items already counted can be locked, so the locked count never exceeds the item
        // count: five set with two locked gives "From “X”: 5 items, 2 locked".
        var locked = items.Count(i => StandardRules.IsLocked(current, i));
        return $"From “{source}”: {items.Count} items, {locked} locked";
    }

    public static string StampsLockedInfo(string source) =>
        $"The stamps come from the standards of “{source}” and can't be changed here.";

    /// <summary>
    /// A closed list allows only the named subjects; an open one only suggests them.
    /// </summary>
    public static string SubjectsTip(IReadOnlyList<string> subjects, bool closed, string source) =>
        (closed ? "Only these subjects: " : "Suggested subjects: ") + string.Join(", ", subjects)
        + (source.Length > 0 ? $" (standards of “{source}”)" : "");
}
