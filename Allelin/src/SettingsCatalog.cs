/*
 * Lists the settings the Command Palette offers, and matches one of them to a widget by its title.
 * Each entry with an On reader is a switch. The Settings window shows only the switches whose
 * title also has a setter there, so a title changed here must be changed in that table too. Pick
 * returns the widget of the first candidate whose title Same accepts, and null when none does.
 */
namespace Allelin;

/// <summary>The settings the Command Palette lists, and how the Settings window finds the row
/// (or group) of one.</summary>
internal static class SettingsCatalog
{
    /// <summary>
    /// The property builds a new list on each read. Entries without On, such as Reset Tips or
    /// Default scale, are rows or groups the palette can point to, but they are not switches.
    /// </summary>
    public static IReadOnlyList<SettingEntry> Shown =>
    [
        new("Appearance", SettingsPane.General, "Appearance"),
        new("Panel rows", SettingsPane.General, "Panels"),
        new("Right column", SettingsPane.General, "Panels"),
        new("Sheets strip", SettingsPane.General, "Panels"),
        new("Show the Sheets strip when a document opens", SettingsPane.General, "Panels", () => AppSettings.SheetsOnOpen),
        new("Mouse and touchpad", SettingsPane.General, "Mouse and touchpad"),
        new("Markups", SettingsPane.General, "Markups"),
        new("Default scale", SettingsPane.General, "Markups"),
        new("Autosave", SettingsPane.General, "Documents and updates"),
        new("Compact files", SettingsPane.General, "Documents and updates"),
        new("Reopen documents from last session", SettingsPane.General, "Documents and updates", () => AppSettings.ReopenDocuments),
        new("Open documents in tabs", SettingsPane.General, "Documents and updates", () => AppSettings.OpenInTabs),
        new("Automatically check for updates", SettingsPane.General, "Documents and updates", () => AppSettings.AutoCheckUpdates),
        new("Share usage statistics", SettingsPane.General, "Documents and updates", () => AppSettings.ShareUsageStatistics),
        new("Check spelling while typing", SettingsPane.General, "Documents and updates", () => AppSettings.CheckSpelling),
        new("Recognize shapes when the pen holds still", SettingsPane.General, "Documents and updates", () => AppSettings.PenShapes),
        new("Drawing tools stay on after each markup", SettingsPane.General, "Documents and updates", () => AppSettings.ToolsStayOn),
        new("Show animations", SettingsPane.General, "Documents and updates", () => AppSettings.Animations),
        new("Show tips", SettingsPane.General, "Tips", () => AppSettings.ShowTips),
        new("Reset Tips", SettingsPane.General, "Tips"),
        new("Keyboard", SettingsPane.General, "Keyboard"),
        new("Tools", SettingsPane.Tools, "Tools"),
        new("AI Assistants", SettingsPane.AiAssistants, "AI Assistants"),
    ];

    /// <summary>The widget whose title is the setting's (ignoring case and a trailing colon),
    /// the first of them; null when none is.</summary>
    public static T? Pick<T>(SettingEntry at, IEnumerable<(T Widget, string? Title)> candidates) where T : class =>
        candidates.FirstOrDefault(c => Same(c.Title, at.Title)).Widget;

    /// <summary>
    /// Both titles are trimmed and lose any trailing colons, then compared ordinally without case;
    /// a null widget title counts as empty. So "Default Scale:" matches "default scale".
    /// </summary>
    private static bool Same(string? a, string b) =>
        string.Equals((a ?? "").Trim().TrimEnd(':'), b.Trim().TrimEnd(':'), StringComparison.OrdinalIgnoreCase);
}
