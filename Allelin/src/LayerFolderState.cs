using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// A kind's layer folders and its folder tree, exactly as the drawing carries
/// them. A value, not an object: it is built out of the message each page
/// already receives.
///
/// There is no client-side reducer for this state, on purpose. Every fact in
/// it is a fact about the drawing, so a toggled eye would not draw until the
/// drawing answered: the message these are parsed out of is what comes back.
internal sealed record LayerFolderState(
    bool Supported,
    IReadOnlyList<LayerFolder> Folders,
    IReadOnlyList<FolderRow> Rows,
    string? SoloFolder)
{
    public static readonly LayerFolderState None = new(false, [], [], null);

    public LayerFolder? Folder(string? id) =>
        id == null ? null : Folders.FirstOrDefault(f => f.Id == id);

    /// One level deep, which is all there are. Unknown members are ignored
    /// and missing ones default, so an older build's state still reads.
    /// A row that cannot name itself is dropped before it costs a widget.
    public static LayerFolderState Parse(JsonElement m, string kind)
    {
        // Only a JSON true sets these flags. A missing key, a string or a number reads as false.
        bool True(JsonElement r, string key) =>
            r.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

        // This is the opposite default: only a JSON false clears visible or shown, so a folder
        // without the key is visible.
        bool NotFalse(JsonElement r, string key) =>
            !r.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.False;

        // Without a folders array the page has no folder support at all, which is what the false
        // in None records.
        if (m.ValueKind != JsonValueKind.Object
            || !m.TryGetProperty("folders", out var list)
            || list.ValueKind != JsonValueKind.Array)
            return LayerFolderState.None;

        var folders = new List<LayerFolder>();
        foreach (var f in list.EnumerateArray())
        {
            if (f.ValueKind != JsonValueKind.Object) continue;
            var id = PageMessage.Str(f, "id");
            // A folder is addressed by its id, so one with an absent or empty id could not be
            // acted on and is skipped.
            if (id == null || id.Length == 0) continue;
            // Counts below zero read as zero.
            folders.Add(new LayerFolder(
                id, PageMessage.Str(f, "name"),
                NotFalse(f, "visible"), NotFalse(f, "shown"),
                True(f, "locked"), True(f, "solo"), True(f, "collapsed"),
                Math.Max(0, PageMessage.Int(f, "layers")),
                Math.Max(0, PageMessage.Int(f, "markups")),
                Math.Max(0, PageMessage.Int(f, "sheets")),
                Math.Max(0, PageMessage.Int(f, "allSheets"))));
        }

        // The two messages already name their containment arrays differently.
        var rows = new List<FolderRow>();
        if (m.TryGetProperty(kind == LayerFolders.Trace ? "rows" : "tree", out var treeEl) &&
            treeEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in treeEl.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var type = PageMessage.Str(r, "type");
                // Layers are keyed by name, while sheets and folders are keyed by id. MoveScript
                // keys a layer the same way.
                var key = type == "layer" ? PageMessage.Str(r, "name") : PageMessage.Str(r, "id");
                if (key.Length == 0 || type is not
                    (LayerFolders.FolderType or LayerFolders.LayerType or LayerFolders.SheetType))
                    continue;
                var folder = PageMessage.Str(r, "folder");
                // Depth comes out as only 0 or 1. A folder is never filed, and a thing is filed
                // only when it has both a positive depth and a folder id.
                var filed = type != LayerFolders.FolderType
                            && PageMessage.Int(r, "depth") > 0 && folder.Length > 0;
                rows.Add(new FolderRow(type, key, filed ? 1 : 0, filed ? folder : null));
            }
        }

        // An empty soloFolder means no folder is soloed.
        var solo = PageMessage.Str(m, "soloFolder");
        return new LayerFolderState(
            true, folders, rows, solo is { Length: > 0 } ? solo : null);
    }
}
