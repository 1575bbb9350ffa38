using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Markups ▸ Columns…: an edited column comes back with the edit, one left without a name is named
// after its place, and Cancel gives nothing back.
public class ColumnsDialogTests
{
    static readonly ColumnDef[] Columns =
        [new("c1", "Room", "text", null, "", "", null), new("c2", "Cost", "number", null, "", "$", 2)];

    static Task<string?> NoCheck(string formula, IReadOnlyList<ColumnDef> defs, string key) => Task.FromResult<string?>(null);

    [Fact]
    public void A_column_left_without_a_name_is_named_after_its_place()
    {
        var edited = WithDialog(() => ColumnsDialog.Ask(null!, Columns, NoCheck), (ColumnsDialog dialog) =>
        {
            All<TextBox>(dialog).First(t => t.AccessibleName == "Name").Text = "  ";
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        });
        Assert.NotNull(edited);
        Assert.Equal(["Column 1", "Cost"], edited!.Select(c => c.Name));
        Assert.Equal("$", edited[1].Unit);
    }

    [Fact]
    public void Cancel_gives_nothing_back()
        => Assert.Null(WithDialog(() => ColumnsDialog.Ask(null!, Columns, NoCheck),
            (ColumnsDialog dialog) => ((IButtonControl)dialog.CancelButton).PerformClick()));
}
