/*
 * Each test opens a MainForm in a MultiWindowContext and toggles the static ToolPalette. The
 * popped-out window is found among the open forms by its type name, and its tool buttons are the
 * button-style check boxes. Every test closes its window and expects Close to return nothing.
 */
using System.Reflection;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Tool Palette pops out of a main window into its slim window with every listed tool, each
// checked as the window's tool is, and Escape puts it back; whether it is out is a setting.
public class ToolPaletteTests
{
    /// <summary>
    /// Settings are reset once for this class, so the palette starts in the window.
    /// </summary>
    static ToolPaletteTests() => FreshSettings("allelin-palette-out");

    [Fact]
    public void The_palette_pops_out_with_the_windows_tools_and_Escape_puts_it_back()
    {
        using var context = new MultiWindowContext();
        var window = new MainForm(context, null);
        window.Show();
        Assert.False(ToolPalette.IsOut);

        ToolPalette.Toggle(window);
        var palette = (SlimPanelForm)Application.OpenForms.Cast<Form>().Single(f => f.GetType().Name == "PaletteForm");
        var tools = All<CheckBox>(palette).Where(b => b.Appearance == Appearance.Button).ToList();
        Assert.True(ToolPalette.IsOut && palette.Visible);
        Assert.Equal(Tools.Listed.Select(t => t.Title), tools.Select(b => b.AccessibleName));
        // Exactly one button is checked, and it maps back by title to the window's current tool.
        Assert.Equal(new[] { window.PaletteState.Tool }, tools.Where(b => b.Checked).Select(b => Tools.Listed.Single(t => t.Title == b.AccessibleName).Name));

        var msg = new Message();
        // Escape is delivered by calling SlimPanelForm's non-public ProcessCmdKey through
        // reflection.
        typeof(SlimPanelForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(palette, [msg, Keys.Escape]);

        Assert.False(ToolPalette.IsOut);
        Assert.False(palette.Visible);
        Assert.Empty(Close(window));
    }

    [Fact]
    public void With_the_palette_out_the_tools_left_on_the_bar_fit_without_the_More_menu()
    {
        using var context = new MultiWindowContext();
        var window = new MainForm(context, null);
        window.Show();
        var items = All<ToolStrip>(window).Single(s => s.Items.Cast<ToolStripItem>().Any(i => i.AccessibleName == "More tools")).Items.Cast<ToolStripItem>().ToList();

        ToolPalette.Toggle(window);
        // Both are read while the palette is out, and the palette is toggled back before
        // asserting, which restores the setting.
        bool more = items.Single(i => i.AccessibleName == "More tools").Available, chest = items.Single(i => i.Text == "Tool Chest").Available;
        ToolPalette.Toggle(window);

        Assert.False(more);
        Assert.True(chest);
        Assert.Empty(Close(window));
    }
}
