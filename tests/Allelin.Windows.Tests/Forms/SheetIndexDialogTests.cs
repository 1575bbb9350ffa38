using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// Sheet Index: a cell edited in the table reaches the rows handed back, and Read Revisions… hands
// them back with the request to read the revisions instead of applying the index; a used row that
// matches no sheet is shown as an error, an unused one quietly.
public class SheetIndexDialogTests
{
    static Control? Find(Control root, Func<Control, bool> match) =>
        root.Controls.Cast<Control>().Select(c => match(c) ? c : Find(c, match)).FirstOrDefault(c => c != null);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Edited_rows_come_back_with_the_button_pressed(bool readRevisions)
    {
        IndexRow[] rows = [new(true, "A-101", "Plan", "1", []), new(true, "A-102", "Elevations", "2", [])];
        IndexSheet[] sheets = [new("k", "a.pdf", 0, "A-101", ""), new("k", "a.pdf", 1, "A-102", "")];
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<SheetIndexDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            var grid = (DataGridView)Find(dialog, c => c is DataGridView)!;
            grid.Rows[1].Cells[2].Value = "North Elevation";
            grid.Rows[0].Cells[0].Value = false;
            var button = readRevisions ? (Button)Find(dialog, c => c.Text == "Read Revisions…")! : (Button)dialog.AcceptButton;
            button.PerformClick();
        };
        timer.Start();
        var choice = SheetIndexDialog.Ask(null!, rows, sheets, false, "sheet 1");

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
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<SheetIndexDialog>().FirstOrDefault() is not { Visible: true } dialog) return;
            timer.Stop();
            try { shown = ((DataGridView)Find(dialog, c => c is DataGridView)!).Rows[0].Cells[4].Style.ForeColor.Name; }
            finally { dialog.Close(); }
        };
        timer.Start();
        SheetIndexDialog.Ask(null!, rows, sheets, false, "sheet 1");

        Assert.Equal(colour, shown);
    }
}
