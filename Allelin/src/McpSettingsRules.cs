using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The AI assistants settings' values and titles, and how an organisation's standard item
/// (<c>aiAssistants</c>: <c>{ locked, mode, pictures, folders, changes }</c>) answers them.
/// </summary>
internal static class McpSettingsRules
{
    /// <summary>Off, read only, read and propose changes; in the order of <see cref="ModeTitles"/>.</summary>
    public static readonly IReadOnlyList<string> Modes = ["off", "read", "write"];
    public static readonly string[] ModeTitles = ["Off", "Read only", "Read and propose changes"];

    /// <summary>Ask each time, collect in a draft; in the order of <see cref="ChangesTitles"/>.</summary>
    public static readonly IReadOnlyList<string> ChangesValues = ["ask", "draft"];
    public static readonly string[] ChangesTitles = ["Ask each time", "Collect in a draft"];

    /// <summary>An unknown or missing mode is off.</summary>
    public static string NormalizeMode(string? mode) =>
        mode?.Trim().ToLowerInvariant() is { } m && Modes.Contains(m) ? m : "off";

    public static string NormalizeChanges(string? changes) =>
        changes?.Trim().ToLowerInvariant() == "draft" ? "draft" : "ask";

    public static bool IsLocked(JsonObject? item) =>
        item?["locked"] is JsonValue v && v.TryGetValue(out bool locked) && locked;

    public static string StandardMode(JsonObject item) => NormalizeMode(Text(item, "mode"));

    public static bool StandardPictures(JsonObject item) =>
        item["pictures"] is JsonValue v && v.TryGetValue(out bool on) && on;

    public static IReadOnlyList<string> StandardFolders(JsonObject item) =>
        item["folders"] is JsonArray list
            ? list.Select(f => f is JsonValue v && v.TryGetValue(out string? s) ? s : null)
                .OfType<string>().Where(s => s.Trim().Length > 0).ToList()
            : [];

    public static bool StandardChangesToDraft(JsonObject item) => NormalizeChanges(Text(item, "changes")) == "draft";

    /// <summary>Each tool's default look that parses, keyed by tool.</summary>
    public static JsonObject StylesFrom(Func<string, string> toolDefault)
    {
        var styles = new JsonObject();
        foreach (var tool in AppSettings.ToolDefaultTools)
        {
            try
            {
                if (JsonNode.Parse(toolDefault(tool)) is JsonObject style) styles[tool] = style;
            }
            catch (System.Text.Json.JsonException) { }
        }
        return styles;
    }

    /// <summary>The tool chest's entries (one JSON object each) that parse.</summary>
    public static JsonArray PresetsFrom(IEnumerable<string> entries)
    {
        var presets = new JsonArray();
        foreach (var entry in entries)
        {
            try
            {
                if (JsonNode.Parse(entry) is JsonObject preset) presets.Add(preset);
            }
            catch (System.Text.Json.JsonException) { }
        }
        return presets;
    }

    static string? Text(JsonObject item, string key) =>
        item[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
}
