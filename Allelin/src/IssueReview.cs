using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Everything Issue Review knows, decided apart from Gtk, so it can be checked without a display. The
/// review gathers the Check Set results and the drawing status of every sheet of the set, lets each sheet be
/// signed off going out, and produces a PDF of the lot.
/// </summary>
internal static class IssueReview
{
	// ---- Names, in the panel's own voice. ----------------------------------------------------------------

	public const string MenuTitle = "Issue Review…";
	public const string MenuTip = "Review every sheet before issue: what Check Set found, unresolved markups "
		+ "and RFIs, changes without a cloud and seals, with a sign-off per sheet";
	public const string PanelTitle = "Issue Review";

	public static readonly IReadOnlyList<string> Columns =
	[
		"Sheet", "Unresolved", "RFIs", "Changed", "Seal", "Findings", "Signed Off",
	];

	/// <summary>Which sheets this review shows.</summary>
	public static readonly IReadOnlyList<string> FilterTitles = ["All sheets", "Not ready", "Not signed off"];

	public const string RowsLabel = "Sheets";
	public const string SheetColumn = "Sheet";
	public const string ChangedColumn = "Changed";
	public const string FindingsColumn = "Findings";
	public const string FailedTitle = "Couldn't update the review";
	public const string ExportFailedTitle = "Couldn't write the review";
	public const string ExportSaveTitle = "Export the issue review";
	public const string GoButton = "Go To";
	public const string GoTip = "Show the sheet (a double-click does too)";
	public const string DoneButton = "Done";
	public const string None = "–";
	public const string NoCloud = "No cloud";
	public const string NoIssue = "No issue recorded yet";
	public const string NoReportLine = "Run Check Set to fill in the review.";
	public const string NotChecked = "Not checked yet";
	public const string RecordButton = "Record Issue…";
	public const string RecordTip = "Remember this issue: Check Set compares each sheet against it next time";
	public const string RunButton = "Run Check Set";
	public const string RunTip = "Check the sheets again, then refresh the review";
	public const string SealColumn = "Seal";
	public const string SealMissing = "Missing";
	public const string SealYes = "Yes";
	public const string ShowLabel = "Show";
	public const string SignOffButton = "Sign Off";
	public const string ClearSignOffButton = "Clear Sign-Off";
	public const string SignOffTip = "Sign off the selected sheets as checked, under your author name";
	public const string ExportButton = "Export PDF…";
	public const string ExportTip = "Write the review as a PDF";
	public const string SignedOffColumn = "Signed Off";
	public const string UnresolvedColumn = "Unresolved";
	public const string RfisColumn = "RFIs";

	// The record dialog.
	public const string RecordTitle = "Record the issue going out";
	public const string NameLabel = "Name";
	public const string DateLabel = "Date";
	public const string RecordNote = "Check Set compares each sheet against this issue next time, and lists "
		+ "sheets that change without a revision cloud. The sign-offs are kept with it and the next round "
		+ "starts with none.";
	public const string RecordConfirm = "Record";
	public const string CancelButton = "Cancel";
	public const string NoReport = "Run Check Set before recording the issue.";

	public static string Failed(string error) => "Couldn't read the review: " + error;

	public static string DefaultIssueName(DateTimeOffset now) => "Issue " + Today(now);

	/// <summary>
	/// The invariant culture keeps the date in Gregorian ASCII digits whatever the user's locale.
	/// The day is the one in the offset of now.
	/// </summary>
	public static string Today(DateTimeOffset now) => now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

	// ---- Detection ----------------------------------------------------------------------------------------

	/// <summary>The extension command that produces the review.</summary>
	public const string Function = "issue.review";

	/// <summary>
	/// The double negation makes the result a real boolean, so the script always yields "true" or
	/// "false".
	/// </summary>
	public const string DetectScript =
		"JSON.stringify(!!(window.allelin && window.allelin.issue && typeof window.allelin.issue.review === 'function'))";

	public static bool ParseDetect(string? json)
	{
		try
		{
			// Only a parsed JSON true means the command exists. Null, empty, malformed or
			// non-boolean answers all read as absent.
			return !string.IsNullOrEmpty(json)
				&& JsonNode.Parse(json!) is JsonValue v
				&& v.TryGetValue<bool>(out bool ok) && ok;
		}
		catch (JsonException) { return false; }
	}

	/// <summary>The body of the review function, and its args: the issue to measure against, if there is one.</summary>
	public const string ReviewBody = "return window.allelin.issue.review(o);";
	public static JsonObject ReviewArgs(JsonObject? issue) => new() { ["o"] = WithIssue(new JsonObject(), issue) };

