using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Overlay Pages (View ▸ Overlay Pages…, and Overlay These Sheets in the sheet menu): when the
/// command is offered, which sheets it starts from, the dialog's words, and the calls into the page's
/// window.allelin.overlayPages (render for the preview and the run, sourceImage for one sheet's picture).</summary>
internal static class OverlayPages
{
    public const string RenderFunction = "overlayPages.render";

    /// <summary>The preview: a small picture of the overlay, returned, not inserted or saved.</summary>
    public const string PreviewBody = "return await window.allelin.overlayPages.render(spec, { preview: true });";

    /// <summary>The run: the overlay inserted after the first sheet, or written to the export target.</summary>
    public const string RenderBody = "return await window.allelin.overlayPages.render(spec, {});";

    /// <summary>One sheet's picture for picking points; its answer also carries the file's page count.</summary>
    public const string SourceImageBody = "return await window.allelin.overlayPages.sourceImage(source, maxSize);";

    public static readonly TimeSpan PreviewDelay = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan PreviewTimeout = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    /// <summary>A run shorter than this shows no progress sheet.</summary>
    public static readonly TimeSpan ProgressDelay = TimeSpan.FromMilliseconds(600);

    /// <summary>The alignments, in the dropdown's order.</summary>
    public static readonly IReadOnlyList<(OverlayAlign Align, string Title)> Alignments =
    [
        (OverlayAlign.Automatic, "Automatic"),
        (OverlayAlign.None, "None (page corners)"),
        (OverlayAlign.Points, "Pick Points…"),
    ];

    private static readonly IReadOnlyDictionary<string, string> ColorNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["#e53935"] = "Red", ["#1e88e5"] = "Blue", ["#43a047"] = "Green", ["#8e24aa"] = "Purple",
    };

    /// <summary>The page offers overlays when it has overlayPages.render.</summary>
    public static bool CanOverlay(Func<string, bool> has) => has(RenderFunction);

    /// <summary>The command is offered when allowed, with a saved document of at least one sheet open, and no
    /// overlay dialog or run going.</summary>
    public static bool MenuEnabled(bool allowed, bool documentOpen, int sheets, bool running, bool dialogOpen)
        => allowed && documentOpen && sheets > 0 && !running && !dialogOpen;

    /// <summary>Overlay These Sheets needs two selected sheets or more.</summary>
    public static bool SidebarItemVisible(int selected) => selected >= 2;

    /// <summary>The selected sheets (up to four, in order) as sources, in the colours in turn.</summary>
    public static IReadOnlyList<OverlaySource> SidebarSources(IReadOnlyList<int> selected)
        => selected.Distinct().Order().Take(OverlayModel.MaxSources)
            .Select((page, i) => new OverlaySource(null, page, OverlayModel.Colors[i])).ToList();

    /// <summary>From the menu: the selected sheets when two or more are; otherwise the current sheet over
    /// the same sheet of the last other file overlaid, or over the next sheet.</summary>
    public static IReadOnlyList<OverlaySource> MenuSources(IReadOnlyList<int> selected, int current, int sheets, string? lastOther)
    {
        if (selected.Count >= 2) return SidebarSources(selected);
        var first = new OverlaySource(null, Math.Clamp(current, 0, Math.Max(0, sheets - 1)), OverlayModel.Colors[0]);
        var second = lastOther != null
            ? new OverlaySource(lastOther, first.Page, OverlayModel.Colors[1])
            : new OverlaySource(null, sheets > 1 ? (first.Page + 1) % sheets : first.Page, OverlayModel.Colors[1]);
        return [first, second];
    }

    /// <summary>The open document's sheets as the dialog lists them: "label — title", or either alone.</summary>
    public static IReadOnlyList<string> ThisSheetTitles(int sheets, Func<int, string> labelFor, Func<int, string> titleFor)
        => Enumerable.Range(0, Math.Max(0, sheets)).Select(i =>
        {
            var label = labelFor(i) is { Length: > 0 } l ? l : (i + 1).ToString(CultureInfo.InvariantCulture);
            var title = titleFor(i) ?? "";
            return title.Length > 0 && title != label ? label + " — " + title : label;
        }).ToList();

    public static OverlayAlign AlignAt(int index) => Alignments[Math.Clamp(index, 0, Alignments.Count - 1)].Align;

    public static int AlignIndex(OverlayAlign align) => Math.Max(0, Alignments.ToList().FindIndex(a => a.Align == align));

    public static string ColorName(string hex) => ColorNames.TryGetValue(hex ?? "", out var name) ? name : hex ?? "";

    public static string ColorLabel(int row) => $"Colour of sheet {row + 1}";
    public static string FileLabel(int row) => $"File of sheet {row + 1}";
    public static string SheetLabel(int row) => $"Sheet {row + 1}";
    public static string RemoveLabel(int row) => $"Remove sheet {row + 1} from the overlay";

    /// <summary>The file dropdown: this document, the other files, then Choose File….</summary>
    public static IReadOnlyList<string> FileItems(IReadOnlyList<string> others)
        => ["This document", .. others.Select(Path.GetFileName).Select(n => n ?? ""), "Choose File…"];

    /// <summary>A source's entry in <see cref="FileItems"/>: 0 for this document (or a file not listed).</summary>
    public static int FileIndex(string? file, IReadOnlyList<string> others)
        => file == null ? 0 : others.ToList().FindIndex(o => AppSettings.SamePath(o, file)) + 1;

    /// <summary>What the page's render reads: the spec.</summary>
    public static JsonObject RunArgs(JsonObject spec) => new() { ["spec"] = spec.DeepClone() };

    /// <summary>What the page's sourceImage reads: the source and the longest side of the picture in pixels.</summary>
    public static JsonObject SourceImageArgs(JsonObject source, int maxSize) => new()
    {
        ["source"] = source.DeepClone(),
        ["maxSize"] = maxSize,
    };

    /// <summary>The page's answer to a cancelled run.</summary>
    public static bool IsCancelled(string? error)
        => error != null && error.Contains("cancel", StringComparison.OrdinalIgnoreCase);

    /// <summary>The line under the preview: what is shown, or why nothing is.</summary>
    public static string PreviewLine(OverlayPreview? shown, string? error)
        => error != null ? "No preview: " + error
            : shown == null ? ""
            : shown.Label.Length > 0 ? shown.Label + (shown.Note.Length > 0 ? " · " + shown.Note : "")
            : shown.Note;

    /// <summary>The suggested name for a saved overlay.</summary>
    public static string SaveFileName(string label)
    {
        var name = label.Length > 0 ? label : "Overlay";
        foreach (var c in Path.GetInvalidFileNameChars().Append(':')) name = name.Replace(c, '-');
        return name.Trim() + ".pdf";
    }
}
