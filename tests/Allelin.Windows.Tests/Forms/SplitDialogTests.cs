/*
 * Each test builds a SplitDialog over a ten-sheet plans.pdf with a planner delegate that returns a
 * canned answer, then shows the dialog and pumps messages until the planner has been asked. After
 * that it checks the dialog's Plan, the one ListView's rows and whether the AcceptButton is
 * enabled.
 */
using System.Text.Json;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Split Document…: the files listed are the planner's, Split waits for a plan without a problem,
// and ranges that name no sheet are refused before the planner is asked.
public class SplitDialogTests
{
    /// <summary>
    /// The folder is created once when the class loads, under a fixed name in the temp directory,
    /// so every test here uses the same one.
    /// </summary>
    static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-split-tests")).FullName;

    /// <summary>
    /// A null answer stands for a page that failed, giving a failed result with that message.
    /// Otherwise the JSON is parsed and its root cloned, so the element stays usable apart from the
    /// parsed document.
    /// </summary>
    static PageCallResult Answer(string? json) =>
        json is null ? PageCallResult.Failed("The page stopped") : new(true, JsonDocument.Parse(json).RootElement.Clone(), "");

    [Theory]
    [InlineData("{\"files\":[{\"name\":\"plans-1.pdf\",\"pages\":[0,1,2]},{\"name\":\"plans-2.pdf\",\"pages\":[3,4]}]}", 2, true)]
    [InlineData("{\"files\":[]}", 0, false)]
    [InlineData(null, 0, false)]
    public void Split_waits_for_a_plan_with_files(string? answer, int files, bool canSplit)
    {
        var asked = 0;
        // The 10 is the sheet count, and the delegate counts how often the planner is asked.
        using var dialog = new SplitDialog(SplitOptions.FromStored(null, "plans"), Folder, Path.Combine(Folder, "plans.pdf"), 10,
            _ => { asked++; return Task.FromResult(Answer(answer)); });
        dialog.Show();
        Pump(() => asked > 0);
        // After the first call, a further 100 ms lets the answer reach the dialog.
        Pump(ms: 100);

        Assert.Equal(files, dialog.Plan.Files.Count);
        Assert.Equal(files, All(dialog).OfType<ListView>().Single().Items.Count);
        // For example, the first row plans two files, so Split is enabled; an empty file list or a
        // failed page leaves it off.
        Assert.Equal(canSplit, ((Button)dialog.AcceptButton).Enabled);
        if (answer is null) Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == "The page stopped");
    }

    [Fact]
    public void A_range_past_the_last_sheet_is_refused_without_asking_the_planner()
    {
        var asked = new List<string>();
        using var dialog = new SplitDialog(SplitOptions.FromStored(null, "plans"), Folder, Path.Combine(Folder, "plans.pdf"), 10,
            o => { asked.Add(o["ranges"]!.ToString()); return Task.FromResult(Answer("{\"files\":[{\"name\":\"plans-1.pdf\",\"pages\":[0,1,2]}]}")); });
        dialog.Show();
        // The list index is set from SplitMode's value.
        Named<ComboBox>(dialog, "Split by").SelectedIndex = (int)SplitMode.Ranges;
        Named<TextBox>(dialog, "Sheet ranges").Text = "1-3, 12-";
        // No condition to wait on here: the pump only gives any planner call the edit could start
        // time to happen.
        Pump(ms: 500);

        Assert.DoesNotContain("1-3, 12-", asked);
        // With 10 sheets, "12-" starts past the last one, so the message names that range and the
        // allowed 1 to 10.
        Assert.Contains(All(dialog).OfType<Label>(), l => l.Text.Contains("12-") && l.Text.Contains("1 to 10"));
        Assert.False(((Button)dialog.AcceptButton).Enabled);

        Named<TextBox>(dialog, "Sheet ranges").Text = "1-3";
        Pump(() => asked.Contains("1-3"));
        Pump(ms: 100);
        Assert.True(((Button)dialog.AcceptButton).Enabled);
        Assert.Equal(SplitMode.Ranges, dialog.Options.Mode);

        // An edit takes Split away until the plan for it arrives.
        Named<TextBox>(dialog, "Sheet ranges").Text = "1-4";
        // Checked straight after the edit, with no pumping, so Split is off before any new plan
        // can arrive.
        Assert.False(((Button)dialog.AcceptButton).Enabled);
    }
}
