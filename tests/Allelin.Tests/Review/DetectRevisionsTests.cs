/*
 * Tests DetectRevisions, which reads the page's revision-table rows per sheet into a
 * DetectedRevisions holding the sheet names and one row per revision number. Each row gathers the
 * sheets that read it, keeps a description and a date, and flags disagreements between sheets or
 * with the schedule. It starts ticked (Use) unless the schedule already holds it as read.
 * CanApply, UseCount, Edited and ApplyArgs then check the ticked rows and build what goes back to
 * the page.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Detect Revisions: the revision tables read on each sheet become one proposal per revision number.
public class DetectRevisionsTests
{
    /// <summary>
    /// Clone detaches the root element so it stays valid after the using disposes the document.
    /// </summary>
    static DetectedRevisions Read(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return DetectRevisions.Parse(doc.RootElement.Clone());
    }

    /// <summary>
    /// The row on sheet 5 (past the three names) and the one with a blank number are dropped, and
    /// "a" and "A" merge. "Permit  set" with its doubled space still matches the schedule's "Permit
    /// set".
    /// </summary>
    const string Answer = """
        {
          "sheets": ["A-101", "A-102", "A-103"],
          "rows": [
            { "sheet": 0, "number": "10", "description": "Permit  set", "date": "2026-05-01" },
            { "sheet": 0, "number": "2", "description": "Bid", "date": "2026-03-01" },
            { "sheet": 1, "number": "2", "description": "Bid", "date": "2026-03-01" },
            { "sheet": 2, "number": "2", "description": "Bid set", "date": "2026-03-01" },
            { "sheet": 2, "number": "a", "description": "Addendum", "date": "" },
            { "sheet": 1, "number": "A", "description": "Addendum", "date": "2026-04-01" },
            { "sheet": 5, "number": "3", "description": "off the list" },
            { "sheet": 1, "number": " ", "description": "no number" }
          ],
          "schedule": [ { "number": "10", "description": "Permit set", "date": "2026-05-01" }, { "number": "A", "description": "ASI 1" } ]
        }
        """;

    [Fact]
    public void Readings_are_gathered_by_number_with_their_disagreements()
    {
        var found = Read(Answer);
        Assert.Equal(["A-101", "A-102", "A-103"], found.Sheets);
        // Natural order: numbers by value, then letters; "a" and "A" are one revision.
        Assert.Equal(["2", "10", "A"], found.Rows.Select(r => r.Number));

        // Three sheets read revision 2; the row keeps "Bid", and A-103's "Bid set" is the one
        // sheet the conflict counts.
        var bid = found.Rows[0];
        Assert.Equal(("Bid", "2026-03-01", true), (bid.Description, bid.Date, bid.Use));
        Assert.Equal([0, 1, 2], bid.Sheets);
        Assert.Equal("1 sheet read it otherwise", bid.Conflict);

        // Already in the schedule as read: proposed unticked, with no conflict.
        var permit = found.Rows[1];
        Assert.Equal(("Permit set", false, false), (permit.Description, permit.Use, permit.HasConflict));
        Assert.Equal("In the schedule", DetectRevisions.Note(permit, found.Sheets));

        // The schedule holds A otherwise.
        var addendum = found.Rows[2];
        // The schedule calls A "ASI 1", so A is not there as read: it starts ticked and its
        // conflict quotes the schedule's description.
        Assert.True(addendum.Use);
        Assert.Contains("the schedule has “ASI 1”", addendum.Conflict);
        // SheetNames maps the row's sheet indexes 1 and 2 to their names, joined with a comma.
        Assert.Equal("A-102, A-103", DetectRevisions.SheetNames(addendum, found.Sheets));
    }

    /// <summary>
    /// An empty string, an array and a string holding broken JSON all yield no rows rather than an
    /// exception.
    /// </summary>
    [Theory]
    [InlineData("\"\"")]
    [InlineData("[]")]
    [InlineData("\"{ nope\"")]
    public void Unreadable_answers_propose_nothing(string json) => Assert.Empty(Read(json).Rows);

    [Fact]
    public void Applying_needs_ticked_rows_with_distinct_numbers()
    {
        var rows = Read(Answer).Rows.ToList();
        Assert.True(DetectRevisions.CanApply(rows));
        // Only 2 and A start ticked, since 10 is already in the schedule.
        Assert.Equal(2, DetectRevisions.UseCount(rows));

        // The edit " 2 " counts as the same number as revision 2, so CanApply refuses the clash.
        var clash = rows.Select(r => r.Number == "A" ? DetectRevisions.Edited(r, DetectRevisions.NumberField, " 2 ") : r).ToList();
        Assert.False(DetectRevisions.CanApply(clash));
        // With nothing ticked there is nothing to apply, so CanApply is false too.
        Assert.False(DetectRevisions.CanApply(rows.Select(r => r with { Use = false }).ToList()));

        var renamed = rows.Select(r => r.Number == "A" ? DetectRevisions.Edited(r, DetectRevisions.NumberField, "B") : r).ToList();
        // The unedited rows are passed as well, so each sent revision can carry the number as read
        // beside the edited one.
        var o = DetectRevisions.ApplyArgs(renamed, Read(Answer).Sheets, rows)["o"]!;
        var sent = o["revisions"]!.AsArray();
        // Only ticked rows are sent: 10 is left out, and the renamed A goes as B with "read" still
        // A.
        Assert.Equal(["2", "B"], sent.Select(n => n!["number"]!.GetValue<string>()));
        Assert.Equal("A", sent[1]!["read"]!.GetValue<string>());
    }
}
