using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// The stamp picker: the stamps it offers (the recent ones, the library's, the user's own from the
/// Tool Chest), a key naming each ("lib:" or "mine:" and its name), the one last used, stepping
/// with <c>[</c> and <c>]</c>, and the recent list kept in the settings.
/// </summary>
internal static class StampPicker
{
    public const int RecentCount = 6;

    /// <summary>The stamps the picker lists, in its sections.</summary>
    public sealed record StampChoices(IReadOnlyList<ToolPreset> Recent, IReadOnlyList<ToolPreset> Library, IReadOnlyList<ToolPreset> Mine);

    /// <summary>A stamp's key: where it comes from and its name.</summary>
    public static string Key(ToolPreset preset) =>
        (Stamps.Library.Contains(preset) ? "lib:" : "mine:") + preset.Name;

    /// <summary>The user's own stamps, from the Tool Chest's entries.</summary>
    public static List<ToolPreset> Mine(IReadOnlyList<string> entries) => Stamps.Custom(entries).Select(c => c.Preset).ToList();

    private static List<ToolPreset> Every(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine) =>
        library.Concat(mine).ToList();

    /// <summary>The most recent stamp that is still there; null when none is.</summary>
    public static ToolPreset? LastUsed(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine, IReadOnlyList<string> recent)
    {
        var every = Every(library, mine);
        return recent.Select(key => every.FirstOrDefault(p => Key(p) == key)).FirstOrDefault(p => p is not null);
    }

    /// <summary>The stamp after (dir &gt; 0) or before the one keyed, wrapping at the ends; the first or last when none is keyed.</summary>
    public static ToolPreset? Step(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine, string? key, int dir)
    {
        var every = Every(library, mine);
        if (every.Count == 0) return null;
        int at = key is null ? -1 : every.FindIndex(p => Key(p) == key);
        if (at < 0) return dir >= 0 ? every[0] : every[^1];
        return every[((at + Math.Sign(dir)) % every.Count + every.Count) % every.Count];
    }

    /// <summary>The recent keys with this one first, each once, at most <see cref="RecentCount"/>.</summary>
    public static List<string> Remember(IReadOnlyList<string> recent, string key) =>
        new[] { key }.Concat(recent.Where(k => k != key)).Take(RecentCount).ToList();

    /// <summary>What the picker lists: the recent stamps that are still there, the library, the user's own.</summary>
    public static StampChoices Choices(IReadOnlyList<ToolPreset> library, IReadOnlyList<ToolPreset> mine, IReadOnlyList<string> recent)
    {
        var every = Every(library, mine);
        var recentStamps = recent.Select(key => every.FirstOrDefault(p => Key(p) == key)).OfType<ToolPreset>().ToList();
        return new StampChoices(recentStamps, library, mine);
    }

    /// <summary>The keys that step through the stamps, as the shortcut settings have them ("[" and "]" unless changed).</summary>
    public static (string Previous, string Next) PageKeys(KeyCatalog catalog, IReadOnlyDictionary<string, string>? map)
    {
        string KeyOf(string id, string fallback) =>
            catalog.Commands.FirstOrDefault(c => c.Id == id) is { } c && catalog.Effective(c, map) is { } k ? k.Spec : fallback;
        return (KeyOf("tools.previousStamp", "["), KeyOf("tools.nextStamp", "]"));
    }
}
