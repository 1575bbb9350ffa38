/*
 * Checks how PaletteCatalog.Menu turns either program's menu items into palette entries. A Windows
 * item keeps its id, keys, enabled and checked flags and its own run action, and its title loses
 * the & marks. An item built from a Linux action name is left out when it has no runnable action.
 */
using Allelin;
using Xunit;

namespace Allelin.Tests.Shell;

// The palette's Menu band, from either program's menu items.
public class PaletteMenuTests
{
    [Fact]
    public void Windows_item_keeps_its_own_run_state_and_keys()
    {
        var ran = 0;
        var item = new PaletteMenuItem(["&File", "E&xport"], "&Flattened Copy…", "Ctrl+Shift+E", false, true, "File/Export/Flattened Copy", () => ran++);

        var entry = Assert.Single(PaletteCatalog.Menu([item]));
        entry.Run!();

        Assert.Equal(("File/Export/Flattened Copy", "Flattened Copy", "Ctrl+Shift+E", false, true), (entry.Id, entry.Title, entry.Keys, entry.Enabled, entry.Checked));
        Assert.Equal(1, ran);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("win.command-palette")]
    public void Linux_item_without_a_runnable_action_is_left_out(string? action) =>
        Assert.Empty(PaletteCatalog.Menu([new PaletteMenuItem("View  ›  Command Palette", action, "<Control>k")]));
}
