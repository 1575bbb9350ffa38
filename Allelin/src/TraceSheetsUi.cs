using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// A sheet command: its action id, its menu title and its tooltip.
public sealed record TraceSheetCommand(string Id, string Title, string Tip);

// The Sheet menu's commands for the trace sheet chosen in the Trace Paper
// panel, with the texts and script calls they use.
internal static class TraceSheets {
    public static readonly TraceSheetCommand MergeDown = new(
        "view.traceMergeDown", "Merge Down",
        "Put this sheet's markups on the sheet under it and remove this sheet");
    public static readonly TraceSheetCommand MergeVisible = new(
        "view.traceMergeVisible", "Merge Visible",
        "Fold every shown sheet on this page into the lowest shown one");
    public static readonly TraceSheetCommand MergeDrawing = new(
        "view.traceMergeOntoDrawing", "Merge onto Drawing",
        "Make this sheet's markups ordinary markups on the page and remove the sheet");
    public static readonly TraceSheetCommand Duplicate = new(
        "view.traceDuplicateSheet", "Duplicate Sheet",
        "A copy of this sheet and its markups over it");
    public static readonly TraceSheetCommand Copy = new(
        "view.traceCopySheet", "Copy Sheet",
        "Copy this sheet with its markups, to paste on any page of any document");
    public static readonly TraceSheetCommand Paste = new(
        "view.tracePasteSheet", "Paste Trace Sheet",
        "Paste the copied sheet where it was on its page");
    public static readonly TraceSheetCommand CopyTo = new(
        "view.traceCopySheetTo", "Copy Sheet To…",
        "Copy this sheet to other pages of this document, another open document or a file");
    public static readonly TraceSheetCommand MoveTo = new(
        "view.traceMoveSheetTo", "Move Sheet To…",
        "Move this sheet to another page of this document, another open document or a file");
    public static readonly TraceSheetCommand Front = new(
        "view.traceBringSheetToFront", "Bring Sheet to Front", "Put this sheet on top of the others");
    public static readonly TraceSheetCommand Back = new(
        "view.traceSendSheetToBack", "Send Sheet to Back", "Put this sheet under the others, just over the drawing");
    public static readonly TraceSheetCommand Lock = new(
        "view.traceLockSheet", "Lock Sheet", "Its markups can't be selected, moved or erased until it is unlocked");
    public static readonly TraceSheetCommand Solo = new(
        "view.traceSoloSheet", "Solo Sheet", "Show this sheet alone on the page; again to show the others");
    public static readonly TraceSheetCommand Export = new(
        "view.traceExportSheet", "Export Sheet as PDF…",
        "Save this sheet's sketch on its own, on a blank page or over the drawing");

    /// <summary>
    /// The nulls split the menu into its four groups, and the list order is the menu order.
    /// </summary>
    public static readonly IReadOnlyList<TraceSheetCommand?> Commands = new TraceSheetCommand?[] {
        MergeDown, MergeVisible, MergeDrawing, null,
        Duplicate, Copy, Paste, CopyTo, MoveTo, null,
        Front, Back, Lock, Solo, null,
        Export
    };

    public const string UnlockTitle = "Unlock Sheet";
    /// <summary>
    /// The {0} in these texts is filled in with the invariant culture by the helpers below.
    /// </summary>
    public const string MergeTitle = "Merge into “{0}”?";
    public const string MergeTintBody =
        "“{0}” keeps its own tint and opacity, so the merged sketch will sit on its paper.";
    public const string MergeButton = "Merge";
    public const string CopyTitle = "Copy Sheet To";
    public const string MoveTitle = "Move Sheet To";
    public const string CopyButton = "Copy";
    public const string MoveButton = "Move";
    public const string Destination = "To:";
    public const string ThisDocument = "This document";
    public const string AnotherFile = "Another File…";
    public const string PageLabel = "Page:";
    public const string ThroughLabel = "Through page:";
    public const string AllInRange = "All pages in range";
    public const string SizeLabel = "On a page of another size:";
    public const string KeepSize = "Keep size";
    public const string FitPage = "Fit to the page";
    public const string RealSize = "Keep real size (by the two sheets' scales)";
    public const string RealSizeTip =
        "A 10' line stays 10' when the two sheets are drawn to different scales";
    public const string FileNote =
        "Another file opens in a new window and the sheet goes on the page with the same number. "
        + "Save it there to keep it.";
    public const string ExportTitle = "Export “{0}” as PDF";
    public const string ExportBodyText = "Just this sheet's sketch, as vector drawing.";
    public const string BlankPage = "On a Blank Page";
    public const string OverDrawing = "Over the Drawing";
    public const string NoSheet =
        "Choose a trace sheet in the Trace Paper panel first.";
    public const string LockedHint = "“{0}” is locked: what you draw goes on the drawing until you unlock it.";
    public const string SheetButton = "Sheet";
    public const string SheetButtonTip = "Merge, copy, move, lock or export the chosen sheet";
    public const string RowTip = "Drag to reorder; double-click to rename";
    /// <summary>
    /// Filter text in "name|pattern" form.
    /// </summary>
    public const string FileFilter = "PDF documents (*.pdf)|*.pdf";

