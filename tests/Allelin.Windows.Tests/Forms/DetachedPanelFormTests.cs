using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// A popped-out panel's window opens where it was last left, raised to its minimum size, but only
// when that place is on a screen; otherwise it takes the fresh size.
public class DetachedPanelFormTests
{
    static DetachedPanelFormTests() => FreshSettings("allelin-detached");

    [Theory]
    [InlineData(10, 20, 100, 700, 10, 20, 220, 700)]
    [InlineData(90000, 20, 400, 700, -1, -1, 300, 520)]
    public void A_remembered_frame_is_used_only_on_a_screen(int x, int y, int w, int h, int atX, int atY, int width, int height)
    {
        AppSettings.PropertiesWidth = 300;
        AppSettings.SetPanelFrame(ColumnSection.Properties, (x, y, w, h));

        using var form = new DetachedPanelForm(ColumnSection.Properties);

        Assert.Equal((width, height), (form.Width, form.Height));
        if (atX >= 0) Assert.Equal((atX, atY), (form.Left, form.Top));
    }
}
