using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The Command Palette's entries (Ctrl+K), band by band: the menu bar's commands, the settings,
/// the tools, the tool chest's presets, the project's tools, the stamps, and the open document's
/// sheets and markups. Each entry runs what its row stands for.
/// </summary>
internal static class PaletteCatalog
{
    private const string Separator = "  ›  ";

    /// <summary>Each titled menu item that has an action: its title, the menus it is under, its keys.
    /// The palette's own item and the tool rows (the Tools band has them) are left out.</summary>
    public static IEnumerable<PaletteEntry> Menu(IEnumerable<PaletteMenuItem> items)
    {
        foreach (var item in items)
        {
            if (item.Run is null && (item.Action is not { Length: > 0 } action || action is "win.command-palette" or "win.tool" or "win.pro-tool")) continue;
            var parts = item.Title.Split(Separator).Select(ShortcutCatalog.CleanTitle).ToArray();
            yield return new PaletteEntry(PaletteKind.Menu, item.Id ?? string.Join("/", parts), parts[^1], string.Join(Separator, parts[..^1]), item.Run ?? Activate(item.Action!))
            {
                // The Windows items' keys are already as the menu shows them.
                Keys = item.Accel is { Length: > 0 } accel ? item.Run != null ? accel : KeyText.FromGtk(accel) : "",
                Enabled = item.Enabled,
                Checked = item.Checked,
                Glyph = Glyph(parts[0]),
            };
        }
    }

    /// <summary>The settings the palette finds; a switch shows whether it is on.</summary>
    public static IEnumerable<PaletteEntry> Settings(IEnumerable<SettingEntry> settings, Func<SettingEntry, Action> open, Func<SettingEntry, bool> on) =>
        settings.Select(s => new PaletteEntry(PaletteKind.Setting, "setting:" + s.Title, s.Title, "Settings" + Separator + s.Group, open(s))
            { Checked = on(s), Glyph = "gear" });

    /// <summary>Every tool, the current one checked.</summary>
    public static IEnumerable<PaletteEntry> Tools(string? current, Func<ToolInfo, bool> enabled, Func<ToolInfo, Action> pick) =>
        Allelin.Tools.Listed.Select(t => new PaletteEntry(PaletteKind.Tool, "tool:" + t.Name, t.Title, "Tools", pick(t))
            { Keys = t.Key, Enabled = enabled(t), Checked = t.Name == current, Glyph = "tool:" + t.Name });

    /// <summary>The tool chest's presets (the stamps have a band of their own).</summary>
    public static IEnumerable<PaletteEntry> Presets(IReadOnlyList<string> chest, bool enabled, Func<ToolPreset, Action> use) =>
        ToolChest.Entries(chest).Select(e => e.Item2).Where(p => p.ToolName != "stamp")
            .Select(p => Preset(PaletteKind.Tool, "preset:" + p.Json, p.Name, p.Set.Length > 0 ? "Tool Chest" + Separator + p.Set : "Tool Chest", p, enabled, use));

    /// <summary>The tools the project shares.</summary>
    public static IEnumerable<PaletteEntry> ProjectToolEntries(ProjectToolsState state, bool enabled, Func<ToolPreset, Action> use) =>
        state.Tools.Select(p => Preset(PaletteKind.Tool, "project:" + p.Json, ProjectTools.Label(p), "Project Tools", p, enabled, use));

    /// <summary>The stamps: the library's, then the user's own from the tool chest.</summary>
    public static IEnumerable<PaletteEntry> StampEntries(IReadOnlyList<ToolPreset> library, IReadOnlyList<string> chest, bool enabled, Func<ToolPreset, Action> use) =>
        library.Concat(ToolChest.Entries(chest).Select(e => e.Item2).Where(p => p.ToolName == "stamp"))
            .Select(p => Preset(PaletteKind.Stamp, "stamp:" + p.Json, p.Name, "Stamps", p, enabled, use));

    /// <summary>The document's sheets: label and title, with their thumbnail.</summary>
    public static IEnumerable<PaletteEntry> Sheets(DocumentModel model, int current, Func<int, Action> go) =>
        Enumerable.Range(0, model.PageCount).Select(i => new PaletteEntry(PaletteKind.Sheet, "sheet." + i,
            string.Join(" ", new[] { model.LabelFor(i), model.TitleFor(i) }.Where(s => s.Length > 0)),
            "Sheet " + (i + 1), go(i)) { Sheet = i, Checked = i == current });

    /// <summary>The document's markups: subject and words, on their sheet, in their colours.</summary>
    public static IEnumerable<PaletteEntry> Markups(DocumentModel model, Func<int, string, Action> reveal) =>
        model.Markups.Where(m => Markup.Id(m).Length > 0).Select(m =>
        {
            var page = Markup.Page(m);
            var subject = Markup.Subject(m) is { Length: > 0 } s ? s : Markup.Type(m);
            var words = Markup.Text(m, "contents").ReplaceLineEndings(" ").Trim();
            return new PaletteEntry(PaletteKind.Markup, Markup.Id(m), words.Length > 0 ? subject + ": " + words : subject,
                model.LabelFor(page) is { Length: > 0 } label ? label : "Sheet " + (page + 1), reveal(page, Markup.Id(m)))
                { Glyph = "swatch", Stroke = Colour(m["stroke"]), Fill = Colour(m["fill"]) };
        });

    private static PaletteEntry Preset(PaletteKind kind, string id, string title, string path, ToolPreset p, bool enabled, Func<ToolPreset, Action> use) =>
        new(kind, id, title, path, use(p))
            { Enabled = enabled, Glyph = "swatch", Stroke = Colour(p.Style?["stroke"]), Fill = Colour(p.Style?["fill"]) };

    private static string? Colour(JsonNode? node) => PageTools.Str(node) is { Length: > 0 } c ? c : null;

    /// <summary>Runs a window action from wherever the keyboard is in the active window, which is
    /// inside the window's action group once the palette has closed.</summary>
    private static Action Activate(string action) => () =>
    {
#if !NETFRAMEWORK // the Windows program's menu items carry their own Run
        if (Gio.Application.GetDefault() is Gtk.Application app && app.GetActiveWindow() is { } window)
            (window.GetFocus() ?? window).ActivateAction(action, null);
#endif
    };

    private static string Glyph(string menu) => menu switch
    {
        "File" => "doc",
        "Edit" => "pencil",
        "View" => "eye",
        "Sheets" => "stack",
        "Tools" => "wrench",
        "Markups" => "scribble",
        "Forms" => "list",
        "Document" => "docgear",
        "Sync" => "sync",
        "Window" => "window",
        "Help" => "help",
        _ => "",
    };
}
