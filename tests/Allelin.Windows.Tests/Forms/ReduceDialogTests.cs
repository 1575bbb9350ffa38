/*
 * Each test builds a ReduceDialog from a model of a 2,000,000-byte file and three callbacks: a
 * size check that records the options it is sent and answers with a canned result, a save that is
 * counted and reports whether the write went through, and a third that answers false. The test
 * shows the dialog, sets controls found by accessible name, clicks buttons, and pumps messages
 * until a callback has run. It then reads the labels, which buttons are enabled, the AcceptButton
 * and the DialogResult.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Reduce File Size: the size is checked with the options shown, only a checked, smaller result
// can be written, and the sheet closes only when the write went through.
public class ReduceDialogTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor resets the settings before
    /// each test, not once for the class.
    /// </summary>
    public ReduceDialogTests() => FreshSettings("allelin-doctools");

    /// <summary>
    /// Clone detaches the root element from the parsed JsonDocument, so the result still holds a
    /// usable element after the document is gone.
    /// </summary>
    static PageCallResult Checked(long size) =>
        new(true, JsonDocument.Parse($"{{\"size\":{size},\"pictures\":3}}").RootElement.Clone(), "");

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_checked_smaller_file_is_saved_and_the_sheet_closes_once_it_is_written(bool written)
    {
        JsonObject? sent = null;
        var saves = 0;
        using var dialog = new ReduceDialog(new ReduceModel(new ReduceOptions(), 2_000_000, true), null,
            (_, options) => { sent = options; return Task.FromResult(Checked(1_000_000)); },
            _ => { saves++; return Task.FromResult(written); }, _ => Task.FromResult(false));
        dialog.Show();
        // The last preset is the custom one, which lets the resolution list below take effect.
        Named<ComboBox>(dialog, "Pictures").SelectedIndex = ReduceOptions.PicturePresets.Count - 1; // Custom
        Named<ComboBox>(dialog, "Custom resolution").SelectedIndex = 0; // 72 dpi
        Named<Button>(dialog, "Check Size").PerformClick();
        // The check runs asynchronously, so messages are pumped until the check callback has
        // recorded the options.
        Pump(() => sent != null);

        Assert.Equal(72, (int)sent!["dpi"]!);
        // 2,000,000 / 1024 / 1024 ≈ 1.9 MB and 1,000,000 / 1024 ≈ 976.6, shown as 977 KB.
        Assert.Equal("1.9 MB → 977 KB", Named<Label>(dialog, "Result").Text);
        Assert.Same(Named<Button>(dialog, "Save As…"), dialog.AcceptButton);
        ((Button)dialog.AcceptButton).PerformClick();
        Pump(() => saves > 0, 500);
        // When the save reports false, DialogResult stays None and the sheet stays open for
        // another try.
        Assert.Equal(written ? DialogResult.OK : DialogResult.None, dialog.DialogResult);
        Assert.Equal(!written, dialog.Visible);
    }

    [Fact]
    public void A_failed_check_or_a_later_change_leaves_nothing_to_write()
    {
        // The answers are dequeued in order, first a failure and then a success, and the queue's
        // count shows how many checks have run.
        var answers = new Queue<PageCallResult>([PageCallResult.Failed("The page stopped"), Checked(1_000_000)]);
        using var dialog = new ReduceDialog(new ReduceModel(new ReduceOptions(), 2_000_000, true), null,
            (_, _) => Task.FromResult(answers.Dequeue()), _ => Task.FromResult(true), _ => Task.FromResult(true));
        dialog.Show();
        var check = Named<Button>(dialog, "Check Size");

        check.PerformClick();
        Pump(() => answers.Count == 1);
        Assert.Equal("The page stopped", Named<Label>(dialog, "Summary").Text);
        Assert.False(Named<Button>(dialog, "Save As…").Enabled);
        Assert.Same(check, dialog.AcceptButton);

        check.PerformClick();
        Pump(() => answers.Count == 0);
        Assert.True(Named<Button>(dialog, "Replace").Enabled);
        // Changing any option after a good check turns both write buttons off, so a size checked
        // with other options can't be written.
        Named<CheckBox>(dialog, "Page thumbnails").Checked = false;
        Assert.False(Named<Button>(dialog, "Replace").Enabled);
        Assert.False(Named<Button>(dialog, "Save As…").Enabled);
    }
}
