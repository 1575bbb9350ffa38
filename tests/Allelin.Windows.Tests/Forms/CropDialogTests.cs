using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Crop Pages…: the lengths are kept in points whatever unit the boxes show, and each way of
// cropping shows only its own numbers.
public class CropDialogTests
{
    static readonly SheetScopeModel Scope = new(0, 12, [3], i => "A-" + (101 + i), offerThis: true, defaultAll: false, remembered: null, initialKey: null);

    [Fact]
    public void A_length_stays_the_same_on_paper_when_the_unit_changes()
    {
        using var dialog = new CropDialog(CropModel.From(null, null, null, new SheetFrame(1224, 792)), Scope);
        dialog.Show();
        Named<TextBox>(dialog, "Top margin").Text = "1"; // inches
        Named<ComboBox>(dialog, "Units").SelectedIndex = 1; // millimetres

        Assert.Equal("25.4", Named<TextBox>(dialog, "Top margin").Text);
        Named<TextBox>(dialog, "Bottom margin").Text = "10"; // not yet left: still read
        var model = dialog.Model;
        Assert.Equal("mm", model.UnitName);
        Assert.Equal(72, model.Top!.Value, 6);
        Assert.Equal(10 * 72 / 25.4, model.Bottom!.Value, 6);
        Assert.Equal(SheetScopeKind.This, dialog.Scope);
    }

    [Theory]
    [InlineData(0, true, false, true)]   // margins
    [InlineData(1, false, true, true)]   // a size
    [InlineData(2, false, false, false)] // remove the crop: no numbers, no unit
    public void Each_way_of_cropping_shows_only_its_numbers(int how, bool margins, bool size, bool units)
    {
        using var dialog = new CropDialog(new CropModel(), Scope);
        dialog.Show();
        Named<ComboBox>(dialog, "Crop").SelectedIndex = how;

        Assert.Equal(margins, Named<TextBox>(dialog, "Left margin").Visible);
        Assert.Equal(size, Named<TextBox>(dialog, "Width").Visible);
        Assert.Equal(units, Named<ComboBox>(dialog, "Units").Enabled);
        Assert.Equal((CropHow)how, dialog.Model.How);
    }
}