    // The script bodies the commands run, given their arguments by name.
    public const string MergePlanBody = "return JSON.parse(window.allelin.trace.mergePlan(id, kind));";
    public const string MergeBody = "return JSON.parse(window.allelin.trace.merge(id, kind));";
    /// <summary>
    /// fn picks the trace member by name, so CallArgs lets through only the three sheet calls.
    /// </summary>
    public const string CallBody = "return JSON.parse(window.allelin.trace[fn](id));";
    /// <summary>
    /// The copied sheet comes back as clipboard text and is not parsed.
    /// </summary>
    public const string CopySheetBody = "return window.allelin.trace.copySheet(id);";
    public const string PasteSheetBody = "return JSON.parse(window.allelin.trace.pasteSheet(text, o));";
    public const string CopyToBody = "return JSON.parse(window.allelin.trace.copyTo(id, o));";
    /// <summary>
    /// Gives an empty list when the trace script or its pages call is not there.
    /// </summary>
    public const string PagesBody =
        "return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];";
    /// <summary>
    /// Awaited, so the export's result comes back only when the script's promise settles.
    /// </summary>
    public const string ExportBody = "return await window.allelin.trace.exportSheet(id, { over });";

    /// <summary>
    /// Every command but Copy and Solo needs Pro.
    /// </summary>
    public static bool NeedsPro(TraceSheetCommand c) => c != Copy && c != Solo;

    /// <summary>
    /// Paste and Merge Visible come before the null check because neither needs a chosen sheet.
    /// Every other command is off until a sheet is chosen.
    /// </summary>
    public static bool Enabled(TraceSheetCommand c, TraceState s, bool clipboardHasSheet) {
        var sheet = s.ActiveSheet;
        if (c == Paste) return clipboardHasSheet;
        if (c == MergeVisible) return s.CanMergeVisible;
        if (sheet == null) return false;
        // Merge Down and Send to Back need a sheet below the chosen one, and Bring to Front needs
        // one above it.
        if (c == MergeDown || c == Back) return s.CanMoveDown(sheet.Id);
        if (c == Front) return s.CanMoveUp(sheet.Id);
        return true;
    }

    // "Unlock Sheet" while the chosen sheet is locked.
    public static string Title(TraceSheetCommand c, TraceState s) =>
        c == Lock && s.ActiveSheet?.Locked == true ? UnlockTitle : c.Title;

    // The checkbox the control draws, for Solo Sheet alone.
    public static bool Checked(TraceSheetCommand c, TraceState s) =>
        c == Solo && s.Active != null && s.Solo == s.Active;

    // Whether the clipboard text holds markups carrying a copied "traceSheet".
    public static bool IsSheetClipboard(string text) =>
        MarkupClipboard.IsMarkups(text) && text.Contains("\"traceSheet\"", StringComparison.Ordinal);

    // A row in the Trace Paper panel: its name, with a note that it is locked.
    public static string RowName(TraceSheet s) => s.Locked ? s.Name + " · locked" : s.Name;

    /// <summary>
    /// With no sheet to draw on, strokes go on the drawing itself.
    /// </summary>
    public static string DrawingOnText(TraceState s) =>
        s.DrawingOnSheet is { } sheet ? "Drawing on " + sheet.Name : "Drawing on the drawing";

    // "2  Pump Layout": the page number, plus the page's label when it is more
    // than that number.
    public static string PageTitle(int index, string label)
    {
        var number = (index + 1).ToString(CultureInfo.InvariantCulture);
        // A label equal to the page's own number is not repeated: index 1 with label "2" gives
        // "2".
        return label.Length == 0 || label == number ? number : $"{index + 1}  {label}";
    }

    public static string MergeHeading(string target) =>
        string.Format(CultureInfo.InvariantCulture, MergeTitle, target);

    public static string MergeBodyText(string target) =>
        string.Format(CultureInfo.InvariantCulture, MergeTintBody, target);

    public static string ExportHeading(string sheet) =>
        string.Format(CultureInfo.InvariantCulture, ExportTitle, sheet);

