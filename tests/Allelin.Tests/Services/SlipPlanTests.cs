/*
 * Parses a page's sheet-match JSON into a SheetMatch and checks the plan that SlipPlan.For builds
 * from it. For takes the issue file, the current sheet index, the current label and this
 * document's page count.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Services;

// Update Sheets and Slip Sheet: the page's match becomes a plan that is shown before anything is replaced.
public class SlipPlanTests
{
    static SheetMatch Match(string json) => SheetMatch.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Matched_sheets_map_from_the_issue_to_this_document()
    {
        // Only the entry that has both a non-negative from and a to survives into the mapping;
        // from -1 and a missing from are dropped.
        var plan = SlipPlan.For(Match("""{"matches":[{"from":2,"to":0,"label":"A-101"},{"from":-1,"to":3},{"to":4}],"source":["x","A-101","y"]}"""),
            "issue.pdf", 0, "A-101", 5);
        Assert.Equal(SlipKind.Matched, plan.Kind);
        Assert.Equal("""[{"from":2,"to":0,"label":"A-101"}]""", plan.Mapping!.ToJsonString());
        Assert.Contains("A-101", plan.Body);
    }

    /// <summary>
    /// With no matches, only a one-sheet issue over a one-page document maps sheet 0 to 0. Any
    /// other count, or a body that is not an object, gives None with no mapping.
    /// </summary>
    [Theory]
    [InlineData("""{"matches":[],"source":["S-1"]}""", 1, "CurrentSheet")]
    [InlineData("""{"matches":[],"source":["S-1"]}""", 2, "None")]
    [InlineData("""{"matches":[],"source":["S-1","S-2"]}""", 1, "None")]
    [InlineData("""[]""", 1, "None")]
    public void Without_a_number_match_only_a_one_sheet_issue_replaces_a_one_sheet_document(string json, int pages, string kind)
    {
        var plan = SlipPlan.For(Match(json), "issue.pdf", 0, "", pages);
        Assert.Equal(kind, plan.Kind.ToString());
        Assert.Equal(kind == "None", plan.Mapping is null);
        if (kind == "CurrentSheet") Assert.Equal("""[{"from":0,"to":0,"label":""}]""", plan.Mapping!.ToJsonString());
    }
}
