using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Printing;

// Driving the printer with page pictures: the picture's resolution follows the printer's, held
// to 150–600 dpi (300 when it doesn't say), and the paper goes by the printer's own name for it.
public class PrintPicturesTests
{
    [Theory]
    [InlineData(0, 300)]
    [InlineData(-3, 300)]
    [InlineData(96, 150)]
    [InlineData(600, 600)]
    [InlineData(1200, 600)]
    public void The_resolution_follows_the_printer_within_bounds(int printerDpi, int dpi)
        => Assert.Equal(dpi, PrintPictures.Dpi(printerDpi));

    [Theory]
    [InlineData("letter", "US Letter")]
    [InlineData("tabloid", "Sheet 11x17")]   // no name in common: matched by size
    [InlineData("archE", null)]              // not offered by this printer
    [InlineData(PrintPaper.System, null)]    // the printer's own paper: nothing to choose
    public void The_paper_goes_by_the_printers_name_for_it(string key, string? name)
    {
        var printer = new PrinterInfo("Plotter", [new PrinterPaper("US Letter", 612, 792), new PrinterPaper("Sheet 11x17", 792, 1224)]);
        Assert.Equal(name, PrintPictures.PaperName(new PrintChoices { Paper = key }, printer));
    }

    [Fact]
    public void No_printer_means_no_paper_name()
        => Assert.Null(PrintPictures.PaperName(new PrintChoices { Paper = "letter" }, null));
}
