using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Tool Chest as the menus show it: the stored entries (tool presets as JSON, a set's name in
/// "set") read as presets with their place in the store, grouped into the loose ones and the named
/// sets (in the order their first tool was stored), and the words around them.
/// </summary>
internal static class ToolChest
{
    /// <summary>What an empty chest says in place of its tools.</summary>
    public static readonly IReadOnlyList<string> EmptyLines =
    [
        "No saved tools yet.",
        "Select a markup and choose Add Selected Markup to Tool Chest… to keep its tool and look here.",
    ];

    /// <summary>Every stored entry that reads as a preset, with its index in the store.</summary>
    public static List<(int, ToolPreset)> Entries(IReadOnlyList<string> chest)
    {
        var entries = new List<(int, ToolPreset)>();
        for (int i = 0; i < chest.Count; i++)
            if (ToolPreset.Parse(chest[i]) is { } preset) entries.Add((i, preset));
        return entries;
    }

    /// <summary>The entries without a set, and each set's entries under its name, store order kept throughout.</summary>
    public static (List<(int Index, ToolPreset Preset)> Loose, List<(string Set, List<(int Index, ToolPreset Preset)> Presets)> Sets)
        Grouped(IReadOnlyList<(int, ToolPreset)> entries)
    {
        var loose = new List<(int Index, ToolPreset Preset)>();
        var sets = new List<(string Set, List<(int Index, ToolPreset Preset)> Presets)>();
        foreach (var (index, preset) in entries)
        {
            if (preset.Set.Length == 0) { loose.Add((index, preset)); continue; }
            int at = sets.FindIndex(s => s.Set == preset.Set);
            if (at < 0) { sets.Add((preset.Set, new())); at = sets.Count - 1; }
            sets[at].Presets.Add((index, preset));
        }
        return (loose, sets);
    }

    /// <summary>The stored entries less the named set's; entries that don't read keep their place.</summary>
    public static List<string> WithoutSet(IReadOnlyList<string> chest, string set) =>
        chest.Where(json => SetOf(json) != set).ToList();

    private static string? SetOf(string json)
    {
        try
        {
            return JsonNode.Parse(json) is JsonObject o && o["set"] is JsonValue v && v.TryGetValue(out string? s) ? s.Trim() : null;
        }
        catch (JsonException) { return null; }
    }

    public static string RemoveAllIn(string set) => $"Remove All in “{set}”";

    /// <summary>The question asked for a new entry's name.</summary>
    public static string AddPrompt(ToolPreset preset) =>
        $"Name this {Tools.Find(preset.ToolName)?.Title ?? preset.ToolName} tool. It keeps the markup's look and shows under Tools ▸ Tool Chest.";

    /// <summary>The arguments of importToolSet(text, name).</summary>
    public static JsonObject ImportArgs(string text, string name) => new() { ["text"] = text, ["name"] = name };
}
