using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Snapping while drawing: the sources of snap targets (each on or off, all known keys present),
/// the status band's button, and the call that tells the page.</summary>
internal static class SnapModel
{
    /// <summary>The sources, in the menu's order: the key kept in the settings, the title shown.</summary>
    public static readonly IReadOnlyList<(string Key, string Title)> Sources =
    [
        ("endpoints", "Endpoints"), ("midpoints", "Midpoints"), ("intersections", "Intersections"),
        ("markups", "Markups"), ("drawing", "Drawing Lines"), ("grid", "Grid"),
    ];

    public const string BandSourcesTooltip = "Snap: what the pointer snaps to while drawing (hold Ctrl to draw free)";

    /// <summary>Every source with its setting; a source never set is on.</summary>
    public static IReadOnlyDictionary<string, bool> Normalize(IReadOnlyDictionary<string, bool>? stored)
        => Sources.ToDictionary(s => s.Key, s => stored == null || !stored.TryGetValue(s.Key, out var on) || on);

    /// <summary>The sources with one turned over.</summary>
    public static IReadOnlyDictionary<string, bool> Toggled(IReadOnlyDictionary<string, bool> sources, string key)
    {
        var all = Normalize(sources).ToDictionary(p => p.Key, p => p.Value);
        if (all.ContainsKey(key)) all[key] = !all[key];
        return all;
    }

    /// <summary>What the band's button says: off, or the sources on.</summary>
    public static string Value(bool snap, IReadOnlyDictionary<string, bool> sources)
    {
        if (!snap) return "Off";
        var on = Sources.Where(s => Normalize(sources)[s.Key]).Select(s => s.Title).ToList();
        return on.Count == 0 ? "On, no sources" : on.Count == Sources.Count ? "On, all sources" : "On: " + string.Join(", ", on);
    }

    /// <summary>The band shows the button only where snapping can be used.</summary>
    public static bool BandVisible(bool pro) => pro;

    /// <summary>A Snap menu, as the Linux one lists it: the master toggle (key "", the status band's menu only),
    /// the sources, then the hint; outside the paid edition nothing takes a click.</summary>
    public static IReadOnlyList<(SnapItemKind Kind, string Title, string Key, bool Checked, bool Enabled, string Tip, string Keys)> Items(
        bool master, bool snap, IReadOnlyDictionary<string, bool> sources, bool pro)
    {
        var tip = pro ? "" : "Buy Allelin PDF to use this";
        var items = new List<(SnapItemKind Kind, string Title, string Key, bool Checked, bool Enabled, string Tip, string Keys)>();
        if (master) items.AddRange([(SnapItemKind.Master, "Snap", "", snap, pro, tip, "Ctrl+Alt+N"), (SnapItemKind.Separator, "", "", false, false, "", "")]);
        items.AddRange(Sources.Select(s => (SnapItemKind.Source, s.Title, s.Key, Normalize(sources)[s.Key], pro, tip, "")));
        items.AddRange([(SnapItemKind.Separator, "", "", false, false, "", ""), (SnapItemKind.Hint, "Hold Ctrl to Draw Free", "", false, false, "", "")]);
        return items;
    }

    /// <summary>The script that sets snapping and its sources.</summary>
    public static string Script(bool snap, IReadOnlyDictionary<string, bool> sources) => "window.allelin." + Call(snap, sources);

    /// <summary>The call (under window.allelin) that sets snapping and its sources.</summary>
    public static string Call(bool snap, IReadOnlyDictionary<string, bool> sources)
    {
        var o = new JsonObject { ["on"] = snap };
        var kinds = new JsonObject();
        foreach (var (key, on) in Normalize(sources)) kinds[key] = on;
        o["sources"] = kinds;
        return $"setSnap({o.ToJsonString()})";
    }
}
