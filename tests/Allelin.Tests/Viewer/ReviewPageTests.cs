/*
 * Drives the viewer page in the web view through four review flows: comparing two issues of one
 * sheet, laying one over the other, numbering and detecting revisions, and slipping a newer issue
 * in under existing markups. The page's answers and posted messages are checked with the program's
 * own parsers. Each test builds the open sheet with Sheet, writes a second issue into the same
 * folder, and hands the page that issue's served URL as a script argument. Messages posted during
 * a call are gathered into a list and filtered by type with Of. The revision and slip tests end
 * with ReopenAsync, so their last assertions read what was saved to disk.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Compare, overlay, revisions and slip sheets through the viewer page in the Linux
/// program's web view: two issues of a sheet (the newer with its wall moved and a note added),
/// called as the window calls the page and read by the window's own parsers.</summary>
public class ReviewPageTests
{
    /// <summary>
    /// These are x positions in PDF points. The newer issue moves the vertical wall 60 points to
    /// the right, so a compare finds the line at 400 removed and the line at 460 added.
    /// </summary>
    private const int OldWall = 400, NewWall = 460;

    /// <summary>
    /// The open document is the newer issue, with the note text added. The older issue is the one
    /// compared against it.
    /// </summary>
    [Fact]
    public Task ComparedIssuesShowTheMovedWallAndTheNoteClouded() => ViewerDoc.With(Sheet(NewWall, (700, 300, "NOTE: NEW DOOR")), async viewer =>
    {
        // Write puts the bytes in the test folder, and Serve gives back a URL the page can fetch.
        // The compare and the overlay both take that URL.
        var older = viewer.Serve(viewer.Write("older.pdf", Sheet(OldWall)));
        // Compare Documents, as RunCompareAsync runs it.
        var seen = new List<JsonElement>();
        // Pages are gathered in first-seen order through the seen map, so a page with several
        // regions is listed once. seen.Add receives every message the page posts while the call
        // runs.
        var run = await viewer.CallAsync("""
            const R = window.allelin;
            const regions = await R.compare.diff(url, map, options);
            const ids = cloud ? R.compare.cloud(regions, style) : [];
            const last = R.compare.lastDiff();
            const seen = {};
            const pages = [];
            regions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });
            return { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };
            """, CompareSettings.Default.ToArgs(older, "older.pdf"), seen.Add);
        var result = CompareResult.Parse(run.Value);
        // There are three regions on page 0: the 460 wall and the note added, and the 400 wall
        // removed. That gives the report's 2 added and 1 removed, one cloud per region, and a
        // single sheet pair compared.
        Assert.Equal(("0", "3 changes on 1 sheet: 2 added, 1 removed.", 3, 1), (string.Join(",", result.Pages), result.Report, result.Clouds, result.Pairs));
        // The page may post several progress messages during one run, so only the last one is
        // checked.
        Assert.Equal(new CompareProgressMessage(1, 1, 3, false), CompareProgressMessage.Parse(Of(seen, "compareProgress").Last()));
        Assert.True(CompareDocs.HasClouds((await viewer.ModelAsync()).OnPage(0)));
        await viewer.Run("window.allelin.compare.removeClouds()");
        // The check covers the markups of every page, not just page 0, so a cloud left anywhere
        // would fail it.
        Assert.False(CompareDocs.HasClouds((await viewer.ModelAsync()).Markups));

        // Compare With: the older issue laid over the sheet, then left.
        seen.Clear();
        // The overlay's state is not returned by the call; it arrives in a posted compare message.
        await viewer.CallAsync("await window.allelin.compare.open(url, page); return true;", new JsonObject { ["url"] = older, ["page"] = 0 }, seen.Add);
        Assert.Equal(new CompareState(true, older, 0, 1), CompareState.Parse(Of(seen, "compare").Last()));
        await viewer.Run("window.allelin.compare.close()");
        // close posts a further compare message, and that later message must report the overlay as
        // inactive.
        Assert.False(CompareState.Parse(await viewer.WaitForAsync("compare")).Active);
    });

    [Fact]
    public Task OverlaidSheetsArePreviewedAndInsertedAfterTheFirst() => ViewerDoc.With(Sheet(NewWall), async viewer =>
    {
        var older = viewer.Write("older.pdf", Sheet(OldWall));
        // A source image is asked for at a width of 612. The 1224 x 792 sheet scales by 612 / 1224
        // = 0.5, so the image is 396 high, and the file has one page.
        var picked = OverlaySourcePicture.Parse((await viewer.PageAsync(OverlayPages.SourceImageBody,
            OverlayPages.SourceImageArgs(new JsonObject { ["page"] = 0, ["url"] = viewer.Serve(older) }, 612))).Value);
        Assert.Equal((612, 396, 1), (picked.Width, picked.Height, picked.PageCount));
        // The picture's top left corner is the sheet's (0, 792).
        Assert.Equal(new[] { 0d, 792d }, new[] { picked.Transform![4], picked.Transform[5] });

        // A null path stands for the open document. Each source takes a different entry of
        // OverlayModel.Colors, and both use page 0.
        var overlay = new OverlayModel([new OverlaySource(null, 0, OverlayModel.Colors[0]), new OverlaySource(older, 0, OverlayModel.Colors[1])], 1);
        // ToSpec is given Serve so the file paths in the model become URLs the page can load.
        var preview = OverlayPreview.Parse((await viewer.PageAsync(OverlayPages.PreviewBody, OverlayPages.RunArgs(overlay.ToSpec(viewer.Serve)))).Value)!;
        Assert.Equal(("Overlay of 1 and 1", "Aligned by the drawings' extents."), (preview.Label, preview.Note));
        Assert.NotNull(preview.Png);
        var seen = new List<JsonElement>();
        // Rendering does not return the new page. The result comes back as a pages message, which
        // is collected from seen.
        await viewer.CallAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(overlay.ToRunSpec(viewer.Serve, null)), seen.Add);
        var inserted = PageOps.Parse(Of(seen, "pages").Last());
        // The order keeps page 0 first and puts the inserted page, given as -1, after it. The
        // current page moves to index 1.
        Assert.Equal(("overlay", "0,-1", 1), (inserted.Reason, string.Join(",", inserted.Order), inserted.Current));
    });

    /// <summary>
    /// The open sheet's title block holds a revision table: a header row at y 140, with rows 1 and
    /// 2 below it at y 128 and y 116.
    /// </summary>
    [Fact]
    public Task RevisionsAreAddedTaggedReadFromTheTitleBlockAndKept() => ViewerDoc.With(Sheet(NewWall, (900, 140, "NO."), (930, 140, "DESCRIPTION"), (1100, 140, "DATE"),
        (902, 128, "1"), (930, 128, "ISSUED FOR PERMIT"), (1096, 128, "2024-01-05"),
        (902, 116, "2"), (930, 116, "BULLETIN 1"), (1096, 116, "2024-03-12")), async viewer =>
    {
        // This evaluates straight in the web view and turns the result into a string, for the
        // Revisions scripts that answer plain values.
        async Task<string> Script(string script) => (await viewer.Page.Web.EvaluateJavascriptAsync(script)).ToString()!;
        async Task<RevisionSchedule> Schedule() => RevisionSchedule.Parse(await Script(Revisions.ScheduleScript));

        // An entry with an empty number is given "1", as the sheet has no revision yet.
        Assert.Equal("1", await Script(Revisions.Run("addRevision", Revisions.Entry("", "2024-01-05", "Issued for permit"))));
        // A revision cloud drawn is tagged with the current revision.
        var cloud = new JsonObject { ["id"] = "7e0c000000000000000000000000c10d", ["type"] = "revcloud", ["page"] = 0, ["style"] = new JsonObject(),
            ["geometry"] = new JsonObject { ["points"] = JsonNode.Parse("[[500,300],[600,300],[600,400],[500,400]]") } };
        await viewer.Run(Js.Call("applyOps", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = cloud })));
        // Schedule re-reads the page on each call, so the three reads each see the state after the
        // cloud was put.
        Assert.Equal(("1", 1, true), ((await Schedule()).Rows[0].Number, (await Schedule()).Rows[0].Clouds, (await Schedule()).Rows[0].IsCurrent));
        // Adding revision 2 and tagging the cloud with it happen in one script, which answers the
        // new revision's number.
        Assert.Equal("2", await Script(Revisions.AddAndTagScript(["7e0c000000000000000000000000c10d"], Revisions.Entry("2", "", "Stair bulletin"))));
        await Script(Revisions.TagScript(["7e0c000000000000000000000000c10d"], Revisions.ShapePatch(1)));
        var tag = Revisions.Tag([(await viewer.ModelAsync()).Find("7e0c000000000000000000000000c10d")!])!;
        // The tag read back from the model carries revision 2 and the shape index set by
        // ShapePatch(1).
        Assert.Equal(("2", 1), (Revisions.NumberOf(tag), Revisions.ShapeIndex(tag)));

        // Detect Revisions: the title block's table read; the first held already, the second held otherwise, renumbered and added.
        var found = DetectRevisions.Parse((await viewer.PageAsync("return await window.allelin.detectRevisions({});", new JsonObject())).Value);
        // Row 1 of the table is left unused because revision 1 is already in the schedule. Row 2
        // is offered for use.
        Assert.Equal(new[] { (false, "1"), (true, "2") }, found.Rows.Select(r => (r.Use, r.Number)));
        // The detected revision 2 is renumbered to 3, so it does not clash with the revision 2
        // already added. The other rows pass through unchanged.
        var rows = found.Rows.Select(r => r.Number == "2" ? DetectRevisions.Edited(r, DetectRevisions.NumberField, "3") : r).ToList();
        // ApplyArgs is given both the edited rows and the rows as detected.
        await viewer.CallAsync("return window.allelin.applyDetectedRevisions(o);", DetectRevisions.ApplyArgs(rows, found.Sheets, found.Rows));

        var model = await ReopenAsync(viewer);
        // After reopening there are three revisions. Only revision 3 counts the cloud; revisions 1
        // and 2 count none.
        Assert.Equal(new[] { ("1", 0), ("2", 0), ("3", 1) }, (await Schedule()).Rows.Select(r => (r.Number, r.Clouds)));
        // Single holds because page 0 has only the one cloud; the cloud's own revision field must
        // read 3.
        Assert.Equal("3", Revisions.NumberOf((JsonObject)model.OnPage(0).Single()["revision"]!));
    });

    [Fact]
    public Task TheNewerIssueIsSlippedInUnderTheMarkups() => ViewerDoc.With(Sheet(OldWall), async viewer =>
    {
        var note = new JsonObject { ["id"] = "5e1b000000000000000000000000a001", ["type"] = "rect", ["page"] = 0, ["style"] = new JsonObject(),
            ["geometry"] = new JsonObject { ["rect"] = new JsonArray(100, 100, 200, 150) } };
        // This rectangle markup must survive the slip unchanged.
        await viewer.Run(Js.Call("applyOps", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = note })));
        var newer = viewer.Serve(viewer.Write("newer.pdf", Sheet(NewWall, (700, 300, "NOTE: NEW DOOR"))));
        // ensureLabels is awaited only when the page defines it. matchSheets answers a JSON
        // string, which is parsed in the page before it is returned.
        var matched = await viewer.PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.matchSheets(url));",
            SlipScripts.Args(newer));
        var plan = SlipPlan.For(SheetMatch.Parse(matched.Value), "newer.pdf", 0, "", 1);
        Assert.Equal(SlipKind.CurrentSheet, plan.Kind);
        // A thumbnail of page 0 is taken before the slip, so the redrawn thumbnail can be compared
        // with it.
        await viewer.Run($"window.allelin.requestThumbnails([0], 159, {ThumbnailSizes.OptionsJson(72, 1)})");
        var before = PageMessage.Str(await viewer.WaitForAsync("thumbnail"), "image");
        var seen = new List<JsonElement>();
        var slipped = await viewer.PageAsync("return await window.allelin.slipSheet(mapping);", new JsonObject { ["mapping"] = plan.Mapping }, seen.Add);
        Assert.Equal(1, slipped.Value.GetInt32());
        // The slipSheet message reports the same count of one sheet as the return value.
        Assert.Equal(1, PageMessage.Int(Of(seen, "slipSheet").Single(), "count"));
        // The strip draws the slipped sheet again.
        var redrawn = Of(seen, "thumbnail").Any() ? Of(seen, "thumbnail").Last() : await viewer.WaitForAsync("thumbnail");
        // The new thumbnail may be posted during the slip call or only after it. The collected
        // messages are checked first, and the test waits only if none arrived.
        Assert.NotEqual(before, PageMessage.Str(redrawn, "image"));

        var model = await ReopenAsync(viewer);
        // The rectangle keeps its exact coordinates through the slip, the save and the reopen.
        Assert.Equal("[100,100,200,150]", model.OnPage(0).Single()["geometry"]!["rect"]!.ToJsonString());
        // The sheet is the newer issue's: compared with it, nothing changed.
        var same = await viewer.PageAsync("return await window.allelin.compare.diff(url, 'current', {});", new JsonObject { ["url"] = newer });
        // An empty array from the diff means the current page now matches the newer issue.
        Assert.Equal(0, same.Value.GetArrayLength());
    });

    /// <summary>A 17 x 11 in sheet: a border, a wall at <paramref name="wall"/> and texts in 10 pt Helvetica.</summary>
    private static byte[] Sheet(int wall, params (int X, int Y, string Text)[] texts)
    {
        // The border is drawn 4 points wide, 36 points in from each edge of the 1224 x 792 page.
        // The wall runs from y 100 to y 600 at x = wall, and each text is placed by its own
        // absolute Tm matrix.
        var content = $"4 w 36 36 1152 720 re S {wall} 100 m {wall} 600 l S BT /F1 10 Tf "
            + string.Concat(texts.Select(t => $"1 0 0 1 {t.X} {t.Y} Tm ({t.Text}) Tj ")) + "ET";
        // The references assume the list's order gives the objects numbers 1 to 5. /Length counts
        // characters, which equals bytes for this ASCII content.
        return TestPdf.Write([
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ]);
    }

    /// <summary>The messages of a type the page posted during a call.</summary>
    private static IEnumerable<JsonElement> Of(List<JsonElement> seen, string type) => seen.Where(m => PageMessage.Type(m) == type);

    /// <summary>Saves, opens the file again, and answers its model.</summary>
    private static async Task<DocumentModel> ReopenAsync(ViewerDoc viewer)
    {
        await viewer.Run("window.allelin.save()");
        // saveFailed is waited for as well, so a failed save fails this assertion instead of
        // leaving the wait unanswered.
        Assert.Equal("saved", PageMessage.Type(await viewer.WaitForAsync("saved", "saveFailed")));
        // The same URL is opened again, so the model returned is read back from the saved file.
        await viewer.OpenAsync(viewer.Url);
        return await viewer.ModelAsync();
    }
}
