/*
 * Each test builds Allelin.PrintDialog from a PrintModel, a compose callback, a callback that
 * returns null, a predicate for the open document, and the document's path. Most tests show the
 * dialog, set named controls and read dialog.Result. The PDF test runs it modally and answers the
 * save box and message boxes through Upon handlers.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Print… and Print Set…: the sheets typed are the sheets composed and printed; Print as PDF moves
// the copy into the file chosen, never over the open document; a set is printed after the dialog,
// without a copy composed here; a printer's own papers and two-sided printing follow the printer.
public class PrintDialogTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so FreshSettings runs before every one.
    /// </summary>
    public PrintDialogTests() => FreshSettings("allelin-doctools");

    /// <summary>
    /// Neither of this printer's papers is Arch D, which the last test relies on, and it can print
    /// two-sided.
    /// </summary>
    static readonly PrinterInfo Plotter = new("Plotter", [new PrinterPaper("US Letter", 612, 792), new PrinterPaper("Sheet 11x17", 792, 1224)],
        612, 792, 18, CanDuplex: true);

    /// <summary>
    /// The predicate always answers false, so no path counts as the open document in these dialogs.
    /// </summary>
    static Allelin.PrintDialog Dialog(PrintContext context, Func<JsonObject, Task<PrintComposed>> compose) =>
        new(new PrintModel(context, _ => new PrintChoices(), null, null), compose,
            () => Task.FromResult<string?>(null), _ => false, "/tmp/plans.pdf");

    [Theory]
    [InlineData("2-4", new[] { 1, 2, 3 })]
    [InlineData("A-101, 5", new[] { 0, 4 })] // a sheet's label names it
    public void The_sheets_typed_are_composed_and_printed(string range, int[] sheets)
    {
        JsonObject? composed = null;
        var context = new PrintContext { FileTitle = "plans", SheetCount = 5, CurrentIndex = 1, Labels = new Dictionary<int, string> { [0] = "A-101" } };
        // Compose records the JSON it gets and reports success with a path, which must come back
        // in Result.
        using var dialog = Dialog(context, o => { composed = o; return Task.FromResult(new PrintComposed(true, "/tmp/allelin-print-1.pdf", null)); });
        dialog.Show();
        Named<RadioButton>(dialog, "Range").Checked = true;
        Named<TextBox>(dialog, "Sheet range").Text = range;
        Named<Button>(dialog, "Print…").PerformClick();
        // Composing runs through a task, so the test pumps until Result is set.
        Pump(() => dialog.Result != null);

        Assert.Equal(sheets, composed!["sheets"]!.AsArray().Select(n => (int)n!));
        Assert.Equal(new PrintDialogResult(PrintDialogAction.Print, "/tmp/allelin-print-1.pdf"), dialog.Result);
    }

    [Theory]
    [InlineData("copy", "copy.pdf")]
    [InlineData("plans.pdf", null)] // the open document: refused, and said so
    public void Print_as_PDF_moves_the_copy_into_the_file_chosen(string typed, string? saved)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "allelin-print-pdf-tests")).FullName;
        var document = Path.Combine(folder, "plans.pdf");
        File.WriteAllText(document, "document");
        File.Delete(Path.Combine(folder, "copy.pdf"));
        using var owner = new Form();
        owner.Show();
        using var dialog = new Allelin.PrintDialog(new PrintModel(new PrintContext { FileTitle = "plans", SheetCount = 3 }, _ => new PrintChoices(), null, null),
            _ =>
            {
                var copy = Path.Combine(Path.GetTempPath(), "allelin-print-copy.pdf");
                File.WriteAllText(copy, "copy");
                return Task.FromResult(new PrintComposed(true, copy, null));
            },
            () => Task.FromResult<string?>(null), path => path == document, document);
        using var guard = Deadline(owner);
        // Mono's own question before a file is written over.
        using var overwrite = Upon(f => f.Text == "Save" && f != dialog, box => Named<Button>(box, "OK").PerformClick());
        var refused = false;
        // The refusal box is closed first. Then, once the dialog is active again without the box,
        // the dialog is closed so ShowDialog returns.
        using var refusal = Upon(f => f.Text == "Couldn't print", box =>
        {
            refused = true;
            box.Close();
            Upon(f => f == dialog && !Application.OpenForms.Cast<Form>().Contains(box), _ => dialog.Close());
        });
        // The save-box handler is armed before Print as PDF… is clicked, so it is in place when
        // that box opens.
        Upon(f => f == dialog, _ =>
        {
            Upon(f => f.Text == "Print as PDF", save =>
            {
                // The file name box is taken as the first combo box that is not a drop-down list.
                All(save).OfType<ComboBox>().First(b => b.DropDownStyle != ComboBoxStyle.DropDownList).Text = typed;
                // Replace strips the mnemonic "&" from the button text.
                All(save).OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick();
            });
            Named<Button>(dialog, "Print as PDF…").PerformClick();
        });

        dialog.ShowDialog(owner);
        // A refusal happens exactly in the case where nothing is saved.
        Assert.Equal(saved is null, refused);
        Assert.Equal(saved is null ? null : new PrintDialogResult(PrintDialogAction.SavedPdf, Path.Combine(folder, saved)), dialog.Result);
        if (saved != null) Assert.Equal("copy", File.ReadAllText(Path.Combine(folder, saved)));
        // In both cases the open document keeps its content.
        Assert.Equal("document", File.ReadAllText(document));
    }

    [Fact]
    public void A_range_that_names_no_sheet_cannot_print()
    {
        // Compose throws, so the test would fail if anything were composed.
        using var dialog = Dialog(new PrintContext { SheetCount = 5 }, _ => throw new InvalidOperationException());
        dialog.Show();
        Named<RadioButton>(dialog, "Range").Checked = true;
        // With five sheets, the range 3-9 runs past the last sheet.
        Named<TextBox>(dialog, "Sheet range").Text = "3-9";
        Assert.False(Named<Button>(dialog, "Print…").Enabled);
    }

    [Fact]
    public void A_set_is_printed_after_the_dialog()
    {
        var context = new PrintContext { FileTitle = "set", Set = new PrintSetInfo("set", 4, 2, HasIndex: true) };
        using var dialog = Dialog(context, _ => throw new InvalidOperationException("a set is not composed here"));
        dialog.Show();
        Named<RadioButton>(dialog, "Selected files (2)").Checked = true;
        Named<Button>(dialog, "Print…").PerformClick();

        // Compose would throw here, so getting this result shows the set was not composed in the
        // dialog.
        Assert.Equal(new PrintDialogResult(PrintDialogAction.PrintSet, ""), dialog.Result);
    }

    [Fact]
    public void The_papers_and_two_sided_printing_follow_the_printer()
    {
        // Only Plotter has details; Office, the default, answers null.
        var context = new PrintContext { SheetCount = 1, Printers = ["Office", "Plotter"], DefaultPrinter = "Office", PrinterDetails = n => n == "Plotter" ? Plotter : null! };
        using var dialog = Dialog(context, _ => throw new InvalidOperationException());
        dialog.Show();
        var paper = Named<ComboBox>(dialog, "Paper");
        var twoSided = Named<ComboBox>(dialog, "Two-sided");
        // The default printer has no details, so two-sided printing is hidden until Plotter is
        // chosen.
        Assert.False(twoSided.Visible);

        Named<ComboBox>(dialog, "Printer").SelectedIndex = 1;
        Assert.True(twoSided.Visible);
        // Arch D still appears in the list, marked as not listed by this printer.
        var archD = paper.Items.Cast<string>().ToList().FindIndex(p => p.StartsWith("Arch D"));
        Assert.EndsWith("not listed by this printer", (string)paper.Items[archD]);
        var before = paper.SelectedIndex;
        paper.SelectedIndex = archD; // can't be chosen: back to the last allowed paper
        Assert.Equal(before, paper.SelectedIndex);
    }
}
