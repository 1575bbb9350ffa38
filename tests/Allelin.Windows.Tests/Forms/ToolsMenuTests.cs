using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The main window's Tools menu names each tool once: Revision Cloud after Cloud, Link and Space
// after the loop over the tools, where their own items put them.
public class ToolsMenuTests
{
    static ToolsMenuTests() => FreshSettings("allelin-tools-menu");

    [Fact]
    public void Each_tool_is_on_the_Tools_menu_once()
    {
        using var context = new MultiWindowContext();
        var window = new MainForm(context, null);
        window.Show();
        var menu = window.MainMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(m => m.Text == "&Tools");
        var items = menu.DropDownItems.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList();

        Assert.All(Tools.All, t => Assert.Single(items, t.MenuText));
        Assert.Equal(items.IndexOf("Cloud") + 1, items.IndexOf("Revision Cloud"));
        Assert.Equal(items.IndexOf("Calibrate") + 1, items.IndexOf("Link"));
        Assert.Empty(Close(window));
    }
}
