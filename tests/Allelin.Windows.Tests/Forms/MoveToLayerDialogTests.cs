using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Move to Layer: a layer in the list or a new name typed, trimmed; empty is no layer, and only
// Cancel gives null.
public class MoveToLayerDialogTests
{
    [Theory]
    [InlineData("  Demolition ", true, "Demolition")]
    [InlineData("   ", true, "")]
    [InlineData("Demolition", false, null)]
    public void The_name_typed_comes_back_trimmed_unless_cancelled(string typed, bool move, string? layer)
    {
        string shown = "";
        var answer = WithDialog<string, MoveToLayerDialog>(() => MoveToLayerDialog.Ask(null!, new[] { "Existing", "New work" }, "New work"), dialog =>
        {
            var box = All<ComboBox>(dialog).Single();
            shown = box.Text;
            box.Text = typed;
            ((IButtonControl)(move ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
        });

        Assert.Equal("New work", shown);
        Assert.Equal(layer, answer);
    }
}
