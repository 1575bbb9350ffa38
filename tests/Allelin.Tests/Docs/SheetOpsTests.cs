/*
 * Checks the index arithmetic that PageOps and SheetSelection share for moving sheets. A target is
 * counted among the sheets that stay, and SelectionAfterMove then selects the moved block starting
 * at that index. MoveChangesOrder tells whether a target would leave the order as it is.
 */
using Xunit;

namespace Allelin.Tests.Docs;

// Moving sheets: where Move Up, Move Down and a drop put them, as the page's move takes it.
public class SheetOpsTests
{
    [Theory]
    [InlineData(new[] { 2 }, 8, 1, 3)]
    [InlineData(new[] { 2, 5 }, 8, 1, 5)]
    [InlineData(new[] { 0, 1 }, 8, null, 1)]      // already at the top; down goes after sheet 2
    [InlineData(new[] { 6, 7 }, 8, 5, null)]      // already at the bottom
    public void Up_and_down_move_one_place_among_the_sheets_that_stay(int[] sheets, int total, int? up, int? down)
    {
        // In these rows Up is one less than the number of staying sheets before the first selected
        // one, and Down is one more than the number before the last. For [2, 5] in 8, Up is 2 − 1
        // = 1 and Down is 4 + 1 = 5. Going below 0, or past the 6 staying sheets, gives null.
        Assert.Equal(up, PageOps.MoveUpTarget(sheets));
        Assert.Equal(down, PageOps.MoveDownTarget(sheets, total));
        foreach (var to in new[] { up, down }.OfType<int>())
            Assert.True(SheetSelection.MoveChangesOrder(sheets, to, total));
    }

    [Theory]
    [InlineData(new[] { 1, 2 }, 1, 1, false)]     // dropped where they are
    [InlineData(new[] { 1, 2 }, 3, 1, false)]
    [InlineData(new[] { 1, 2 }, 5, 3, true)]
    [InlineData(new[] { 3 }, 0, 0, true)]
    public void A_drop_counts_its_place_among_the_sheets_that_stay(int[] moved, int slot, int to, bool changes)
    {
        // A drop slot counts every sheet, so the moved sheets before it are taken off: slot 5 with
        // [1, 2] moved gives 5 − 2 = 3.
        Assert.Equal(to, PageOps.DropTarget(moved, slot));
        Assert.Equal(changes, SheetSelection.MoveChangesOrder(moved, to, 6));
        Assert.Equal(Enumerable.Range(to, moved.Length), PageOps.SelectionAfterMove(to, moved.Length));
    }

    [Fact]
    public void Move_to_offers_each_place_and_opens_where_the_sheets_are()
    {
        // Sheets 2 and 3 of five are moved. Only the staying sheets are offered as places, plus
        // the end. The fallback 2 is Before S4, where the sheets already are.
        var (labels, fallback) = PageOps.MoveToChoices([2, 3], 5, i => "S" + i);
        Assert.Equal(["Before S0", "Before S1", "Before S4", "At the end"], labels);
        Assert.Equal(2, fallback);
        var rest = PageOps.RestRefs([2, 3], 5, _ => null);
        // A destination names a staying sheet by its index and id, or the end when it is past the
        // last one.
        Assert.Equal("""{"before":{"index":4,"id":null}}""", PageOps.MoveDestination(rest, 2).ToJsonString());
        Assert.Equal("""{"end":true}""", PageOps.MoveDestination(rest, 3).ToJsonString());
    }

    /// <summary>
    /// One sheet is named by its label, a run of indexes by its first and last labels in sorted
    /// order, and a broken run by its count.
    /// </summary>
    [Theory]
    [InlineData(new[] { 4 }, "Tower A-104.pdf")]
    [InlineData(new[] { 5, 3, 4 }, "Tower A-103–A-105.pdf")]
    [InlineData(new[] { 1, 4 }, "Tower 2 sheets.pdf")]
    public void Extracted_sheets_are_named_after_the_document_and_the_sheets(int[] sel, string name) =>
        Assert.Equal(name, PageOps.ExtractFileName("/jobs/Tower.pdf", sel, i => "A-" + (100 + i)));
}
