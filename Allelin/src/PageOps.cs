using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The sheet commands' rules and words: which sheets a command acts on, where moved sheets go
/// (a "to" counts places among the sheets that stay), what the page's calls are handed, and
/// what the menus and questions say.
/// </summary>
internal static class PageOps
{
    /// <summary>The page's "pages" message: {count, current, reason, order (old index per new
    /// place, -1 for a new sheet), keepsSelection, inPlace}. Every sheet that came from an old
    /// place keeps its preview; a change that says nothing of its sheets staying counts as in
    /// place only when the order is unchanged.</summary>
    public static PagesChanged Parse(JsonElement m)
    {
        var node = PageTools.Node(m);
        int? Number(string name) => node?[name] is JsonValue ? PageTools.Int(node[name], 0) : null;
        var order = (node?["order"] as JsonArray ?? []).Select(n => PageTools.Int(n, -1)).ToList();
        var kept = order.Select((old, at) => (Position: at, PreviewIndex: old)).Where(k => k.PreviewIndex >= 0).ToList();
        var inPlace = node?["inPlace"] is JsonValue
            ? PageTools.Bool(node["inPlace"], false)
            : order.Select((old, at) => old == at).All(same => same);
        return new PagesChanged(Number("count"), Number("current"), PageTools.Str(node?["reason"]), order, kept,
            PageTools.Bool(node?["keepsSelection"], inPlace), inPlace);
    }

    /// <summary>The selection when more than one sheet is selected, else the open sheet.</summary>
    public static IReadOnlyList<int> Targets(IReadOnlyList<int> selected, int current) =>
        selected.Count > 1 ? selected.Distinct().Order().ToList() : [current];

    public static string SheetName(string? label, int index) =>
        string.IsNullOrWhiteSpace(label) ? (index + 1).ToString(CultureInfo.InvariantCulture) : label.Trim();

    private static string Sheets(int count) => count == 1 ? "Sheet" : string.Create(CultureInfo.InvariantCulture, $"{count} Sheets");

    public static string MoveTitle(SheetCommand command, int count) => command switch
    {
        SheetCommand.MoveUp => "Move " + Sheets(count) + " Up",
        SheetCommand.MoveDown => "Move " + Sheets(count) + " Down",
        _ => "Move " + Sheets(count) + " To…",
    };

    /// <summary>The page function a sheet command needs (Extract and any other: extractPages).</summary>
    public static string FunctionFor(SheetCommand command) => command switch
    {
        SheetCommand.RotateRight or SheetCommand.RotateLeft => "rotatePages",
        SheetCommand.MoveUp or SheetCommand.MoveDown or SheetCommand.MoveTo => "movePages",
        SheetCommand.Delete => "deletePages",
        SheetCommand.InsertAfter or SheetCommand.LikeAfter or SheetCommand.PasteAfter or SheetCommand.PasteBefore => "insertPages",
        SheetCommand.CopySheets or SheetCommand.PasteNew => "copyPages",
        _ => "extractPages",
    };

    public static string ExtractTitle(int count) => "Extract " + Sheets(count) + "…";
    public static string DeleteTitle(int count) => "Delete " + Sheets(count);
    public static string ExtractContextTitle(int count) => count == 1 ? "Extract This Sheet…" : ExtractTitle(count);
    public static string DeleteContextTitle(int count) => count == 1 ? "Delete This Sheet" : DeleteTitle(count);

    /// <summary>A drop in the gap before <paramref name="slot"/> (of all sheets) as a place
    /// among the sheets that stay.</summary>
    public static int DropTarget(IReadOnlyList<int> moved, int slot) => slot - moved.Distinct().Count(m => m < slot);

    /// <summary>One place up: before the sheet that stays just above the first moved; null at the top.</summary>
    public static int? MoveUpTarget(IReadOnlyList<int> sheets) =>
        sheets.Count == 0 || sheets.Min() == 0 ? null : sheets.Min() - 1;

    /// <summary>One place down: after the sheet that stays just below the last moved; null at the bottom.</summary>
    public static int? MoveDownTarget(IReadOnlyList<int> sheets, int total)
    {
        if (sheets.Count == 0 || sheets.Max() >= total - 1) return null;
        var last = sheets.Max();
        return last - (sheets.Distinct().Count() - 1) + 1;
    }

    /// <summary>The moved sheets land together at the place they were moved to.</summary>
    public static IReadOnlyList<int> SelectionAfterMove(int to, int count) => Enumerable.Range(to, count).ToList();

    /// <summary>A sheet as the page's calls take it: its place, and its id when the page gave one.</summary>
    public static JsonNode SheetRef(JsonObject? info, int index) => new JsonObject
    {
        ["index"] = index,
        ["id"] = info?["id"]?.DeepClone(),
    };

    public static JsonArray Refs(IEnumerable<int> sheets, Func<int, JsonObject?> info) =>
        [.. sheets.Select(i => SheetRef(info(i), i))];

    /// <summary>The sheets that stay when these move, in order.</summary>
    public static JsonArray RestRefs(IReadOnlyList<int> moved, int total, Func<int, JsonObject?> info) =>
        Refs(Enumerable.Range(0, total).Where(i => !moved.Contains(i)), info);

