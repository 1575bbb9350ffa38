using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// A set operation's progress: the file in hand and how many of the set's files are done; Cancel
// asks the run to stop once, and a run that is over before the window opens shows none.
public class SetProgressDialogTests
{
    [Fact]
    public void Cancel_asks_the_run_to_stop_and_its_end_closes_the_window()
    {
        using var owner = new Form();
        owner.Show();
        var run = new TaskCompletionSource<bool>();
        var stops = 0;
        string? line = null, stopping = null;
        using var dialog = new SetProgressDialog(SetOp.Flatten, 4, () => { stops++; return Task.CompletedTask; });
        Upon(f => f == dialog, _ =>
        {
            try
            {
                dialog.Update(new BatchProgressMessage(1, null, "b.pdf"));
                line = All(dialog).OfType<Label>().Single().Text;
                var cancel = (Button)dialog.CancelButton;
                cancel.PerformClick();
                cancel.PerformClick();
                dialog.Update(new BatchProgressMessage(2, null, "c.pdf"));
                stopping = All(dialog).OfType<Label>().Single().Text;
            }
            finally { run.SetResult(true); }
        });

        dialog.Run(owner, run.Task);

        Assert.Equal("b.pdf (1 of 4 files)", line);
        Assert.Equal("Stopping…", stopping);
        Assert.Equal(1, stops);
        Assert.False(dialog.Visible);
    }

    [Fact]
    public void A_run_already_over_shows_no_window()
    {
        using var dialog = new SetProgressDialog(SetOp.Print, 2, () => Task.CompletedTask);
        var shown = false;
        dialog.Shown += (_, _) => shown = true;
        dialog.Run(null!, Task.CompletedTask);
        Assert.False(shown);
    }
}
