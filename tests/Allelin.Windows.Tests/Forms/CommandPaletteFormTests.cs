using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Command Palette: Enter runs the selected entry once the palette has closed and lists it
// among the recent ones; an entry that can't run now stays, and nothing runs.
public class CommandPaletteFormTests
{
    static CommandPaletteFormTests() => FreshSettings("allelin-palette");

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void Enter_runs_the_command_found_after_the_palette_closes(bool enabled, int runs)
    {
        using var owner = new Form { Width = 900, Height = 700 };
        owner.Show();
        int ran = 0, openWhenRun = -1;
        var id = "file.print." + enabled;
        var catalog = new List<PaletteEntry>
        {
            new(PaletteKind.Menu, "file.open", "Open…", "File", () => ran += 100),
            new(PaletteKind.Menu, id, "Print…", "File", () => { ran++; openWhenRun = CommandPaletteForm.For(owner) == null ? 0 : 1; }) { Enabled = enabled },
        };
        CommandPaletteForm.Toggle(owner, () => catalog, _ => null, "print");
        var palette = CommandPaletteForm.For(owner)!;

        Raise(palette, "OnKeyDown", new KeyEventArgs(Keys.Enter));
        for (int i = 0; i < 20; i++) Application.DoEvents();

        Assert.Equal(runs, ran);
        Assert.Equal(enabled, AppSettings.CommandPaletteRecent.Contains(id));
        Assert.Equal(enabled, CommandPaletteForm.For(owner) == null);
        if (enabled) Assert.Equal(0, openWhenRun);
        CommandPaletteForm.For(owner)?.Close();
    }
}
