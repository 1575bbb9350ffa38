/*
 * Turns the page script's trace-paper status message into an immutable snapshot: this page's
 * sheets, the active sheet, the current mode, the exports mode and document-wide counts, plus a
 * separate clip result. Parse reads every field leniently: empty strings become null, and bad
 * numbers and unknown modes fall back to defaults. The derived properties then answer the panel's
 * questions, such as which sheet is active, whether anything is shown, and whether a sheet can
 * move up or down.
 */
using System.Text.Json;

namespace Allelin;

internal sealed record TraceState(
    int Page,
    string? Active,
    string? Mode,
    string? ModeId,
    string ExportMode,
    IReadOnlyList<TraceSheet> Sheets,
    int AllSheets = 0,
    int AllShown = 0,
    string? Solo = null,
    string? DrawingOn = null,
    LayerFolderState? FolderState = null)
{
    /// <summary>
    /// The snapshot returned when the message is not a JSON object: page 0, no sheets, nothing
    /// active, and exports laying over the visible sheets.
    /// </summary>
    public static readonly TraceState Empty = new(0, null, null, null, TracePaper.ExportVisible, []);

    public LayerFolderState Folders => FolderState ?? LayerFolderState.None;
    /// <summary>
    /// Null both when nothing is active and when the active id names no sheet in this page's list.
    /// </summary>
    public TraceSheet? ActiveSheet => Active is null ? null : Sheets.FirstOrDefault(s => s.Id == Active);

    /// <summary>The sheet the drawing goes onto, if it is one of this page's sheets.</summary>
    public TraceSheet? DrawingOnSheet => DrawingOn is null ? null : Sheets.FirstOrDefault(s => s.Id == DrawingOn);

    /// <summary>The document's whole stack, which a filter can have narrowed to one folder down to none at all.</summary>
    public int DocumentSheets => Math.Max(AllSheets, Sheets.Count);

    /// <summary>
    /// Prefers the document-wide counts when the script sent them and falls back to this page's
    /// sheets only when AllSheets is 0. For example, AllSheets 3 with AllShown 0 gives false even
    /// if a listed sheet is visible.
    /// </summary>
    public bool AnyShown => AllSheets > 0 ? AllShown > 0 : Sheets.Any(s => s.Visible);
    public bool Adjusting => Mode == "adjust";

    /// <summary>
    /// Sheets keep their list order, so the first cannot move up and the last cannot move down.
    /// With [a, b, c], a fails CanMoveUp and c fails CanMoveDown, and an id not in the list fails
    /// both.
    /// </summary>
    public bool CanMoveUp(string id) => Sheets.Count > 1 && Sheets[0].Id != id && Sheets.Any(s => s.Id == id);
    public bool CanMoveDown(string id) => Sheets.Count > 1 && Sheets[^1].Id != id && Sheets.Any(s => s.Id == id);
    public bool CanMergeVisible => Sheets.Count(s => s.Visible) >= 2;

    public static TraceState Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return Empty;
        var sheets = new List<TraceSheet>();
        if (m.TryGetProperty("sheets", out var items) && items.ValueKind == JsonValueKind.Array)
            foreach (var e in items.EnumerateArray())
            {
                var id = PageMessage.Str(e, "id");
                // A sheet entry without an id is skipped.
                if (id.Length == 0) continue;
                var tint = PageMessage.Str(e, "tint");
                var colour = PageMessage.Str(e, "colour");
                // Opacity that is missing, non-numeric or not finite falls back to 0.55; otherwise
                // it is clamped into 0 to 1, so 1.4 becomes 1.
                var opacity = e.TryGetProperty("opacity", out var op) && op.ValueKind == JsonValueKind.Number && op.TryGetDouble(out var d)
                    && double.IsFinite(d) ? Math.Clamp(d, 0d, 1d) : 0.55;
                // An older copy reports no "own" flag, so it stays unknown.
                var own = e.TryGetProperty("own", out var oj) && oj.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? oj.ValueKind == JsonValueKind.True : (bool?)null;
                var hiddenByFolder = PageMessage.Str(e, "hiddenBy");
                // A missing tint becomes "yellow", a colour Styles.Rgb cannot read becomes
                // #FFF3B0, and a negative markup count becomes 0.
                sheets.Add(new TraceSheet(
                    id,
                    PageMessage.Str(e, "name"),
                    Flag(e, "visible"),
                    tint.Length > 0 ? tint : "yellow",
                    Styles.Rgb(colour) is not null ? colour : "#FFF3B0",
                    opacity,
                    Flag(e, "dim"),
                    PageMessage.Str(e, "clip") is { Length: > 0 } clip ? clip : null,
                    Math.Max(0, PageMessage.Int(e, "markups")),
                    PageMessage.Bool(e, "locked"),
                    PageMessage.Str(e, "folder") is { Length: > 0 } folder ? folder : null,
                    own,
                    hiddenByFolder is { Length: > 0 } hb ? hb : null));
            }
        var mode = PageMessage.Str(m, "mode");
        var modeId = PageMessage.Str(m, "modeId");
        var active = PageMessage.Str(m, "active");
        var export = PageMessage.Str(m, "exportMode");
        var page = PageMessage.Int(m, "page");
        var solo = PageMessage.Str(m, "solo");
        var drawingOn = PageMessage.Str(m, "drawingOn");
        // An exports mode that is not one of TracePaper.ExportModes falls back to the visible
        // mode, and negative document counts are floored at 0.
        return new TraceState(
            page,
            active.Length > 0 ? active : null,
            mode.Length > 0 ? mode : null,
            modeId.Length > 0 ? modeId : null,
            TracePaper.ExportModes.Any(e => e.Id == export)
                ? export
                : TracePaper.ExportVisible,
            sheets,
            Math.Max(0, PageMessage.Int(m, "allSheets")),
            Math.Max(0, PageMessage.Int(m, "allShown")),
            solo is { Length: > 0 } ? solo : null,
            drawingOn is { Length: > 0 } ? drawingOn : null,
            LayerFolderState.Parse(m, "trace"));
    }

    /// <summary>A flag the script always sets outright; only a plainly refused one means off.</summary>
    static bool Flag(JsonElement e, string name) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.False;
}

/// <summary>The result of one clip: whether it took, and why not.</summary>
internal sealed record TraceClipResult(bool Ok, string? Reason)
{
    public static TraceClipResult Parse(JsonElement m) => new(PageMessage.Bool(m, "ok"), PageMessage.Str(m, "reason"));
}
