/*
 * Tests the SVG export in three steps: SvgExport.Args builds the options sent to the page, Parse
 * turns the page's PageCallResult into the SVG text plus a note and an error, and Write saves that
 * text to disk. DrawingValue maps a drawing choice index to its option string. FileName builds the
 * suggested name for markup and trace exports.
 */
using System.Text.Json;
using Allelin;
using Xunit;

namespace Allelin.Tests.Markups;

// Export Markups (or the Trace Sheet) as SVG: arguments, the page's answer, and the file.
public class SvgExportTests
{
    [Fact]
    public void A_markups_export_reads_the_text_and_note_and_writes_the_file()
    {
        // Choice 2 maps to "vector"; a markups export with no sheet names sends only the drawing
        // key under "o".
        var args = SvgExport.Args(false, 2);
        Assert.Equal("{\"o\":{\"drawing\":\"vector\"}}", args.ToJsonString());
        // The third argument is the page's error text, empty here because the call succeeded.
        var answer = new PageCallResult(true, JsonDocument.Parse("{\"text\":\"<svg/>\",\"note\":\"At paper size.\"}").RootElement.Clone(), "");
        string text = SvgExport.Parse(answer, out string note, out string error);
        Assert.Equal(("<svg/>", "At paper size.", ""), (text, note, error));

        // A fresh GUID in the name keeps runs from sharing a file.
        string path = Path.Combine(Path.GetTempPath(), $"svg-{Guid.NewGuid():N}.svg");
        try
        {
            Assert.True(SvgExport.Write(path, text, out error));
            // UTF-8 without a byte-order mark.
            Assert.Equal("<svg/>"u8.ToArray(), File.ReadAllBytes(path));
        }
        finally { File.Delete(path); }
        // Putting a folder under the file's own path can't exist, so Write returns false and fills
        // error instead of throwing.
        Assert.False(SvgExport.Write(Path.Combine(path, "no", "such", "dir.svg"), text, out error));
        Assert.NotEqual("", error);
    }

    /// <summary>
    /// Parse gives null for empty text or a non-object answer; a failed call passes on the page's
    /// error, or FailedFallback when that is empty.
    /// </summary>
    [Theory]
    [InlineData(true, "{\"text\":\"\"}", "", SvgExport.FailedFallback)]
    [InlineData(true, "[1]", "", SvgExport.FailedFallback)]
    [InlineData(false, "null", "boom", "boom")]
    [InlineData(false, "null", "", SvgExport.FailedFallback)]
    public void No_text_gives_null_and_the_reason(bool ok, string json, string pageError, string reason)
    {
        var answer = new PageCallResult(ok, JsonDocument.Parse(json).RootElement.Clone(), pageError);
        Assert.Null(SvgExport.Parse(answer, out string note, out string error));
        Assert.Null(note);
        Assert.Equal(reason, error);
    }

    /// <summary>
    /// Index 0 gives none and 2 gives vector, as the other tests show; -1 and 3 fall back to none.
    /// </summary>
    [Theory]
    [InlineData(-1, "none")]
    [InlineData(1, "raster")]
    [InlineData(3, "none")]
    public void Drawing_choices_out_of_range_mean_none(int choice, string value) =>
        Assert.Equal(value, SvgExport.DrawingValue(choice));

    [Fact]
    public void A_trace_export_says_so_and_names_the_sheet()
    {
        Assert.Equal("{\"o\":{\"drawing\":\"none\",\"trace\":true,\"sheetNames\":{\"1\":\"L2\"}}}",
            SvgExport.Args(true, 0, new() { ["1"] = "L2" }).ToJsonString());
        // FileName puts the PDF's base name before the sheet name and adds "trace" for a trace
        // export; with no document and no sheet name, "markups" fills both places.
        Assert.Equal("report Level 2 trace.svg", SvgExport.FileName("/x/report.pdf", "Level 2", true));
        Assert.Equal("markups markups.svg", SvgExport.FileName(null, "", false));
    }
}
