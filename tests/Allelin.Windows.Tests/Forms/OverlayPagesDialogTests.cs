using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Overlay Pages: Save as PDF asks where and hands back the sheets chosen; cancelling that question
// keeps the dialog open; Pick Points, which has no window to pick in yet, goes back to the
// alignment before; closing releases what the window lent the dialog.
public class OverlayPagesDialogTests
{
    static OverlayChoice? Ask(Func<IWin32Window, string, string?> askSavePath, Action<OverlayPagesDialog> act, Action released)
    {
        var host = new OverlayHost(new OverlayContext("this.pdf", "/tmp/this.pdf", ["A-101", "A-102", "A-103"], new OverlayFileList(), new()),
            file => "doc:" + file, _ => Task.FromResult((3, (string?)null)), _ => Task.FromResult(PageCallResult.Failed("unused")),
            _ => Task.FromResult(new PageCallResult(true, JsonDocument.Parse("{\"label\":\"Overlay of A-101 and A-102\"}").RootElement.Clone(), "")),
            askSavePath, released);
        // Acts once the first preview, which names the overlay, is in.
        using var watch = Upon(f => f is OverlayPagesDialog && All<Label>(f).Any(l => l.Text.StartsWith("Overlay of")), f => act((OverlayPagesDialog)f));
        return OverlayPagesDialog.Ask(null!, host, [new(null, 0, "#e53935"), new(null, 1, "#1e88e5")]);
    }

    [Fact]
    public void Save_as_pdf_asks_where_and_hands_back_the_sheets()
    {
        string? suggested = null;
        var releases = 0;
        var choice = Ask((_, name) => { suggested = name; return "/tmp/overlay.pdf"; }, dialog =>
        {
            All<Button>(dialog).First(b => b.Text == "+ Add Sheet").PerformClick();
            All<RadioButton>(dialog).First(b => b.Text == "Save as PDF…").Checked = true;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
        }, () => releases++);

        Assert.Equal("Overlay of A-101 and A-102.pdf", suggested);
        Assert.Equal("/tmp/overlay.pdf", choice!.SaveTarget);
        Assert.Equal(OverlayOutput.Save, choice.Model.Output);
        Assert.Equal(3, choice.Model.Sources.Count);
        Assert.Equal(1, releases);
    }

    [Fact]
    public void A_cancelled_save_keeps_the_dialog_open_and_pick_points_goes_back()
    {
        bool? open = null;
        string? alignment = null;
        var choice = Ask((_, _) => null, dialog =>
        {
            var align = All<ComboBox>(dialog).First(c => c.AccessibleName == "Alignment");
            align.SelectedIndex = align.Items.Count - 1;
            alignment = align.Text;
            All<RadioButton>(dialog).First(b => b.Text == "Save as PDF…").Checked = true;
            ((IButtonControl)dialog.AcceptButton).PerformClick();
            open = dialog.Visible;
            ((IButtonControl)dialog.CancelButton).PerformClick();
        }, () => { });

        Assert.Equal("Automatic", alignment);
        Assert.True(open);
        Assert.Null(choice);
    }
}
