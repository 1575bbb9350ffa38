using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The page tools' dialogs (Insert Blank Page, Resize Pages…): they open on what was chosen last
// time, and read back what is chosen now.
public class PageToolDialogTests
{
    static readonly IReadOnlyList<Paper> Papers = [new("letter", "Letter", 612, 792), new("archD", "ARCH D", 1728, 2592)];

    [Theory]
    [InlineData("archD", true, "archD", true)]
    [InlineData("a0", false, "same", false)] // a size this list lacks falls back to this sheet's size
    [InlineData("same", false, "same", false)]
    public void Insert_blank_page_opens_on_the_remembered_choice(string size, bool portrait, string shownSize, bool orientationEnabled)
    {
        using var dialog = new BlankPageDialog(new BlankPageOptions { Size = size, Portrait = portrait, Count = 3 },
            Papers, new SheetFrame(1224, 792), "A-101");
        dialog.Show();

        var options = dialog.Options;
        Assert.Equal(shownSize, options.Size);
        Assert.Equal(portrait, options.Portrait);
        Assert.Equal(BlankPosition.After, options.Position);
        Assert.Equal(1, options.Count); // the count starts at one each time
        Assert.Equal(orientationEnabled, Named<ComboBox>(dialog, "Orientation").Enabled);
    }

    [Fact]
    public void Resize_pages_will_not_take_an_area_that_is_not_offered()
    {
        var scope = new SheetScopeModel(0, 12, [3], i => "A-" + (101 + i), offerThis: true, defaultAll: false, remembered: null, initialKey: null);
        using var dialog = new ResizeDialog(new ResizeOptions { Paper = "letter", Orientation = 7, Keep = true }, Papers, scope);
        dialog.Show();
        var area = Named<ComboBox>(dialog, "Apply to");

        area.SelectedIndex = scope.IndexOf(SheetScopeKind.Selected); // one sheet selected: not offered
        Assert.Equal(SheetScopeKind.This, dialog.Scope);
        area.SelectedIndex = scope.IndexOf(SheetScopeKind.All);
        Assert.Equal(SheetScopeKind.All, dialog.Scope);

        var options = dialog.Options;
        Assert.Equal("letter", options.Paper);
        Assert.Equal(2, options.Orientation); // clamped to the three orientations
        Assert.True(options.Keep);
        Assert.False(options.TopLeft);
    }
}
