using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Welcome window: a recent drawing that is gone is offered for removal (Enter on the list),
// a dropped folder with no drawings says so, "Don't show again" puts the beta card away, and a
// press on the caption-less canvas, which has no user32 to move the window under Mono, is harmless.
public class WelcomeFormTests
{
    public WelcomeFormTests()
    {
        FreshSettings("allelin-welcome");
        RecentsStore.DevelopmentRun = true;   // the recents stay in memory
    }

    static WelcomeForm Open()
    {
        var form = new WelcomeForm(new MultiWindowContext());
        form.ShowCentered();
        Pump(ms: 200);
        return form;
    }

    [Theory]
    [InlineData("Remove from Recents", false)]
    [InlineData("Cancel", true)]
    public void A_recent_drawing_that_is_gone_is_offered_for_removal(string pressed, bool kept)
    {
        var gone = Path.Combine(Path.GetTempPath(), "gone-" + Guid.NewGuid().ToString("N") + ".pdf");
        RecentsStore.Shared.NoteOpened(gone);
        using var form = Open();
        var grid = All<RecentGrid>(form).Single();
        string heading = "";
        Upon(f => f != form, dialog =>
        {
            heading = All<Label>(dialog).First().Text;
            All<Button>(dialog).Single(b => b.Text == pressed).PerformClick();
        });

        grid.Focus();
        Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Enter));   // the newest recent has the focus
        Pump(ms: 200);

        Assert.Contains(Path.GetFileNameWithoutExtension(gone), heading);
        Assert.Equal(kept, RecentsStore.Shared.ShownItems.Any(i => i.Path == gone));
        Assert.Equal(RecentsStore.Shared.ShownItems.Count, grid.Count);
        form.Close();
    }

    [Fact]
    public void A_dropped_folder_with_no_drawings_says_so()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "No drawings " + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a drawing");
        using var form = Open();
        string heading = "";
        Upon(f => f != form, dialog =>
        {
            heading = All<Label>(dialog).First().Text;
            All<Button>(dialog).Single(b => b.Text == "OK").PerformClick();
        });

        var data = new DataObject(DataFormats.FileDrop, new[] { folder });
        Raise(form, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        Pump(() => heading.Length > 0);

        Assert.Equal($"“{Path.GetFileName(folder)}” has no PDFs", heading);
        form.Close();
    }

    [Fact]
    public void A_press_on_the_canvas_without_user32_leaves_the_window_where_it_is()
    {
        using var form = Open();
        var where = form.Location;

        Raise(form, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 120, 40, 0));
        Pump(ms: 200);

        Assert.Equal(where, form.Location);
        form.Close();
    }

    [Fact]
    public void Dont_show_again_puts_the_beta_card_away()
    {
        AppSettings.BetaCardHidden = false;
        using var form = Open();
        var grid = All<RecentGrid>(form).Single();
        int height = grid.Height;

        All<CheckBox>(form).Single(c => c.Text == "Don’t show again").Checked = true;
        Pump(ms: 200);

        Assert.True(AppSettings.BetaCardHidden);
        Assert.All(All<WelcomeLink>(form).Where(l => l.Text is "Beta guide" or "Report a Bug…" or "What’s new"), l => Assert.False(l.Visible));
        Assert.True(grid.Height > height);   // the recents take the card's room
        form.Close();
    }
}
