using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// A certain drop: put the dragged row in `Folder` (`null` is no folder) at
/// `Index` among that folder's things, or among the top level kinds when the
/// folder is `null`.
internal sealed record FolderDrop(string? Folder, int? Index);

/// The strings each kind gives its folder bullet, and the rest of the
/// bullet's small vocab: one code path, every noun at one site.
internal static class LayerFolders
{
    public const string Markup = "markup";
    public const string Trace = "trace";
    public const string FolderType = "folder";
    public const string LayerType = "layer";
    public const string SheetType = "sheet";
    public const string NoneType = "none";

    public const string NewButton = "New Folder";
    public const string NewTitle = "New Folder";
    public const string MenuNew = "New Folder…";
    public const string RenameTitle = "Rename Folder";
    public const string MenuRename = "Rename Folder…";
    public const string MenuHide = "Hide Folder";
    public const string MenuShow = "Show Folder";
    public const string MenuLock = "Lock Folder";
    public const string MenuUnlock = "Unlock Folder";
    public const string MenuSolo = "Solo Folder";
    public const string MenuDelete = "Delete Folder";
    public const string MoveTo = "Move to Folder";
    public const string NoFolder = "No Folder";
    public const string Collapse = "Collapse folder";
    public const string Expand = "Expand folder";
    public const string EyeTip = "Show or hide everything in the folder";
    public const string LockTip = "Lock or unlock everything in the folder";
    public const string SoloTag = "Solo";
    public const string RowTip =
        "Double-click to rename. Right-click for more; drag layers onto it to put them in it.";
    public const string TraceRowTip =
        "Double-click to rename. Right-click for more; drag sheets onto it to put them in it.";

    public static string NewTip(string kind) => kind == Trace
        ? "Add a folder to group trace sheets; drag sheets onto it"
        : "Add a folder to group markup layers; drag layers onto it";

    public static string NewBody(string kind) => kind == Trace
        ? "Drag sheets onto the folder to put them in it."
        : "Drag layers onto the folder to put them in it.";

    public static string RenameBody(string name) =>
        "What is in “" + name + "” stays as it is.";

    public static string FolderRowTip(string kind) => kind == Trace ? TraceRowTip : RowTip;

    /// "Empty", or "5 layers" / "5 sheets": what sits directly in the folder
    /// for the kind shown, noun included.
    public static string CountText(string kind, LayerFolder f)
    {
        // Trace counts sheets and every other kind counts layers. The markup and all-sheet counts
        // never reach this text.
        var n = kind == Trace ? f.Sheets : f.Layers;
        if (n == 0) return "Empty";
        var noun = kind == Trace ? SheetType : LayerType;
        // Exactly one takes the singular noun. Other numbers are formatted for the current
        // culture.
        return n == 1 ? "1 " + noun : n.ToString(CultureInfo.CurrentCulture) + " " + noun + "s";
    }

    /// A cell is read in isolation, so its one line names the folder, its
    /// count, and every flag.
    public static string RowName(string kind, LayerFolder f) =>
        "Folder " + f.Name + ", " + CountText(kind, f)
        + (f.Visible ? "" : ", hidden") + (f.Locked ? ", locked" : "")
        + (f.Solo ? ", shown alone" : "");

    public static string CollapseName(bool collapsed) => collapsed ? Expand : Collapse;

    // The folder confirmations.
    public static string NewNote(string name) => "New folder “" + name + "”.";

    public static string DeleteNote(string name) =>
        "Deleted the folder “" + name + "”; what was in it stays.";

    /// The note a thing moved into a folder or out to the top level gets.
    /// `null` for a move that changed nothing.
    public static string? MoveNote(string item, string? from, string? to)
    {
        // A destination wins. From is read only for a move to the top level, and with neither
        // there is nothing to say.
        if (to != null) return "Moved “" + item + "” into “" + to + "”.";
        return from == null ? null : "Moved “" + item + "” out of “" + from + "”.";
    }

