/*
 * Runs OcrRun against a page call and an engine that both answer fixed values, checking the clip
 * it asks the page to draw and the words it sends back in points, then checks which Tesseract TSV
 * rows TesseractTsv keeps.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Docs;

// Recognize Text's engine run: tiles drawn by the page, words read by the engine, set on the sheet.
public class OcrRunTests
{
    sealed class Engine(params OcrPixelWord[] words) : IOcrEngine
    {
        public string Name => "Test";
        public string Unavailable => null!;
        public Task<IReadOnlyList<OcrPixelWord>> RecognizeAsync(byte[] png, CancellationToken cancel) =>
            Task.FromResult<IReadOnlyList<OcrPixelWord>>(words);
    }

    [Fact]
    public async Task Read_words_go_to_the_page_one_a_word_in_points_on_their_sheet()
    {
        var sent = new List<JsonObject>();
        Task<PageCallResult> Page(string body, JsonObject args)
        {
            sent.Add(args);
            // The page-image call answers a PNG and a count of two sheets; every other call
            // answers true.
            var answer = body.Contains("printPageImage") ? """{"png":"iVBORw0KGgo=","pages":2}""" : "true";
            return Task.FromResult(new PageCallResult(true, JsonDocument.Parse(answer).RootElement, ""));
        }
        // 300 dpi: 25/6 pixels a point, so the 612 x 792 sheet is one tile of 2550 x 3300.
        var run = new OcrRun(Page, new Engine(new OcrPixelWord("A-101 PLAN", 300, 150, 250, 50, 91)), "allelin-doc://doc/x", 2);

        var report = await run.RunAsync([new OcrCandidate(1, "A-101", new OcrGeometry(612, 792), null)]);

        Assert.Equal([1], report.Pages);
        Assert.Equal((2, 1), (report.Words, report.Tiles));
        Assert.Equal("""{"x":0,"y":0,"width":2550,"height":3300}""", sent[0]["options"]!["clip"]!.ToJsonString());
        var words = sent[1]["w"]!.AsArray().Select(w => (w!["text"]!.GetValue<string>(), Math.Round(w["x"]!.GetValue<double>(), 6), Math.Round(w["w"]!.GetValue<double>(), 6)));
        // The 250-pixel box is 60 points starting at 72, shared out by character: 10 characters at
        // 6 points each give A-101 30 points at 72 and, after the space, PLAN 24 points at 108.
        Assert.Equal([("A-101", 72.0, 30.0), ("PLAN", 108.0, 24.0)], words);
    }

    [Fact]
    public void Tesseract_rows_below_word_level_or_without_confidence_are_left_out()
    {
        var words = TesseractTsv.Parse("""
            level	page_num	block_num	par_num	line_num	word_num	left	top	width	height	conf	text
            4	1	1	1	1	0	10	20	300	40	-1	
            5	1	1	1	1	1	10	20	120	40	95.5	A-101
            5	1	1	1	1	2	140	20	10	40	-1	 
            """.Replace("\r", ""));

        Assert.Equal([new OcrPixelWord("A-101", 10, 20, 120, 40, 95.5)], words);
    }
}
