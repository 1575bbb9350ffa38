using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Checking the sheets before issue: the page (window.allelin.setCheck, or window.allelin.batch.checkSet
/// for a whole set) reads the sheets and reports the findings. The names, labels and scripts that have to
/// agree with the page, gathered in one place.</summary>
internal static class SetCheck
{
    public const string MenuTitle = "Check Set…";
    public const string MenuTip = "Check the sheets before issue: references, numbering, the drawing index, revisions, scales, north arrows, changes without a cloud and unresolved markups";
    public const string PanelTitle = "Check Set";
    public const string SeverityColumn = "Severity";
    public const string SheetColumn = "Sheet";
    public const string FindingColumn = "Finding";
    public const string RowsLabel = "Findings";
    public const string ShowLabel = "Show";
    public const string GoButton = "Go To";
    public const string GoTip = "Show the finding on its sheet (a double-click does too)";
    public const string IgnoreButton = "Ignore";
    public const string UnignoreButton = "Show Again";
    public const string IgnoreTip = "Leave this finding out of the report; it is remembered with the document (a set: in .allelin/set.json)";
    public const string ExportMenu = "Export";
    public const string ExportTip = "Write the report as a PDF, an Excel workbook or a CSV file";
    public const string RunButton = "Run Again";
    public const string RunTip = "Read the sheets again";
    public const string DoneButton = "Done";
    public const string Looking = "Reading the sheets…";
    public const string SetTitle = "Checking the set";
    public const string SetVerb = "Checking";
    public const string CancelledNote = "(Stopped early: the files after the one in hand were not read.)";
    public const string ExportFailedTitle = "Couldn't write the report";
    public const string ExportSaveTitle = "Export the set check";
    public const string Function = "setCheck.run";
    public const string SetFunction = "batch.checkSet";
    /// <summary>
    /// It answers with two booleans, the single check first, in the order ParseDetect reads them.
    /// </summary>
    public const string DetectScript = "JSON.stringify([!!(window.allelin && window.allelin.setCheck && typeof window.allelin.setCheck.run === 'function'), !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.checkSet === 'function')])";
    /// <summary>
    /// RunArgs, ShowArgs, IgnoreArgs and ExportArgs build objects whose keys o, f, keys and on are
    /// the names these bodies read. Renaming one side breaks the other.
    /// </summary>
    public const string RunBodyScript = "return await window.allelin.setCheck.run(o);";
    public const string SetBodyScript = "return await window.allelin.batch.checkSet(files, args);";
    public const string ShowBodyScript = "return await window.allelin.setCheck.show(f);";
    public const string IgnoreBodyScript = "return window.allelin.setCheck.setIgnored(keys, on);";
    public const string ExportBodyScript = "return await window.allelin.setCheck.export(o);";
    /// <summary>
    /// The key the ignored list is kept under in the set's file.
    /// </summary>
    public const string IgnoredKey = "checkIgnored";
    /// <summary>
    /// Also taken out of a parsed report's context and always sent with a set run, as an empty
    /// object when there is none.
    /// </summary>
    public const string IssueKey = "issue";

    /// <summary>The titles of the filters, in the order they are shown.</summary>
    public static readonly IReadOnlyList<string> FilterTitles = ["All findings", "Errors", "To check", "Ignored"];

    /// <summary>The exports of the panel's menu with the formats handed to window.allelin.setCheck.export.</summary>
    public static readonly IReadOnlyList<(string Title, string Format)> Exports =
    [
        ("PDF Report…", "pdf"),
        ("Excel Workbook…", "xlsx"),
        ("CSV File…", "csv"),
    ];

    /// <summary>The time a check of the whole set is given.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    public static string LookingSet(int files) => $"Reading the sheets of {SetText.Plural(files, "file")}…";
    public static string Failed(string error) => $"Couldn't check the sheets: {error}";

    /// <summary>The title the report is written under: with the name, or just the title when there is none.</summary>
    public static string ReportTitle(string name) => name.Length == 0 ? "Set check" : "Set check — " + name;

    /// <summary>The name an export is offered under: the check's name, the format's extension.</summary>
    public static string ExportName(string stem, string format) => stem + " set check." + format;

    /// <summary>What the page answers the detect script with: two JSON booleans, the single check then the
    /// set; each one that is not a boolean counts as false, and anything unreadable as neither.</summary>
    public static (bool Check, bool Set) ParseDetect(string json)
    {
        try
        {
            if (!string.IsNullOrEmpty(json)
                && JsonNode.Parse(json) is JsonArray a
                && a.Count >= 2)
            {
                // Only a real JSON true counts. A string "true", a number or null is false, and
                // Count >= 2 keeps both indexes in range.
                bool Flag(int i) => a[i] is JsonValue v && v.TryGetValue<bool>(out var on) && on;
                return (Flag(0), Flag(1));
            }
        }
        catch (JsonException)
        {
        }
        // Unreadable JSON, or an array shorter than two, means neither check is offered.
        return (false, false);
    }

    /// <summary>The arguments for one run on the open document: the drawing index, when there is one.</summary>
    public static JsonObject RunArgs(JsonArray? index) => new()
    {
        ["o"] = new JsonObject { ["index"] = index?.DeepClone() },
    };

    /// <summary>The arguments for a run on the whole set: the ignored keys, the drawing index and
    /// <paramref name="issue"/>, the set's issue record (an empty one when there is none).</summary>
    public static JsonObject SetArgs(IEnumerable<string> ignored, JsonArray? index, JsonObject? issue = null) => new()
    {
        ["ignored"] = new JsonArray([.. ignored.Select(k => (JsonNode)k)]),
        ["index"] = index?.DeepClone(),
        [IssueKey] = (issue ?? new JsonObject()).DeepClone(),
    };

    /// <summary>The argument the page's show takes: the finding.</summary>
    public static JsonObject ShowArgs(CheckFinding f) => new()
    {
        ["f"] = f.ToJson(),
    };

    /// <summary>The argument the page's setIgnored takes: the keys and whether to ignore them or show them again.</summary>
    public static JsonObject IgnoreArgs(IEnumerable<string> keys, bool on) => new()
    {
        ["keys"] = new JsonArray([.. keys.Select(k => (JsonNode)k)]),
        ["on"] = on,
    };

    /// <summary>The argument the page's export takes: the format and the report the last run handed back,
    /// with the title, project and date the page captions it with.</summary>
    public static JsonObject ExportArgs(string format, CheckReport report, string title, string project, DateTimeOffset now) => new()
    {
        ["o"] = new JsonObject
        {
            ["format"] = format,
            ["report"] = report.ToJson(),
            ["title"] = title,
            ["project"] = project,
            ["date"] = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        },
    };

    /// <summary>Parses the report a run hands back, as a JSON string or an object. Anything else gives an
    /// empty report.</summary>
    public static CheckReport Parse(System.Text.Json.JsonElement value)
    {
        try
        {
            // Any kind but a string or an object becomes null, which Parse(string) turns into an
            // empty report.
            var json = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText()
                : null;
            return Parse(json);
        }
        catch (InvalidOperationException)
        {
            return CheckReport.Empty;
        }
    }

    /// <summary>The report from the JSON a run handed back: the findings (with their labels and messages),
    /// the count of files and the totals, the drawing index when there was one, and whether the run was
    /// stopped early.</summary>
    public static CheckReport Parse(string? json)
    {
        // Null, empty or blank text gives an empty report without parsing.
        if (string.IsNullOrWhiteSpace(json)) return CheckReport.Empty;
        try
        {
            // Valid JSON that is not an object, such as an array or a number, gives an empty
            // report.
            if (JsonNode.Parse(json) is not JsonObject o) return CheckReport.Empty;
            return Parse(o);
        }
        catch (JsonException)
        {
            return CheckReport.Empty;
        }
    }

    public static CheckReport Parse(JsonObject o)
    {
        var findings = new List<CheckFinding>();
        // A missing or non-array "findings" gives a report with no findings.
        foreach (var node in o["findings"] as JsonArray ?? [])
        {
            if (node is not JsonObject f) continue;
            var key = PageTools.Str(f["key"]);
            // A finding with no key is dropped, since the key is what ignoring and the set's file
            // go by.
            if (key.Length == 0) continue;
            var sheet = PageTools.Str(f["sheet"]);
            var page = PageTools.Int(f["page"], 0);
            var name = PageTools.Str(f["sheetName"]);
            // The name falls back to the sheet number, then to the page counted from one. For
            // example, page 0 with no number shows as "Sheet 1".
            if (name.Length == 0) name = sheet.Length > 0 ? sheet : $"Sheet {page + 1}";
            var markups = (f["markups"] as JsonArray ?? [])
                .Select(PageTools.Str)
                .Where(s => s.Length > 0)
                .ToList();
            findings.Add(new CheckFinding(
                key,
                PageTools.Str(f["check"]),
                PageTools.Str(f["severity"]) == "error" ? "error" : "check",
                PageTools.Str(f["file"]),
                PageTools.Str(f["fileKey"]),
                page,
                sheet,
                name,
                PageTools.Str(f["message"]),
                markups,
                f["ignored"] is JsonValue v && v.TryGetValue<bool>(out var ignored) && ignored,
                f));
        }
        // A missing summary leaves files at 1, sheets at 0 and no index text.
        var summary = o["summary"] as JsonObject ?? [];
        // Only a JSON true marks the run as stopped early.
        var cancelled = o["cancelled"] is JsonValue c && c.TryGetValue<bool>(out var stop) && stop;
        // The clone leaves the caller's object whole. "results" and the issue record are taken
        // out, so the context the report keeps carries neither.
        var context = (JsonObject)o.DeepClone();
        context.Remove("results");
        context.Remove(IssueKey);
        return new CheckReport(findings,
            Math.Max(1, PageTools.Int(summary["files"], 1)),
            PageTools.Int(summary["sheets"], 0),
            PageTools.Str(summary["index"]),
            cancelled,
            context);
    }

    /// <summary>The findings a filter shows, in report order (All shows all but the ignored ones; Ignored
    /// is where they can be shown again).</summary>
    public static IReadOnlyList<CheckFinding> Shown(CheckReport report, CheckFilter filter) => filter switch
    {
        CheckFilter.Errors => report.Findings.Where(f => f.IsError && !f.Ignored).ToList(),
        CheckFilter.Checks => report.Findings.Where(f => !f.IsError && !f.Ignored).ToList(),
        CheckFilter.Ignored => report.Findings.Where(f => f.Ignored).ToList(),
        _ => report.Findings.Where(f => !f.Ignored).ToList(),
    };

    /// <summary>The line under the list: how many findings on how many sheets, with the errors and what is
    /// left to check apart, the ignored ones named as a number; or the clean line when nothing stood out.</summary>
    public static string Summary(CheckReport r)
    {
        // With no findings, the sheet count is the one the page reported. Otherwise it is only the
        // sheets that have a finding.
        if (r.Findings.Count == 0)
            return "No findings on " + SetText.Plural(r.Sheets, "sheet") + (r.Files > 1 ? " in " + SetText.Plural(r.Files, "file") : "") + "." + (r.Cancelled ? " " + CancelledNote : "");
        var shown = r.Findings.Where(f => !f.Ignored).ToList();
        var errors = shown.Count(f => f.IsError);
        var checks = shown.Count - errors;
        var ignored = r.Findings.Count - shown.Count;
        // Sheets are counted as distinct file and page pairs over every finding, the ignored ones
        // included. For example, two findings on page 3 of one file and one on page 3 of another
        // give two sheets. The "|" keeps the file and page apart.
        var sheets = r.Findings.Select(f => f.File + "|" + f.Page).Distinct(StringComparer.Ordinal).Count();
        var parts = new List<string>();
        if (errors > 0) parts.Add(SetText.Plural(errors, "error"));
        if (checks > 0) parts.Add($"{checks} to check");
        var text = SetText.Plural(r.Findings.Count, "finding") + " on " + SetText.Plural(sheets, "sheet")
            + (r.Files > 1 ? " in " + SetText.Plural(r.Files, "file") : "")
            + ": " + (parts.Count == 0 ? "all ignored" : string.Join(", ", parts))
            + (ignored > 0 ? $" · {ignored} ignored" : "");
        return r.Cancelled ? text + " " + CancelledNote : text;
    }

    /// <summary>The label the ignore button shows for a selection: what unignore would do when the first
    /// selected finding is already ignored, otherwise what ignore would do.</summary>
    public static string IgnoreTitle(IReadOnlyList<CheckFinding> selected)
        => selected.Count > 0 && selected[0].Ignored ? UnignoreButton : IgnoreButton;

    /// <summary>The name a check is shown under in the report, or "" for one this build has never heard of.</summary>
    public static string CheckName(string check) => check switch
    {
        "ref" => "Sheet reference",
        "detail" => "Detail reference",
        "discipline" => "Other discipline",
        "duplicate" => "Duplicate number",
        "gap" => "Numbering gap",
        "unnumbered" => "No sheet number",
        "indexMissing" => "Not in the index",
        "indexExtra" => "Index row with no sheet",
        "indexRev" => "Index revision",
        "revTag" => "Revision not in schedule",
        "revTitle" => "Revision not in title block",
        "keynote" => "Keynote not in legend",
        "open" => "Unresolved markups",
        "scale" => "Scale note",
        "north" => "North arrow",
        "unclouded" => "Changed without a cloud",
        "linework" => "Bubbles as linework",
        "noText" => "No text layer",
        "unsigned" => "No seal or signature",
        _ => "",
    };

    // The remembered ignored set: keys the user asked the report to leave out, kept in the set's file
    // under IgnoredKey.

    /// <summary>The keys the set's file holds (empty when there is no set or the file holds no such list),
    /// in the file's order and without repeats.</summary>
    public static IReadOnlyList<string> SetIgnored(string? setFolder)
    {
        if (setFolder == null) return Array.Empty<string>();
        if (SetDefinition.Read(setFolder)[IgnoredKey] is not JsonArray a) return Array.Empty<string>();
        // Distinct keeps the first of any repeats, so the file's order is kept.
        return a.Select(PageTools.Str).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>What the current set should hold after the keys are ignored or unignored: the old list with
    /// the keys kept once, in ordinal order.</summary>
    public static IReadOnlyList<string> Toggled(IReadOnlyList<string> current, IEnumerable<string> keys, bool on)
    {
        var set = new HashSet<string>(current, StringComparer.Ordinal);
        foreach (var k in keys)
        {
            if (on) set.Add(k);
            else set.Remove(k);
        }
        // The result comes back in ordinal order, not the file's order. Ignoring a key that is
        // already ignored, or showing one that isn't, leaves the list as it was.
        return set.OrderBy(k => k, StringComparer.Ordinal).ToList();
    }

    /// <summary>Writes the keys into the set's file under IgnoredKey; an empty list removes the key.</summary>
    public static bool WriteSetIgnored(string setFolder, IReadOnlyList<string> keys)
        => SetDefinition.Update(setFolder, new KeyValuePair<string, JsonNode?>(IgnoredKey, keys.Count == 0 ? null : new JsonArray([.. keys.Select(k => (JsonNode)k)])));

    /// <summary>What the set holds under "issue", or an empty object when there is no set or no record.</summary>
    public static JsonObject SetIssue(string? setFolder)
        => (setFolder == null ? null : SetDefinition.Read(setFolder)[IssueKey] as JsonObject)?.DeepClone() as JsonObject ?? [];

    /// <summary>Writes the issue record into the set's file.</summary>
    public static bool WriteSetIssue(string setFolder, JsonObject issue)
        => SetDefinition.Update(setFolder, new(IssueKey, issue.DeepClone()));

    /// <summary>Keeps the issue record a run handed back in the set's file, when there is a set and a record.</summary>
    public static void KeepSetIssue(string? setFolder, JsonObject extra)
    {
        // Nothing is written when the answer holds no issue object, so an earlier record stays in
        // the file.
        if (setFolder != null && extra[IssueKey] is JsonObject issue) WriteSetIssue(setFolder, issue);
    }

    /// <summary>Writes what the page's export handed back to a file: a pdf the page saves itself, an xlsx as
    /// base64 data, or the csv text.</summary>
    public static bool WriteExport(string format, System.Text.Json.JsonElement value, string path, out string error)
    {
        error = "";
        try
        {
            var json = value.ValueKind == JsonValueKind.String ? value.GetString()
                : value.ValueKind == JsonValueKind.Object ? value.GetRawText()
                : null;
            // A pdf returns before the answer is read, because the page saves that file itself. An
            // empty answer therefore still counts as written for a pdf, and the path goes unused.
            if (format == "pdf") return true;
            if (string.IsNullOrEmpty(json) || JsonNode.Parse(json) is not JsonObject o)
            {
                error = "The page returned no file.";
                return false;
            }
            if (format == "xlsx")
            {
                var b64 = PageTools.Str(o["data"]);
                if (b64.Length == 0)
                {
                    var e = PageTools.Str(o["error"]);
                    // The page's own error text is preferred to the generic one.
                    error = e is { Length: > 0 } ? e : "The page returned no file.";
                    return false;
                }
                // Bad base64 throws FormatException, which is caught below and handed back as the
                // error.
                File.WriteAllBytes(path, Convert.FromBase64String(b64));
                return true;
            }
            var text = PageTools.Str(o["text"]);
            if (text.Length == 0)
            {
                error = "The page returned no file.";
                return false;
            }
            // UTF-8 without a byte order mark, so the first column's header starts with its own
            // text.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return true;
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or FormatException or JsonException)
        {
            error = e.Message;
            return false;
        }
    }

    /// <summary>The name an export is offered under: the set's own name, or the document's.</summary>
    public static string ExportFileName(string? setFolder, string? documentPath, string format)
        => ExportName(setFolder != null
            ? Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/'))
            : documentPath == null ? "document" : Path.GetFileNameWithoutExtension(documentPath), format);

    /// <summary>The report's title and project for an export, from the set's name or the document's.</summary>
    public static (string Title, string Project) ExportTitles(string? setFolder, string? documentPath)
    {
        if (setFolder != null)
        {
            // Trimming the separator first keeps a folder given as "tower/" from yielding an empty
            // name.
            var name = Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/'));
            return (ReportTitle(name), name);
        }
        // With no document, the title is just "Set check" and the project is left empty.
        return (ReportTitle(documentPath == null ? "" : Path.GetFileNameWithoutExtension(documentPath)), "");
    }
}
