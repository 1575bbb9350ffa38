/*
 * Fills in the options and arguments for the page's batch.transmittal, names the output after the
 * set's folder, and words the report. SetSheets flattens every file's sheets in order, giving each
 * one its zero-based index within its own file.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The transmittal (File ▸ Set ▸ Export Transmittal…): the set's sheets listed with their numbers,
/// titles and revisions, written by the page's batch.transmittal.</summary>
internal static class TransmittalBatch
{
    public static string Today(DateTime now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Trailing separators are trimmed first, since "C:\Jobs\Tower\" would otherwise yield an empty
    /// name. With them gone it gives "Tower transmittal.pdf".
    /// </summary>
    public static string FileName(string folder) => Path.GetFileName(folder.TrimEnd('/', '\\')) + " transmittal.pdf";

    /// <summary>Every sheet of the set's files, in the set's order.</summary>
    public static List<IndexSheet> SetSheets(IEnumerable<SetFileModel> models)
        => models.SelectMany(m => m.Sheets.Select((s, i) => new IndexSheet(m.Path, m.Name, i, s.Number, s.Title))).ToList();

    /// <summary>
    /// The index is cloned because a JsonNode can belong to only one parent. A null index is
    /// written as a null "index".
    /// </summary>
    public static JsonObject Options(string folder, string date, IReadOnlyList<IndexSheet> sheets, JsonArray? index) => new()
    {
        ["project"] = Path.GetFileName(folder.TrimEnd('/', '\\')),
        ["date"] = date,
        ["sheets"] = new JsonArray([.. sheets.Select(s => (JsonNode)new JsonObject
        {
            ["file"] = s.File, ["page"] = s.Page, ["number"] = s.Number, ["title"] = s.Title,
        })]),
        ["index"] = index?.DeepClone(),
    };

    public static JsonObject Args(string url, JsonObject options) => new() { ["url"] = url, ["options"] = options.DeepClone() };

    /// <summary>
    /// A size of 0 bytes leaves the size out. For example, 2,560,000 bytes becomes 2500.0 KB, shown
    /// as "(2,500 KB).".
    /// </summary>
    public static string ReportBody(string name, int sheets, int files, int? indexRows, long bytes)
        => $"“{name}” lists {SetText.Plural(sheets, "sheet")} of {SetText.Plural(files, "file")}"
           + (indexRows is { } n ? $", checked against the drawing index ({SetText.Plural(n, "row")})" : "")
           + (bytes > 0 ? $" ({(bytes / 1024.0).ToString("N0", CultureInfo.InvariantCulture)} KB)." : ".");
}
