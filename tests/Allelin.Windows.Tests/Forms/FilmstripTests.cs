using System.Windows.Forms;
using Allelin;
using Xunit;
using static Allelin.Windows.Tests.Forms.FormDriver;

namespace Allelin.Windows.Tests.Forms;

// The sheets strip: the tiles in view, and the arrow keys stepping from the current sheet.
public class FilmstripTests
{
    static IReadOnlyList<StripSheet> Sheets(int n) =>
        Enumerable.Range(0, n).Select(i => new StripSheet(i, "A-10" + i, "", 1.0, 0)).ToList();

    [Fact]
    public void Only_the_tiles_in_view_are_visible()
    {
        using var strip = new Filmstrip { Width = 300, Height = 140, Paper = 96 };
        strip.SetSheets(Sheets(10));

        // Tiles are 96 + 12 wide with a 2 px gap from x 8: three fit in 300 pixels.
        Assert.Equal(new[] { 0, 1, 2 }, strip.VisibleSheets);
    }

    [Theory]
    [InlineData(Keys.Right, 4)]
    [InlineData(Keys.Home, 0)]
    [InlineData(Keys.End, 9)]
    public void An_arrow_key_chooses_the_next_sheet(Keys key, int chosen)
    {
        using var form = new Form();
        using var strip = new Filmstrip { Width = 300, Height = 140 };
        form.Controls.Add(strip);
        strip.SetSheets(Sheets(10));
        strip.Current = 3;
        int? got = null;
        strip.SheetChosen += i => got = i;

        Raise(strip, "OnKeyDown", new KeyEventArgs(key));

        Assert.Equal(chosen, got);
    }
}
