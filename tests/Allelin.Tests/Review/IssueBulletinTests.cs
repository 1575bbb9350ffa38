/*
 * Tests how IssueBulletin reads the page's JSON. ParseCandidates turns the offered clouds into
 * changes, the known revisions, the next number, the kinds and a cancelled flag, and InitialPicks
 * chooses which changes start picked. CountLine and SheetText format what the dialog lists, and
 * ParseResult with DoneBody turn the page's result into the closing message.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Issue Bulletin: the clouds the page offers become the bulletin's candidates, the ones on the current
// revision start picked, and the count line and result read as the dialog shows them.
public class IssueBulletinTests
{
    /// <summary>
    /// The change with an empty id and the plain string are dropped. Revisions keep only B and C.
    /// The empty kinds list falls back to the defaults, and the cancelled value is a string, not
    /// true.
    /// </summary>
    const string Candidates = """
        {
          "changes": [
            { "id": "c1", "page": 0, "sheet": "A-101", "number": "B", "description": "Door moved", "file": "A.pdf", "fileKey": "/s/A.pdf" },
            { "id": "", "page": 1 },
            { "id": "c2", "page": 2, "number": "b", "description": "Wall" },
            { "id": "c3", "page": 2, "number": "C" },
            "x"
          ],
          "revisions": [ { "number": "B" }, "b", "C", "" ],
          "current": "B",
          "kinds": [],
          "cancelled": "true"
        }
        """;

    [Fact]
    public void Candidates_are_read_with_their_fallbacks_and_current_clouds_start_picked()
    {
        using var doc = JsonDocument.Parse(Candidates);
        var c = IssueBulletin.ParseCandidates(doc.RootElement);

        Assert.Equal(["c1", "c2", "c3"], c.Changes.Select(x => x.Id));
        // A change with no sheet name falls back to "Sheet" and its page index plus one, so page 2
        // reads Sheet 3.
        Assert.Equal(["A-101", "Sheet 3", "Sheet 3"], c.Changes.Select(x => x.SheetName));
        Assert.Equal(["B", "C"], c.Revisions);
        Assert.Equal(("1", false), (c.Next, c.Cancelled));
        Assert.Equal(IssueBulletin.DefaultKinds, c.Kinds);
        // c2's number "b" counts as the current revision B, so it starts picked with c1; c3 on C
        // does not.
        Assert.Equal(["c1", "c2"], IssueBulletin.InitialPicks(c));
        // c2 and c3 share page 2, so three changes span two sheets.
        Assert.Equal("3 changes on 2 sheets", IssueBulletin.CountLine(c.Changes));
        // With true the file name comes first, joined to the sheet by a middle dot.
        Assert.Equal("A.pdf · A-101", c.Changes[0].SheetText(true));
    }

    [Fact]
    public void With_no_cloud_on_the_current_revision_every_cloud_starts_picked()
    {
        // An empty current revision matches no cloud, so InitialPicks falls back to every change.
        using var doc = JsonDocument.Parse("""{ "changes": [ { "id": "a", "number": "1" }, { "id": "b", "number": "2" } ], "current": "" }""");
        Assert.Equal(["a", "b"], IssueBulletin.InitialPicks(IssueBulletin.ParseCandidates(doc.RootElement)));
    }

    [Fact]
    public void The_result_says_what_was_written()
    {
        using var doc = JsonDocument.Parse("""{ "bytes": 2048.7, "pages": 3, "sheets": 2, "changes": 4, "name": "ASI 3", "revision": "C", "added": true, "failed": 1 }""");
        var r = IssueBulletin.ParseResult(doc.RootElement)!;
        // The fractional byte count is cut down to 2048.
        Assert.Equal(2048, r.Bytes);
        // revisionAdded adds the sentence about revision C; the failed count adds the unread-file
        // sentence either way.
        Assert.Equal("4 changes on 2 sheets, 3 pages. Revision C is in the schedule and on the sheets. 1 file couldn't be read.",
            IssueBulletin.DoneBody(r, revisionAdded: true));
        Assert.Equal("4 changes on 2 sheets, 3 pages. 1 file couldn't be read.", IssueBulletin.DoneBody(r, revisionAdded: false));
    }
}
