using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>RFIs and submittals: the tools and menu names, and the text they go by.</summary>
/// <remarks>
/// The labels, tooltips, accessible names, groupings, columns and file names used for
/// RFIs and submittals and for their log, in English.
/// </remarks>
internal static class RfiText
{
    // The two callout tools.
    public const string Menu = "RFIs and Submittals";
    public const string RfiTool = "RFI Tool";
    public const string SubmittalTool = "Submittal Tool";

    // The callout setup panel's Make button.
    public const string MakeRfi = "Make RFI";
    public const string MakeSubmittal = "Make Submittal";

    // The menu's commands.
    public const string Details = "RFI Details…";
    public const string Remove = "Remove from Log";
    public const string ShowLog = "Show RFI Log";
    public const string ExportPdf = "Export Log as PDF…";
    public const string ExportExcel = "Export Log to Excel…";

    public const string RfiToolTip = "Draw a callout numbered as the next RFI";
    public const string SubmittalToolTip = "Draw a callout numbered as the next submittal";
    public const string MakeTip = "Number the selected callout, text box or note and add it to the log";
    public const string DetailsTip = "The number, question, who it is assigned to, the due date, status and location";
    public const string RemoveTip = "Make it an ordinary markup again; its text keeps the number and question";
    public const string ShowLogTip = "The Markups List with only the RFIs and submittals, by number";
    public const string ExportTip = "The RFIs and submittals with their responses, for the project team";
    public const string ProTip = "Buy Allelin PDF to export";

    // The details rows, and their accessible names.
    public const string TypeLabel = "Type:";
    /// <summary>
    /// The row labels end in a colon. Their accessible names below leave it off.
    /// </summary>
    public const string NumberLabel = "Number:";
    public const string QuestionLabel = "Question:";
    public const string AssignedLabel = "Assigned to:";
    public const string DueLabel = "Due:";
    public const string StatusLabel = "Status:";
    public const string LocationLabel = "Location:";
    public const string NoDueDate = "No due date";
    public const string LocationPlaceholder = "Room, grid line or area";
    public const string Reply = "Reply…";
    public const string Save = "Save";
    public const string Cancel = "Cancel";
    public const string Close = "Close";
    public const string TypeName = "RFI type";
    public const string NumberName = "RFI number";
    public const string QuestionName = "Question";
    public const string AssignedName = "Assigned to";
    public const string DueName = "Due date";
    public const string NoDueName = "No due date";
    public const string StatusName = "RFI status";
    public const string LocationName = "Location";
    public const string ReplyName = "Reply to this RFI";
    public const string Overdue = "Overdue";
    public const string ChooseName = "Names already used";

    /// <summary>The heading of the RFI/submittal dialog, e.g. "RFI 3".</summary>
    public static string DetailsTitle(string kind, string number) => $"{KindName(kind)} {number}";

    public const string FailedTitle = "Couldn't change the RFI";
    public const string MakeFailedTitle = "Couldn't make the RFI";

    /// <summary>The Markups List's filter button for just the RFIs and submittals.</summary>
    public const string RfiOnlyFilter = "RFIs and Submittals Only";

    /// <summary>The Markups List's sort for RFIs and submittals by number.</summary>
    public const string ByNumber = "By Number";

    /// <summary>The Markups List's sort for RFIs and submittals by due date.</summary>
    public const string ByDueDate = "By Due Date";

    // The Markups List's groups.
    public const string RfisGroup = "RFIs";
    public const string SubmittalsGroup = "Submittals";
    public const string OtherGroup = "Other Markups";
    public const string OverdueGroup = "Overdue";
    public const string DueGroup = "Due";
    public const string NoDueGroup = "No Due Date";

    // The log's columns.
    public const string NumberColumn = "No.";
    public const string AssignedColumn = "Assigned To";
    public const string DueColumn = "Due";
    public const string LocationColumn = "Location";

    /// <summary>The dialog's one-line summary of where the markup is, joined with how many
    /// replies it has: "On A-106 · 3 replies".</summary>
    public static string InfoLine(string sheet, int replies)
    {
        // An empty or blank sheet and no replies give an empty string. A negative count is treated
        // as none.
        var parts = new List<string>();
        if (sheet.Trim().Length > 0) parts.Add($"On {sheet.Trim()}");
        // One reply is singular. With only a sheet the line is "On A-106", and with only replies
        // it is "2 replies".
        if (replies > 0) parts.Add(replies == 1 ? "1 reply" : $"{replies} replies");
        return string.Join(" · ", parts);
    }

    /// <summary>"Submittal" for a submittal, "RFI" for anything else.</summary>
    public static string KindName(string kind) => kind == "submittal" ? "Submittal" : "RFI";

