using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's bookmarks, sheet names, printing and recovery in the Linux program's web
/// view, called as the window calls them and read by its own readers.</summary>
public class OutlinePageTests
{
    private const string Post = "window.webkit.messageHandlers.allelin.postMessage";
    private static readonly (string, string)[] Sheets = [("G-001", "COVER SHEET"), ("A-101", "GROUND FLOOR PLAN"), ("A-201", "ELEVATIONS")];

    [Fact]
    public Task BookmarksComeFromTheOutlineAreAddedAndSavedIntoTheFile() => WithDocument(Pdf(Sheets), async (page, url) =>
    {
        var tree = OutlineTree.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal([("Elevations", (int?)2)], tree.Rows().Select(r => (r.Title, r.Page)));

        var here = BookmarkText.ItemFrom(await PageAsync(page, "return JSON.parse(window.allelin.bookmarkHere());", []));
        await page.Web.EvaluateJavascriptAsync("window.allelin.applyOps([{ op: 'put', markup: { id: 'm1', type: 'rect', page: 1, contents: 'Check the door', geometry: { rect: [100, 600, 300, 700] } } }]); 0");
        await WaitForAsync(page, "markups");
        var mark = BookmarkText.ItemFrom(await PageAsync(page, "return JSON.parse(window.allelin.bookmarkForMarkup(id));", BookmarkText.MarkupArgs("m1")));
        var labelled = BookmarkText.ItemsFrom(await PageAsync(page, "return JSON.parse(window.allelin.sheetBookmarks());", []));
        Assert.Equal((0, "Check the door", 1), (PageTools.Int(here!["page"], -1), PageTools.Str(mark!["title"]), PageTools.Int(mark["page"], -1)));
        Assert.Equal(["Page 1", "Page 2", "Page 3"], labelled.Select(i => PageTools.Str(i["title"])));
        tree.Insert(here, tree.Roots[0], child: true);
        tree.Insert(mark, null, child: false);
        await page.Web.EvaluateJavascriptAsync($"window.allelin.setOutline({tree.ToJson().ToJsonString()}); 0");
        Assert.Equal(("outline", true), PageMessage.Markups(await WaitForAsync(page, "markups")) is var edit ? (edit.Reason, edit.Dirty) : default);

        await page.Web.EvaluateJavascriptAsync($"window.allelin.goToOutline({mark.ToJsonString()}); 0");
        Assert.Equal(1, PageMessage.Page(await WaitForAsync(page, "page")).Index);
        await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await WaitForAsync(page, "saved", "saveFailed")));
        await OpenAsync(page, url);
        var saved = OutlineTree.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal([("Elevations", 0), ("Page 1", 1), ("Check the door", 0)], saved.All().Select(n => (n.Title, n.Depth)));
    });

    [Fact]
    public Task SheetNumbersAndTitlesAreReadFromTheTitleBlocksAndSavedAsPageLabels() => WithDocument(Pdf(Sheets), async (page, url) =>
    {
        var detect = DetectResult.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.detectSheetNumbers());"));
        Assert.Equal(new DetectResult(3, 0, 0), detect);
        Assert.Equal(["G-001", "A-101", "A-201"], SheetNaming.ParseLabels(await WaitForAsync(page, "sheetLabels")).Labels.Values);
        await CallAsync(page, "await window.allelin.detectSheetLabels(); return 0;");
        Assert.Equal("ELEVATIONS", SheetNaming.ParseLabels(await WaitForAsync(page, "sheetLabels")).Titles![2]);

        await page.Web.EvaluateJavascriptAsync($"window.allelin.setPageLabel({PageOps.SheetRef(null, 2).ToJsonString()}, 'A-202'); 0");
        Assert.Equal("A-202", SheetNaming.ParseLabels(await WaitForAsync(page, "sheetLabels")).Labels[2]);
        await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await WaitForAsync(page, "saved", "saveFailed")));
        await OpenAsync(page, url);
        var model = DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal(["G-001", "A-101", "A-202"], Enumerable.Range(0, 3).Select(model.LabelFor));
    });

    [Fact]
    public Task TheDrawingIndexIsReadAndAppliedRenumberingRetitlingAndReorderingTheSheets() =>
        WithDocument(Pdf([("G-001", "COVER"), ("A-201", "ELEVATIONS"), ("A-101", "PLAN")], [("G-001", "COVER SHEET"), ("A-101", "GROUND FLOOR PLAN"), ("A-201", "ELEVATIONS")]), async (page, url) =>
    {
        await CallAsync(page, "return JSON.parse(await window.allelin.detectSheetNumbers());");
        var model = DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        var sheets = SheetIndexBatch.DocumentSheets(model, "set.pdf", 3).ToList();
        var detected = SheetIndexModel.ParseDetected(await CallAsync(page,
            "return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));", SheetIndexBatch.DetectArgs(sheets)), sheets);
        Assert.Equal(0, detected.Page);
        Assert.Equal([[0], [2], [1]], detected.Rows.Select(r => r.Match));

        await page.Web.EvaluateJavascriptAsync("window.allelin.setOutline([{ title: 'Plan', page: 2, children: [] }]); 0");
        var outcome = SheetIndexModel.Plan(detected.Rows, sheets, set: false);
        SheetIndexBatch.ReadApplied(await CallAsync(page, "return JSON.parse(await window.allelin.sheetIndex.apply(o));",
            SheetIndexBatch.ApplyArgs(detected.Rows, sheets, titles: true, reorder: true)), null, outcome);
        Assert.Equal((0, 3), (outcome.Renumbered, outcome.Retitled));
        Assert.Equal([0, 2, 1], PageOps.Parse(await WaitForAsync(page, "pages")).Order);
        var titles = SheetNaming.ParseLabels(await WaitForAsync(page, "sheetLabels"));
        Assert.Equal(["G-001", "A-101", "A-201"], titles.Labels.Values);
        Assert.Equal("GROUND FLOOR PLAN", titles.Titles![1]);
        var outline = OutlineTree.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal(1, outline.Rows().Single().Page);

        // Edit > Undo puts the sheets back, and the bookmark as edited before with them.
        await page.Web.EvaluateJavascriptAsync("window.allelin.undo(); 0");
        Assert.Equal("undo", PageOps.Parse(await WaitForAsync(page, "pages")).Reason);
        outline = OutlineTree.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal(("Plan", (int?)2), outline.Rows().Select(r => (r.Title, r.Page)).Single());
        // The titles the index gave are kept in the file.
        await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await WaitForAsync(page, "saved", "saveFailed")));
        await OpenAsync(page, url);
        model = DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal("GROUND FLOOR PLAN", model.TitleFor(2));
    });

    [Fact]
    public Task TheNewerIssuesSheetsAreMatchedByTheirNumbers() => WithDocument(Pdf(Sheets), async (page, _) =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-newer-");
        var newer = Path.Combine(folder.FullName, "newer.pdf");
        File.WriteAllBytes(newer, Pdf([("A-201", "ELEVATIONS"), ("A-101", "GROUND FLOOR PLAN")], []));
        var url = DocumentScheme.Register(newer);
        try
        {
            var match = SheetMatch.Parse(await CallAsync(page, "return JSON.parse(await window.allelin.matchSheets(url));", SlipScripts.Args(url)));
            Assert.Equal([(0, 2, "A-201"), (1, 1, "A-101")], match.Matches);
            Assert.Equal(SlipKind.Matched, SlipPlan.For(match, "newer.pdf", 0, "", 3).Kind);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    [Fact]
    public Task PrintsACopyThroughTheDocumentSchemeWithItsPreviewAndPagePictures() => WithDocument(Pdf(Sheets), async (page, url) =>
    {
        var print = new PrintModel(new PrintContext { SheetCount = 3 }, _ => new PrintChoices { Sheets = PrintSheets.All, Paper = "letter" }, null, null);
        string? copy = null;
        void Written(string from, PutKind kind, string path) { if (from == url && kind == PutKind.Print) copy = PrintComposer.MoveAside(path); }
        DocumentScheme.CopyWritten += Written;
        try
        {
            var preview = PrintPageImage.Parse(await CallAsync(page, "return await window.allelin.printPreview(options, maxPx);", PrintPreview.Args(print.PreviewOptions()!, 600)));
            Assert.Equal((612d, 792d), (preview!.PaperWidth, preview.PaperHeight));
            // The copy opened beside the document leaves all its sheets to be shown.
            Assert.Equal(2, (await CallAsync(page, "await window.allelin.goTo(2); return window.allelin.state.pageIndex;")).GetInt32());
            await CallAsync(page, "return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(print.PageOptions(print.Sheets()!)));
            Assert.Null(PrintText.ProgressText(await CallAsync(page, "return window.allelin.printProgress();")));
            var copyUrl = DocumentScheme.Register(copy!);
            var tile = OcrImage.Parse(await CallAsync(page, "return await window.allelin.printPageImage(url, index, options)", OcrScripts.RenderArgs(copyUrl, 2, new OcrTile(300, 400, 120, 50), 72)));
            DocumentScheme.Unregister(copyUrl);
            Assert.Equal((3, 120 * 50), (tile!.Pages, Png(tile.Png)));

            DocumentScheme.Unregister(url);
            await CallAsync(page, "return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(print.PageOptions([0])));
            Assert.Equal(404, PageMessage.Int(await WaitForAsync(page, "printFailed"), "status"));
        }
        finally
        {
            DocumentScheme.CopyWritten -= Written;
            PrintComposer.TryDelete(copy);
        }
    });

    [Fact]
    public Task TheAutosavedCopyOpensAsUnsavedChangesWhenItIsTheOneOffered() => WithDocument(Pdf(Sheets), async (page, _) =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-recover-");
        var copy = Path.Combine(folder.FullName, "draft.pdf");
        File.WriteAllBytes(copy, Pdf(Sheets.Take(2).ToArray()));
        var url = DocumentScheme.RegisterRecovered(Path.Combine(folder.FullName, "drawing.pdf"), copy);
        try
        {
            await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}, {{ recovered: true }}); 0");
            var load = PageMessage.Markups(await WaitForAsync(page, "markups"));
            Assert.Equal(("load", true), (load.Reason, load.Dirty));
            const string recover = "return await window.allelin.openForRecovery(path, title, checkPath || undefined, checksum);";
            JsonObject Args(string code) => new() { ["path"] = url, ["title"] = "", ["checkPath"] = "", ["checksum"] = code };
            Assert.True((await PageAsync(page, recover, Args(RecoveryCheckCode.Of(copy)))).Ok);
            Assert.Equal(2, PageMessage.Page(await WaitForAsync(page, "page")).Count);
            Assert.False((await PageAsync(page, recover, Args(new string('0', 64)))).Ok);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    [Fact]
    public Task AnEncryptedPdfOpensSaysItIsProtectedAndStillPrints() => WithDocument(Encrypted(), async (page, url) =>
    {
        await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
        Assert.Contains("encrypted", SaveMessages.Protected(await WaitForAsync(page, "protected")));
        string? copy = null;
        void Written(string from, PutKind kind, string path) { if (from == url && kind == PutKind.Print) copy = path; }
        DocumentScheme.CopyWritten += Written;
        try
        {
            await CallAsync(page, "return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(new JsonObject { ["raster"] = 72 }));
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(copy!), 0, 5));
        }
        finally
        {
            DocumentScheme.CopyWritten -= Written;
            PrintComposer.TryDelete(copy);
        }
    });

    /// <summary>The page with a document of these bytes open (its first messages read), in a folder of
    /// its own.</summary>
    private static Task WithDocument(byte[] pdf, Func<Page, string, Task> test) => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-outline-");
        var path = Path.Combine(folder.FullName, "set.pdf");
        File.WriteAllBytes(path, pdf);
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitForAsync(page, "ready");
            await OpenAsync(page, url);
            await test(page, url);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    private static async Task OpenAsync(Page page, string url)
    {
        await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
        await WaitForAsync(page, "markups");
    }

    /// <summary>The pixels of a PNG (its header's width times height).</summary>
    private static int Png(byte[] png) => ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]) * ((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);

    private static async Task<JsonElement> CallAsync(Page page, string body, JsonObject? args = null)
    {
        var result = await PageAsync(page, body, args ?? []);
        Assert.True(result.Ok, result.Error);
        return result.Value;
    }

    /// <summary>A page call as the program's PageAsync makes it (SyncScripts.Async), read by PageCalls; the
    /// messages on the way held for WaitForAsync.</summary>
    private static async Task<PageCallResult> PageAsync(Page page, string body, JsonObject args)
    {
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        await page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, Post));
        for (var m = JsonDocument.Parse(await page.NextAsync()).RootElement; !(PageMessage.Type(m) == "shellAsync" && calls.Complete(m));
             m = JsonDocument.Parse(await page.NextAsync()).RootElement)
            Held.GetOrCreateValue(page).Add(m);
        return await answer;
    }

    /// <summary>The messages a page posted during a call, not yet waited for.</summary>
    private static readonly ConditionalWeakTable<Page, List<JsonElement>> Held = new();

    /// <summary>The next message of one of these types (those held first); the others on the way are passed over.</summary>
    private static async Task<JsonElement> WaitForAsync(Page page, params string[] types)
    {
        var held = Held.GetOrCreateValue(page);
        var at = held.FindIndex(m => types.Contains(PageMessage.Type(m)));
        if (at >= 0)
        {
            var found = held[at];
            held.RemoveRange(0, at + 1);
            return found;
        }
        held.Clear();
        while (true)
        {
            var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
            if (types.Contains(PageMessage.Type(message))) return message;
        }
    }

    /// <summary>A set of 36 x 24 in sheets, each with its title block at the bottom right (its title and number
    /// under their labels); the first lists the index's rows (the sheets, unless given); an outline with one
    /// bookmark, to the last sheet.</summary>
    private static byte[] Pdf((string Number, string Title)[] sheets, (string Number, string Title)[]? index = null)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R /Outlines 3 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {sheets.Length} >>",
            "<< /Type /Outlines /First 4 0 R /Last 4 0 R /Count 1 >>",
            $"<< /Title (Elevations) /Parent 3 0 R /Dest [{4 + 2 * sheets.Length} 0 R /Fit] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        string Text(string s, int x, int y, int size) => FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({s}) Tj ET ");
        for (var i = 0; i < sheets.Length; i++)
        {
            var content = new StringBuilder("36 36 2520 1656 re S ");
            content.Append(Text("SHEET TITLE", 2220, 240, 9) + Text(sheets[i].Title, 2220, 215, 16) + Text("SHEET NO.", 2220, 150, 9) + Text(sheets[i].Number, 2220, 80, 48));
            foreach (var (row, k) in (i == 0 ? index ?? sheets : []).Select((r, k) => (r, k)))
                content.Append(Text(row.Number, 200, 1450 - 30 * k, 14) + Text(row.Title, 320, 1450 - 30 * k, 14));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 2592 1728] /Resources << /Font << /F1 5 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return Write(objects, "");
    }

    /// <summary>A one-sheet PDF encrypted (RC4, 40 bits) with no password to open it; nothing in it is a string
    /// or stream, so nothing else needs encrypting.</summary>
    private static byte[] Encrypted()
    {
        byte[] pad = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A"), id = new byte[16];
        var key = MD5.HashData([.. pad, .. pad, .. BitConverter.GetBytes(-4), .. id])[..5];
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++) { j = (j + s[i] + key[i % 5]) & 255; (s[i], s[j]) = (s[j], s[i]); }
        var u = new byte[32];
        for (int k = 0, i = 0, j = 0; k < 32; k++) { i = (i + 1) & 255; j = (j + s[i]) & 255; (s[i], s[j]) = (s[j], s[i]); u[k] = (byte)(pad[k] ^ s[(s[i] + s[j]) & 255]); }
        return Write(["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] >>",
            $"<< /Filter /Standard /V 1 /R 2 /O <{Convert.ToHexString(pad)}> /U <{Convert.ToHexString(u)}> /P -4 >>"],
            $" /Encrypt 4 0 R /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>]");
    }

    private static byte[] Write(List<string> objects, string trailer)
    {
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (o, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(pdf.Length);
            pdf.Append(CultureInfo.InvariantCulture, $"{i + 1} 0 obj\n{o}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append(CultureInfo.InvariantCulture, $"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(CultureInfo.InvariantCulture, $"{offset:D10} 00000 n \n");
        pdf.Append(CultureInfo.InvariantCulture, $"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R{trailer} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
