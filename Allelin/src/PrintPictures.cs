using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the page is asked for when the printer is driven one page picture at a time:
/// the resolution, the call's arguments, and the printer's name for the chosen paper.</summary>
internal static class PrintPictures
{
    /// <summary>The picture's resolution: the printer's own, held to 150–600 dpi; 300 when the
    /// printer doesn't say.</summary>
    public static int Dpi(int printerDpi) => printerDpi <= 0 ? 300 : Math.Clamp(printerDpi, 150, 600);

    public static JsonObject Args(string url, int index, int dpi) => new()
    {
        ["url"] = url,
        ["index"] = index,
        ["options"] = new JsonObject { ["dpi"] = dpi },
    };

    /// <summary>The name the printer knows the chosen paper by; null for the printer's own paper
    /// or a paper it doesn't list.</summary>
    public static string? PaperName(PrintChoices choices, PrinterInfo? info)
        => PrintPaper.Find(choices.Paper) is { } paper && info != null ? PrintPaper.OfferedName(paper, info) : null;
}
