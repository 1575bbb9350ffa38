using System.Drawing;
using System.Windows.Forms;
using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Forms;

// The main form's status band: its items are grouped into wells, each drawn as one rectangle
// around the items of the group that show.
public class BandStripTests
{
    [Fact]
    public void A_well_spans_its_showing_items_and_a_hidden_well_draws_nothing()
    {
        using var form = new Form { ClientSize = new Size(600, 200) };
        var a = new ToolStripStatusLabel("Sheet A-101");
        var b = new ToolStripStatusLabel("1:100");
        var hidden = new ToolStripStatusLabel("Form") { Visible = false };
        var c = new ToolStripStatusLabel("3 selected");
        using var strip = new BandStrip { AutoSize = false, Height = 32 };
        strip.Items.AddRange(new ToolStripItem[] { a, new BandDot(), b, hidden, c });
        strip.Wells.Add(new ToolStripItem[] { a, b });
        strip.Wells.Add(new ToolStripItem[] { hidden });
        strip.Wells.Add(new ToolStripItem[] { c });
        form.Controls.Add(strip);
        form.Show();
        strip.PerformLayout();

        var rects = strip.WellRects();

        // Mono's forms draw at 96 DPI: a well is 28 units tall, centred, 1.5 units wider each side.
        Assert.Equal(2, rects.Count);
        Assert.Equal(new RectangleF(a.Bounds.X - 1.5f, 2, b.Bounds.Right - a.Bounds.X + 3, 28), rects[0]);
        Assert.Equal(new RectangleF(c.Bounds.X - 1.5f, 2, c.Bounds.Width + 3, 28), rects[1]);
    }
}