    /// The panel's rows: `None`, then every folder with its things in it, then
    /// the things outside one. `known` is every name that ought to be a row,
    /// so a thing the drawing has but the state does not yet still appears.
    public static IReadOnlyList<FolderRow> MarkupRows(
        IReadOnlyList<LayerInfo> layers, LayerFolderState s)
    {
        // The None row always comes first, with an empty key. Dropping onto it moves a thing out
        // to the top level.
        var rows = new List<FolderRow> { new(NoneType, "", 0, null) };
        var known = new HashSet<string>(layers.Select(l => l.Name), StringComparer.Ordinal);
        AddRows(rows, s, LayerType, known);
        // Layers the state has no row for yet follow at depth 0, in the order of layers.
        foreach (var l in layers)
            if (!rows.Any(r => r.Type == LayerType && r.Key == l.Name))
                rows.Add(new FolderRow(LayerType, l.Name, 0, null));
        return rows;
    }

    public static IReadOnlyList<FolderRow> TraceRows(TraceState state)
    {
        var rows = new List<FolderRow>();
        var known = new HashSet<string>(state.Sheets.Select(t => t.Id), StringComparer.Ordinal);
        AddRows(rows, state.Folders, SheetType, known);
        foreach (var t in state.Sheets)
            if (!rows.Any(r => r.Type == SheetType && r.Key == t.Id))
                rows.Add(new FolderRow(SheetType, t.Id, 0, null));
        return rows;
    }

