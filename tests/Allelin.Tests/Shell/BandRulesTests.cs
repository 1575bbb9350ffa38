/*
 * Checks BandRules, the layout arithmetic for the status band. Fit takes the width and each
 * element's natural size and returns a Plan of what to show. As the width falls, the plan gives
 * things up in order. Presence and selection go first, then the label shrinks. After that the
 * group narrows and the label goes. The arrows and the long sheet text follow, then the wells, and
 * finally the sheet text itself shrinks.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The status band's one-row policy: what gives way, in which order, as the window narrows.
public class BandRulesTests
{
    // Fixed 100, presence 30, selection 40, label 200, arrows 44, sheet 120 ("Sheet 4 of 9"),
    // short 40 ("4/9"), group forms 300/200/100, hideable wells 20 and 30.
    static BandRules.Plan Fit(double width) => BandRules.Fit(new BandRules.Inputs(width, 100, 30, 40, 200, 44, 120, 40,
        [300, 200, 100], [20, 30]));

    /// <summary>
    /// At 1000, 100+30+40+200+44+120+300+20+30 = 884 fits. At 700 the label gets what remains: 700
    /// − (100+44+120+300+50) = 86. At 620 that leaves only 6, so the group moves to its 200 form
    /// and the label gets 106. At 420 even the 100 form leaves 6, so the label goes. At 230 the
    /// sheet text shrinks to the 30 left.
    /// </summary>
    [Theory]
    //        width  presence selection label arrows short form hidden sheet
    [InlineData(1000, true,  true,  200, true,  false, 0, 0, 120)]
    [InlineData(870,  false, true,  200, true,  false, 0, 0, 120)]
    [InlineData(700,  false, false, 86,  true,  false, 0, 0, 120)]
    [InlineData(620,  false, false, 106, true,  false, 1, 0, 120)]
    [InlineData(520,  false, false, 106, true,  false, 2, 0, 120)]
    [InlineData(420,  false, false, 0,   true,  false, 2, 0, 120)]
    [InlineData(400,  false, false, 0,   false, false, 2, 0, 120)]
    [InlineData(350,  false, false, 0,   false, true,  2, 0, 40)]
    [InlineData(280,  false, false, 0,   false, true,  2, 1, 40)]
    [InlineData(260,  false, false, 0,   false, true,  2, 2, 40)]
    [InlineData(230,  false, false, 0,   false, true,  2, 2, 30)]
    [InlineData(0,    false, false, 0,   false, true,  2, 2, 0)]
    public void Narrowing_drops_presence_label_group_arrows_text_then_wells(double width, bool presence, bool selection,
        double label, bool arrows, bool isShort, int form, int hidden, double sheet)
    {
        var plan = Fit(width);
        Assert.Equal(new BandRules.Plan(presence, selection, label, arrows, isShort, form, hidden, sheet), plan);
        Assert.Equal(form >= 1, plan.Compact);
    }

    [Theory]
    [InlineData(3, 9, false, "Sheet 4 of 9")]
    [InlineData(3, 9, true, "4/9")]
    public void The_sheet_label_has_a_short_form(int index, int count, bool isShort, string text) =>
        Assert.Equal(text, BandRules.SheetPlace(index, count, isShort));

    /// <summary>
    /// With 80, the first piece takes 60 and the second's 20 falls below the floor, so it becomes
    /// 0. With 90 the second gets 30, and a negative budget hides both.
    /// </summary>
    [Theory]
    [InlineData(new double[] { 60, 50 }, 200, new double[] { 60, 50 })]
    [InlineData(new double[] { 60, 50 }, 80, new double[] { 60, 0 })]
    [InlineData(new double[] { 60, 50 }, 90, new double[] { 60, 30 })]
    [InlineData(new double[] { 60, 10 }, 100, new double[] { 60, 10 })]
    [InlineData(new double[] { 60, 50 }, -5, new double[] { 0, 0 })]
    public void Label_pieces_shorten_from_the_end_and_vanish_below_the_floor(double[] natural, double budget, double[] expected) =>
        Assert.Equal(expected, BandRules.ShareLabelText(natural, budget));

    [Fact]
    public void Hover_and_press_tints_composite_over_the_rest()
    {
        Assert.Equal(0.226, BandRules.Hovered, 6);
        Assert.Equal(0.3034, BandRules.Pressed, 6);
        Assert.Equal(2, BandRules.HideIndex("split"));
        Assert.Equal(-1, BandRules.HideIndex("zoom"));
        Assert.Equal(340, BandRules.MinimumWidth(100, 120));
    }
}
