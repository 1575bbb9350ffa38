using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Insert Image Pages…: the sheet size opens on the one remembered, the orientation counts only
// with a paper size, and Insert waits for a picture.
public class ImagePagesDialogTests
{
    static readonly IReadOnlyList<Paper> Papers = [new("letter", "Letter", 612, 792), new("archD", "ARCH D", 1728, 2592)];

    [Theory]
    [InlineData("archD", "archD", true)]
    [InlineData("current", "current", false)]
    [InlineData("a0", "picture", false)] // a paper this list lacks: the picture's own size
    public void The_sheet_size_opens_on_the_remembered_one(string remembered, string fit, bool orientation)
    {
        using var dialog = new ImagePagesDialog(new ImagePagesOptions { Fit = remembered, Dpi = 9000 }, Papers, new SheetFrame(1224, 792), "A-101", ["a.png"]);
        dialog.Show();

        var options = dialog.Options;
        Assert.Equal(fit, options.Fit);
        Assert.Equal(4800, options.Dpi); // held to the box's range
        Assert.Equal(orientation, Named<ComboBox>(dialog, "Orientation").Enabled);
    }

    [Fact]
    public void Insert_waits_for_a_picture()
    {
        using var dialog = new ImagePagesDialog(new ImagePagesOptions(), Papers, null, "A-101", []);
        dialog.Show();
        Assert.False(((Button)dialog.AcceptButton).Enabled);
        Assert.Empty(dialog.Files);
    }
}
