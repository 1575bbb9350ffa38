/*
 * Checks the string helpers for sheet names. It covers how typed text becomes a rename decision
 * and where a pending rename lands once pages are reordered. It also covers how a sheetLabels
 * message becomes per-page labels and titles, and how a detection report is worded for its title
 * and body.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Review;

// Sheet names: a name typed in the sheet list, a rename followed across moved pages, the page's
// "sheetLabels" message, and the report of Detect Sheet Numbers.
public class SheetNamingTests
{
    /// <summary>
    /// Typed text is trimmed before the comparison. The same name with spaces is no change, blank
    /// text clears the label to an empty string, and anything else sets the trimmed text. The kind
    /// is passed as an int and cast back.
    /// </summary>
    [Theory]
    [InlineData("A-101", " A-101 ", (int)RenameKind.None, null)]
    [InlineData("A-101", "  ", (int)RenameKind.Clear, "")]
    [InlineData("A-101", " A-102 ", (int)RenameKind.Set, "A-102")]
    public void A_typed_name_sets_clears_or_changes_nothing(string shown, string typed, int kind, string? label)
        => Assert.Equal(((RenameKind)kind, label), SheetNaming.Decide(shown, typed));

    /// <summary>
    /// Follow returns the position the old index now holds in the new order. In the first case, old
    /// page 0 sits at position 1. An index that no longer appears gives null.
    /// </summary>
    [Theory]
    [InlineData(new[] { 2, 0, 1 }, 0, 1)]
    [InlineData(new[] { 1, -1, 2 }, 2, 2)]
    [InlineData(new[] { 1, 2 }, 0, null)]
    public void A_rename_follows_its_page(int[] order, int index, int? to) => Assert.Equal(to, SheetNaming.Follow(order, index));

    [Fact]
    public void Labels_arrive_by_page_and_detection_reports_what_it_did()
    {
        using var doc = JsonDocument.Parse("""{ "type": "sheetLabels", "labels": ["A-101", null, ""], "titles": { "0": "Plan", "x": "no" } }""");
        var update = SheetNaming.ParseLabels(doc.RootElement);
        // The array position becomes the page number, and both null and empty labels come out as
        // null.
        Assert.Equal([(0, "A-101"), (1, null), (2, null)], update.Labels.Select(p => (p.Key, p.Value)).OrderBy(p => p.Key));
        // Only the title under a numeric page key is kept; the "x" key is dropped.
        Assert.Equal("Plan", Assert.Single(update.Titles!).Value);

        using var found = JsonDocument.Parse("""{ "renamed": 3, "same": 1 }""");
        var r = DetectResult.Parse(found.RootElement);
        Assert.Equal("3 sheets renamed", SheetNaming.ResultTitle(r, failed: false));
        // The body derives the missing count from the page total: six pages, minus three renamed
        // and one unchanged, leaves two without a number.
        Assert.Equal("3 sheets took the number in the title block.\n1 sheet already had it.\nNo sheet number was found on 2 sheets; their names stay.\nSave to write the names into the PDF.",
            SheetNaming.ResultBody(r, 6, null));
    }
}
