using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Redaction and recognized text through the viewer page in the Linux program's web view:
/// called with the window's own scripts and argument builders (Redaction, OcrScripts, OcrWords…),
/// answered and told as the window reads it (RedactionReport, RedactionExtras, OcrCandidates…).</summary>
public class ProtectPageTests
{
    /// <summary>
    /// Yields a JSON array of four booleans, each true only if window.allelin.redact exists and
    /// holds the named function.
    /// </summary>
    private const string Detect = "JSON.stringify(['markText', 'count', 'apply', 'markSearch'].map(function (k) { return !!(window.allelin && window.allelin.redact && typeof window.allelin.redact[k] === 'function'); }))";
    private const string MarkSearch = "return await window.allelin.redact.markSearch(q, o, s);";
    /// <summary>
    /// Throws when the page has no ocr object, so the call fails with this message instead of a
    /// type error.
    /// </summary>
    private const string Candidates = "if (!window.allelin.ocr) throw new Error('This version of the drawing view has no OCR.'); return await window.allelin.ocr.candidates(s, i)";
    private static readonly string[] Lines = ["SECRET PLAN", "CODE 1234", "ROOM 5", "KEEP THIS"];
    private static JsonObject Look => new() { ["fill"] = "#000000", ["overlayText"] = "REDACTED" };