    public static string LockedText(string sheet) =>
        string.Format(CultureInfo.InvariantCulture, LockedHint, sheet);

    // The export's own filename, beside the document: "Plan - Pump Layout.pdf".
    public static string ExportName(string docPath, string sheet)
    {
        // A null path, as for a document never saved, names the export "Trace - ….pdf".
        var doc = docPath != null ? Path.GetFileNameWithoutExtension(docPath) : "Trace";
        // On Linux the invalid set holds only '/' and '\0', so ':' and '\\' are swapped out by
        // hand too. "A/B: C" becomes "A-B- C".
        var bad = Path.GetInvalidFileNameChars();
        var name = string.Concat(sheet.Select(ch =>
            bad.Contains(ch) || ch == '/' || ch == ':' || ch == '\\' ? '-' : ch));
        return doc + " - " + name + ".pdf";
    }

    // One page when they leave the row blank, every page in it when they set one.
    public static IReadOnlyList<int> Range(int from, int? through) => through switch {
        null => new[] { Math.Max(0, from) },
        int x => Enumerable.Range(
                Math.Max(0, Math.Min(from, x)), Math.Max(0, Math.Max(from, x)) - Math.Max(0, Math.Min(from, x)) + 1).ToList(),
    };

    // A page index kept within the document's pages, counted down from 0.
    public static int SamePage(int here, int pages) =>
        Math.Max(0, Math.Min(here, Math.Max(1, pages) - 1));

    // The page the dialog offers first: the next page in this document, the
    // same page in another.
    public static int FirstOffered(bool thisDocument, int here, int pages) =>
        SamePage(thisDocument ? here + 1 : here, pages);

    /// <summary>
    /// The keys are the names MergePlanBody and MergeBody read.
    /// </summary>
    public static JsonObject MergeArgs(string id, string kind) =>
        new() { ["id"] = id, ["kind"] = kind };

    /// <summary>
    /// The id argument for CopySheetBody.
    /// </summary>
    public static JsonObject IdArgs(string id) => new() { ["id"] = id };

    // A sheet call the script runs by name, with the sheet's id.
    public static JsonObject CallArgs(string fn, string id) => fn switch {
        "duplicate" or "setLocked" or "setSolo" => new JsonObject { ["fn"] = fn, ["id"] = id },
        _ => throw new ArgumentException("Not a sheet call: " + fn, nameof(fn)),
    };

    // The options a sheet is put down, copied or moved with: the page numbers
    // and the two size switches. `move` is sent only when it is given.
    public static JsonObject Options(IReadOnlyList<int> pages, bool fit, bool realSize, bool? move = null) {
        var arr = new JsonArray();
        foreach (var n in pages) arr.Add(n);
        // fit goes as the text "fit" or "keep", while realSize goes as a bool.
        var o = new JsonObject { ["pages"] = arr, ["fit"] = fit ? "fit" : "keep", ["realSize"] = realSize };
        // With move left null, the key is missing rather than false.
        if (move is { } m) o["move"] = m;
        return o;
    }

    // The paste call's arguments: the clipboard text and the options.
    public static JsonObject PasteArgs(string text, JsonObject options) =>
        new() { ["text"] = text, ["o"] = options };

    /// <summary>
    /// The keys id and o are the names CopyToBody reads.
    /// </summary>
    public static JsonObject CopyToArgs(string id, JsonObject options) =>
        new() { ["id"] = id, ["o"] = options };

    /// <summary>
    /// over goes as "drawing" or "blank" and reaches the script inside an object, as { over }.
    /// </summary>
    public static JsonObject ExportArgs(string id, bool overDrawing) =>
        new() { ["id"] = id, ["over"] = overDrawing ? "drawing" : "blank" };

    // Removing the sheet after it has moved.
    public static string RemoveAfterMove(string id) => TracePaper.RemoveScript(id, keepMarkups: false);

    // reorder counts from the bottom, the stack's own order, while the panel's
    // rows run the other way.
    public static string ReorderTo(string id, int indexBottomFirst) =>
        $"window.allelin.trace.reorder({Js.Arg(id)}, {indexBottomFirst.ToString(CultureInfo.InvariantCulture)}); 0";

    /// <summary>
    /// Turns a panel row, counted from the top, into a stack index counted from the bottom. With 4
    /// sheets, row 0 gives 3 and row 3 gives 0. Out-of-range rows and an empty stack clamp to 0.
    /// </summary>
    public static int BottomFirst(int row, int count) => Math.Max(0, Math.Min(count - 1, count - 1 - row));
}