    private static void AddRows(
        List<FolderRow> rows, LayerFolderState s, string type, HashSet<string> known)
    {
        var folders = new HashSet<string>(s.Folders.Select(f => f.Id), StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only folders the state lists become folder rows, and only things of this kind that the
        // caller knows become thing rows. Repeats after the first are dropped.
        foreach (var row in s.Rows)
        {
            if (row.IsFolder)
            {
                // The "f\n" prefix keeps folder ids and thing keys apart in one seen set, so a
                // folder whose id equals a layer name still gets its own row.
                if (folders.Contains(row.Key) && seen.Add("f\n" + row.Key)) rows.Add(row);
            }
            else if (row.Type == type && known.Contains(row.Key) && seen.Add(row.Key))
                // Filed in a folder the state does not have any more is an
                // ordinary top level row.
                rows.Add(row with
                {
                    Depth = row.Folder != null && folders.Contains(row.Folder) ? row.Depth : 0,
                    Folder = row.Folder != null && folders.Contains(row.Folder) ? row.Folder : null
                });
        }
    }

    /// The rows on screen. A collapsed folder's own row stays, marked, so its
    /// eye and its unlock are still there; what is filed under it is gone.
    public static IReadOnlyList<FolderRow> Open(
        IReadOnlyList<FolderRow> rows, Func<string, bool> collapsed) =>
        rows.Where(r => r.Depth == 0 || r.Folder == null || !collapsed(r.Folder)).ToList();

    /// The folder a row sits in for a move: itself if it is one, its own if
    /// it is filed, nothing if it is none or a loose thing.
    public static string? FolderOf(FolderRow row) => row.IsFolder ? row.Key : row.Folder;

    /// <summary>
    /// Identity is type and key only, so the same thing at another depth or in another folder still
    /// matches.
    /// </summary>
    private static bool Same(FolderRow a, FolderRow b) =>
        a.Type == b.Type && a.Key == b.Key;

    /// Resolve a drop onto the row at index, or `null` for no: `None` puts a
    /// thing out to the top level and a folder out of its own folder;
    /// anything else is a folder, and another folder is not one, since
    /// folders do not nest.
    public static FolderDrop? DropOnto(
        IReadOnlyList<FolderRow> rows, FolderRow dragged, int target)
    {
        // A target out of range, or dragging the None row itself, gives no drop.
        if (target < 0 || target >= rows.Count || dragged.IsNone) return null;
        var row = rows[target];
        // Onto None, a folder gets index 0 among the top level and a thing gets no index.
        if (row.IsNone) return new FolderDrop(null, dragged.IsFolder ? 0 : null);
        // A loose or filed thing's row takes no drop, and a folder's row takes no dragged folder,
        // its own included.
        if (!row.IsFolder || dragged.IsFolder || Same(row, dragged)) return null;
        return new FolderDrop(row.Key, null);
    }

    /// Where a thing comes to rest when it reaches a gap, counted among the
    /// folder's own things when the gap is one of them and among the
    /// top-level ones otherwise, with the dragged row itself left out so the
    /// count is where it would go once it is filed. A folder is always
    /// top-level. `null` for a row that has no drag.
    public static FolderDrop? DropBetween(
        IReadOnlyList<FolderRow> rows, FolderRow dragged, int gap)
    {
        if (dragged.IsNone) return null;
        // Gaps out of range clamp. A gap equal to rows.Count is the end, with no row after it.
        gap = Math.Clamp(gap, 0, rows.Count);
        var after = gap < rows.Count ? rows[gap] : null;
        // A gap just above a filed row files a non-folder into that row's folder. For rows None,
        // F, a in F, b in F, c, dragging c to gap 3 counts a and gives F at index 1. Dragging a
        // there gives index 0, since a itself is left out.
        if (!dragged.IsFolder && after is { Depth: > 0 } a
            && a.Folder is { } folder)
        {
            var index = 0;
            for (var i = 0; i < gap; i++)
                if (rows[i].Depth > 0 && rows[i].Folder == folder && !Same(rows[i], dragged))
                    index++;
            return new FolderDrop(folder, index);
        }

        // Otherwise the index counts the top-level rows above the gap, skipping None and the
        // dragged row. For None, F, a in F, d, e, dragging e to gap 3 gives no folder at index 1,
        // because a is filed.
        var tops = 0;
        for (var i = 0; i < gap; i++)
            if (rows[i].Depth == 0 && !rows[i].IsNone && !Same(rows[i], dragged))
                tops++;
        return new FolderDrop(null, tops);
    }

    public static bool Inside(FolderDrop drop) => drop.Folder != null;

    /// <summary>
    /// Each argument goes through Js.Arg, and they are joined into one call on
    /// window.allelin.folders.
    /// </summary>
    private static string Value(string fn, params object?[] args) =>
        $"window.allelin.folders.{fn}(" + string.Join(", ", args.Select(Js.Arg)) + ")";

    public static string SuggestScript(string kind) => Value("suggest", kind);

    public static string AddScript(string kind, string name) => Value("add", kind, name);

    public static string RenameScript(string id, string name) => Value("rename", id, name);

    public static string RemoveScript(string id) => Value("remove", id);

    public static string SetVisibleScript(string id, bool visible) => Value("setVisible", id, visible);

    public static string SetLockedScript(string id, bool locked) => Value("setLocked", id, locked);

    public static string SetSoloScript(string id, bool on) => Value("setSolo", id, on);

    public static string SetCollapsedScript(string id, bool collapsed) =>
        Value("setCollapsed", id, collapsed);

    /// <summary>
    /// The item is keyed the way Parse reads it: by name for a layer, by id for anything else. An
    /// unset folder or index is sent as JSON null.
    /// </summary>
    public static string MoveScript(string kind, FolderRow item, FolderDrop to) =>
        Value("move", new JsonObject { ["kind"] = kind, ["item"] = new JsonObject
        {
            ["type"] = item.Type, [item.Type == LayerType ? "name" : "id"] = item.Key
        }, ["folder"] = to.Folder, ["index"] = to.Index });

    /// The folder bullet's browser name: a blank one is "Folder 1".
    public static string Suggested(string answer) =>
        MarkupLayers.Clean(Js.DecodeString(answer) ?? answer) ?? "Folder 1";
}