	public const string SignOffBody = "return window.allelin.issue.signOff(o);";
	/// <summary>
	/// With on false, the same keys have their sign-off cleared.
	/// </summary>
	public static JsonObject SignOffArgs(IEnumerable<string> keys, bool on, string by, JsonObject? issue) => new()
	{
		["o"] = WithIssue(new JsonObject
		{
			["keys"] = new JsonArray([.. keys.Select(k => (JsonNode)k)]),
			["on"] = on,
			["by"] = by,
		}, issue),
	};

	public const string RecordBody = "return window.allelin.issue.record(o);";
	public static JsonObject RecordArgs(string name, string date, JsonObject? issue) => new()
	{
		["o"] = WithIssue(new JsonObject { ["name"] = name.Trim(), ["date"] = date.Trim() }, issue),
	};

	/// <summary>
	/// Export is the only body that awaits its result, since the PDF is produced asynchronously.
	/// </summary>
	public const string ExportBody = "return await window.allelin.issue.export(o);";
	public static JsonObject ExportArgs(string title, string project, DateTimeOffset now, JsonObject? issue) => new()
	{
		["o"] = WithIssue(new JsonObject { ["title"] = title, ["project"] = project, ["date"] = Today(now) }, issue),
	};

	static JsonObject WithIssue(JsonObject o, JsonObject? issue)
	{
		// A JsonNode can have only one parent, so the issue is cloned each time. Adding the
		// caller's node directly would throw InvalidOperationException once it already sits in an
		// earlier args object.
		if (issue is not null) o["issue"] = issue.DeepClone();
		return o;
	}

	// ---- The shape of the answer --------------------------------------------------------------------------

	/// <summary>Reads the review function's answer, given either as a JSON string or as an object: the
	/// envelope with its report, or a report left bare. Anything else reads as an empty review.</summary>
	public static IssueReviewData Parse(JsonElement value)
	{
		try
		{
			// Only a string or an object is read. Numbers, arrays and null go on as null and come
			// back as the empty review.
			return Parse(value.ValueKind == JsonValueKind.String ? value.GetString()
				: value.ValueKind is JsonValueKind.Object ? value.GetRawText()
				: null);
		}
		catch (InvalidOperationException) { return IssueReviewData.Empty; }
	}

	public static IssueReviewData Parse(string? json)
	{
		if (string.IsNullOrWhiteSpace(json)) return IssueReviewData.Empty;

		try
		{
			// A top level that is valid JSON but not an object, such as an array, also reads as
			// empty.
			return JsonNode.Parse(json!) is JsonObject o ? Parse(o) : IssueReviewData.Empty;
		}
		catch (JsonException) { return IssueReviewData.Empty; }
	}

	/// <summary>Reads an object that is either the envelope ({ review, issue }) or a bare report.</summary>
	public static IssueReviewData Parse(JsonObject o)
	{
		// The issue is read only from the envelope. An "issue" beside a bare report is ignored, so
		// the record then starts without the previous sign-offs.
		JsonObject? issue = o["review"] is JsonObject ? o["issue"] as JsonObject : null;
		// With no "review" object, the whole answer is taken as the report.
		JsonObject report = o["review"] as JsonObject ?? o;

		var rows = new List<IssueRow>();
		JsonArray list = report["rows"] as JsonArray ?? [];
		foreach (JsonObject row in list.OfType<JsonObject>())
		{
			string key = PageTools.Str(row["key"]);
			// A row without a key is dropped, since the key is what sign-off sends back to name
			// the sheet.
			if (key.Length == 0) continue;

			int page = PageTools.Int(row["page"], 0);
			string number = PageTools.Str(row["sheet"]);
			string name = PageTools.Str(row["sheetName"]);
			// The name falls back to the sheet number, then to a one-based page. A missing page
			// reads as 0 and shows as "Sheet 1".
			if (name.Length == 0)
				name = number.Length > 0 ? number : "Sheet " + (page + 1).ToString(CultureInfo.InvariantCulture);

			JsonObject? signed = row["signedOff"] as JsonObject;
			rows.Add(new IssueRow(
				key, PageTools.Str(row["file"]), PageTools.Str(row["fileKey"]), page, number, name,
				PageTools.Str(row["title"]),
				PageTools.Int(row["open"], 0), PageTools.Int(row["rfis"], 0),
				Flag(row["unclouded"]), Flag(row["signed"]), Flag(row["unsigned"]),
				PageTools.Int(row["errors"], 0), PageTools.Int(row["checks"], 0), Flag(row["ready"]),
				signed is null ? "" : PageTools.Str(signed["by"]),
				signed is null ? "" : PageTools.Str(signed["at"])));
		}

		JsonObject? last = report["last"] as JsonObject;
		JsonObject? baseline = report["baseline"] as JsonObject;
		string line = PageTools.Str(report["line"]);
		// HasReport follows only the "last" object, not whether any rows came back.
		return new IssueReviewData(
			rows,
			line.Length > 0 ? line : NoReportLine,
			last is null ? "" : PageTools.Str(last["at"]),
			baseline is null ? "" : PageTools.Str(baseline["name"]),
			baseline is null ? "" : PageTools.Str(baseline["date"]),
			HasReport: last is not null,
			Issue: issue);
	}

