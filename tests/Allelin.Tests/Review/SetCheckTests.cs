/*
 * Tests SetCheck, which parses the page's set-check report into findings and counts, filters them
 * and writes the summary line. The ignored keys and the issue record are kept per set in
 * .allelin/set.json under the set's folder. WriteSetIgnored and WriteSetIssue write them, and
 * SetIgnored and SetIssue read them back. ExportArgs hands the page the report with its current
 * ignored flags. WriteExport saves the page's answer as CSV text or as XLSX bytes from base64, and
 * writes no file for PDF.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Check Set: the report the page hands back, what each filter shows, the summary line, the ignored
// list kept with the set, and the export written from the page's answer.
public class SetCheckTests
{
    /// <summary>
    /// Three of the five entries survive, since the one with an empty key and the plain string are
    /// dropped. k2 has no sheet name, k3 has a sheetName, and k3's markups mix a blank and a
    /// number.
    /// </summary>
    const string Report = """
        {
          "findings": [
            { "key": "k1", "check": "ref", "severity": "error", "file": "A.pdf", "fileKey": "/s/A.pdf", "page": 2, "sheet": "A-101", "message": "Missing A-900" },
            { "key": "", "check": "gap", "severity": "error", "page": 0, "message": "dropped: no key" },
            { "key": "k2", "check": "scale", "severity": "warning", "page": 0, "message": "No scale note", "ignored": true },
            { "key": "k3", "check": "north", "severity": "check", "page": 4, "sheetName": "Roof", "message": "No north arrow", "markups": ["m1", "", 7] },
            "not an object"
          ],
          "summary": { "files": 3, "sheets": 12, "index": "A-001" },
          "cancelled": "true",
          "results": [1, 2],
          "issue": { "name": "IFC" }
        }
        """;

    [Fact]
    public void A_run_is_read_into_findings_with_their_fallbacks()
    {
        var r = SetCheck.Parse(Report);

        Assert.Equal(["k1", "k2", "k3"], r.Findings.Select(f => f.Key));
        // A severity other than "error" is a check; the name falls back to the number, then to the page.
        Assert.Equal(["error", "check", "check"], r.Findings.Select(f => f.Severity));
        // k2 sits on page 0 with no sheet or number, so it becomes Sheet 1; k3 takes its
        // sheetName.
        Assert.Equal(["A-101", "Sheet 1", "Roof"], r.Findings.Select(f => f.SheetName));
        // Only k2 is marked ignored in the answer.
        Assert.Equal([false, true, false], r.Findings.Select(f => f.Ignored));
        // The blank id is dropped, and the number 7 is kept as the string "7".
        Assert.Equal(["m1", "7"], r.Findings[2].Markups);
        // Files, sheets and index come from the summary object, not from counting the findings.
        Assert.Equal((3, 12, "A-001"), (r.Files, r.Sheets, r.Index));
        // Only a JSON true stops early; the results and the issue record stay out of the kept context.
        Assert.False(r.Cancelled);
        Assert.Null(r.Context["results"]);
        Assert.Null(r.Context["issue"]);
        // With true the file name leads; with false only the sheet shows.
        Assert.Equal("A.pdf · A-101", r.Findings[0].SheetText(true));
        Assert.Equal("A-101", r.Findings[0].SheetText(false));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("  ")]
    [InlineData("[1, 2]")]
    [InlineData("{ not json")]
    public void Unreadable_answers_give_the_empty_report(string? json)
    {
        // Null, blank text, an array and broken JSON all give a report with no findings.
        var r = SetCheck.Parse(json);
        Assert.Empty(r.Findings);
        // The empty report still counts one file, not zero.
        Assert.Equal(1, r.Files);
    }

    /// <summary>
    /// All leaves out the ignored k2, so ignored findings appear only under Ignored.
    /// </summary>
    [Theory]
    [InlineData((int)CheckFilter.All, "k1,k3")]
    [InlineData((int)CheckFilter.Errors, "k1")]
    [InlineData((int)CheckFilter.Checks, "k3")]
    [InlineData((int)CheckFilter.Ignored, "k2")]
    public void Each_filter_shows_its_findings(int filter, string keys)
        => Assert.Equal(keys, string.Join(",", SetCheck.Shown(SetCheck.Parse(Report), (CheckFilter)filter).Select(f => f.Key)));

    [Fact]
    public void The_summary_counts_errors_checks_and_ignored_on_distinct_sheets()
    {
        var r = SetCheck.Parse(Report);
        // The findings sit on A-101, Sheet 1 and Roof, three distinct sheets. Of the two not
        // ignored, k1 is an error and k3 is to check.
        Assert.Equal("3 findings on 3 sheets in 3 files: 1 error, 1 to check · 1 ignored", SetCheck.Summary(r));

        // WithIgnored marks k1 and k3 as well, so all three are ignored and the line says "all
        // ignored"; Cancelled appends the note.
        var all = r.WithIgnored(["k1", "k3"], true) with { Cancelled = true };
        Assert.Equal("3 findings on 3 sheets in 3 files: all ignored · 3 ignored " + SetCheck.CancelledNote, SetCheck.Summary(all));

        // With no findings the line uses the summary's 12 sheets and 3 files.
        Assert.Equal("No findings on 12 sheets in 3 files.", SetCheck.Summary(r with { Findings = [] }));
        Assert.Equal("No findings on 12 sheets in 3 files. " + SetCheck.CancelledNote, SetCheck.Summary(r with { Findings = [], Cancelled = true }));
        // When every shown finding is ignored, the ignore button's title becomes the unignore one.
        Assert.Equal(SetCheck.UnignoreButton, SetCheck.IgnoreTitle(SetCheck.Shown(r, CheckFilter.Ignored)));
    }

    [Fact]
    public void An_export_hands_the_page_the_report_as_it_stands_now()
    {
        // k1 is ignored before export, so the page sees the flag as it stands now and not as first
        // read.
        var r = SetCheck.Parse(Report).WithIgnored(["k1"], true);
        // The timestamp goes out as its date alone, in year-month-day form.
        var o = SetCheck.ExportArgs("csv", r, "Set check — Tower", "Tower", new DateTimeOffset(2026, 6, 30, 9, 0, 0, TimeSpan.Zero))["o"]!;

        Assert.Equal("2026-06-30", o["date"]!.GetValue<string>());
        var findings = o["report"]!["findings"]!.AsArray();
        // All three findings go, the ignored ones included.
        Assert.Equal(3, findings.Count);
        Assert.True(findings[0]!["ignored"]!.GetValue<bool>());
        Assert.Equal("A-001", o["report"]!["summary"]!["index"]!.GetValue<string>());
    }

    /// <summary>
    /// Adding c and a to b and a gives a,b,c, sorted and with a once. Removing a and z leaves b,
    /// and the absent z changes nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "b", "a" }, new[] { "c", "a" }, true, "a,b,c")]
    [InlineData(new[] { "b", "a" }, new[] { "a", "z" }, false, "b")]
    public void Ignoring_and_showing_again_keep_each_key_once_in_order(string[] current, string[] keys, bool on, string expected)
        => Assert.Equal(expected, string.Join(",", SetCheck.Toggled(current, keys, on)));

    [Fact]
    public void The_ignored_list_lives_in_the_sets_file_and_goes_when_emptied()
    {
        // Each run gets a fresh folder, and the finally deletes it with its contents.
        var folder = Directory.CreateTempSubdirectory("review-set-").FullName;
        try
        {
            // A folder with no set file yet reads as no ignored keys.
            Assert.Empty(SetCheck.SetIgnored(folder));
            Assert.True(SetCheck.WriteSetIgnored(folder, ["k2", "k1"]));
            Assert.True(SetCheck.WriteSetIssue(folder, new JsonObject { ["name"] = "IFC" }));
            // The keys come back in the order written, unlike Toggled, which sorts.
            Assert.Equal(["k2", "k1"], SetCheck.SetIgnored(folder));
            Assert.Equal("IFC", SetCheck.SetIssue(folder)["name"]!.GetValue<string>());

            // Writing an empty list drops the ignored key from set.json but leaves the issue
            // record in place.
            Assert.True(SetCheck.WriteSetIgnored(folder, []));
            var kept = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, ".allelin", "set.json")))!.AsObject();
            Assert.False(kept.ContainsKey(SetCheck.IgnoredKey));
            Assert.True(kept.ContainsKey(SetCheck.IssueKey));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>
    /// Each row gives a format, the page's answer, whether writing succeeds and the expected
    /// message; a null message means any non-empty text.
    /// </summary>
    [Theory]
    [InlineData("csv", """{ "text": "Sheet,Finding\nA-101,x" }""", true, "")]
    [InlineData("csv", """{ "text": "" }""", false, "The page returned no file.")]
    [InlineData("xlsx", """{ "data": "UEsDBA==" }""", true, "")]
    [InlineData("xlsx", """{ "error": "Too many rows" }""", false, "Too many rows")]
    [InlineData("xlsx", """{ "data": "not base64!" }""", false, null)]
    [InlineData("pdf", "null", true, "")]
    public void An_export_is_written_from_the_pages_answer(string format, string answer, bool ok, string? error)
    {
        // The extension follows the format, and the GUID keeps runs apart.
        var path = Path.Combine(Path.GetTempPath(), $"review-export-{Guid.NewGuid():N}.{format}");
        try
        {
            using var doc = JsonDocument.Parse(answer);
            // WriteExport returns whether the export succeeded and sets message either way, empty
            // on success.
            Assert.Equal(ok, SetCheck.WriteExport(format, doc.RootElement, path, out var message));
            if (error != null) Assert.Equal(error, message);
            else Assert.NotEmpty(message);
            // The file must equal the UTF-8 bytes exactly, so CSV text is written with no
            // byte-order mark.
            if (ok && format == "csv")
                Assert.Equal(Encoding.UTF8.GetBytes("Sheet,Finding\nA-101,x"), File.ReadAllBytes(path));
            // XLSX data arrives as base64, and the file holds the decoded bytes rather than the
            // text.
            if (ok && format == "xlsx")
                Assert.Equal([0x50, 0x4B, 0x03, 0x04], File.ReadAllBytes(path));
            // A PDF answer counts as success, yet WriteExport creates no file at the path.
            if (format == "pdf") Assert.False(File.Exists(path));
        }
        finally { File.Delete(path); }
    }
}
