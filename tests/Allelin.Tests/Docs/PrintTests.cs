/*
 * Checks how print settings become a printed job. PrintPaper turns a paper key or a paper name
 * into a size, then finds the name the chosen printer offers for it. Cups builds the lp arguments
 * and reads a printer's offers from lpoptions text. PrintPageImage and PrintPreviewState place a
 * page picture in the preview well. PrintComposer claims the PDF copy the page writes while a
 * compose is under way.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Docs;

// Print: the paper a printer offers for the chosen size, and the preview well.
public class PrintTests
{
    /// <summary>
    /// Every test printer here is named "pdf"; only its papers differ.
    /// </summary>
    static PrinterInfo Printer(params PrinterPaper[] papers) => new("pdf", papers);

    [Theory]
    [InlineData("archD", "ARCHD")]                                   // the printer's own name for it
    [InlineData("letter", "Custom.8.5x11in")]                        // no name matches: same size
    [InlineData("tabloid", null)]                                    // nothing fits
    public void The_offered_paper_is_found_by_name_then_by_size(string key, string? offered)
    {
        // ARCHD has no size, so only its name can match it. The custom entry is 792 by 612 points,
        // which is letter's 8.5 by 11 inches (612 by 792) the other way round. A4 fits neither
        // letter nor tabloid, so tabloid finds nothing.
        var printer = Printer(new PrinterPaper("ARCHD"), new PrinterPaper("Custom.8.5x11in", 792, 612), new PrinterPaper("A4", 595, 842));
        Assert.Equal(offered, PrintPaper.OfferedName(PrintPaper.Find(key), printer));
    }

    [Fact]
    public void An_unknown_paper_key_finds_nothing() => Assert.Null(PrintPaper.Find("system"));

    /// <summary>
    /// Sizes are in points, 72 to the inch: 24 × 72 = 1728 and 36 × 72 = 2592, and 210 mm is 210 /
    /// 25.4 × 72 ≈ 595.28. The last name carries no size at all.
    /// </summary>
    [Theory]
    [InlineData("na_arch-d_24x36in", 1728, 2592)]
    [InlineData("iso_a4_210x297mm", 595.28, 841.89)]
    [InlineData("ISO A3", 841.89, 1190.55)]
    public void A_paper_name_gives_its_size(string name, double w, double h)
    {
        var (width, height) = PrintPaper.SizeOfName(name)!.Value;
        // The third argument compares to one decimal place.
        Assert.Equal(w, width, 1);
        Assert.Equal(h, height, 1);
    }

    [Fact]
    public void The_preview_keeps_the_papers_shape_inside_the_well()
    {
        var png = Convert.ToBase64String([1, 2, 3]);
        // The picture arrives as a data URL; Parse decodes its base64 part back to the bytes 1, 2,
        // 3.
        var image = PrintPageImage.Parse(JsonDocument.Parse($$"""{"png":"data:image/png;base64,{{png}}","width":1728,"height":2592}""").RootElement)!;
        // A 250 by 300 well holding a 1728 by 2592 page, whose shape is 2:3.
        var (art, card) = new PrintPreviewState(image, "1 of 3").InWell(250, 300);

        Assert.Equal([1, 2, 3], image.Png);
        // Only the shape is checked, to two places: 1728 / 2592 ≈ 0.67.
        Assert.Equal(1728.0 / 2592, art.Width / art.Height, 2);
        Assert.True(art.X >= PrintPreviewState.Inset && art.Y >= PrintPreviewState.Inset);
        // Here the card behind the picture gets the same rectangle as the picture.
        Assert.Equal(art, card);
    }

    /// <summary>
    /// A size alone, without a png field, gives null.
    /// </summary>
    [Fact]
    public void A_preview_reply_without_a_picture_is_none() =>
        Assert.Null(PrintPageImage.Parse(JsonDocument.Parse("""{"width":612}""").RootElement));

    [Fact]
    public void The_job_goes_to_lp_with_its_paper_sides_and_copies_and_the_file_last()
    {
        var choices = new PrintChoices { Copies = 2, Duplex = PrintDuplex.LongEdge, Colour = PrintColour.Gray };
        // The arguments are the choices, the printer, the paper name it offers, the job title and
        // the file.
        var args = Cups.LpArguments(choices, "PDF", "ARCHD", "Tower", "-plan.pdf");

        // The file name starts with a dash, so "--" ends the options before it and lp takes it as
        // a file.
        Assert.Equal(["-d", "PDF", "-t", "Tower", "-n", "2", "-o", "media=ARCHD", "-o", "sides=two-sided-long-edge",
            "-o", "print-color-mode=monochrome", "-o", "collate=true", "--", "-plan.pdf"], args);
        // With default choices and no paper, the list keeps one copy and one-sided, and has no
        // media, colour mode or collate.
        Assert.Equal(["-d", "PDF", "-t", "T", "-n", "1", "-o", "sides=one-sided", "--", "a.pdf"],
            Cups.LpArguments(new PrintChoices(), "PDF", null, "T", "a.pdf"));   // no paper the printer knows: its own
    }

    [Fact]
    public void A_printers_offers_are_read_from_lpoptions()
    {
        // These are lpoptions -l style lines: each option's values follow the colon, and the one
        // marked * is the default.
        var info = Cups.Info("PDF", """
            PageSize/Media Size: Letter *A4 na_arch-d_24x36in
            Duplex/2-Sided Printing: *None DuplexNoTumble
            """);
        Assert.Equal(["Letter", "A4", "na_arch-d_24x36in"], info.Papers.Select(p => p.Name));
        // The default A4 sets the default size, in points.
        Assert.Equal((595.28, 841.89), (info.DefaultWidth, info.DefaultHeight));
        Assert.True(info.CanDuplex);
        // No offered name is archD's own, so it is found by size as the 24 by 36 inch entry.
        Assert.Equal("na_arch-d_24x36in", PrintPaper.OfferedName(PrintPaper.Find("archD"), info));
    }

    [Fact]
    public async Task The_print_copy_the_page_puts_is_taken_by_the_waiting_compose_and_moved_aside()
    {
        var landed = Path.Combine(Path.GetTempPath(), $"allelin-print-test-{Guid.NewGuid():N}.pdf");
        // The callback below calls OnCopy on the composer it is given to, so the variable has to
        // be declared before it is assigned.
        PrintComposer composer = null!;
        composer = new PrintComposer(_ =>
        {
            File.WriteAllText(landed, "%PDF-");
            // OnCopy runs inside the compose, while ComposeAsync is still waiting, so it claims
            // the copy and returns true.
            Assert.True(composer.OnCopy(landed));   // the scheme's ?print PUT, written while the compose waits
            return Task.FromResult(new PageCallResult(true, default, ""));
        });

        var composed = await composer.ComposeAsync(new JsonObject());

        Assert.True(composed.Ok);
        // The copy has moved to a new path, leaving nothing at the landing path for the next print
        // to overwrite.
        Assert.True(File.Exists(composed.Path) && !File.Exists(landed));   // the next print can't overwrite it
        PrintComposer.TryDelete(composed.Path);
        // Once the compose has ended, OnCopy returns false and leaves the copy for the window.
        Assert.False(composer.OnCopy(landed));   // no compose waiting: the window opens the copy instead
        // A failed page call ends the compose with Ok false and the page's error text.
        var failed = await new PrintComposer(_ => Task.FromResult(new PageCallResult(false, default, "no pages"))).ComposeAsync(new JsonObject());
        Assert.Equal((false, "no pages"), (failed.Ok, failed.Error));
    }
}
