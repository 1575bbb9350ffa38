/*
 * Answers the assistants' settings questions, reading each value fresh on every access. When the
 * organisation standard's "aiAssistants" item counts as locked, the mode, pictures, folders and
 * draft choice come from that item; otherwise they come from the person's own AppSettings. The
 * licence, notice flag, author and tool styles and presets always come from the app's own state.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The settings the AI assistants wing reads, as the host asks for them:
/// the person's own choices, or an organisation's when it set a standard.
/// </summary>
internal sealed class McpSettingsView : IMcpSettings
{
    public static JsonObject? LockedItem
    {
        get
        {
            var item = Standards.Current?["aiAssistants"] as JsonObject;
            // An item that is present but not locked yields null, so every property below falls
            // back to the person's settings.
            return McpSettingsRules.IsLocked(item) ? item : null;
        }
    }

    public static bool IsLocked => LockedItem != null;

    public string Mode => LockedItem is { } organisation ? McpSettingsRules.StandardMode(organisation)
        : AppSettings.AiAssistants;

    public bool Pictures => LockedItem is { } organisation
        ? McpSettingsRules.StandardPictures(organisation)
        : AppSettings.AiAssistantsPictures;

    public IReadOnlyList<string> Folders => LockedItem is { } organisation
        ? McpSettingsRules.StandardFolders(organisation)
        : AppSettings.AiAssistantsFolders;

    public bool Licensed => Edition.IsPro;

    public bool NoticeShown
    {
        get => AppSettings.AiAssistantsNotice;
        set => AppSettings.AiAssistantsNotice = value;
    }

    public string AuthorName => AppSettings.Author;

    public bool ChangesToDraft => LockedItem is { } organisation
        ? McpSettingsRules.StandardChangesToDraft(organisation)
        : AppSettings.AiAssistantsChanges == "draft";

    public JsonObject ToolStyles() => McpSettingsRules.StylesFrom(AppSettings.ToolDefault);

    public JsonArray ToolPresets() => McpSettingsRules.PresetsFrom(AppSettings.ToolChestEntries);
}
