using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Export Profile…: the name and firm typed, trimmed (a blank name becomes "My Profile"), and what
// goes in the file.
public class ExportProfileDialogTests
{
    [Fact]
    public void A_blank_name_exports_as_My_Profile_with_the_chosen_contents()
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<ExportProfileDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            var boxes = All<TextBox>(dialog).ToList();
            boxes[0].Text = "  ";
            boxes[1].Text = " Acme ";
            All<CheckBox>(dialog).Single(b => b.Text.StartsWith("Include signatures")).Checked = true;
            All<CheckBox>(dialog).Single(b => b.Text.StartsWith("Include the office standards")).Checked = false;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        };
        timer.Start();

        var choice = ExportProfileDialog.Ask(null!, "Office", "");

        Assert.Equal(new ExportProfileDialog.Choice("My Profile", "Acme", true, false), choice);
    }

    static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : []).Concat(All<T>(c)));
}