    /// <summary>The Move To choices: before each sheet that stays, then the end; the one
    /// selected first is where the sheets are now.</summary>
    public static (IReadOnlyList<string> Labels, int Fallback) MoveToChoices(IReadOnlyList<int> moved, int total, Func<int, string> label)
    {
        var rest = Enumerable.Range(0, total).Where(i => !moved.Contains(i)).ToList();
        var labels = rest.Select(i => "Before " + label(i)).Append("At the end").ToList();
        var now = moved.Count == 0 ? 0 : rest.Count(i => i < moved.Min());
        return (labels, now);
    }

    /// <summary>The chosen place as the page's move takes it: before a sheet that stays, or the end.</summary>
    public static JsonNode MoveDestination(JsonArray rest, int destination) =>
        destination < rest.Count
            ? new JsonObject { ["before"] = rest[destination]!.DeepClone() }
            : new JsonObject { ["end"] = true };

    public static string MoveToTitle(IReadOnlyList<int> sel, Func<int, string> name) =>
        sel.Count == 1 ? "Move Sheet " + name(sel[0]) : string.Create(CultureInfo.InvariantCulture, $"Move {sel.Count} Sheets");

    public static string MoveToPrompt(int count) => count == 1 ? "Put it:" : "Put them, in their order:";

    public static JsonObject MoveArgs(IReadOnlyList<int> sel, int to) => new()
    {
        ["indexes"] = new JsonArray([.. sel.Select(i => (JsonNode)i)]),
        ["to"] = to,
    };

    public static JsonObject MoveArgs(JsonArray refs, JsonNode to) => new()
    {
        ["indexes"] = refs.DeepClone(),
        ["to"] = to.DeepClone(),
    };

    public static JsonObject RotateArgs(IReadOnlyList<int> sheets, bool right) => new()
    {
        ["indexes"] = new JsonArray([.. sheets.Select(i => (JsonNode)i)]),
        ["degrees"] = right ? 90 : -90,
    };

    /// <summary>A blank sheet the size of the one it follows.</summary>
    public static JsonObject LikeArgs(int after) => new() { ["o"] = new JsonObject { ["after"] = after } };

    public static JsonObject RefArgs(JsonArray refs) => new() { ["indexes"] = refs.DeepClone() };

    public static JsonObject InsertAfterArgs(string source, JsonNode after) => new()
    {
        ["source"] = source,
        ["at"] = new JsonObject { ["after"] = after.DeepClone() },
    };

    /// <summary>How many markups sit on these sheets.</summary>
    public static int MarkupsOn(IEnumerable<JsonObject> markups, IReadOnlyList<int> sheets) =>
        markups.Count(m => sheets.Contains(PageTools.Int(m["page"], -1)));

    public static string DeleteConfirmTitle(IReadOnlyList<int> sel, Func<int, string> name) =>
        sel.Count == 1 ? "Delete sheet " + name(sel[0]) + "?" : string.Create(CultureInfo.InvariantCulture, $"Delete {sel.Count} sheets?");

    public static string DeleteConfirmBody(int sheets, int markups, string? connected) =>
        (markups == 0 ? (sheets == 1 ? "The sheet goes" : "The sheets go")
            : string.Create(CultureInfo.InvariantCulture, $"{(sheets == 1 ? "The sheet goes" : "The sheets go")} with {markups} markup{(markups == 1 ? "" : "s")} on {(sheets == 1 ? "it" : "them")}"))
        + (connected is null ? "" : ", for everyone following " + connected)
        + ". Edit ▸ Undo brings " + (sheets == 1 ? "it" : "them") + " back.";

    public static string InsertDialogTitle(string after) => "Insert a PDF after sheet " + after;

    public static string ExtractDialogTitle(IReadOnlyList<int> sel, Func<int, string> name) =>
        sel.Count == 1 ? "Extract sheet " + name(sel[0]) : string.Create(CultureInfo.InvariantCulture, $"Extract {sel.Count} sheets");

    /// <summary>The suggested name: the document's, with the sheet or the first and last of a run.</summary>
    public static string ExtractFileName(string source, IReadOnlyList<int> sel, Func<int, string> name)
    {
        var stem = Path.GetFileNameWithoutExtension(source);
        var sorted = sel.Distinct().Order().ToList();
        var what = sorted.Count switch
        {
            0 => "sheets",
            1 => name(sorted[0]),
            _ when sorted[^1] - sorted[0] == sorted.Count - 1 => name(sorted[0]) + "–" + name(sorted[^1]),
            _ => string.Create(CultureInfo.InvariantCulture, $"{sorted.Count} sheets"),
        };
        var file = stem + " " + what;
        foreach (var c in Path.GetInvalidFileNameChars()) file = file.Replace(c, '-');
        return file + ".pdf";
    }

    /// <summary>A command that changes the sheets, on a synced document whose server keeps only
    /// markup changes. Extract, Copy and Paste as New leave the document's sheets alone.</summary>
    public static bool RefusedWhileSynced(SheetCommand command, SyncLink? link, SyncStatus? status) =>
        link is not null && status?.PageOps != true
        && command is not (SheetCommand.Extract or SheetCommand.CopySheets or SheetCommand.PasteNew);
}