    [Fact]
    public Task MarksGoOverSelectedTextADraggedAreaAndEverySearchHit() => Gui.Run(async () =>
    {
        using var v = await ViewerDoc.OpenAsync(Text(Lines), "scan.pdf");
        var raw = (await v.Page.Web.EvaluateJavascriptAsync(Detect)).ToString()!;
        Assert.Equal((true, true, true, true), (Redaction.ParseDetect(raw).Text, Redaction.ParseDetect(raw).Count, Redaction.ParseDetect(raw).Apply, Redaction.ParseHasMarkSearch(raw)));

        Assert.Equal(1, Redaction.MarkedCount((await v.CallAsync(MarkSearch, Redaction.MarkSearchArgs("secret", new SearchOptions(), Look))).Value));
        // The same search a second time marks nothing, because the only SECRET hit is already
        // marked.
        Assert.Equal(0, Redaction.MarkedCount((await v.CallAsync(MarkSearch, Redaction.MarkSearchArgs("secret", new SearchOptions(), Look))).Value));
        // Waits for the text layer's spans, then selects the span reading exactly CODE 1234, the
        // second line.
        await v.CallAsync("""
            while (!document.querySelector('.sheetText span')) await new Promise(r => setTimeout(r, 20));
            const range = document.createRange();
            range.selectNodeContents([...document.querySelectorAll('.sheetText span')].find(s => s.textContent === 'CODE 1234'));
            getSelection().removeAllRanges(); getSelection().addRange(range);
            """, new JsonObject());
        await v.Run(Redaction.MarkTextScript(Look));
        // The drag covers 23% to 29% of the sheet's height from the top, which on a 792 pt sheet
        // is y 610 down to 562, around the third line at 580.
        await v.Run(Redaction.MarkAreaScript(Look) + "; " + """
            const box = document.getElementById('sheet').getBoundingClientRect();
            const at = (type, x, y) => document.getElementById('marks').dispatchEvent(new PointerEvent(type, { bubbles: true, cancelable: true,
              pointerId: 1, isPrimary: true, buttons: type === 'pointerup' ? 0 : 1, clientX: box.left + x * box.width, clientY: box.top + y * box.height }));
            at('pointerdown', 0.05, 0.23); at('pointermove', 0.1, 0.26); at('pointerup', 0.16, 0.29); 0
            """);
        var marks = Redaction.Marks((await v.ModelAsync()).Markups);
        Assert.Equal("3", (await v.Page.Web.EvaluateJavascriptAsync("window.allelin.redact.count()")).ToString());
        // Over the first line's word, the second line, and the third (the lines 60 pt apart down from 700).
        var middles = marks.Select(m => m["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray()).Select(r => (r[1] + r[3]) / 2);
        // (y - 700) / 60 turns each mark's middle into a line step: 0 for 700, -1 for 640, and
        // about -1.9 for the drag's middle near 586, which rounds to -2. Sorted descending, the
        // steps must be exactly the first three lines.
        Assert.Equal([0, -1, -2], middles.Select(y => (int)Math.Round((y - 700) / 60)).Order().Reverse());
        Assert.All(marks, m => Assert.Equal("REDACTED", PageTools.Str(Markup.Style(m)["overlayText"])));
    });

    [Fact]
    public Task AppliedMarksTakeTheirWordsOutOfACopyAndThenOfTheDocument() => Gui.Run(async () =>
    {
        using var v = await ViewerDoc.OpenAsync(Text(Lines, attach: true), "scan.pdf");
        await v.CallAsync(MarkSearch, Redaction.MarkSearchArgs("code 1234", new SearchOptions(), Look));
        // Embedded files are listed asynchronously, so the call polls until the list is no longer
        // an empty JSON array.
        await v.CallAsync("while (window.allelin.redact.embeddedFiles() === '[]') await new Promise(r => setTimeout(r, 20));", new JsonObject());
        var extras = RedactionExtras.Parse((await v.CallAsync("return JSON.stringify({ files: JSON.parse(window.allelin.redact.embeddedFiles()), " +
            "searches: JSON.parse(window.allelin.redact.searches()) });", new JsonObject())).Value);
        Assert.Equal("notes.txt (document)", extras.FilesTip);

        var copy = Path.Combine(v.Folder.FullName, Redaction.CopyName(v.Path));
        // The export target is set only around the apply call, so its output goes to the CopyName
        // path, and is then cleared so later saves go back to the document.
        DocumentScheme.SetExportTarget(v.Url, copy, false);
        var applied = await v.CallAsync("return await window.allelin.redact.apply(o);", Redaction.ApplyArgs(new RedactionChoice(false, true, true)));
        DocumentScheme.SetExportTarget(v.Url, null, false);
        Assert.Equal(new RedactionReport(1, 1, 1, 0, 0, true, 1), RedactionReport.Parse(applied.Value));

        // In place: the document is saved without the words, and the mark has become its box.
        await v.CallAsync(MarkSearch, Redaction.MarkSearchArgs("secret", new SearchOptions(), Look));
        var replaced = await v.CallAsync("return await window.allelin.redact.apply(o);", Redaction.ApplyArgs(new RedactionChoice(true, false)));
        Assert.Equal((2, 2), (RedactionReport.Parse(replaced.Value).Marks, RedactionReport.Parse(replaced.Value).Text));
        Assert.Equal("saved", PageMessage.Type(await v.NextAsync("saved", "saveFailed")));
        // After the in-place apply no redaction marks remain in the model.
        Assert.Empty(Redaction.Marks((await v.ModelAsync()).Markups));

        await v.OpenAsync(v.Serve(copy));
        // The copy lost only CODE 1234, since SECRET was marked after the copy was written.
        Assert.Equal((0, 1), (await HitsAsync(v, "1234"), await HitsAsync(v, "secret")));
        await v.OpenAsync(v.Url);
        // In the document both marked words are gone, while PLAN, which shares SECRET's line,
        // remains.
        Assert.Equal((0, 0, 1), (await HitsAsync(v, "1234"), await HitsAsync(v, "secret"), await HitsAsync(v, "plan")));
        // Each mark painted with its overlay text.
        Assert.Equal(2, await HitsAsync(v, "redacted"));
    });

    [Fact]
    public Task AScannedSheetsWordsAreFoundSelectedKeptBesideItAndWrittenIn() => Gui.Run(async () =>
    {
        // Auto OCR is on before the page loads, so opening posts ocrWanted for page 1, the
        // picture-only sheet.
        using var v = await ViewerDoc.OpenAsync(Scan(), "scan.pdf", before: OcrScripts.SetAuto(true));
        Assert.Equal([1], OcrWanted.Parse(await v.NextAsync("ocrWanted")).Pages);
        var sheet = Assert.Single(OcrCandidates.Parse((await v.CallAsync(Candidates, OcrScripts.CandidatesArgs(OcrScope.Untexted))).Value).Pages);
        Assert.Equal((1, 1224.0, 792.0), (sheet.Index, sheet.Geometry.Width, sheet.Geometry.Height));
        // Recognition at 300 dpi, so the 1224 by 792 pt sheet is 5100 by 3300 px at this scale.
        const double scale = 300 / 72.0;
        var tile = OcrTiling.Tiles(sheet.Geometry.Area(scale, null), 4096, 384)[0];
        // The pixel word is mapped back through the first tile to sheet points, so the page can
        // place it on the text layer.
        var word = OcrWords.Map(new OcrPixelWord("A-101", 2000, 1500, 400, 120, 93), tile, sheet.Geometry, scale)!;
        await v.CallAsync("return await window.allelin.ocr.setWords(s, w, o)", OcrScripts.SetWordsArgs(sheet, new JsonArray(word), "Tesseract", false, 300, true));
        Assert.Equal(1, await HitsAsync(v, "a-101"));

        await v.Run(Js.Statement("goTo", 1) + OcrScripts.ShowOverlay(true));
        // Waits until the overlay shows the A-101 span and an SVG title element is drawn.
        await v.CallAsync("while (![...document.querySelectorAll('.sheetText span')].some(s => s.textContent === 'A-101') || !document.querySelector('svg title')) await new Promise(r => setTimeout(r, 20));", new JsonObject());
        var side = Ocr.Text((await v.CallAsync("return window.allelin.ocr ? window.allelin.ocr.sidecar(n) : ''", new JsonObject { ["n"] = "scan.pdf" })).Value);
        Assert.True(OcrSidecar.Write(v.Path, side));

        await v.CallAsync("return await window.allelin.ocr.embed(p)", new JsonObject { ["p"] = new JsonArray(1) });
        await v.Run("window.allelin.save()");
        Assert.Equal("saved", PageMessage.Type(await v.NextAsync("saved", "saveFailed")));
        // The sidecar written beside the file is read back and preloaded into the page before the
        // reopen.
        await v.Run(OcrScripts.Preload(OcrSidecar.Read(v.Path)));
        await v.OpenAsync(v.Url);
        // After embedding and saving, the scanned sheet has text of its own, so no untexted page
        // is left.
        Assert.Empty(OcrCandidates.Parse((await v.CallAsync(Candidates, OcrScripts.CandidatesArgs(OcrScope.Untexted))).Value).Pages);
        Assert.Equal(1, await HitsAsync(v, "a-101"));
    });

    /// <summary>A drawing of 17 x 11 in sheets, each holding the content given; Helvetica is /F1, a grey
    /// picture /Im1, and with <paramref name="attach"/> a file "notes.txt" is embedded.</summary>
    private static byte[] Pdf(IReadOnlyList<string> sheets, bool attach = false)
    {
        // Objects are numbered by list place from 1: catalog 1, pages 2, font 3, image 4, notes
        // stream 5, its file spec 6 and info 7. So the embedded-file name points at 6, and the
        // trailer's /Info points at 7.
        var objects = new List<string> {
            "<< /Type /Catalog /Pages 2 0 R" + (attach ? " /Names << /EmbeddedFiles << /Names [(notes.txt) 6 0 R] >> >>" : "") + " >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{8 + 2 * i} 0 R"))}] /Count {sheets.Count} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /XObject /Subtype /Image /Width 2 /Height 2 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /ASCIIHexDecode /Length 9 >>\nstream\n40C0C040>\nendstream",
            "<< /Length 5 >>\nstream\nnotes\nendstream",
            "<< /Type /Filespec /F (notes.txt) /UF (notes.txt) /EF << /F 5 0 R >> >>",
            "<< /Producer (Allelin tests) >>" };
        foreach (var content in sheets)
        {
            // objects.Count + 2 is the number the contents will get: for the first sheet Count is
            // 7, so the page becomes 8 and its contents 9, which matches the page tree's 8 + 2i.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 3 0 R >> /XObject << /Im1 4 0 R >> >> /Contents {objects.Count + 2} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return TestPdf.Write(objects, " /Info 7 0 R");
    }

    /// <summary>One sheet with its lines of text, 60 pt apart from the top.</summary>
    private static byte[] Text(string[] lines, bool attach = false)
        => Pdf([string.Concat(lines.Select((l, k) => $"BT /F1 14 Tf 72 {700 - 60 * k} Td ({l}) Tj ET "))], attach);

    /// <summary>A sheet with text, then a scanned one: a picture over the whole sheet.</summary>
    private static byte[] Scan() => Pdf(["BT /F1 14 Tf 72 700 Td (INDEX) Tj ET", "q 1224 0 0 792 0 0 cm /Im1 Do Q"]);

    /// <summary>How many text hits the search finds in the open document.</summary>
    private static async Task<int> HitsAsync(ViewerDoc v, string query)
    {
        // Markups are left out, so only the document's own text is searched.
        await v.Run(Js.Statement("search", query, new SearchOptions(Markups: false).ToJson(SearchMode.Text)));
        return PageMessage.SearchResults(await v.NextAsync("searchResults")).Hits.Count;
    }
}
