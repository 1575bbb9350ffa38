using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Project Tools: tools shared with everyone in a document's sync project. The page reports them
/// (<c>{ type: 'projectTools', server, project, tools: [entry, …] }</c>), they are cached per server
/// and project for the next connection, and the Tool Chest manager shares and removes them through
/// window.allelin.projectTools.share(arg) / remove(arg).
/// </summary>
internal static class ProjectTools
{
    public static ProjectToolsState Parse(JsonElement m)
    {
        var tools = new List<ToolPreset>();
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("tools", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var t in list.EnumerateArray())
                if (ToolPreset.Parse(t.ValueKind == JsonValueKind.String ? t.GetString() : t.GetRawText()) is { } preset) tools.Add(preset);
        return new ProjectToolsState(PageMessage.Str(m, "server"), PageMessage.Str(m, "project"), tools);
    }

    /// <summary>The cache's key for a project on a server.</summary>
    public static string CacheKey(string server, string project) => server.Trim().TrimEnd('/').ToLowerInvariant() + "|" + project;

    /// <summary>What the cache keeps of a project's tools; null (nothing kept) when it has none.</summary>
    public static JsonObject? CacheEntry(ProjectToolsState state) => state.Tools.Count == 0 ? null : new JsonObject
    {
        ["tools"] = new JsonArray(state.Tools.Select(t => JsonNode.Parse(t.Json)).ToArray()),
    };

    /// <summary>A shared tool as the menus name it: with its set when it has one.</summary>
    public static string Label(ToolPreset preset) => preset.Set.Length > 0 ? $"{preset.Name} ({preset.Set})" : preset.Name;

    /// <summary>What Share shares: the selected tool, else every tool of the selected set.</summary>
    public static List<JsonObject> ShareEntries(ChestSet? set, ChestTool? tool) =>
        set is null ? [] : tool is not null
            ? ChestEditor.ExportEntries(set).Where((_, i) => ReferenceEquals(set.Tools[i], tool)).ToList()
            : ChestEditor.ExportEntries(set).ToList();

    public static string ShareLabel(string? target) => target is null ? "Share with Project…" : $"Share “{target}” with Project…";

    public static string ShareTitle(IReadOnlyList<JsonObject> entries, string project)
    {
        string what = entries.Count == 1 && entries[0]["name"] is JsonValue v && v.TryGetValue(out string? name) ? $"“{name}”" : $"{entries.Count} tools";
        return project.Length > 0 ? $"Share {what} with “{project}”?" : $"Share {what} with the project?";
    }

    public static JsonObject ShareArgs(IEnumerable<JsonObject> entries) =>
        new() { ["arg"] = new JsonArray(entries.Select(e => (JsonNode)e.DeepClone()).ToArray()) };

    public static JsonObject RemoveArgs(ToolPreset preset) =>
        new() { ["arg"] = new JsonObject { ["name"] = preset.Name, ["set"] = preset.Set } };

    /// <summary>Remove All carries the count the menu showed, so tools shared meanwhile aren't removed unseen.</summary>
    public static JsonObject RemoveAllArgs(int count) => new() { ["arg"] = new JsonObject { ["all"] = true, ["count"] = count } };
}
