/*
 * These tests build a CombineDialog over three small PDF files in a shared temporary folder and
 * drive it through its named list and buttons. The first test reorders and removes entries, then
 * checks when Combine is enabled and which message shows. The theory runs the dialog modally and
 * answers the save dialog through Upon watches. It then checks the result, Target, and whether a
 * refusal box appeared, while Deadline closes stray windows if a question goes unanswered.
 */
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Combine Files…: the list is reordered and trimmed through its buttons, Combine needs two PDFs,
// and the file it writes is asked for, given a .pdf name and never one of the files it joins.
public class CombineDialogTests
{
    /// <summary>
    /// Created once for the class; CreateDirectory does not fail when the folder is already there.
    /// </summary>
    static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-combine-tests")).FullName;
    static readonly string[] Set = ["a.pdf", "b.pdf", "c.pdf"];

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets fresh settings and rewritten
    /// files.
    /// </summary>
    public CombineDialogTests()
    {
        FreshSettings("allelin-doctools");
        foreach (var name in Set) File.WriteAllText(Path.Combine(Folder, name), "%PDF-1.7");
    }

    static CombineDialog Dialog()
    {
        var set = Set.Select(n => Path.Combine(Folder, n)).ToList();
        return new CombineDialog(CombineList.Initial(set[0], set), set, new CombineOptions(), Folder);
    }

    [Fact]
    public void The_list_is_reordered_and_trimmed_and_Combine_needs_two_files()
    {
        using var dialog = Dialog();
        dialog.Show();
        var list = Named<ListBox>(dialog, "Files to combine");
        var combine = Named<Button>(dialog, "Combine…");

        // Selecting c.pdf at index 2 and moving it up gives a, c, b, with the selection following
        // it to index 1.
        list.SetSelected(2, true);
        Named<Button>(dialog, "Move Up").PerformClick();
        Assert.Equal(["a.pdf", "c.pdf", "b.pdf"], dialog.Files.Select(Path.GetFileName));
        Assert.Equal([1], list.SelectedIndices.Cast<int>());

        // This removes c.pdf at index 1; removing index 0 next leaves b.pdf alone, so Combine
        // turns off.
        Named<Button>(dialog, "Remove").PerformClick();
        list.SetSelected(0, true);
        Named<Button>(dialog, "Remove").PerformClick();
        Assert.Equal(["b.pdf"], dialog.Files.Select(Path.GetFileName));
        Assert.False(combine.Enabled);
        Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == "Add at least two files to combine.");

        Named<Button>(dialog, "Combine the Set").PerformClick();
        Assert.Equal(Set, dialog.Files.Select(Path.GetFileName));
        Assert.True(combine.Enabled);
    }

    [Theory]
    [InlineData("joined", "joined.pdf")]
    [InlineData("b.pdf", null)] // one of the files being combined: refused, and said so
    public void Combine_asks_for_the_file_it_writes(string typed, string? target)
    {
        using var owner = new Form();
        owner.Show();
        using var dialog = Dialog();
        var refused = false;
        // After closing the refusal box, this waits until the dialog is up without the box before
        // closing it, so ShowDialog returns Cancel.
        using var refusal = Upon(f => f.Text == "Couldn't combine", box =>
        {
            refused = true;
            box.Close();
            Upon(f => f == dialog && !Application.OpenForms.Cast<Form>().Contains(box), _ => dialog.Close());
        });
        using var guard = Deadline(owner);
        // Mono's own question before a file is written over.
        using var overwrite = Upon(f => f.Text == "Save" && f != dialog, box => Named<Button>(box, "OK").PerformClick());
        // The save dialog watch is armed before Combine… is clicked, because that click opens the
        // save dialog modally and blocks here.
        Upon(f => f == dialog, _ =>
        {
            Upon(f => f.Text == "Combine Files" && f != dialog, save =>
            {
                // The editable combo box holds the file name; "&" is stripped because button text
                // may carry a mnemonic.
                All(save).OfType<ComboBox>().First(b => b.DropDownStyle != ComboBoxStyle.DropDownList).Text = typed;
                All(save).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            });
            Named<Button>(dialog, "Combine…").PerformClick();
        });

        var result = dialog.ShowDialog(owner);
        Assert.Equal(target is null ? DialogResult.Cancel : DialogResult.OK, result);
        Assert.Equal(target is null ? null : Path.Combine(Folder, target), dialog.Target);
        Assert.Equal(target is null, refused);
    }
}
