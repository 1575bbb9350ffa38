using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Create Stamp: Create with no title keeps the dialog open; with one, the stamp comes back with
// the title trimmed, the fields ticked and the shape and colour by their place in the lists.
public class StampDialogTests
{
    [Fact]
    public void A_stamp_needs_a_title_and_comes_back_with_its_fields()
    {
        bool openWithoutTitle = false;
        var answer = WithDialog(() => StampDialog.Ask(null!), (StampDialog dialog) =>
        {
            var create = (IButtonControl)dialog.AcceptButton;
            All<TextBox>(dialog).First().Text = "   ";
            create.PerformClick();
            openWithoutTitle = dialog.DialogResult == DialogResult.None;
            All<TextBox>(dialog).First().Text = " CHECKED ";
            All<CheckBox>(dialog).Single(b => (string)b.Tag == Stamps.Fields[1].Id).Checked = true;
            var lists = All<ComboBox>(dialog).ToList();
            lists[0].SelectedIndex = 0;
            lists[1].SelectedIndex = 2;
            create.PerformClick();
        });

        Assert.True(openWithoutTitle);
        Assert.Equal("CHECKED", answer.Title);
        Assert.Equal(new[] { Stamps.Fields[1].Id }, answer.Fields);
        Assert.Equal((0, 2), (answer.Shape, answer.Colour));
    }
}
