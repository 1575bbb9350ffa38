using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The busy window stays up while its work runs and closes itself when the work ends.
public class BusyDialogTests
{
    [Fact]
    public void It_closes_itself_when_the_work_ends()
    {
        var work = new TaskCompletionSource<bool>();
        bool shown = false;
        WithDialog<int, BusyDialog>(() => { BusyDialog.Run(null!, "Saving…", work.Task); return 0; }, dialog =>
        {
            shown = true;
            work.SetResult(true);
        });

        Assert.True(shown);
        Assert.Empty(Application.OpenForms.OfType<BusyDialog>());
    }
}