	/// <summary>
	/// Only a JSON true counts. The string "true", 1, null or a missing field all read as false.
	/// </summary>
	static bool Flag(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out bool b) && b;

	// ---- What is shown ------------------------------------------------------------------------------------

	/// <summary>Which sheets this filter shows.</summary>
	public static IReadOnlyList<IssueRow> Shown(IssueReviewData data, IssueFilter filter) => filter switch
	{
		IssueFilter.NotReady => [.. data.Rows.Where(r => !r.Ready)],
		IssueFilter.NotSignedOff => [.. data.Rows.Where(r => !r.SignedOff)],
		_ => data.Rows,
	};

	/// <summary>The status line: when Check Set last ran and which issue was last recorded.</summary>
	public static string StatusLine(IssueReviewData data)
	{
		string run = data.LastAt.Length == 0 ? NotChecked : "Checked " + LocalTime(data.LastAt);
		// The dash-free text shows only the parts present. For example, a name "Issue 2026-06-30"
		// with date "2026-06-30" gives "Last issue: Issue 2026-06-30, 2026-06-30", and a date
		// alone gives "Last issue: 2026-06-30".
		string issue = data.BaselineName.Length == 0 && data.BaselineDate.Length == 0
			? NoIssue
			: "Last issue: " + string.Join(", ", new[] { data.BaselineName, data.BaselineDate }.Where(s => s.Length > 0));
		return run + " · " + issue;
	}

	/// <summary>An ISO 8601 instant, made local: "2026-06-30 14:32".</summary>
	public static string LocalTime(string iso)
	{
		// An instant without an offset is taken as UTC before being made local. Text that won't
		// parse is shown as given, with its 'T' turned into a space.
		if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal, out var at))
			return iso.Replace('T', ' ');
		return at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
	}

	/// <summary>An ISO 8601 instant as a date: "2026-06-30".</summary>
	public static string DateOf(string iso)
	{
		// When parsing fails, the first ten characters are kept, so "2026-06-30Tjunk" still shows
		// "2026-06-30".
		if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal, out var at))
			return iso.Length >= 10 ? iso[..10] : iso;
		return at.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
	}

	/// <summary>Nothing shows as a dash: a zero is no work to do and no news.</summary>
	public static string Count(int n) => n <= 0 ? None : n.ToString(CultureInfo.InvariantCulture);

	/// <summary>The caption of the sign-off button: it clears the sign-off when the first selected sheet is
	/// already signed off, and signs off otherwise.</summary>
	public static string SignOffTitle(IReadOnlyList<IssueRow> selected) =>
		selected.Count > 0 && selected[0].SignedOff ? ClearSignOffButton : SignOffButton;

	// ---- The export name ----------------------------------------------------------------------------------

	/// <summary>The name the PDF is saved under: the drawings' name, then what it is.</summary>
	public static string ExportFileName(string? setFolder, string? documentPath)
		=> Stem(setFolder, documentPath) + " issue review.pdf";

	public static (string Title, string Project) ExportTitles(string? setFolder, string? documentPath)
	{
		// Stem would give "document" with nothing open. Here the stem stays empty instead, so the
		// title is plain "Issue review" and the project is blank.
		string stem = setFolder is not null || documentPath is not null ? Stem(setFolder, documentPath) : "";
		return (stem.Length == 0 ? "Issue review" : "Issue review — " + stem, stem);
	}

	public static string Stem(string? setFolder, string? documentPath)
	{
		if (setFolder is not null)
			return Path.GetFileName(Path.GetFullPath(setFolder).TrimEnd('\\', '/'));
		if (documentPath is not null)
			return Path.GetFileNameWithoutExtension(documentPath);
		return "document";
	}
}
