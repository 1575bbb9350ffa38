using System.Windows.Forms;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The task dialog (a plain form under .NET Framework and Mono): it gives back the button pressed
// (a standard one equal to the framework's), closing it otherwise is Cancel only where the page
// allows it, and the verification box's state comes back on the page.
public class TaskDialogTests
{
    static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));

    static TaskDialogButton Show(TaskDialogPage page, Action<Form> act)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Text == page.Caption) is not { } dialog) return;
            timer.Stop();
            act(dialog);
        };
        timer.Start();
        return TaskDialog.ShowDialog(page);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Closing_is_cancel_only_where_the_page_allows_it(bool allowCancel)
    {
        var page = new TaskDialogPage { Caption = "Replace", Heading = "Replace the stamp?", AllowCancel = allowCancel,
            Verification = new TaskDialogVerificationCheckBox("Don't ask again") };
        page.Buttons.Add(new TaskDialogButton("Replace"));
        page.Buttons.Add(TaskDialogButton.No);
        bool openAfterClose = false;

        var result = Show(page, dialog =>
        {
            All<CheckBox>(dialog).Single().Checked = true;
            dialog.Close();
            Application.DoEvents();
            openAfterClose = dialog.Visible;
            if (openAfterClose) All<Button>(dialog).Single(b => b.Text == "No").PerformClick();
        });

        Assert.Equal(!allowCancel, openAfterClose);
        Assert.True(result == (allowCancel ? TaskDialogButton.Cancel : TaskDialogButton.No));
        Assert.True(page.Verification.Checked);
    }

    [Fact]
    public void The_default_button_has_the_focus_so_Enter_presses_it()
    {
        var keep = new TaskDialogButton("Keep");
        var page = new TaskDialogPage { Caption = "Default", DefaultButton = keep };
        page.Buttons.Add(keep);
        page.Buttons.Add(new TaskDialogButton("Discard"));
        string? focused = null;

        var result = Show(page, dialog =>
        {
            focused = All<Button>(dialog).SingleOrDefault(b => b.Focused)?.Text;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        });

        Assert.Equal("Keep", focused);
        Assert.Same(keep, result);
    }
}
