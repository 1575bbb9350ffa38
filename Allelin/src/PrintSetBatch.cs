using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Print Set: one job per file or one combined document (optionally with the drawing index as a
/// cover), printed or saved as a PDF, through the page's batch print and finishPrint.</summary>
internal static class PrintSetBatch
{
    public sealed record Plan(bool Each, bool Cover, bool Pdf);

    /// <summary>A PDF is always one document; one job per file has no cover.</summary>
    public static Plan For(bool each, bool cover, bool pdf) => new(each && !pdf, cover && !(each && !pdf), pdf);

    public static string PdfName(string? documentPath)
        => (documentPath == null ? "Set" : Path.GetFileName(documentPath.TrimEnd('/', '\\'))) + " print.pdf";

    /// <summary>A file printed as its own job.</summary>
    public static JsonObject EachFile(JsonObject file)
    {
        var f = (JsonObject)file.DeepClone();
        f["own"] = true;
        return f;
    }

    /// <summary>What finishPrint(target, finish) takes.</summary>
    public static JsonObject Finish(bool pdf, string setName, bool cover, string date, JsonArray? index) => new()
    {
        ["pdf"] = pdf,
        ["title"] = setName,
        ["cover"] = cover && index is { Count: > 0 },
        ["date"] = date,
        ["index"] = index?.DeepClone(),
    };

    public static JsonObject Args(JsonObject options, string target, JsonObject finish, bool each) => new()
    {
        ["options"] = options.DeepClone(),
        ["target"] = target,
        ["finish"] = finish.DeepClone(),
        ["each"] = each,
    };

    public static (string Title, string Body) PdfReport(string name, int pages, int files, bool cover, int ms, IReadOnlyList<BatchResult> results)
        => (pages > 0 ? "Set saved as PDF" : "Nothing to print",
            pages > 0
                ? $"“{name}”: {SetText.Plural(pages, "page")} from {SetText.Plural(files, "file")}" + (cover ? ", after a cover sheet" : "")
                  + $", in {(ms / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)} s." + SetText.Failures(results)
                : "No file had the sheets asked for." + SetText.Failures(results));
}
