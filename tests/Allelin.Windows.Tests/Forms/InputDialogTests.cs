/*
 * WithDialog opens the dialog through InputDialog.Ask and hands it to the lambda, which checks the
 * starting text, types new text and presses OK or Cancel. The test then compares what Ask
 * returned.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// One line of text: OK gives what is in the box, Cancel gives nothing.
public class InputDialogTests
{
    [Theory]
    [InlineData(true, "A-201")]
    [InlineData(false, null)]
    public void The_text_comes_back_unless_cancelled(bool ok, string? text)
    {
        var answer = WithDialog<string?, InputDialog>(() => InputDialog.Ask(null!, "Go to Sheet", "Sheet number or label:", "A-101", false), dialog =>
        {
            Assert.Equal("A-101", All<TextBox>(dialog).Single().Text);
            // Both cases type the same text, so a null answer shows that Cancel drops what was
            // typed.
            All<TextBox>(dialog).Single().Text = "A-201";
            ((IButtonControl)(ok ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
        });

        Assert.Equal(text, answer);
    }
}
