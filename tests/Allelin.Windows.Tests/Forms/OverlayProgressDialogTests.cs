/*
 * Upon runs the lambda once the dialog has shown. The lambda updates the dialog, closes it,
 * updates again and then completes the run task, which lets Run return. Cancels are counted
 * through the callback.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// An overlay run's progress: closing asks the page to stop, and progress the page still sends
// after that doesn't replace the "Stopping" line.
public class OverlayProgressDialogTests
{
    [Fact]
    public void Closing_asks_the_page_to_stop_and_later_progress_is_not_shown()
    {
        var run = new TaskCompletionSource<bool>();
        int cancels = 0;
        string? shown = null, afterStop = null;
        using var dialog = new OverlayProgressDialog(new OverlayProgressMessage("Sheet 1", 1, 4), () => { cancels++; return Task.CompletedTask; });
        Upon(f => f == dialog, _ =>
        {
            var line = dialog.Controls[0].Controls.OfType<Label>().First();
            dialog.Update(new OverlayProgressMessage("Sheet 2", 2, 4));
            shown = line.Text;
            // Closing while the run task is still pending goes through the cancel callback, which
            // returns a completed task.
            dialog.Close();
            dialog.Update(new OverlayProgressMessage("Sheet 3", 3, 4));
            afterStop = line.Text;
            // Run only returns once this task completes.
            run.SetResult(true);
        });
        dialog.Run(null!, run.Task);

        Assert.Equal("Sheet 2", shown);
        Assert.Equal("Stopping…", afterStop);
        Assert.Equal(1, cancels);
    }
}
