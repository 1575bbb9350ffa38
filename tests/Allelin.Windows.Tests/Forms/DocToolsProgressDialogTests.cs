using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// A document tool's progress: the bar fills once the page gives a count; a close while the job
// runs asks it to stop and waits, and the job's end closes the window.
public class DocToolsProgressDialogTests
{
    [Fact]
    public void A_close_asks_the_job_to_stop_and_the_jobs_end_closes_the_window()
    {
        using var owner = new Form();
        owner.Show();
        var job = new TaskCompletionSource<bool>();
        var stops = 0;
        string? line = null, stopping = null;
        int? bar = null;
        bool? stillOpen = null;
        using var dialog = new DocToolsProgressDialog("Combining", () => stops++);
        Upon(f => f == dialog, _ =>
        {
            try
            {
                dialog.Update(new DocToolsProgressMessage(2, 8, "b.pdf", ""));
                line = All(dialog).OfType<Label>().Single().Text;
                bar = All(dialog).OfType<ProgressBar>().Single().Value;
                dialog.Close();
                stillOpen = dialog.Visible;
                dialog.Update(new DocToolsProgressMessage(3, 8, "c.pdf", "")); // after the stop: dropped
                stopping = All(dialog).OfType<Label>().Single().Text;
            }
            finally { job.SetResult(true); }
        });

        dialog.Run(owner, job.Task);

        Assert.Equal("Combining b.pdf (3 of 8)", line);
        Assert.Equal(250, bar);
        Assert.True(stillOpen);
        Assert.Equal("Stopping…", stopping);
        Assert.Equal(1, stops);
        Assert.False(dialog.Visible);
    }
}
