using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What the RFI log export is generated from.
/// </summary>
internal sealed record RfiExportOptions(string Kind, bool IncludeClosed, string PageSize, bool Thread)
{
    /// <summary>
    /// The dialog's opening values: the default kind for the counts, closed RFIs and
    /// threads included, and the page size from the settings.
    /// </summary>
    public static RfiExportOptions Defaults(RfiCounts counts) => new(
        Kind: counts.DefaultInclude,
        IncludeClosed: true,
        PageSize: RfiRules.PageSizeOrDefault(AppSettings.RfiLogPageSize),
        Thread: true);

    /// <summary>
    /// The page size is checked again here, so a size set after the defaults still has to be a
    /// known one, else letter.
    /// </summary>
    public JsonObject PdfJson(string author, string firm) => new()
    {
        ["kind"] = Kind,
        ["includeClosed"] = IncludeClosed,
        ["pageSize"] = RfiRules.PageSizeOrDefault(PageSize),
        ["thread"] = Thread,
        ["author"] = author,
        ["firm"] = firm,
    };

    /// <summary>
    /// The spreadsheet takes no page size, thread or firm, only the kind, closed flag and author.
    /// </summary>
    public JsonObject ExcelJson(string author) => new()
    {
        ["kind"] = Kind,
        ["includeClosed"] = IncludeClosed,
        ["author"] = author,
    };
}
