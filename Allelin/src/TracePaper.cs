using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Tracing-paper layers: whole extra layers that carry a copy of a page — one you draw on and can turn, move, tint, fade,
/// clip and hide behind any page — so that while one is active everything drawn lands on it and the drawing stays put
/// underneath until one merges down. Several may be stacked over one page, each its own layer, and which are visible is
/// asked for by exports and print. The page script's window.allelin.trace carries the whole feature.
/// </summary>
internal static class TracePaper
{
    public const string MenuView = "Trace Paper";
    public const string MenuAdd = "Add Trace Paper";
    public const string PanelTitle = "Trace Paper";
    public const string MenuPanel = "Trace Paper Panel";
    public const string MenuClip = "Clip to Region…";
    public const string MenuShowAll = "Show All Trace";
    public const string MenuHideAll = "Hide All Trace";
    public const string MenuInExports = "Include Trace in Exports";

    public const string MenuPanelTip = "Tracing-paper sheets over the drawing: draw on a sheet, move or turn it, tint, fade, clip and hide it";
    public const string MenuClipTip = "Draw a rectangle on the sheet: the active trace paper shows only inside it";
    public const string MenuInExportsTip = "Whether the flattened copy, the summary, print and DXF include the trace paper that is shown";
    public const string AddButton = "Add";
    public const string AddTip = "Add trace paper over this page";
    public const string DrawingRow = "Drawing";
    public const string DrawingTip = "Draw on the drawing itself";
    public const string Empty = "No trace paper on this page.";
    public const string MoveUp = "Move Up";
    public const string MoveDown = "Move Down";
    public const string Remove = "Remove";
    public const string Rename = "Rename…";
    public const string TintLabel = "Tint";
    public const string White = "White";
    public const string Yellow = "Yellow";
    public const string OpacityLabel = "Opacity";
    public const string DimLabel = "Dim the drawing";
    public const string DimTip = "Off: the tint multiplies and the drawing stays at full strength";
    public const string AdjustButton = "Move / Turn";
    public const string ResetButton = "Reset";
    public const string PositionLabel = "Position";
    public const string AdjustTip = "Drag the sheet with its markups; the round handle above it turns it (Shift snaps to 15°); the arrow keys nudge; Return finishes";
    public const string ResetTip = "Put the sheet back where it was added";
    public const string ClipButton = "Clip";
    public const string ClipRect = "Clip to Rectangle";
    public const string ClipPolygon = "Clip to Polygon";
    public const string ClipSelection = "Clip to Selection";
    public const string ClipPage = "Whole Page";
    public const string ExportLabel = "In exports:";
    public const string RenameTitle = "Rename Trace Paper";
    public const string RenameBody = "The name of this sheet (it is also its layer's name).";
    public const string ClipFailedTitle = "Couldn't clip the trace paper";

    /// <summary>The exports control modes, in the order the panel offers them: which sheets the flatten/print/export
    ///   flows lay over the drawing.</summary>
    public static readonly IReadOnlyList<(string Id, string Label)> ExportModes =
    [
        (ExportVisible, "Visible sheets"),
        (ExportAll, "All sheets"),
        (ExportNone, "None"),
    ];

    /// <summary>
    /// ExportModes above lists these ids. TraceState.Parse reads any other id as "visible".
    /// </summary>
    public const string ExportVisible = "visible";
    public const string ExportAll = "all";
    public const string ExportNone = "none";
    /// <summary>
    /// These match the literals TraceState.Parse falls back to, so change them together.
    /// </summary>
    public const string FallbackColour = "#FFF3B0";
    public const double DefaultOpacity = 0.55;
    /// <summary>
    /// The opacity entry's range, so no sheet can be faded below 10% through the entry.
    /// </summary>
    public const int MinPercent = 10;
    public const int MaxPercent = 100;
    public const string Function = "trace.add";
    /// <summary>
    /// Asks whether window.allelin.trace.add exists as a function, and answers with the JSON text
    /// "true" or "false".
    /// </summary>
    public const string DetectScript = "JSON.stringify(!!(window.allelin && window.allelin.trace && typeof window.allelin.trace.add === 'function'))";

    public const string RemoveConfirm = "Remove";
    public const string KeepMarkups = "Keep Markups";
    public const string Cancel = "Cancel";

    /// <summary>The View toggle's label: Show All whilst nothing on this page is shown.</summary>
    public static string ShowAllTitle(TraceState s) => s.AnyShown ? MenuHideAll : MenuShowAll;
    /// <summary>The toggle's state: whether the shown sheets are layered over what is exported at all.</summary>
    public static bool IncludedInExports(TraceState s) => s.ExportMode != ExportNone;
    /// <summary>What the toggle asks for: take it off, or put it back on showing the sheets that are shown.</summary>
    public static string ToggledExportMode(TraceState s) => IncludedInExports(s) ? ExportNone : ExportVisible;