    /// <summary>The log's file name: the document's name, the log's title, the date and the
    /// extension.</summary>
    public static string FileName(string document, string kind, DateTime date, bool excel)
    {
        // Only the document's name without folder or extension is used, followed by a space. No
        // document means no prefix, so "Tower.pdf" gives "Tower RFI Log yyyy-MM-dd.pdf".
        var prefix = string.IsNullOrEmpty(document) ? "" : Path.GetFileNameWithoutExtension(document) + " ";
        // The invariant culture keeps the date's digits and dashes the same whatever the user's
        // locale. LogTitle gives "RFI Log" for "rfi" and for any kind it does not name.
        return prefix + LogTitle(kind) + " " + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (excel ? ".xlsx" : ".pdf");
    }

    /// <summary>The log's title for the kinds it includes.</summary>
    public static string LogTitle(string kind) => kind switch
    {
        "submittal" => "Submittal Log",
        "all" => "RFI and Submittal Log",
        _ => ViewName
    };

    /// <summary>The RFI Log's save dialog titles.</summary>
    public const string PdfTitle = "Export RFI Log as PDF";
    public const string ExcelTitle = "Export RFI Log to Excel";

    /// <summary>The RFI Log's name, its dialog's widgets and accessible names, and the
    /// outcome labels for its saves and errors.</summary>
    public const string ViewName = "RFI Log";
    public const string IncludeLabel = "Include:";
    public const string IncludeClosed = "Include closed and void";
    public const string PageSizeLabel = "Page size:";
    public const string Thread = "Response threads";
    public const string IncludeName = "Include";
    public const string IncludeClosedName = "Include closed and void";
    public const string PageSizeName = "Page size";
    public const string ThreadName = "Response threads";
    public const string ThreadTip = "Each RFI with replies, its question and every reply with who and when, after the table";
    public const string ExportButton = "Export…";
    public const string Saved = "RFI log saved";
    public const string PdfFailed = "Couldn't export the RFI log.";
    public const string ExcelFailed = "Couldn't export the RFI log";
    public const string Exporting = "Exporting the RFI log…";
    /// <summary>
    /// The PDF filter holds its label and pattern in one string joined by '|'. The Excel filter
    /// keeps them apart as ExcelFilterName and ExcelPattern.
    /// </summary>
    public const string PdfFilter = "PDF documents (*.pdf)|*.pdf";
    public const string ExcelFilterName = "Excel workbooks";
    public const string ExcelPattern = "*.xlsx";

    /// <summary>The log's two kinds.</summary>
    public static readonly IReadOnlyList<(string Value, string Label)> Kinds = [("rfi", "RFI"), ("submittal", "Submittal")];
    /// <summary>The log's statuses.</summary>
    public static readonly IReadOnlyList<string> Statuses = ["Open", "Answered", "Closed", "Void"];
    /// <summary>The RFI Log dialog's Include choices: RFIs, submittals, or both in one log.</summary>
    public static readonly IReadOnlyList<(string Kind, string Label)> Includes =
        [("rfi", "RFIs"), ("submittal", "Submittals"), ("all", "RFIs and Submittals")];
    /// <summary>The RFI Log's paper sizes.</summary>
    public static readonly IReadOnlyList<(string Size, string Label)> PageSizes =
        [("letter", "Letter"), ("a4", "A4"), ("tabloid", "Tabloid"), ("a3", "A3")];
}

/// <summary>An RFI or submittal's fields: its kind, number, question, who it is assigned to,
/// the due date and the location. <see cref="From"/> checks the form the page carries.</summary>
internal sealed record RfiFields(string Kind, string Number, string Question, string AssignedTo, string Due, string Location)
{
    /// <summary>
    /// This is an exact lowercase match. From only ever stores "rfi" or "submittal".
    /// </summary>
    public bool IsSubmittal => Kind == "submittal";

    public static RfiFields? From(System.Text.Json.Nodes.JsonNode? node)
    {
        // Anything but a JSON object, null included, gives no fields at all rather than an empty
        // set.
        if (node is not System.Text.Json.Nodes.JsonObject o) return null;
        // A missing key, a JSON null or a non-string value such as the number 3 reads as "".
        // Values are not trimmed.
        string S(string key) => o[key] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
        // Any kind but exactly "submittal" becomes "rfi", so the record always holds one of the
        // two values in RfiText.Kinds.
        return new RfiFields(S("kind") == "submittal" ? "submittal" : "rfi", S("number"),
            S("question"), S("assignedTo"), S("due"), S("location"));
    }
}
