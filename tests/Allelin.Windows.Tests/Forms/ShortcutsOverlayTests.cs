/*
 * The test opens a main window, toggles the shortcuts overlay over it, types a filter and reads
 * the labels left showing. It then sends Escape straight to the overlay's key handling and checks
 * that the window no longer has an overlay.
 */
using System.Reflection;
using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The Keyboard Shortcuts list over a main window: typing filters it to the matching commands, and
// Escape closes it.
public class ShortcutsOverlayTests
{
    [Fact]
    public void The_filter_keeps_the_matching_shortcuts_and_Escape_closes_the_list()
    {
        using var context = new MultiWindowContext();
        var window = new MainForm(context, null);
        window.Show();
        ShortcutsOverlay.Toggle(window, window.ShortcutGroups());
        var overlay = ShortcutsOverlay.For(window)!;

        overlay.Controls.OfType<TextBox>().Single().Text = "save as";
        // Hidden labels, group headings and empty labels are dropped, which leaves only command
        // names and their key texts.
        var shown = All<Label>(overlay).Where(l => l.Visible && l.AccessibleRole != AccessibleRole.Grouping && l.Text.Length > 0)
            .Select(l => l.Text).ToList();
        var msg = new Message();
        // ProcessCmdKey is not public, so it is called through reflection with an empty message.
        typeof(ShortcutsOverlay).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(overlay, [msg, Keys.Escape]);

        Assert.Contains("Save As", shown);
        Assert.Contains("Ctrl+Shift+S", shown);
        Assert.DoesNotContain("Open", shown);
        Assert.Null(ShortcutsOverlay.For(window));
        Assert.Empty(Close(window));
    }
}
