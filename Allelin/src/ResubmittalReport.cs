using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>The Resubmittal Report: the current sheets reviewed against the previous submission, each
/// reviewer comment answered with the sheet and change it points at, written as a PDF (and optionally an
/// Excel workbook). Its remembered settings, names and wording.</summary>
internal static partial class ResubmittalReport
{
    /// <summary>The settings last used, remembered for the next run.</summary>
    public static ResubmittalSettings Last
    {
        get => AppSettings.ResubmittalOptions;
        set => AppSettings.ResubmittalOptions = value;
    }

    public static string Today => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public const string ReviewerHelp = "Choose the reviewer's marked-up PDF. Its markups with words become numbered comments.";

    public static string NothingToCompare(string previous) => $"“{previous}” has no PDFs other than this submission's.";

    public static string ReportFileName(string current) => current + " resubmittal report.pdf";

    /// <summary>The workbook beside the report: "x.pdf" gives "x responses.xlsx".</summary>
    public static string XlsxPathFor(string report)
        => Path.Combine(Path.GetDirectoryName(report) ?? ".", Path.GetFileNameWithoutExtension(report) + " responses.xlsx");

    public static string SheetBody(string previous)
        => $"Each sheet is compared with its counterpart in “{previous}” (paired by sheet number), and each reviewer comment is answered beside the changes on its sheet.";

    public static string PdfNote(string name) => "Comments from “" + name + "”.";

    /// <summary>How many markups with words a PDF holds (its annotations' /Contents); null when it can't be read.</summary>
    public static int? CountComments(string path)
    {
        try
        {
            var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            return Contents().Matches(text).Count(m => m.Groups[1].Value.Trim().Length > 0 || m.Groups[2].Value.Trim().Length > 0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static Regex Contents() => ContentsPattern;
    static readonly Regex ContentsPattern = new(@"/Contents\s*(?:\(((?:\\.|[^\\)])*)\)|<([0-9A-Fa-f\s]*)>)");

    public static string ResultBody(ResubmittalResult r, string previous, string report, string? xlsx)
    {
        var lines = new List<string>
        {
            $"{SetText.Plural(r.Sheets, "sheet")} reviewed against “{previous}”: {r.Paired} paired, {SetText.Plural(r.Changed, "sheet")} with changes.",
        };
        if (r.Comments > 0) lines.Add($"{SetText.Plural(r.Comments, "comment")} answered.");
        lines.Add($"“{report}” is written" + (xlsx != null && r.XlsxBytes > 0 ? $", with “{xlsx}” beside it." : "."));
        return string.Join("\n", lines);
    }
}
