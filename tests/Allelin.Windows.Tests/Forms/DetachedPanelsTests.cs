using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// Popping out Properties moves the main window's own inspector into a slim window; closing that
// window docks the inspector back into the window's column.
public class DetachedPanelsTests
{
    static DetachedPanelsTests() => FreshSettings("allelin-popout");

    [Fact]
    public void A_popped_out_inspector_docks_back_when_its_window_is_closed()
    {
        using var context = new MultiWindowContext();
        var window = new MainForm(context, null);
        window.Show();
        // What the window's Activated does; a bare X server gives no window the focus.
        DetachedPanels.Attach(window);
        var inspector = window.SectionControl(ColumnSection.Properties);

        DetachedPanels.SetDetached(ColumnSection.Properties, true);
        var popped = Application.OpenForms.OfType<DetachedPanelForm>().Single(f => f.Visible);
        Assert.Same(popped, inspector.Parent);

        popped.Close();

        Assert.False(AppSettings.PropertiesDetached);
        Assert.False(popped.Visible);
        Assert.IsType<SplitterPanel>(inspector.Parent);
        Assert.Empty(Close(window));
    }
}