    /// <summary>
    /// Only the exact text "true", ignoring surrounding whitespace, counts as present. Any other
    /// answer, including a quoted string, reads as absent.
    /// </summary>
    public static bool ParseDetect(string answer) => answer.AsSpan().Trim().SequenceEqual("true");

    /// <summary>A fraction as the whole percent the opacity entry shows.</summary>
    public static int PercentOf(double opacity) =>
        Math.Clamp((int)Math.Round(opacity * 100, MidpointRounding.AwayFromZero), MinPercent, MaxPercent);

    /// <summary>
    /// The inverse of PercentOf, clamped the same way: 150 gives 1.0 and 5 gives 0.1. PercentOf
    /// rounds halves away from zero, so 0.125 shows as 13, and 0.05 shows as 10 after clamping.
    /// </summary>
    public static double OpacityOf(int percent) => Math.Clamp(percent, MinPercent, MaxPercent) / 100d;

    /// <summary>The markups readout: "12 markups" / "1 markup".</summary>
    public static string CountText(int markups) =>
        markups == 1 ? "1 markup" : markups.ToString(CultureInfo.InvariantCulture) + " markups";

    /// <summary>Remove names what it drops only when there is something to drop.</summary>
    public static bool NeedsConfirm(TraceSheet sheet) => sheet.Markups > 0;
    /// <summary>
    /// The count is written out with the matching noun: 1 gives "its 1 markup?" and 3 gives "its 3
    /// markups?".
    /// </summary>
    public static string RemoveTitle(int markups) =>
        $"Remove the sheet and its {markups.ToString(CultureInfo.InvariantCulture)} {(markups == 1 ? "markup" : "markups")}?";

    /// <summary>
    /// Blank or whitespace-only text gives null. Any other name is trimmed, so "  Plan " becomes
    /// "Plan".
    /// </summary>
    public static string? CleanName(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// The empty object is still passed, so add always receives an options argument.
    /// </summary>
    public static string Add() => Statement("add", new JsonObject());
    public static string SetActive(string? id) => Statement("setActive", id);
    public static string SetVisible(string id, bool on) => Statement("setVisible", id, on);
    public static string RenameScript(string id, string name) => Statement("rename", id, name);
    /// <summary>
    /// The keepMarkups option is only sent when it is true. Otherwise remove receives the id alone.
    /// </summary>
    public static string RemoveScript(string id, bool keepMarkups) =>
        keepMarkups ? Statement("remove", id, new JsonObject { ["keepMarkups"] = true }) : Statement("remove", id);
    public static string Reorder(string id, string? where) => Statement("reorder", id, where);

    public static string SetTint(string id, string tint) => Statement("set", id, new JsonObject { ["tint"] = tint });
    /// <summary>
    /// The opacity is clamped to 0–1 and rounded to two places, so 0.5549 is sent as 0.55. Unlike
    /// OpacityOf, no 10% floor applies here.
    /// </summary>
    public static string SetOpacity(string id, double opacity) =>
        Statement("set", id, new JsonObject { ["opacity"] = Math.Round(Math.Clamp(opacity, 0, 1), 2) });
    public static string SetDim(string id, bool dim) => Statement("set", id, new JsonObject { ["dim"] = dim });

    public static string Adjust(string id) => Statement("adjust", id);
    public static string ResetPosition(string id) => Statement("resetPosition", id);

    /// <summary>Carve by drawing a rectangle or a polygon on the sheet.</summary>
    public static string ClipDraw(string id, bool polygon) => Statement("clipDraw", id, polygon ? "polygon" : "rect");
    public static string ClipSelectionScript(string id) => Statement("clip", id, new JsonObject { ["kind"] = "selection" });
    public static string ClipPageScript(string id) => Statement("clip", id, new JsonObject { ["kind"] = "page" });

    public static string SetExportMode(string mode) => Statement("setExportMode", mode);
    public static string SetAllVisible(bool on) => Statement("setAllVisible", on);

    /// <summary>
    /// Each argument goes through Js.Arg and the results are joined with commas. The trailing "0"
    /// makes the script's completion value the number 0, whatever the trace call itself returns.
    /// </summary>
    static string Statement(string fn, params object?[] args) =>
        $"window.allelin.trace.{fn}({string.Join(", ", args.Select(Js.Arg))}); 0";
}
