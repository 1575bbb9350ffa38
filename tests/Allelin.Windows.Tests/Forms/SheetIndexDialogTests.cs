using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Sheet Index: a cell edited in the table reaches the rows handed back, and Read Revisions… hands
// them back with the request to read the revisions instead of applying the index; a used row that
// matches no sheet is shown as an error, an unused one quietly.
public class SheetIndexDialogTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Edited_rows_come_back_with_the_button_pressed(bool readRevisions)
    {
        IndexRow[] rows = [new(true, "A-101", "Plan", "1", []), new(true, "A-102", "Elevations", "2", [])];
        IndexSheet[] sheets = [new("k", "a.pdf", 0, "A-101", ""), new("k", "a.pdf", 1, "A-102", "")];
        var choice = WithDialog(() => SheetIndexDialog.Ask(null!, rows, sheets, false, "sheet 1"), (SheetIndexDialog dialog) =>
        {
            var grid = All<DataGridView>(dialog).First();
            grid.Rows[1].Cells[2].Value = "North Elevation";
            grid.Rows[0].Cells[0].Value = false;
            var button = readRevisions ? (Button)All(dialog).First(c => c.Text == "Read Revisions…") : (Button)dialog.AcceptButton;
            button.PerformClick();
        });

        Assert.Equal(readRevisions, choice!.ReadRevisions);
        Assert.Equal([false, true], choice.Rows.Select(r => r.Use));
        Assert.Equal("North Elevation", choice.Rows[1].Title);
    }

    [Theory]
    [InlineData(true, "A-101", "ControlText")]
    [InlineData(true, "A-999", "Firebrick")]
    [InlineData(false, "A-999", "GrayText")]
    public void A_used_row_that_matches_no_sheet_is_shown_as_an_error(bool use, string number, string colour)
    {
        IndexRow[] rows = [new(use, number, "Plan", "", [])];
        IndexSheet[] sheets = [new("k", "a.pdf", 0, "A-101", "")];
        string? shown = null;
        WithDialog(() => SheetIndexDialog.Ask(null!, rows, sheets, false, "sheet 1"), (SheetIndexDialog dialog) =>
        {
            try { shown = All<DataGridView>(dialog).First().Rows[0].Cells[4].Style.ForeColor.Name; }
            finally { dialog.Close(); }
        });

        Assert.Equal(colour, shown);
    }
}
