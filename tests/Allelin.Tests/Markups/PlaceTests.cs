/*
 * Tests PlacePdf, which reads the renderer's probe of a PDF's pages and of the target sheet. It
 * decides whether a page can be matched to the sheet's scale and builds the place arguments. Also
 * tests PlaceDrawing, which reads a drawing probe, decides whether to ask for a width and builds
 * arguments with an optional width and point.
 */
using System.Globalization;
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Place PDF and Place Drawing: what is sent to the renderer and how its probe is read.
public class PlaceTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    [Fact]
    public void Place_pdf_matches_a_page_to_a_calibrated_sheet()
    {
        // The string "skip" is not a page object and is dropped, leaving two pages.
        var probe = PlacePdf.ParseProbe(Json("""
            {"pages":[{"w":595,"h":842,"scale":"1:50","mpp":0.05},{"w":612,"h":792},"skip"],
             "sheet":{"name":"1:100","mpp":0.1,"calibrated":true}}
            """));
        Assert.NotNull(probe);
        Assert.Equal(2, probe!.Pages.Count);
        Assert.True(probe.CanMatch(0));
        // Page mpp 0.05 over sheet mpp 0.1, times 100, gives 50 percent.
        Assert.Equal(50, probe.MatchPercent(0), 9);
        // No mpp on the page, or out of range: true size.
        Assert.False(probe.CanMatch(1));
        // Index 5 is out of range, so the page goes in at 100 percent.
        Assert.Equal(100, probe.MatchPercent(5));
        // With two pages the user must choose one.
        Assert.True(probe.NeedsChoice);
        Assert.StartsWith("The page is drawn at 1:50, this sheet at 1:100", PlacePdf.ScaleNote(probe, 0));
        Assert.StartsWith("It goes in at its true size", PlacePdf.ScaleNote(probe, 1));

        // Options hold the page, the match flag and the name, and atClient only when both
        // coordinates are given.
        var args = PlacePdf.PlaceArgs("allelin-doc://x", 1, true, "Detail", 10, 20);
        Assert.Equal("{\"url\":\"allelin-doc://x\",\"options\":{\"page\":1,\"matchScale\":true,\"name\":\"Detail\",\"atClient\":[10,20]}}",
            args.ToJsonString());
        // A lone coordinate is not sent.
        Assert.False(PlacePdf.PlaceArgs("u", 0, false, "n", 10, null)["options"]!.AsObject().ContainsKey("atClient"));
    }

    /// <summary>
    /// Null when pages is empty or missing, or when the root is a plain string or an array.
    /// </summary>
    [Theory]
    [InlineData("{\"pages\":[]}")]
    [InlineData("{\"sheet\":{}}")]
    [InlineData("\"not json\"")]
    [InlineData("[1,2]")]
    public void Place_pdf_reads_a_probe_without_pages_as_unreadable(string json) =>
        Assert.Null(PlacePdf.ParseProbe(Json(json)));

    [Fact]
    public void Place_pdf_uncalibrated_sheet_never_matches_and_one_page_needs_no_choice()
    {
        // The element is a JSON string that holds JSON text, and ParseProbe still reads it. The
        // sheet is not marked calibrated, so nothing can match.
        var probe = PlacePdf.ParseProbe(JsonSerializer.SerializeToElement("{\"pages\":[{\"w\":10,\"h\":10,\"mpp\":1}],\"sheet\":{\"mpp\":1}}"));
        Assert.False(probe!.CanMatch(0));
        Assert.False(probe.NeedsChoice);
    }

    [Theory]
    [InlineData(true, "Page 1  (210 × 297 mm, 1:50)")]
    [InlineData(false, "Page 1  (8.3 × 11.7 in, 1:50)")]
    public void Place_pdf_page_titles_give_the_printed_size(bool metric, string title)
    {
        // Fixes number formatting, so "8.3" uses a dot.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // 595 × 842 points at 72 per inch is about 8.26 × 11.69 in, shown as 8.3 × 11.7 in or 210
        // × 297 mm. Index 0 is shown as "Page 1".
        Assert.Equal(title, PlacePdf.PageTitle(0, new PlacePdf.PageInfo(595, 842, "1:50", null), metric));
    }

    /// <summary>
    /// Ask is true only when needsSize is the boolean true and the sheet is calibrated; the string
    /// "true" counts as false, and a missing sizeText gives "".
    /// </summary>
    [Theory]
    [InlineData("{\"sizeText\":\"40 × 30 units\",\"needsSize\":true,\"sheet\":{\"calibrated\":true}}", "40 × 30 units", true)]
    [InlineData("{\"sizeText\":\"40 × 30 units\",\"needsSize\":true,\"sheet\":{\"calibrated\":false}}", "40 × 30 units", false)]
    [InlineData("{\"needsSize\":\"true\",\"sheet\":{\"calibrated\":true}}", "", false)]
    public void Place_drawing_asks_the_width_only_when_needed_on_a_calibrated_sheet(string json, string size, bool ask) =>
        Assert.Equal(new PlaceDrawing.Probe(size, ask), PlaceDrawing.ParseProbe(Json(json)));

    [Fact]
    public void Place_drawing_sends_a_trimmed_width_or_none()
    {
        // The width is trimmed and the point is sent as atClient; a blank width and missing
        // coordinates are left out.
        Assert.Equal("{\"url\":\"u\",\"options\":{\"name\":\"plan.dxf\",\"width\":\"12 m\",\"atClient\":[1,2]}}",
            PlaceDrawing.PlaceArgs("u", "plan.dxf", "  12 m ", 1, 2).ToJsonString());
        Assert.Equal("{\"url\":\"u\",\"options\":{\"name\":\"plan.dxf\"}}", PlaceDrawing.PlaceArgs("u", "plan.dxf", "  ").ToJsonString());
        // A string that holds broken JSON gives null.
        Assert.Null(PlaceDrawing.ParseProbe(Json("\"{broken\"")));
        // PlacedNote returns the page's note, or null when the note is empty.
        Assert.Equal("Fitted to the sheet.", PlaceDrawing.PlacedNote(Json("{\"note\":\"Fitted to the sheet.\"}")));
        Assert.Null(PlaceDrawing.PlacedNote(Json("{\"note\":\"\"}")));
    }
}
