/*
 * Checks the page tools' models: which scope SheetScopeModel opens on and which sheet indexes each
 * scope covers, where BlankPageOptions puts new sheets and how its choices round-trip, how
 * CropModel converts units and reads a drawn box, and which problems SplitOptions and SplitPlan
 * report.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Docs;

// The page tools' rules: which sheets, where new sheets go, crop units, split plans.
public class PageToolRulesTests
{
    /// <summary>
    /// Each scope here has sheet 2 current in a document of 10 sheets, labeled A-1 onward.
    /// </summary>
    static SheetScopeModel Scope(IReadOnlyList<int> selected, bool offerThis = true, bool defaultAll = false,
        string? remembered = null, string? initial = null) =>
        new(2, 10, selected, i => "A-" + (i + 1), offerThis, defaultAll, remembered, initial);

    /// <summary>
    /// A selection opens on Selected and none on This; a remembered all is kept, a drawn initial
    /// pick overrides the remembered one, and defaultAll opens on All when nothing is selected.
    /// </summary>
    [Theory]
    [InlineData(new int[0], null, null, false, (int)SheetScopeKind.This)]
    [InlineData(new[] { 1, 4 }, null, null, false, (int)SheetScopeKind.Selected)]
    [InlineData(new int[0], "selected", null, false, (int)SheetScopeKind.This)]     // a remembered choice that's off here
    [InlineData(new[] { 1, 4 }, "all", null, false, (int)SheetScopeKind.All)]
    [InlineData(new[] { 1, 4 }, "all", "this", false, (int)SheetScopeKind.This)]    // the drawn pick wins
    [InlineData(new int[0], null, null, true, (int)SheetScopeKind.All)]
    public void A_tool_opens_on_the_scope_it_can_use(int[] selected, string? remembered, string? initial, bool all, int kind) =>
        Assert.Equal((SheetScopeKind)kind, Scope(selected, defaultAll: all, remembered: remembered, initial: initial).Initial);

    [Fact]
    public void Each_scope_stands_for_its_sheets()
    {
        // The list holds a duplicate 1 and a 12 past the 10 sheets; a single selected sheet leaves
        // the Selected choice disabled, and without This the choice at 1 is All.
        var scope = Scope([9, 1, 4, 1, 12]);
        Assert.Equal([2], scope.Indexes(SheetScopeKind.This));
        Assert.Equal([1, 4, 9], scope.Indexes(SheetScopeKind.Selected));   // in order, once, inside the document
        Assert.Equal(10, scope.Indexes(SheetScopeKind.All).Count);
        Assert.False(Scope([3]).Choices.Single(c => c.Kind == SheetScopeKind.Selected).Enabled);
        Assert.Equal(SheetScopeKind.All, Scope([], offerThis: false).KindAt(1));
    }

    /// <summary>
    /// With sheet 3 current of 8, After gives index 4 and Before 3; Start is 0 and End is 8, one
    /// past the last index.
    /// </summary>
    [Theory]
    [InlineData((int)BlankPosition.After, 3, 4)]
    [InlineData((int)BlankPosition.Before, 3, 3)]
    [InlineData((int)BlankPosition.Start, 3, 0)]
    [InlineData((int)BlankPosition.End, 3, 8)]
    [InlineData((int)BlankPosition.After, 7, 8)]    // after the last sheet is the end
    public void Blank_pages_go_where_asked(int position, int here, int at) =>
        Assert.Equal(at, BlankPageOptions.At((BlankPosition)position, here, 8));

    [Fact]
    public void Blank_page_choices_come_back_as_kept()
    {
        var kept = new BlankPageOptions { Size = "archD", Portrait = true, Position = BlankPosition.Start, Count = 3, Paper = "grid" };
        var read = BlankPageOptions.FromStored(kept.ToStored());
        Assert.Equal((kept.Size, kept.Portrait, kept.Position, kept.Count, kept.Paper), (read.Size, read.Portrait, read.Position, read.Count, read.Paper));
        // Count 3 from sheet 2 gives indexes 2, 3 and 4.
        Assert.Equal([2, 3, 4], read.Selection(2));
        Assert.False(new BlankPageOptions().OrientationEnabled);   // the open sheet's size brings its own
    }

    [Fact]
    public void Crop_numbers_keep_their_value_in_another_unit()
    {
        // The frame is 1728 by 2592 points, 24 by 36 inches; 1 inch is 72 points, shown as 25.4
        // once the unit is millimetres, and the 24-inch width as 609.6.
        var crop = CropModel.From(null, null, null, new SheetFrame(1728, 2592));
        crop.Top = crop.Points("1");          // inches
        crop.UnitIndex = 1;                   // millimetres
        Assert.Equal("25.4", crop.Format(crop.Top));
        Assert.Null(crop.Points("-2"));
        Assert.Null(crop.Points("wide"));
        Assert.Equal("609.6", crop.Format(crop.Width));
    }

    [Fact]
    public void A_drawn_box_crops_by_margins_in_the_unit_picked_before_drawing()
    {
        var stored = new JsonObject { ["how"] = "Size", ["unit"] = "in" };
        var drawn = new JsonObject { ["top"] = 72, ["left"] = 36 };
        // The drawn box forces margins and the passed unit, mm, over the stored Size and in; the
        // margins go out in points, with undrawn sides 0.
        var crop = CropModel.From(stored, drawn, ("mm", "all"), null);
        Assert.Equal((CropHow.Margins, "mm"), (crop.How, crop.UnitName));
        Assert.Equal("""{"how":"margins","top":72,"bottom":0,"left":36,"right":0}""", crop.Spec().ToJsonString());
    }

    /// <summary>
    /// For 8 sheets, 2 per file passes while 0 and 9 are refused; the open range 4- is accepted,
    /// and both 8-9 past the end and the reversed 3-1 get the same message.
    /// </summary>
    [Theory]
    [InlineData((int)SplitMode.Every, "", 2, "Tower", null)]
    [InlineData((int)SplitMode.Every, "", 0, "Tower", "Type how many sheets go in each file.")]
    [InlineData((int)SplitMode.Every, "", 9, "Tower", "That puts every sheet in one file. Choose fewer sheets per file.")]
    [InlineData((int)SplitMode.Ranges, "1-3, 4-", 1, "Tower", null)]
    [InlineData((int)SplitMode.Ranges, "1-3, 8-9", 1, "Tower", "“8-9” isn't within sheets 1 to 8.")]
    [InlineData((int)SplitMode.Ranges, "3-1", 1, "Tower", "“3-1” isn't within sheets 1 to 8.")]
    [InlineData((int)SplitMode.Ranges, "a-b", 1, "Tower", "“a-b” isn't a sheet range.")]
    [InlineData((int)SplitMode.Bookmarks, "", 1, "A/B", "File names can't hold / \\ : * ? \" < > or |.")]
    public void Split_choices_are_checked_before_the_page_is_asked(int mode, string ranges, int every, string name, string? problem) =>
        Assert.Equal(problem, new SplitOptions { Mode = (SplitMode)mode, Ranges = ranges, Every = every, Base = name }.LocalProblem(8));

    [Fact]
    public void A_split_plan_that_would_write_over_the_document_is_refused()
    {
        var answer = System.Text.Json.JsonDocument.Parse("""[{"name":"../Tower.pdf","sheets":"1-4"},{"name":"Tower 2.pdf","sheets":"5-8"}]""").RootElement;
        // The ../ in the first name is dropped.
        var plan = SplitPlan.Parse(answer);
        Assert.Equal(["Tower.pdf", "Tower 2.pdf"], plan.Files.Select(f => f.Name));   // kept inside the folder

        // Writing into the document's own folder under its own name warns; into another folder
        // where only Tower 2.pdf exists, one file is replaced with no warning; no folder at all
        // also warns.
        var (text, warning) = plan.Summary("/jobs", "/jobs/Tower.pdf", _ => false, 8);
        Assert.True(warning);
        Assert.Contains("own file", text);
        Assert.Equal(("2 files; 1 file of that name is replaced.", false),
            plan.Summary("/out", "/jobs/Tower.pdf", p => p.EndsWith("2.pdf"), 8));
        Assert.True(plan.Summary(null, "/jobs/Tower.pdf", _ => false, 8).Warning);
    }
}
