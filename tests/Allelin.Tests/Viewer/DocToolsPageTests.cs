/*
 * Drives the viewer page's document tools in the web view through ViewerDoc. Each tool's arguments
 * are built with the program's own option and page helpers, and each answer is parsed with the
 * program's own parsers. Every written file is opened in the page again to count its sheets or
 * read its text. OpenAsync loads a drawing into a folder of its own and opens it. SheetCountsAsync
 * opens files in turn and collects their sheet counts, and TextAsync joins a sheet's non-blank
 * text items.
 */
using System.Text;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's document tools in the Linux program's web view, called with the
/// program's own arguments and read with its own parsers; each written file opened again.</summary>
public class DocToolsPageTests
{
    [Fact]
    public Task SplitsIntoFilesThatOpenWithTheirSheets() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        // With four sheets and a split every 3, the plan yields sheets 1-3 and then the remaining
        // sheet 4, each file named from Base.
        var options = new SplitOptions { Mode = SplitMode.Every, Every = 3, Base = "drawing" };
        var plan = SplitPlan.Parse(await s.ValueAsync("return await window.allelin.split.plan(o);", PageToolsPage.Options(options.ToPage())));
        Assert.Equal([("drawing 1-3.pdf", "1-3"), ("drawing 4.pdf", "4")], plan.Files.Select(f => (f.Name, f.SheetsText)));
        // RunFiles turns the plan into target paths in the test's folder, handed to the page as
        // the URLs s.Serve makes.
        var done = SplitResult.Parse(await s.ValueAsync("return await window.allelin.split.run(files);", PageToolsPage.Files(plan.RunFiles(s.Folder.FullName, s.Serve))));
        Assert.Equal((false, 2), (done.Cancelled, done.Files));
        // Each split file must open with its own sheet count, 3 and then 1.
        Assert.Equal([3, 1], await SheetCountsAsync(s, plan.Paths(s.Folder.FullName)));
    });

    [Fact]
    public Task CombinesFilesIntoOneThatOpensWithAllTheirSheets() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        var other = s.Write("other.pdf", TestPdf.Drawing(2));
        var target = Path.Combine(s.Folder.FullName, "combined.pdf");
        var progress = new List<DocToolsProgressMessage>();
        // Combines the four-sheet drawing with a two-sheet one into combined.pdf, so 4 + 2 = 6
        // pages are expected.
        var args = DocToolsPage.CombineArgs([s.Path, other], s.Serve, new CombineOptions().ForPage(s.Serve(target)));
        var done = CombineResult.Parse(await s.ValueAsync("return await window.allelin.combine.run(sources, options);", args,
            m => { if (PageMessage.Type(m) == "docToolsProgress") progress.Add(DocToolsProgressMessage.Parse(m)); }));
        Assert.Equal((false, 6), (done.Cancelled, done.Pages));
        var model = new DocToolsProgressModel("Combining");
        // The second progress message, fed to the dialog's model, must read "File 2 of 2" at a
        // fraction of 0.5.
        model.Apply(PageToolsProgress.Adapt(progress[1]));
        Assert.Equal(("File 2 of 2", 0.5), (model.Label, model.Fraction));
        Assert.Equal([6], await SheetCountsAsync(s, [target]));
    });

    [Fact]
    public Task PutsHeadersAndFootersOnAsMarkupsThatComeOffOrDrawsThemIntoTheSheets() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        // Bates numbers use prefix AB with 4 digits and apply only to sheets 2 to 4.
        var spec = new HeadersSpec { BatesPrefix = "AB", BatesDigits = "4", Range = true, From = "2", To = "4" };
        // Slot 0 becomes the Header markup and slot 5 the Footer markup, as the later assert
        // shows.
        spec.Text[0] = "<<file>>";
        spec.Text[5] = "<<bates>> sheet <<page>> of <<pages>>";
        var png = DocToolsPage.PreviewPng(await s.ValueAsync("return await window.allelin.headers.preview(spec, width);", DocToolsPage.PreviewArgs(spec.ToJson(4))));
        // Bytes 16 to 19 of a PNG hold the IHDR width, so the preview must be 480 pixels wide.
        Assert.Equal(480, Be(png!, 16));

        await s.ValueAsync("return await window.allelin.headers.apply(spec);", DocToolsPage.HeadersArgs(spec.ToJson(4)));
        var model = await s.ModelAsync();
        // Index 2 is the third sheet and the second in the range, so its Bates number is AB0002
        // and the footer reads "sheet 3 of 4".
        Assert.Equal([("Header", "drawing.pdf"), ("Footer", "AB0002 sheet 3 of 4")],
            model.OnPage(2).Select(m => (Markup.Subject(m), Markup.Text(m, "contents"))));
        // Three sheets with a header and a footer each make 6 markups.
        Assert.Equal(6, model.Markups.Count);
        Assert.Equal(3, HeadersRemoved.Parse(await s.ValueAsync("return await window.allelin.headers.remove();", new JsonObject())).Removed);

        // The second apply draws the same headers into the sheets' content instead of adding
        // markups, and the file is then saved.
        spec.IntoContent = true;
        await s.ValueAsync("return await window.allelin.headers.apply(spec);", DocToolsPage.HeadersArgs(spec.ToJson(4)));
        await s.Page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        await s.OpenFileAsync(s.Path);
        // Sheet 1 is outside the range and has no text; sheet 3 reads its header and footer joined
        // by a space.
        Assert.Equal(("", "drawing.pdf AB0002 sheet 3 of 4"), (await TextAsync(s, 0), await TextAsync(s, 2)));
        // Once the headers are drawn into the content, remove must find none to take off.
        Assert.True(HeadersRemoved.Parse(await s.ValueAsync("return await window.allelin.headers.remove();", new JsonObject())).None);
    });

    [Fact]
    public Task ReducesTheFileAndWritesTheSmallerCopy() => Gui.Run(async () =>
    {
        // Each sheet's content is padded with 40000 spaces, so the reduced copy can be required to
        // be at most a tenth of the original.
        var original = TestPdf.Drawing(4, padding: 40000);
        using var s = await OpenAsync(original);
        var report = ReduceReport.Parse(await s.ValueAsync("return await window.allelin.optimize.run(options);", DocToolsPage.ReduceRunArgs(new ReduceOptions().ForPage())));
        Assert.InRange(report.Size, 1, original.Length / 10);
        var target = Path.Combine(s.Folder.FullName, ReducePlan.SaveAsName(s.Path));
        await s.ValueAsync("return await window.allelin.optimize.write(url);", DocToolsPage.ReduceWriteArgs(s.Serve(target)));
        // The written file's length must equal the size the report gave before writing.
        Assert.Equal(report.Size, new FileInfo(target).Length);
        Assert.Equal([4], await SheetCountsAsync(s, [target]));
    });

    [Fact]
    public Task MakesAPdfACopyWithItsFontsEmbeddedAndItsMetadata() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        var spec = new HeadersSpec { IntoContent = true };
        // Drawing <<sheet>> into the content gives every sheet text, so the report has a font to
        // name: Helvetica, embedded as LiberationSans.
        spec.Text[1] = "<<sheet>>";
        await s.ValueAsync("return await window.allelin.headers.apply(spec);", DocToolsPage.HeadersArgs(spec.ToJson(4)));
        var report = PdfAReport.Parse(await s.ValueAsync("return await window.allelin.pdfa.run(options);", PdfAText.RunArgs(false)));
        Assert.True(report.CanWrite, report.Body);
        Assert.Equal("2b", report.Level);
        Assert.Contains("Helvetica (as LiberationSans)", report.Body);
        var target = Path.Combine(s.Folder.FullName, PdfAText.SaveAsName(s.Path));
        await s.ValueAsync("return await window.allelin.pdfa.write(url);", PdfAText.WriteArgs(s.Serve(target)));
        // The XMP metadata must mark part 2, conformance B. Latin1 maps each byte to one
        // character, so the binary file reads as text.
        Assert.Contains("<pdfaid:part>2</pdfaid:part><pdfaid:conformance>B</pdfaid:conformance>", Encoding.Latin1.GetString(File.ReadAllBytes(target)));
        Assert.Equal([4], await SheetCountsAsync(s, [target]));
        // The second sheet's drawn number must survive the conversion as "2".
        Assert.Equal("2", await TextAsync(s, 1));
    });

    [Fact]
    public Task CompactsAFileWithAnAppendedSave() => Gui.Run(async () =>
    {
        var first = Encoding.Latin1.GetString(TestPdf.Drawing(4));
        var at = first.Length;
        // Takes the offset after the last startxref, which is the original cross-reference table's
        // position, to use as the update's /Prev.
        var prev = first[(first.LastIndexOf("startxref\n", StringComparison.Ordinal) + 10)..].Split('\n')[0];
        // The update rewrites object 1, the catalog, unchanged, appended after the original %%EOF.
        var update = "1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n";
        // The new xref table starts right after the rewritten object.
        var xref = at + update.Length;
        // Subsections for object 0 and for object 1 at offset at. /Size 11 covers objects 0 to 10
        // of the four-sheet file: catalog, pages and two objects per sheet.
        update += $"xref\n0 1\n0000000000 65535 f \n1 1\n{at:D10} 00000 n \ntrailer\n<< /Size 11 /Root 1 0 R /Prev {prev} >>\nstartxref\n{xref}\n%%EOF\n";
        using var s = await OpenAsync(Encoding.Latin1.GetBytes(first + update));
        const string plan = "return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;";
        var before = Compaction.ParsePlan(await s.ValueAsync(plan, new JsonObject()));
        // One appended update whose overhead is exactly its byte length.
        Assert.Equal((true, 1, (long)update.Length), (before!.Ok, before.Updates, before.Overhead));

        // A failure inside the compact script is reported as a saveFailed message with status 0
        // and the error's text.
        await s.Page.Web.EvaluateJavascriptAsync(Compaction.CompactScript(SyncScripts.WebKitPost, "{ type: 'saveFailed', status: 0, message: String(e) }"));
        var saved = await s.WaitForAsync("saved", "saveFailed");
        Assert.Equal(new SaveMessages.SavedMessage(false, true, true), SaveMessages.Saved(saved));
        // After compacting, the file must end with a single %%EOF: splitting on it leaves exactly
        // one trailing piece.
        Assert.Single(Encoding.Latin1.GetString(File.ReadAllBytes(s.Path)).Split("%%EOF")[1..]);
        // With the appended update gone, the plan disables compaction with this reason.
        Assert.Equal("There is nothing to compact.", Compaction.DisabledReason(Compaction.ParsePlan(await s.ValueAsync(plan, new JsonObject()))));
    });

    [Fact]
    public Task RasterizesADraggedRegionIntoACopy() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        // Puts the page into region picking; the drag below answers it.
        await s.ValueAsync("return window.allelin.rasterize.pickRegion();", new JsonObject());
        // Drags on the first sheet from PDF point (100, 500) to (400, 200), converted to viewport
        // pixels. Every event is sent to the element one pixel inside the start point, so move and
        // up reach the same target as down.
        await s.Page.Web.EvaluateJavascriptAsync("""
            (() => {
              const v = window.allelin.state.viewport, c = document.getElementById('sheet').getBoundingClientRect();
              const [x0, y0] = v.convertToViewportPoint(100, 500), [x1, y1] = v.convertToViewportPoint(400, 200);
              const fire = (type, x, y) => document.elementFromPoint(c.left + x0 + 1, c.top + y0 + 1)
                .dispatchEvent(new PointerEvent(type, { bubbles: true, button: 0, clientX: c.left + x, clientY: c.top + y, pointerId: 1 }));
              fire('pointerdown', x0, y0); fire('pointermove', x1, y1); fire('pointerup', x1, y1);
            })(); 0
            """);
        var region = RasterizeRegion.Parse(await s.WaitForAsync("rasterizeRegion"));
        Assert.Equal((false, 0), (region.Cancelled, region.Page));
        // The model is built for the first of four sheets and then given the dragged region,
        // labelled "sheet 1".
        var model = new RasterizeModel(0, 4, [], new RasterizeModel.Stored(100, 90, false), "");
        model.SetRegion(region.Page, region.Rect, "sheet 1");
        // The same page options go to plan, which must be Ok, and then to run.
        Assert.True(RasterizePlan.Parse(await s.ValueAsync("return window.allelin.rasterize.plan(o);", RasterizePage.Options(model.ToPage(out _)!))).Ok);
        var report = RasterizeReport.Parse(await s.ValueAsync("return await window.allelin.rasterize.run(o);", RasterizePage.Options(model.ToPage(out _)!)));
        Assert.Equal("The area on sheet 1 is a picture now (100 dpi).", report.Line);
        var target = Path.Combine(s.Folder.FullName, RasterizeText.SaveAsName(s.Path));
        await s.ValueAsync("return await window.allelin.rasterize.write(url);", RasterizePage.WriteArgs(s.Serve(target)));
        Assert.Equal([4], await SheetCountsAsync(s, [target]));
    });

    [Fact]
    public Task WritesSheetPicturesAtTheirResolution() => Gui.Run(async () =>
    {
        using var s = await OpenAsync(TestPdf.Drawing(4));
        // A 17 x 11 in sheet is 1224 x 792 points, so at 72 dpi each PNG must be 1224 x 792
        // pixels.
        var options = new ImagesOptions { Jpeg = false, Dpi = 72 };
        // Only sheets 0 and 2 are requested, so the plan names the files drawing 1 and drawing 3.
        var plan = ImagesPlan.Parse(await s.ValueAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(options.ToPage([0, 2]))));
        Assert.Equal(["drawing 1.png", "drawing 3.png"], plan.Items.Select(i => i.Name));
        var done = PageTools.Node(await s.ValueAsync("return await window.allelin.sheetImages.run(o);", PageToolsPage.Options(options.ToPage(plan.RunPages(s.Folder.FullName, s.Serve))))) as JsonObject;
        Assert.False(DocToolsPage.Flag(done, "cancelled"));
        foreach (var png in plan.Paths(s.Folder.FullName).Select(File.ReadAllBytes))
            Assert.Equal((unchecked((int)0x89504E47), 1224, 792), (Be(png, 0), Be(png, 16), Be(png, 20)));
    });

    /// <summary>
    /// Reads four bytes at an offset as a big-endian int, the byte order PNG uses; 00 00 04 C8
    /// gives 1224.
    /// </summary>
    private static int Be(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

    /// <summary>A drawing in a folder of its own, open in the page as the program opens it.</summary>
    private static async Task<ViewerDoc> OpenAsync(byte[] pdf)
    {
        var s = await ViewerDoc.LoadAsync(pdf);
        // The file is opened through OpenFileAsync, the same call the tests use later to reopen
        // written files.
        await s.OpenFileAsync(s.Path);
        return s;
    }

    private static async Task<List<int>> SheetCountsAsync(ViewerDoc s, IEnumerable<string> files)
    {
        var counts = new List<int>();
        // Files are opened one at a time in the order given, so the counts line up with the files.
        foreach (var file in files) counts.Add(await s.OpenFileAsync(file));
        return counts;
    }

    /// <summary>The text on a sheet of the open document, as pdf.js reads it.</summary>
    private static async Task<string> TextAsync(ViewerDoc s, int sheet) => (await s.ValueAsync(
        "const page = await window.allelin.state.doc.getPage(i + 1); return (await page.getTextContent()).items.map(t => t.str).filter(t => t.trim()).join(' ');",
        new JsonObject { ["i"] = sheet })).GetString()!;
}
