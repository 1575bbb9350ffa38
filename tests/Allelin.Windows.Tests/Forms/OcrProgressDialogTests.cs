using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Recognize Text's progress: while the run goes on, every way of closing is one cancel and the
// "Stopping" line stays; the run's end closes the window.
public class OcrProgressDialogTests
{
    [Fact]
    public void Closing_while_reading_cancels_once_and_the_end_of_the_run_closes_it()
    {
        var run = new TaskCompletionSource<bool>();
        int cancels = 0;
        string? reading = null, afterStop = null;
        using var dialog = new OcrProgressDialog(() => cancels++);
        Upon(f => f == dialog, _ =>
        {
            var line = dialog.Controls[0].Controls.OfType<Label>().First();
            dialog.Update(1, 4, "Reading A-101");
            reading = line.Text;
            dialog.Close();
            ((IButtonControl)dialog.CancelButton).PerformClick();
            dialog.Update(2, 4, "Reading A-102");
            afterStop = line.Text;
            run.SetResult(true);
        });
        dialog.Run(null!, run.Task);

        Assert.Equal("Reading A-101", reading);
        Assert.Equal("Stopping after this part of the sheet…", afterStop);
        Assert.Equal(1, cancels);
        Assert.False(dialog.Visible);
    }
}
