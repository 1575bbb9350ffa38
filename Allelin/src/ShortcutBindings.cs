using System.Text.Json.Nodes;
using Gdk;
using Gio;
using Gtk;
using Application = Gtk.Application;
using Button = Gtk.Button;
using Grid = Gtk.Grid;
using Revealer = Gtk.Revealer;
using ToggleButton = Gtk.ToggleButton;
using Widget = Gtk.Widget;

namespace Allelin;

/// <summary>
/// Keyboard shortcut overrides for catalog commands: controls register their action and label
/// here, and get the catalog command's current key as their accelerator. The map is cleaned and
/// tool keys set when the settings first load.
/// </summary>
internal static class ShortcutBindings
{
    /// <summary>
    /// Registered action name to its label. A later registration of the same action replaces the
    /// label.
    /// </summary>
    private static readonly Dictionary<string, string> Seen = new(StringComparer.Ordinal);
    private static readonly ShortcutTips Tips = new();
    private static IReadOnlyDictionary<string, string>? _map;
    private static Dictionary<string, List<CatalogCommand>>? _byTitle;

    public static IReadOnlyDictionary<string, string> Map
    {
        get
        {
            // Built on first read and kept until Refresh. The tool keys and title index are set as
            // part of that build.
            if (_map != null) return _map;
            var catalog = KeyCatalog.Shared;
            _map = catalog.Clean(AppSettings.ShortcutOverrides);
            Tools.SetKeys(catalog.ToolKeys(_map));
            Tools.SetStampStepKeys(StampPicker.PageKeys(catalog, _map));
            // Command titles, lower-cased; duplicates are ambiguous and stay unbound.
            _byTitle = catalog.Commands.Where(c => !c.IsTool)
                .GroupBy(c => c.DisplayTitle.ToLowerInvariant(), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            return _map;
        }
    }

    public static void Refresh()
    {
        _map = null;
        // The map is rebuilt at once so the tool keys and titles change now, not at the next read.
        _ = Map;
    }

    public static CatalogCommand? Find(string label)
    {
        // TitleKey reads Map first, and that fills _byTitle before it is used below.
        var title = TitleKey(label);
        return _byTitle!.TryGetValue(title, out var hits) && hits.Count == 1 ? hits[0] : null;
    }

    /// <summary>A label's catalog title key: cleaned and lower-cased, with known aliases folded.</summary>
    private static string TitleKey(string label)
    {
        _ = Map;
        var title = ShortcutCatalog.CleanTitle(label).ToLowerInvariant();
        // Settings is known today as "Options" and as "Preferences" (the HIG's spelling).
        if (title is "options" or "preferences") title = "settings";
        // For example, "dock layers" becomes "pop out layers"; [5..] drops "dock ".
        if (title.StartsWith("dock ", StringComparison.Ordinal))
            title = "pop out " + title[5..];
        return title;
    }

    /// <summary>A catalog command by its registered action name or label - by the name first,
    /// so controls that share a label still resolve to their own command.</summary>
    private static CatalogCommand? CommandOf(string action, string label) =>
        ActionIds.TryGetValue(action, out var id) && KeyCatalog.Shared.Command(id) is { } byAction
            ? byAction : Find(label);

    /// <summary>The catalog id of an action: through its registered label when it has been seen,
    /// else through the known action names.</summary>
    public static string? CommandId(string action)
    {
        // A registered label lets CommandOf fall back to a title lookup. An unseen action resolves
        // only through ActionIds.
        if (Seen.TryGetValue(action, out var label))
            return CommandOf(action, label)?.Id;
        return ActionIds.TryGetValue(action, out var id) ? id : null;
    }

    public static bool IsCatalogTitle(string label) => TitleKey(label) is var title && _byTitle!.ContainsKey(title);

    /// <summary>The GTK accelerator for a control: its command's key when the map has one,
    /// else the accelerator passed in. Records the control's action and label.</summary>
    public static string? AccelFor(string label, string action, string? accel)
    {
        // Detailed names in GIO's "name::target" form keep the accelerator passed in and are not
        // recorded.
        if (action.Contains("::", StringComparison.Ordinal)) return accel;
        Seen[action] = label;
        var map = Map;
        // With no overrides there is nothing to look up, so the accelerator passed in stands.
        if (map.Count == 0) return accel;
        var cmd = CommandOf(action, label);
        // Fixed commands keep the accelerator passed in. A key that doesn't parse gives null
        // rather than that accelerator.
        return cmd is { Fixed: false } && map.TryGetValue(cmd.Id, out var key)
            ? KeySpec.Parse(key)?.GtkAccel : accel;
    }

    /// <summary>Actions seen this session whose commands currently have keys, mapped to their
    /// GTK accelerator.</summary>
    public static Dictionary<string, string?> ActionKeys()
    {
        var keys = new Dictionary<string, string?>(StringComparer.Ordinal);
        var map = Map;
        if (map.Count == 0) return keys;
        foreach (var (action, label) in Seen)
        {
            var cmd = CommandOf(action, label);
            if (cmd is not { Fixed: false } || !map.TryGetValue(cmd.Id, out var key)) continue;
            // The value is null when the key doesn't parse.
            keys[action] = KeySpec.Parse(key)?.GtkAccel;
        }

        return keys;
    }

    /// <summary>The catalog commands (by id) registered this session.</summary>
    public static IReadOnlyList<string> Available() => [.. Seen
        .Select(s => CommandOf(s.Key, s.Value)).OfType<CatalogCommand>().Select(c => c.Id).Distinct()];

    /// <summary>Tool keys by title, for the key tips.</summary>
    public static IReadOnlyDictionary<string, string> TipKeys() => Tips.KeysByTitle(KeyCatalog.Shared, Map);

    // Registered action names → catalog command ids.
    private static readonly Dictionary<string, string> ActionIds = new(StringComparer.Ordinal)
    {
        // File
        ["revert"] = "file.revert",
        ["export-csv"] = "file.exportCsv",
        ["export-flattened"] = "file.exportFlattenedCopy",
        ["send-to-client"] = "file.sendToClient",
        ["presentation"] = "view.presentation",
        ["export-summary"] = "file.exportSummary",
        ["slip-sheet-set"] = "file.slipSheetSetFromFolder",
        // View
        ["next-sheet"] = "view.nextSheet",
        ["prev-sheet"] = "view.previousSheet",
        ["show-links"] = "view.showLinks",
        ["show-spaces"] = "view.showSpaces",
        ["show-collaborators"] = "view.showCollaborators",
        ["thumbnails-larger"] = "view.sheets.largerThumbnails",
        ["thumbnails-smaller"] = "view.sheets.smallerThumbnails",
        ["dock-all-panels"] = "view.dockAllPanels",
        ["compare-with"] = "view.compareWith",
        ["compare-documents"] = "view.compareDocuments",
        ["overlay-pages"] = "view.overlayPages",
        ["compare-prev"] = "view.comparePreviousSheet",
        ["compare-next"] = "view.compareNextSheet",
        ["compare-stop"] = "view.stopComparing",
        ["trace-panel"] = "view.tracePaperPanel",
        ["trace-add"] = "view.addTracePaper",
        ["trace-clip"] = "view.clipTraceToRegion",
        ["trace-show-all"] = "view.showAllTrace",
        ["trace-in-exports"] = "view.includeTraceInExports",
        ["scale-ruler"] = "view.scaleRuler",
        ["ruler-constrain"] = "view.rulerConstrain",
        ["triangle"] = "view.triangle",
        ["protractor"] = "view.protractor",
        ["guides-1pt"] = "view.guidesOnePoint",
        ["guides-2pt"] = "view.guidesTwoPoint",
        ["guides-3pt"] = "view.guidesThreePoint",
        ["guides-iso"] = "view.guidesIsometric",
        ["guides-tri"] = "view.guidesTriangle",
        ["guides-keep"] = "view.guidesKeep",
        ["guides-reset"] = "view.guidesReset",
        ["guides-add-markups"] = "view.guidesAddMarkups",
        ["layers-panel"] = "view.layersPanel",
        ["layer-new"] = "view.newLayer",
        // Format
        ["edit-text-bold"] = "format.bold",
        ["edit-text-italic"] = "format.italic",
        ["edit-text-underline"] = "format.underline",
        ["edit-text-strike"] = "format.strikethrough",
        // Detached panels
        ["detach-properties"] = "view.detachProperties",
        ["detach-list"] = "view.detachMarkupsList",
        ["detach-layers"] = "view.detachLayers",
        // Trace paper
        ["trace-merge-down"] = TraceSheets.MergeDown.Id,
        ["trace-merge-visible"] = TraceSheets.MergeVisible.Id,
        ["trace-merge-drawing"] = TraceSheets.MergeDrawing.Id,
        ["trace-duplicate"] = TraceSheets.Duplicate.Id,
        ["trace-copy"] = TraceSheets.Copy.Id,
        ["trace-paste"] = TraceSheets.Paste.Id,
        ["trace-copy-to"] = TraceSheets.CopyTo.Id,
        ["trace-move-to"] = TraceSheets.MoveTo.Id,
        ["trace-front"] = TraceSheets.Front.Id,
        ["trace-back"] = TraceSheets.Back.Id,
        ["trace-lock"] = TraceSheets.Lock.Id,
        ["trace-solo"] = TraceSheets.Solo.Id,
        ["trace-export"] = TraceSheets.Export.Id,
    };
}
