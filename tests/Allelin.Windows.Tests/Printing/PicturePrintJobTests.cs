using Allelin;
using Xunit;

namespace Allelin.Windows.Tests.Printing;

// Driving a printer with page pictures: a printer that isn't there (none is installed here) is
// answered as one that can't be driven, and a job for it gives the reason instead of throwing.
public class PicturePrintJobTests
{
    [Theory]
    [InlineData("")]
    [InlineData("No Such Printer")]
    public void A_printer_that_is_not_installed_cannot_be_driven(string printer)
        => Assert.False(PicturePrintJob.CanDrive(printer));

    [Theory]
    [InlineData(0, "no pages")]
    [InlineData(1, null)]
    public void A_job_for_it_gives_the_reason(int pages, string? reason)
    {
        var pictures = Enumerable.Range(0, pages).Select(_ => new PrintPicture("page.png", 612, 792)).ToList();
        var error = new PicturePrintJob(pictures, new PrintChoices(), "No Such Printer", null, "plans").Run();
        Assert.False(string.IsNullOrEmpty(error));
        if (reason != null) Assert.Equal(reason, error);
    }
}
