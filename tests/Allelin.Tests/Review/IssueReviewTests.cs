/*
 * Tests IssueReview, which parses the review function's JSON into IssueReviewData. The data holds
 * one row per sheet with its findings, seal and sign-off state, plus the last run, the baseline
 * issue and, for the full envelope, the issue record. Shown filters rows by IssueFilter, and
 * StatusLine joins the last run and the last issue into one line. Input that is neither an
 * envelope nor a bare report gives the shared IssueReviewData.Empty.
 */
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Issue Review: the review function's answer read into rows, what each filter shows, and the status line.
public class IssueReviewTests
{
    /// <summary>
    /// The row with an empty key is dropped. Row c's "ready" is the string "true", which the test
    /// below expects not to count.
    /// </summary>
    const string Envelope = """
        {
          "review": {
            "rows": [
              { "key": "a", "file": "A.pdf", "page": 0, "sheet": "A-101", "title": "Plan", "open": 2, "rfis": 1, "errors": 1, "ready": false },
              { "key": "", "page": 1 },
              { "key": "b", "page": 3, "ready": true, "signed": true, "signedOff": { "by": "Ann", "at": "2026-06-30T10:00:00Z" } },
              { "key": "c", "page": 4, "ready": "true", "unsigned": true }
            ],
            "last": { "at": "2026-06-30T09:00:00Z" },
            "baseline": { "name": "Issue 2", "date": "2026-06-01" }
          },
          "issue": { "name": "Issue 3" }
        }
        """;

    [Fact]
    public void The_envelope_is_read_into_rows_with_name_fallbacks_and_its_issue()
    {
        var data = IssueReview.Parse(Envelope);

        Assert.Equal(["a", "b", "c"], data.Rows.Select(r => r.Key));
        // Missing sheet names fall back to "Sheet" and the page index plus one, so pages 3 and 4
        // read Sheet 4 and Sheet 5.
        Assert.Equal(["A-101", "Sheet 4", "Sheet 5"], data.Rows.Select(r => r.SheetName));
        Assert.True(data.HasReport);
        Assert.Equal("Issue 3", data.Issue!["name"]!.GetValue<string>());
        // With true the file leads; with false the sheet number and title are joined by a space.
        Assert.Equal("A.pdf · A-101", data.Rows[0].SheetText(true));
        Assert.Equal("A-101 Plan", data.Rows[0].SheetText(false));
        // Row a has 2 open items and 1 RFI, yet its findings text names only its 1 error, and with
        // an error it shows red.
        Assert.Equal(("1 error", true), (data.Rows[0].FindingsText, data.Rows[0].FindingsRed));
        // A signed row shows Yes and an unsigned one shows Missing.
        Assert.Equal(("Yes", "Missing"), (data.Rows[1].SealText, data.Rows[2].SealText));
        Assert.True(data.Rows[1].SignedOff);
        // Only a JSON true is ready.
        Assert.False(data.Rows[2].Ready);
    }

    [Fact]
    public void A_bare_report_keeps_no_issue_and_anything_else_is_empty()
    {
        // Rows at the top level are read as a bare report: its rows are kept, the issue beside
        // them is not, and HasReport stays false.
        var bare = IssueReview.Parse("""{ "rows": [{ "key": "x" }], "issue": { "name": "ignored" } }""");
        Assert.Single(bare.Rows);
        Assert.Null(bare.Issue);
        Assert.False(bare.HasReport);
        Assert.Equal(IssueReview.NoReportLine, bare.Line);

        // A non-object and broken JSON both return the same Empty instance, not a new one.
        Assert.Same(IssueReviewData.Empty, IssueReview.Parse("[1]"));
        Assert.Same(IssueReviewData.Empty, IssueReview.Parse("{ nope"));
    }

    /// <summary>
    /// Only b is both ready and signed off, so NotReady and NotSignedOff each leave out only b.
    /// </summary>
    [Theory]
    [InlineData((int)IssueFilter.All, "a,b,c")]
    [InlineData((int)IssueFilter.NotReady, "a,c")]
    [InlineData((int)IssueFilter.NotSignedOff, "a,c")]
    public void Each_filter_shows_its_sheets(int filter, string keys)
        => Assert.Equal(keys, string.Join(",", IssueReview.Shown(IssueReview.Parse(Envelope), (IssueFilter)filter).Select(r => r.Key)));

    [Fact]
    public void The_status_line_names_the_last_run_and_the_last_issue()
    {
        // With no run and no issue, the line joins the two fixed texts with a middle dot.
        Assert.Equal(IssueReview.NotChecked + " · " + IssueReview.NoIssue, IssueReview.StatusLine(IssueReviewData.Empty));
        var line = IssueReview.StatusLine(IssueReview.Parse(Envelope));
        // Only the two ends are checked; the middle holds the formatted time of the last run.
        Assert.StartsWith("Checked ", line);
        Assert.EndsWith(" · Last issue: Issue 2, 2026-06-01", line);
    }
}
