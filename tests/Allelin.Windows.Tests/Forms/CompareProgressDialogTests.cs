using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// A running comparison: closing the window asks the page to stop, once, and the window waits for the
// comparison to end; after that only the page's word that it stopped changes what it says.
public class CompareProgressDialogTests
{
    [Fact]
    public void Closing_asks_once_to_stop_and_waits_for_the_end()
    {
        var run = new TaskCompletionSource<bool>();
        int stops = 0;
        var said = new List<string>();
        using var dialog = new CompareProgressDialog(4, new CompareProgressMessage(1, 4, 2, false), () => stops++);
        WithDialog<int, CompareProgressDialog>(() => { dialog.Run(null!, run.Task); return 0; }, shown =>
        {
            var label = All<Label>(shown).First();
            said.Add(label.Text);
            shown.Close();
            shown.Close();
            said.Add(label.Text + (shown.Visible ? "" : " (closed)"));
            shown.Update(new CompareProgressMessage(2, 4, 3, false));
            said.Add(label.Text);
            shown.Update(new CompareProgressMessage(2, 4, 3, true));
            said.Add(label.Text);
            run.SetResult(true);
        });

        Assert.Equal(1, stops);
        Assert.Equal(new[] { "Comparing sheet 2 of 4… (2 changes so far)", "Stopping after this sheet…", "Stopping after this sheet…", "Stopped." }, said);
        Assert.False(dialog.Visible);
    }
}
