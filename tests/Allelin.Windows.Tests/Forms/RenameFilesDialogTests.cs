using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Rename Files from Sheets: the rows are planned again as the pattern is typed, Rename waits for
// a row that would be renamed, and it hands on the rows and the pattern behind them.
public class RenameFilesDialogTests
{
    [Fact]
    public void The_typed_pattern_plans_the_rows_that_Rename_hands_on()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-rename-tests")).FullName;
        foreach (var name in new[] { "one.pdf", "two.pdf", "three.pdf" }) File.WriteAllText(Path.Combine(folder, name), "%PDF-1.7");
        RenameSource[] sources =
        [
            new(Path.Combine(folder, "one.pdf"), "A-101", "Plan"),
            new(Path.Combine(folder, "two.pdf"), "A-101", "Plan"),
            new(Path.Combine(folder, "three.pdf")),
        ];
        using var dialog = new RenameFilesDialog(sources, folder);
        dialog.Show();
        var rename = Named<Button>(dialog, "Rename");
        string NewNames() => string.Join("|", All(dialog).OfType<ListView>().Single().Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));

        // Both files would take one name: neither is renamed.
        Assert.False(rename.Enabled);
        Assert.Equal([RenameStatus.Conflict, RenameStatus.Conflict, RenameStatus.NoNumber], dialog.Rows.Select(r => r.Status));

        Named<TextBox>(dialog, "Name pattern").Text = "{number} {file}";
        Assert.Equal("A-101 one.pdf|A-101 two.pdf|—", NewNames());
        rename.PerformClick();

        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.Equal("{number} {file}", dialog.Result!.Value.Pattern);
        Assert.Equal([RenameStatus.Rename, RenameStatus.Rename, RenameStatus.NoNumber], dialog.Result.Value.Rows.Select(r => r.Status));
    }
}
