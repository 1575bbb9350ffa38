/*
 * The tests build ImagesDialog on a three-sheet scope and either show it and pump until its page
 * callback has answered, or run it modally. In the modal case, nested Upon handlers click through
 * the folder browser that the dialog opens. The checks cover the label text, the chosen pages, the
 * options and whether Export is enabled.
 */
using System.Text.Json;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Export Sheets as Images…: the names line is what the page would name the pictures, with the
// first sheet's size at the chosen resolution; Export waits for a folder, and OK in a folder
// browser with none chosen (Mono's allows it) is no folder.
public class ImagesDialogTests
{
    static readonly SheetScopeModel Scope = new(0, 3, [], i => "A-" + (101 + i), offerThis: true, defaultAll: true, remembered: null, initialKey: null);

    [Theory]
    [InlineData(true, "plans - A-101.png and 2 more, 2550 × 1650 pixels")]
    [InlineData(false, "The page stopped")]
    public void The_names_line_is_the_pages_answer(bool ok, string line)
    {
        var asked = 0;
        using var dialog = new ImagesDialog(new ImagesOptions { Dpi = 150 }, Scope, Enumerable.Repeat(new SheetFrame(1224, 792), 3).ToList(), null,
            o =>
            {
                asked++;
                return Task.FromResult(ok
                    ? new PageCallResult(true, JsonDocument.Parse("[{\"page\":0,\"name\":\"plans - A-101.png\"}]").RootElement.Clone(), "")
                    : PageCallResult.Failed("The page stopped"));
            });
        dialog.Show();
        Named<ComboBox>(dialog, "Format").SelectedIndex = 0; // PNG
        // The test pumps until the callback has run at least twice, so the label it checks comes
        // after the format change.
        Pump(() => asked >= 2);

        Assert.Contains(All(dialog).OfType<Label>(), l => l.Text == line);
        Assert.Equal([0, 1, 2], dialog.Pages);
        Assert.False(dialog.Options.Jpeg);
        Assert.False(((Button)dialog.AcceptButton).Enabled); // no folder yet
    }

    [Fact]
    public void OK_with_no_folder_chosen_is_no_folder()
    {
        using var owner = new Form();
        owner.Show();
        using var dialog = new ImagesDialog(new ImagesOptions(), Scope, [], null, _ => Task.FromResult(PageCallResult.Failed("no page")));
        using var guard = Deadline(owner);
        bool? exportAfter = null;
        // The handlers are armed in order. When the dialog shows, the browser handler is set
        // before Choose… is clicked. That handler presses OK with nothing chosen and waits for the
        // dialog to be active again without the browser. It then reads Export's state and closes
        // the dialog.
        Upon(f => f == dialog, _ =>
        {
            Upon(f => f.Text == "Browse For Folder", browser =>
            {
                Named<Button>(browser, "OK").PerformClick();
                Upon(f => f == dialog && !Application.OpenForms.Cast<Form>().Contains(browser), _ =>
                {
                    exportAfter = ((Button)dialog.AcceptButton).Enabled;
                    dialog.Close();
                });
            });
            Named<Button>(dialog, "Choose…").PerformClick();
        });
        // This blocks until the innermost handler closes the dialog.
        dialog.ShowDialog(owner);

        Assert.False(exportAfter);
        Assert.Null(dialog.Folder);
    }
}
