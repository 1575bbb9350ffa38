using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Export Profile…: the name and firm typed, trimmed (a blank name becomes "My Profile"), and what
// goes in the file.
public class ExportProfileDialogTests
{
    [Fact]
    public void A_blank_name_exports_as_My_Profile_with_the_chosen_contents()
    {
        var choice = WithDialog(() => ExportProfileDialog.Ask(null!, "Office", ""), (ExportProfileDialog dialog) =>
        {
            var boxes = All<TextBox>(dialog).ToList();
            boxes[0].Text = "  ";
            boxes[1].Text = " Acme ";
            All<CheckBox>(dialog).Single(b => b.Text.StartsWith("Include signatures")).Checked = true;
            All<CheckBox>(dialog).Single(b => b.Text.StartsWith("Include the office standards")).Checked = false;
            Accept(dialog);
        });

        Assert.Equal(new ExportProfileDialog.Choice("My Profile", "Acme", true, false), choice);
    }
}
