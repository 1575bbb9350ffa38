using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Detect Revisions: what is edited in the table is applied (a renumbered revision keeps the number
// it was read as, an unticked one is left out); a failed read offers nothing to apply.
public class DetectRevisionsDialogTests
{
    // The read answers at once, so the table is filled by the time the dialog shows.
    static void OnUp(Action<DetectRevisionsDialog, DataGridView> act) =>
        Upon(f => f is DetectRevisionsDialog, dialog => act((DetectRevisionsDialog)dialog, All<DataGridView>(dialog).First()));

    [Fact]
    public void Apply_sends_the_edited_revisions()
    {
        var found = new DetectedRevisions(
            [new(true, "1", "Issued for permit", "2024-01-10", [0]), new(true, "2", "Tender", "2024-02-01", [0, 1])],
            ["A-101", "A-102"]);
        OnUp((dialog, grid) =>
        {
            grid.Rows[0].Cells[1].Value = "A";
            grid.Rows[1].Cells[0].Value = false;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        });
        var answer = DetectRevisionsDialog.AskAsync(null!, () => Task.FromResult<(DetectedRevisions, string?)>((found, null))).Result;

        var revisions = answer!["o"]!["revisions"]!.AsArray();
        Assert.Single(revisions);
        Assert.Equal("A", (string?)revisions[0]!["number"]);
        Assert.Equal("1", (string?)revisions[0]!["read"]);
    }

    [Fact]
    public void A_failed_read_offers_nothing_to_apply()
    {
        bool? enabled = null;
        OnUp((dialog, _) =>
        {
            enabled = ((Button)dialog.AcceptButton).Enabled;
            ((IButtonControl)dialog.CancelButton).PerformClick();
        });
        var answer = DetectRevisionsDialog.AskAsync(null!, () => Task.FromResult<(DetectedRevisions, string?)>((DetectedRevisions.Empty, "no view"))).Result;

        Assert.False(enabled);
        Assert.Null(answer);
    }
}
