using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Recognize Text: the sheets without text are chosen when there are any, else this sheet; the
// corrections are kept and no text layer is written unless asked; Cancel gives nothing.
public class OcrDialogTests
{
    [Theory]
    [InlineData(3, "Untexted")]
    [InlineData(0, "Current")]
    public void Recognize_starts_on_the_untexted_sheets_when_there_are_any(int untexted, string expected)
    {
        var choice = WithDialog(() => OcrDialog.Ask(null!, "A-101", 5, untexted, "body"),
            (OcrDialog dialog) => ((IButtonControl)dialog.AcceptButton).PerformClick());
        Assert.Equal(new OcrChoice((OcrScope)Enum.Parse(typeof(OcrScope), expected), Embed: false, Keep: true), choice);
    }

    [Fact]
    public void Cancel_gives_nothing()
    {
        var choice = WithDialog(() => OcrDialog.Ask(null!, "A-101", 5, 2, "body"),
            (OcrDialog dialog) => ((IButtonControl)dialog.CancelButton).PerformClick());
        Assert.Null(choice);
    }
}
