using System.Globalization;

namespace Allelin;

/// <summary>The words of Recognize Text: the dialog's choices, the progress line, and the summary (and usage
/// figures) once a run ends.</summary>
internal static class OcrText
{
    public static string Untexted(int sheets) => sheets == 0 ? "Sheets without text (none found)" : $"The {SetText.Plural(sheets, "sheet")} without text";

    /// <summary>The View menu's Show Recognized Text: what it shows, and, without a license, that reading new text needs one.</summary>
    public static string ShowTip(bool pro) => "Shows where Recognize Text (OCR) found words on the sheets"
        + (pro ? "" : ". Recognizing text needs a license; text read before still shows.");

    public static string ThisSheet(string label) => "This sheet (" + label + ")";

    public static string AllSheets(int sheets) => $"Every sheet ({sheets.ToString(CultureInfo.InvariantCulture)}), replacing text already recognized";

    public static string AskBody(string where)
        => $"The text is read from the drawing {where} and kept beside the file, so search, sheet numbers and copying text work on scanned sheets.";

    public static string Reading(string name, int n, int total)
        => $"Reading {name} ({n.ToString(CultureInfo.InvariantCulture)} of {total.ToString(CultureInfo.InvariantCulture)})…";

    /// <summary>The run's summary: the sheets read and the words found, whether the text layer was written,
    /// and what stopped it.</summary>
    public static (string Title, string Body) Summary(OcrReport report, bool wrote)
    {
        if (report.NeedsSave)
            return ("Recognize Text stopped", "The document changed while it was read. Save it, then recognize the text again.");
        var title = report.Cancelled ? "Recognize Text stopped" : report.Pages.Count == 0 ? "No text recognized" : "Text recognized";
        var body = report.Pages.Count == 0 ? "No sheet was read."
            : $"{SetText.Plural(report.Words, "word")} found on {SetText.Plural(report.Pages.Count, "sheet")}"
              + $" in {(report.Ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)} s."
              + (wrote ? " The text layer was written into the file." : "");
        if (report.Failed is { Length: > 0 } failed) body += "\n\nCouldn't read " + failed;
        return (title, body);
    }

    public static Dictionary<string, object?> CompletedProperties(OcrReport report, bool wrote) => new()
    {
        ["sheets"] = report.Pages.Count,
        ["words"] = report.Words,
        ["tiles"] = report.Tiles,
        ["ms"] = report.Ms,
        ["cancelled"] = report.Cancelled,
        ["failed"] = report.Failed is { Length: > 0 },
        ["embedded"] = wrote,
    };
}
