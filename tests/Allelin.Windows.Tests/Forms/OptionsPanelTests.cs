/*
 * Each test builds an OptionsPanel in row mode, records the events it raises, and sets its state
 * from a tool name and a list of option groups. Controls are then found by AccessibleName and
 * changed. Patches are kept as JSON strings, so the checks compare exact serialized text.
 */
using System.Windows.Forms;
using System.Text.Json.Nodes;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The tool options row: it shows the groups the state names, sends a change as a style patch
// (the fill gap goes to its setting instead), and sends nothing while it is only being shown a
// style or when a colour choice is cancelled.
public class OptionsPanelTests
{
    [Fact]
    public void A_choice_goes_out_as_a_patch_but_showing_a_style_sends_nothing()
    {
        using var panel = new OptionsPanel(OptionsPanel.PanelMode.Row);
        var patches = new List<string>();
        panel.PatchRequested += p => patches.Add(p.ToJsonString());
        panel.SetState(new OptionsState("Cloud", new[] { OptionGroup.Width, OptionGroup.Opacity }));

        panel.SetStyle(new StyleView { Width = 3, Opacity = 0.5 }, null);
        var opacity = panel.Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Opacity");
        // The first opacity entry comes out as a patch of opacity 1.
        opacity.SelectedIndex = 0;

        Assert.Equal(new[] { "Width", "Opacity" }, panel.Showing);
        Assert.Equal(new[] { """{"opacity":1}""" }, patches);
    }

    [Fact]
    public void A_group_a_standard_locks_cannot_be_changed()
    {
        using var panel = new OptionsPanel(OptionsPanel.PanelMode.Row);
        panel.SetState(new OptionsState("Text", new[] { OptionGroup.Width, OptionGroup.Size }));

        // Only Size is in the locked set, so Width must stay enabled; the second argument is the
        // text given for the lock.
        panel.SetLocked(new HashSet<OptionGroup> { OptionGroup.Size }, "Set by the house standard");

        Assert.False(panel.Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Size").Enabled);
        Assert.True(panel.Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Width").Enabled);
    }

    [Fact]
    public void The_fill_gap_goes_to_the_setting_and_a_cancelled_colour_sends_nothing()
    {
        // Button.PerformClick does nothing unless the button can be selected, which needs a
        // visible form. So unlike the other tests, the panel sits on a shown Form.
        using var form = new Form();
        var panel = new OptionsPanel(OptionsPanel.PanelMode.Row);
        form.Controls.Add(panel);
        var patches = new List<string>();
        var gaps = new List<double>();
        panel.PatchRequested += p => patches.Add(p.ToJsonString());
        panel.GapRequested += gaps.Add;
        panel.SetState(new OptionsState("Area", new[] { OptionGroup.Colour, OptionGroup.Gap }));
        string? picked = null;
        panel.PickColour = _ => picked;
        form.Show();
        var colour = panel.Controls.OfType<Button>().Single(b => b.AccessibleName == "Colour");

        panel.Controls.OfType<ComboBox>().Single(c => c.AccessibleName == "Fill gap").SelectedIndex = 2;
        colour.PerformClick();
        picked = "#FF0000";
        colour.PerformClick();

        // The gap step goes out only through GapRequested as DynamicFillRules.FromStep(2), never
        // as a patch; the single patch is the colour from the second click.
        Assert.Equal(new[] { DynamicFillRules.FromStep(2) }, gaps);
        Assert.Equal(new[] { """{"color":"#FF0000"}""" }, patches);
    }
}
