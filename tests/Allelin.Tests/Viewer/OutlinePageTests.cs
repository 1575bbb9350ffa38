/*
 * Drives the viewer page's bookmarks, sheet labels, drawing-index import, sheet matching,
 * printing, recovery and encrypted-file handling. It runs window.allelin scripts against generated
 * PDFs and reads back the messages the page posts. Each test goes through WithDocument, which
 * opens the bytes as set.pdf and waits for the first markups message. The documents come from Pdf,
 * which writes 36 x 24 in sheets with title blocks, an index on the first sheet and one bookmark
 * to the last sheet, or from Encrypted. Most tests save, reopen s.Url and check the reread state,
 * so what was written to the file is what gets tested.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's bookmarks, sheet names, printing and recovery in the Linux program's web
/// view, called as the window calls them and read by its own readers.</summary>
public class OutlinePageTests
{
    /// <summary>
    /// The three sheets most tests use, as (number, title); Pdf prints each pair in its sheet's
    /// title block, and also as the first sheet's index rows when no index is given.
    /// </summary>
    private static readonly (string, string)[] Sheets = [("G-001", "COVER SHEET"), ("A-101", "GROUND FLOOR PLAN"), ("A-201", "ELEVATIONS")];

    [Fact]
    public Task BookmarksComeFromTheOutlineAreAddedAndSavedIntoTheFile() => WithDocument(Pdf(Sheets), async s =>
    {
        // Pdf's outline holds one item, Elevations, whose destination is the last page, so the
        // tree starts as one row on page index 2.
        var tree = OutlineTree.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal([("Elevations", (int?)2)], tree.Rows().Select(r => (r.Title, r.Page)));

        // Taken before any navigation, so the bookmark is for the current page, index 0; it reads
        // back after saving as Page 1.
        var here = BookmarkText.ItemFrom(await s.PageAsync("return JSON.parse(window.allelin.bookmarkHere());", []));
        await s.Run("window.allelin.applyOps([{ op: 'put', markup: { id: 'm1', type: 'rect', page: 1, contents: 'Check the door', geometry: { rect: [100, 600, 300, 700] } } }])");
        await s.WaitForAsync("markups");
        // The markup is on page 1, so the bookmark made from it takes its contents as title and
        // page 1 as destination.
        var mark = BookmarkText.ItemFrom(await s.PageAsync("return JSON.parse(window.allelin.bookmarkForMarkup(id));", BookmarkText.MarkupArgs("m1")));
        var labelled = BookmarkText.ItemsFrom(await s.PageAsync("return JSON.parse(window.allelin.sheetBookmarks());", []));
        Assert.Equal((0, "Check the door", 1), (PageTools.Int(here!["page"], -1), PageTools.Str(mark!["title"]), PageTools.Int(mark["page"], -1)));
        // No sheet labels are set yet, so the labelled bookmarks fall back to Page 1 to Page 3.
        Assert.Equal(["Page 1", "Page 2", "Page 3"], labelled.Select(i => PageTools.Str(i["title"])));
        // The page-0 bookmark goes under the Elevations root as its child, and the markup bookmark
        // goes in at the top level with no anchor; this gives the depths 0, 1, 0 read back at the
        // end.
        tree.Insert(here, tree.Roots[0], child: true);
        tree.Insert(mark, null, child: false);
        await s.Run($"window.allelin.setOutline({tree.ToJson().ToJsonString()})");
        // The "is var" pattern always matches; it only names the parsed message so Reason and
        // Dirty compare as one tuple, showing that setting the outline counts as an unsaved edit.
        Assert.Equal(("outline", true), PageMessage.Markups(await s.WaitForAsync("markups")) is var edit ? (edit.Reason, edit.Dirty) : default);

        await s.Run($"window.allelin.goToOutline({mark.ToJsonString()})");
        Assert.Equal(1, PageMessage.Page(await s.WaitForAsync("page")).Index);
        await s.Run("window.allelin.save()");
        // Waiting on both types lets a failed save end the wait as "saveFailed" and fail the
        // assertion instead of timing out.
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        // Reopening the same URL rereads the saved file, so the tree below comes from the written
        // outline.
        await s.OpenAsync(s.Url, "markups");
        var saved = OutlineTree.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal([("Elevations", 0), ("Page 1", 1), ("Check the door", 0)], saved.All().Select(n => (n.Title, n.Depth)));
    });

    [Fact]
    public Task SheetNumbersAndTitlesAreReadFromTheTitleBlocksAndSavedAsPageLabels() => WithDocument(Pdf(Sheets), async s =>
    {
        var detect = DetectResult.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.detectSheetNumbers());"));
        Assert.Equal(new DetectResult(3, 0, 0), detect);
        Assert.Equal(["G-001", "A-101", "A-201"], SheetNaming.ParseLabels(await s.NextAsync("sheetLabels")).Labels.Values);
        // Titles are detected in a second call; only the sheetLabels message it posts is read, not
        // its return value.
        await s.ValueAsync("await window.allelin.detectSheetLabels(); return 0;");
        Assert.Equal("ELEVATIONS", SheetNaming.ParseLabels(await s.NextAsync("sheetLabels")).Titles![2]);

        // SheetRef(null, 2) names the third sheet by index, so only its label changes, from A-201
        // to A-202.
        await s.Run($"window.allelin.setPageLabel({PageOps.SheetRef(null, 2).ToJsonString()}, 'A-202')");
        Assert.Equal("A-202", SheetNaming.ParseLabels(await s.NextAsync("sheetLabels")).Labels[2]);
        await s.Run("window.allelin.save()");
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        await s.OpenAsync(s.Url, "markups");
        var model = await s.ModelAsync();
        Assert.Equal(["G-001", "A-101", "A-202"], Enumerable.Range(0, 3).Select(model.LabelFor));
    });

    [Fact]
    public Task TheDrawingIndexIsReadAndAppliedRenumberingRetitlingAndReorderingTheSheets() =>
        WithDocument(Pdf([("G-001", "COVER"), ("A-201", "ELEVATIONS"), ("A-101", "PLAN")], [("G-001", "COVER SHEET"), ("A-101", "GROUND FLOOR PLAN"), ("A-201", "ELEVATIONS")]), async s =>
    {
        // Sheet numbers are detected first so that the model read next carries the labels that
        // DocumentSheets hands to the index step.
        await s.ValueAsync("return JSON.parse(await window.allelin.detectSheetNumbers());");
        var model = await s.ModelAsync();
        var sheets = SheetIndexBatch.DocumentSheets(model, "set.pdf", 3).ToList();
        var detected = SheetIndexModel.ParseDetected(await s.ValueAsync(
            "return JSON.parse(await window.allelin.sheetIndex.detect({ sheets }));", SheetIndexBatch.DetectArgs(sheets)), sheets);
        Assert.Equal(0, detected.Page);
        // The index rows match pages 0, 2 and 1: the A-101 row matches the third page and the
        // A-201 row the second.
        Assert.Equal([[0], [2], [1]], detected.Rows.Select(r => r.Match));

        // A bookmark to page 2, the A-101 sheet, so the test can see it move with that sheet.
        await s.Run("window.allelin.setOutline([{ title: 'Plan', page: 2, children: [] }])");
        var outcome = SheetIndexModel.Plan(detected.Rows, sheets, set: false);
        var seen = new List<JsonElement>();
        // seen collects every message posted during the apply call; Last picks the final pages and
        // sheetLabels messages from it.
        SheetIndexBatch.ReadApplied(await s.ValueAsync("return JSON.parse(await window.allelin.sheetIndex.apply(o));",
            SheetIndexBatch.ApplyArgs(detected.Rows, sheets, titles: true, reorder: true), seen.Add), null, outcome);
        Assert.Equal((0, 3), (outcome.Renumbered, outcome.Retitled));
        // The order [0, 2, 1] puts A-101 second, which is why the labels read G-001, A-101, A-201
        // and the bookmark now points at page 1.
        Assert.Equal([0, 2, 1], PageOps.Parse(Last(seen, "pages")).Order);
        var titles = SheetNaming.ParseLabels(Last(seen, "sheetLabels"));
        Assert.Equal(["G-001", "A-101", "A-201"], titles.Labels.Values);
        Assert.Equal("GROUND FLOOR PLAN", titles.Titles![1]);
        var outline = OutlineTree.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.outlineTree());"));
        Assert.Equal(1, outline.Rows().Single().Page);

        // Edit > Undo puts the sheets back, and the bookmark as edited before with them.
        await s.Run("window.allelin.undo()");
        Assert.Equal("undo", PageOps.Parse(await s.WaitForAsync("pages")).Reason);
        outline = OutlineTree.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.outlineTree());"));
        // Undo restores the sheet order, so the bookmark is back on page 2.
        Assert.Equal(("Plan", (int?)2), outline.Rows().Select(r => (r.Title, r.Page)).Single());
        // The titles the index gave are kept in the file.
        await s.Run("window.allelin.save()");
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        await s.OpenAsync(s.Url, "markups");
        model = await s.ModelAsync();
        // Page 2 is the A-101 sheet again after undo, and it keeps the index's title through save
        // and reopen.
        Assert.Equal("GROUND FLOOR PLAN", model.TitleFor(2));
    });

    [Fact]
    public Task TheNewerIssuesSheetsAreMatchedByTheirNumbers() => WithDocument(Pdf(Sheets), async s =>
    {
        // The newer issue holds only A-201 then A-101 and has no index; it is written to the test
        // folder and served so the page can fetch it by URL.
        var url = s.Serve(s.Write("newer.pdf", Pdf([("A-201", "ELEVATIONS"), ("A-101", "GROUND FLOOR PLAN")], [])));
        var match = SheetMatch.Parse(await s.ValueAsync("return JSON.parse(await window.allelin.matchSheets(url));", SlipScripts.Args(url)));
        // Each match reads (newer page, current page, number): A-201 on newer page 0 is current
        // page 2, and A-101 on newer page 1 is current page 1.
        Assert.Equal([(0, 2, "A-201"), (1, 1, "A-101")], match.Matches);
        Assert.Equal(SlipKind.Matched, SlipPlan.For(match, "newer.pdf", 0, "", 3).Kind);
    });

    [Fact]
    public Task PrintsACopyThroughTheDocumentSchemeWithItsPreviewAndPagePictures() => WithDocument(Pdf(Sheets), async s =>
    {
        // All three sheets on letter paper, which the preview reports as 612 by 792 points, 8.5 by
        // 11 in at 72 points per inch.
        var print = new PrintModel(new PrintContext { SheetCount = 3 }, _ => new PrintChoices { Sheets = PrintSheets.All, Paper = "letter" }, null, null);
        string? copy = null;
        // Keeps only print copies written for this document, moved aside as the event arrives; the
        // moved path is the one registered and deleted later.
        void Written(string from, PutKind kind, string path) { if (from == s.Url && kind == PutKind.Print) copy = PrintComposer.MoveAside(path); }
        DocumentScheme.CopyWritten += Written;
        try
        {
            var preview = PrintPageImage.Parse(await s.ValueAsync("return await window.allelin.printPreview(options, maxPx);", PrintPreview.Args(print.PreviewOptions()!, 600)));
            Assert.Equal((612d, 792d), (preview!.PaperWidth, preview.PaperHeight));
            // The copy opened beside the document leaves all its sheets to be shown.
            Assert.Equal(2, (await s.ValueAsync("await window.allelin.goTo(2); return window.allelin.state.pageIndex;")).GetInt32());
            await s.ValueAsync("return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(print.PageOptions(print.Sheets()!)));
            Assert.Null(PrintText.ProgressText(await s.ValueAsync("return window.allelin.printProgress();")));
            var copyUrl = DocumentScheme.Register(copy!);
            // Renders a 120 by 50 tile of page 2 of the copy at 72 dpi; the copy has all three
            // pages, and its PNG header gives 120 * 50 = 6000 pixels.
            var tile = OcrImage.Parse(await s.ValueAsync("return await window.allelin.printPageImage(url, index, options)", OcrScripts.RenderArgs(copyUrl, 2, new OcrTile(300, 400, 120, 50), 72)));
            DocumentScheme.Unregister(copyUrl);
            Assert.Equal((3, 120 * 50), (tile!.Pages, Png(tile.Png)));

            // With the document's own URL unregistered, the next export cannot fetch it, and the
            // page posts printFailed with status 404.
            DocumentScheme.Unregister(s.Url);
            await s.ValueAsync("return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(print.PageOptions([0])));
            Assert.Equal(404, PageMessage.Int(await s.NextAsync("printFailed"), "status"));
        }
        finally
        {
            // Done in finally, so a failing assertion leaves no handler on the static event and no
            // copy on disk.
            DocumentScheme.CopyWritten -= Written;
            PrintComposer.TryDelete(copy);
        }
    });

    [Fact]
    public Task TheAutosavedCopyOpensAsUnsavedChangesWhenItIsTheOneOffered() => WithDocument(Pdf(Sheets), async s =>
    {
        // The draft has only two sheets, so a page count of 2 later shows the copy was read and
        // not the three-sheet original.
        var copy = s.Write("draft.pdf", Pdf(Sheets.Take(2).ToArray()));
        var url = DocumentScheme.RegisterRecovered(Path.Combine(s.Folder.FullName, "drawing.pdf"), copy);
        try
        {
            await s.Run($"window.allelin.open({JsonSerializer.Serialize(url)}, {{ recovered: true }})");
            var load = PageMessage.Markups(await s.WaitForAsync("markups"));
            // A recovered open reports its load as dirty, so the copy shows as unsaved changes.
            Assert.Equal(("load", true), (load.Reason, load.Dirty));
            const string recover = "return await window.allelin.openForRecovery(path, title, checkPath || undefined, checksum);";
            // Only the checksum differs between the two calls; the script turns the empty
            // checkPath into undefined.
            JsonObject Args(string code) => new() { ["path"] = url, ["title"] = "", ["checkPath"] = "", ["checksum"] = code };
            var seen = new List<JsonElement>();
            Assert.True((await s.PageAsync(recover, Args(RecoveryCheckCode.Of(copy)), seen.Add)).Ok);
            Assert.Equal(2, PageMessage.Page(Last(seen, "page")).Count);
            // Any code other than the copy's fails the check, and the call reports not Ok.
            Assert.False((await s.PageAsync(recover, Args(new string('0', 64)))).Ok);
            // The program's catch then tells the page, which shows it as an open that failed.
            await s.Run("window.allelin.openEditedCheckFailed('Allelin could not read the unsaved copy')");
            Assert.Equal("Allelin could not read the unsaved copy", PageMessage.OpenFailed(await s.NextAsync("openFailed")));
        }
        finally
        {
            DocumentScheme.Unregister(url);
        }
    });

    [Fact]
    public Task AnEncryptedPdfOpensSaysItIsProtectedAndStillPrints() => WithDocument(Encrypted(), async s =>
    {
        await s.Run($"window.allelin.open({JsonSerializer.Serialize(s.Url)})");
        Assert.Contains("encrypted", SaveMessages.Protected(await s.WaitForAsync("protected")));
        string? copy = null;
        void Written(string from, PutKind kind, string path) { if (from == s.Url && kind == PutKind.Print) copy = path; }
        DocumentScheme.CopyWritten += Written;
        try
        {
            // With raster 72 the encrypted document still yields a print copy whose first five
            // bytes are the PDF header.
            await s.ValueAsync("return await window.allelin.exportForPrint(options);", PrintText.ComposeArgs(new JsonObject { ["raster"] = 72 }));
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(copy!), 0, 5));
        }
        finally
        {
            DocumentScheme.CopyWritten -= Written;
            PrintComposer.TryDelete(copy);
        }
    });

    /// <summary>The pixels of a PNG (its header's width times height).</summary>
    private static int Png(byte[] png) => ((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]) * ((png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);

    /// <summary>The last message of a type the page posted during a call.</summary>
    private static JsonElement Last(List<JsonElement> seen, string type) => seen.Last(m => PageMessage.Type(m) == type);

    /// <summary>The page with a document of these bytes open as set.pdf (its first messages read).</summary>
    private static Task WithDocument(byte[] pdf, Func<ViewerDoc, Task> test) => ViewerDoc.With(pdf, test, "markups", "set.pdf");

    /// <summary>A set of 36 x 24 in sheets, each with its title block at the bottom right (its title and number
    /// under their labels); the first lists the index's rows (the sheets, unless given); an outline with one
    /// bookmark, to the last sheet.</summary>
    private static byte[] Pdf((string Number, string Title)[] sheets, (string Number, string Title)[]? index = null)
    {
        // Objects are numbered by their place in the list, starting at 1: catalog 1, page tree 2,
        // outline root 3, its item 4, font 5, then page 6 + 2i and contents 7 + 2i for sheet i.
        // With three sheets the pages are 6, 8 and 10, and the bookmark's destination 4 + 2 * 3 =
        // 10 is the last.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R /Outlines 3 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(" ", sheets.Select((_, i) => $"{6 + 2 * i} 0 R"))}] /Count {sheets.Length} >>",
            "<< /Type /Outlines /First 4 0 R /Last 4 0 R /Count 1 >>",
            $"<< /Title (Elevations) /Parent 3 0 R /Dest [{4 + 2 * sheets.Length} 0 R /Fit] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        // Invariant formatting writes the numbers the same way under any culture.
        string Text(string s, int x, int y, int size) => FormattableString.Invariant($"BT /F1 {size} Tf {x} {y} Td ({s}) Tj ET ");
        for (var i = 0; i < sheets.Length; i++)
        {
            // A border 36 pt in from the edges of the 2592 by 1728 pt page, which is 36 by 24 in.
            var content = new StringBuilder("36 36 2520 1656 re S ");
            // The title block at x 2220: each label sits above its value, with the number in 48 pt
            // lowest on the sheet.
            content.Append(Text("SHEET TITLE", 2220, 240, 9) + Text(sheets[i].Title, 2220, 215, 16) + Text("SHEET NO.", 2220, 150, 9) + Text(sheets[i].Number, 2220, 80, 48));
            // Only the first sheet gets index rows, taken from index or else from the sheets
            // themselves. Rows start at y 1450 and step down 30 pt, with the number at x 200 and
            // the title at x 320.
            foreach (var (row, k) in (i == 0 ? index ?? sheets : []).Select((r, k) => (r, k)))
                content.Append(Text(row.Number, 200, 1450 - 30 * k, 14) + Text(row.Title, 320, 1450 - 30 * k, 14));
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 2592 1728] /Resources << /Font << /F1 5 0 R >> >> /Contents {7 + 2 * i} 0 R >>");
            // Length counts characters, which matches the bytes because the texts used here are
            // ASCII.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        return TestPdf.Write(objects);
    }

    /// <summary>A one-sheet PDF encrypted (RC4, 40 bits) with no password to open it; nothing in it is a string
    /// or stream, so nothing else needs encrypting.</summary>
    private static byte[] Encrypted()
    {
        // pad serves as the padded empty password and is also written as /O; id is the 16-byte
        // file ID, written twice in the trailer.
        byte[] pad = Convert.FromHexString("28BF4E5E4E758A4164004E56FFFA01082E2E00B6D0683E802F0CA9FE6453697A"), id = new byte[16];
        // The key hashes the padded password, the /O bytes (pad again), /P as four bytes from
        // BitConverter and the ID, then keeps the first 5 bytes for a 40-bit key.
        var key = MD5.HashData([.. pad, .. pad, .. BitConverter.GetBytes(-4), .. id])[..5];
        var s = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
        for (int i = 0, j = 0; i < 256; i++) { j = (j + s[i] + key[i % 5]) & 255; (s[i], s[j]) = (s[j], s[i]); }
        var u = new byte[32];
        // The RC4 keystream XORed with pad gives the 32-byte /U that a reader checks the empty
        // password against.
        for (int k = 0, i = 0, j = 0; k < 32; k++) { i = (i + 1) & 255; j = (j + s[i]) & 255; (s[i], s[j]) = (s[j], s[i]); u[k] = (byte)(pad[k] ^ s[(s[i] + s[j]) & 255]); }
        // Object 4 is the encryption dictionary; the trailer text refers to it and repeats the ID
        // that went into the key.
        return TestPdf.Write(["<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] >>",
            $"<< /Filter /Standard /V 1 /R 2 /O <{Convert.ToHexString(pad)}> /U <{Convert.ToHexString(u)}> /P -4 >>"],
            $" /Encrypt 4 0 R /ID [<{Convert.ToHexString(id)}> <{Convert.ToHexString(id)}>]");
    }
}
