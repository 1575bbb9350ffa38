using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Compare, overlay, revisions and slip sheets through the viewer page in the Linux
/// program's web view: two issues of a sheet (the newer with its wall moved and a note added),
/// called as the window calls the page and read by the window's own parsers.</summary>
public class ReviewPageTests
{
    private const int OldWall = 400, NewWall = 460;

    [Fact]
    public Task ComparedIssuesShowTheMovedWallAndTheNoteClouded() => Gui.Run(async () =>
    {
        using var viewer = await Review.OpenAsync(Sheet(NewWall, (700, 300, "NOTE: NEW DOOR")));
        var older = viewer.Serve(viewer.Write("older.pdf", Sheet(OldWall)));
        // Compare Documents, as RunCompareAsync runs it.
        var run = await viewer.CallAsync("""
            const R = window.allelin;
            const regions = await R.compare.diff(url, map, options);
            const ids = cloud ? R.compare.cloud(regions, style) : [];
            const last = R.compare.lastDiff();
            const seen = {};
            const pages = [];
            regions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });
            return { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };
            """, CompareSettings.Default.ToArgs(older, "older.pdf"));
        Assert.True(run.Ok, run.Error);
        var result = CompareResult.Parse(run.Value);
        Assert.Equal(("0", "3 changes on 1 sheet: 2 added, 1 removed.", 3, 1), (string.Join(",", result.Pages), result.Report, result.Clouds, result.Pairs));
        Assert.Equal(new CompareProgressMessage(1, 1, 3, false), CompareProgressMessage.Parse(viewer.Seen("compareProgress").Last()));
        Assert.True(CompareDocs.HasClouds((await viewer.ModelAsync()).OnPage(0)));
        await viewer.Page.Web.EvaluateJavascriptAsync("window.allelin.compare.removeClouds(); 0");
        Assert.False(CompareDocs.HasClouds((await viewer.ModelAsync()).Markups));

        // Compare With: the older issue laid over the sheet, then left.
        Assert.True((await viewer.CallAsync("await window.allelin.compare.open(url, page); return true;", new JsonObject { ["url"] = older, ["page"] = 0 })).Ok);
        Assert.Equal(new CompareState(true, older, 0, 1), CompareState.Parse(viewer.Seen("compare").Last()));
        await viewer.Page.Web.EvaluateJavascriptAsync("window.allelin.compare.close(); 0");
        Assert.False(CompareState.Parse(await viewer.NextAsync("compare")).Active);
    });

    [Fact]
    public Task OverlaidSheetsArePreviewedAndInsertedAfterTheFirst() => Gui.Run(async () =>
    {
        using var viewer = await Review.OpenAsync(Sheet(NewWall));
        var older = viewer.Write("older.pdf", Sheet(OldWall));
        var picked = OverlaySourcePicture.Parse((await viewer.CallAsync(OverlayPages.SourceImageBody,
            OverlayPages.SourceImageArgs(new JsonObject { ["page"] = 0, ["url"] = viewer.Serve(older) }, 612))).Value);
        Assert.Equal((612, 396, 1), (picked.Width, picked.Height, picked.PageCount));
        // The picture's top left corner is the sheet's (0, 792).
        Assert.Equal(new[] { 0d, 792d }, new[] { picked.Transform![4], picked.Transform[5] });

        var overlay = new OverlayModel([new OverlaySource(null, 0, OverlayModel.Colors[0]), new OverlaySource(older, 0, OverlayModel.Colors[1])], 1);
        var preview = OverlayPreview.Parse((await viewer.CallAsync(OverlayPages.PreviewBody, OverlayPages.RunArgs(overlay.ToSpec(viewer.Serve)))).Value)!;
        Assert.Equal(("Overlay of 1 and 1", "Aligned by the drawings' extents."), (preview.Label, preview.Note));
        Assert.NotNull(preview.Png);
        var run = await viewer.CallAsync(OverlayPages.RenderBody, OverlayPages.RunArgs(overlay.ToRunSpec(viewer.Serve, null)));
        Assert.True(run.Ok, run.Error);
        var inserted = PageOps.Parse(viewer.Seen("pages").Last());
        Assert.Equal(("overlay", "0,-1", 1), (inserted.Reason, string.Join(",", inserted.Order), inserted.Current));
    });

    [Fact]
    public Task RevisionsAreAddedTaggedReadFromTheTitleBlockAndKept() => Gui.Run(async () =>
    {
        using var viewer = await Review.OpenAsync(Sheet(NewWall, (900, 140, "NO."), (930, 140, "DESCRIPTION"), (1100, 140, "DATE"),
            (902, 128, "1"), (930, 128, "ISSUED FOR PERMIT"), (1096, 128, "2024-01-05"),
            (902, 116, "2"), (930, 116, "BULLETIN 1"), (1096, 116, "2024-03-12")));
        async Task<string> Script(string script) => (await viewer.Page.Web.EvaluateJavascriptAsync(script)).ToString()!;
        async Task<RevisionSchedule> Schedule() => RevisionSchedule.Parse(await Script(Revisions.ScheduleScript));

        Assert.Equal("1", await Script(Revisions.Run("addRevision", Revisions.Entry("", "2024-01-05", "Issued for permit"))));
        // A revision cloud drawn is tagged with the current revision.
        var cloud = new JsonObject { ["id"] = "7e0c000000000000000000000000c10d", ["type"] = "revcloud", ["page"] = 0, ["style"] = new JsonObject(),
            ["geometry"] = new JsonObject { ["points"] = JsonNode.Parse("[[500,300],[600,300],[600,400],[500,400]]") } };
        await viewer.Page.Web.EvaluateJavascriptAsync(Js.Call("applyOps", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = cloud })));
        Assert.Equal(("1", 1, true), ((await Schedule()).Rows[0].Number, (await Schedule()).Rows[0].Clouds, (await Schedule()).Rows[0].IsCurrent));
        Assert.Equal("2", await Script(Revisions.AddAndTagScript(["7e0c000000000000000000000000c10d"], Revisions.Entry("2", "", "Stair bulletin"))));
        await Script(Revisions.TagScript(["7e0c000000000000000000000000c10d"], Revisions.ShapePatch(1)));
        var tag = Revisions.Tag([(await viewer.ModelAsync()).Find("7e0c000000000000000000000000c10d")!])!;
        Assert.Equal(("2", 1), (Revisions.NumberOf(tag), Revisions.ShapeIndex(tag)));

        // Detect Revisions: the title block's table read; the first held already, the second held otherwise, renumbered and added.
        var found = DetectRevisions.Parse((await viewer.CallAsync("return await window.allelin.detectRevisions({});", new JsonObject())).Value);
        Assert.Equal(new[] { (false, "1"), (true, "2") }, found.Rows.Select(r => (r.Use, r.Number)));
        var rows = found.Rows.Select(r => r.Number == "2" ? DetectRevisions.Edited(r, DetectRevisions.NumberField, "3") : r).ToList();
        Assert.True((await viewer.CallAsync("return window.allelin.applyDetectedRevisions(o);", DetectRevisions.ApplyArgs(rows, found.Sheets, found.Rows))).Ok);

        var model = await viewer.ReopenAsync();
        Assert.Equal(new[] { ("1", 0), ("2", 0), ("3", 1) }, (await Schedule()).Rows.Select(r => (r.Number, r.Clouds)));
        Assert.Equal("3", Revisions.NumberOf((JsonObject)model.OnPage(0).Single()["revision"]!));
    });

    [Fact]
    public Task TheNewerIssueIsSlippedInUnderTheMarkups() => Gui.Run(async () =>
    {
        using var viewer = await Review.OpenAsync(Sheet(OldWall));
        var note = new JsonObject { ["id"] = "5e1b000000000000000000000000a001", ["type"] = "rect", ["page"] = 0, ["style"] = new JsonObject(),
            ["geometry"] = new JsonObject { ["rect"] = new JsonArray(100, 100, 200, 150) } };
        await viewer.Page.Web.EvaluateJavascriptAsync(Js.Call("applyOps", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = note })));
        var newer = viewer.Serve(viewer.Write("newer.pdf", Sheet(NewWall, (700, 300, "NOTE: NEW DOOR"))));
        var matched = await viewer.CallAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.matchSheets(url));",
            SlipScripts.Args(newer));
        var plan = SlipPlan.For(SheetMatch.Parse(matched.Value), "newer.pdf", 0, "", 1);
        Assert.Equal(SlipKind.CurrentSheet, plan.Kind);
        await viewer.Page.Web.EvaluateJavascriptAsync($"window.allelin.requestThumbnails([0], 159, {ThumbnailSizes.OptionsJson(72, 1)}); 0");
        var before = PageMessage.Str(await viewer.NextAsync("thumbnail"), "image");
        var slipped = await viewer.CallAsync("return await window.allelin.slipSheet(mapping);", new JsonObject { ["mapping"] = plan.Mapping });
        Assert.Equal(1, slipped.Value.GetInt32());
        Assert.Equal(1, PageMessage.Int(viewer.Seen("slipSheet").Single(), "count"));
        // The strip draws the slipped sheet again.
        var redrawn = viewer.Seen("thumbnail").Any() ? viewer.Seen("thumbnail").Last() : await viewer.NextAsync("thumbnail");
        Assert.NotEqual(before, PageMessage.Str(redrawn, "image"));

        var model = await viewer.ReopenAsync();
        Assert.Equal("[100,100,200,150]", model.OnPage(0).Single()["geometry"]!["rect"]!.ToJsonString());
        // The sheet is the newer issue's: compared with it, nothing changed.
        var same = await viewer.CallAsync("return await window.allelin.compare.diff(url, 'current', {});", new JsonObject { ["url"] = newer });
        Assert.Equal(0, same.Value.GetArrayLength());
    });

    /// <summary>A 17 x 11 in sheet: a border, a wall at <paramref name="wall"/> and texts in 10 pt Helvetica.</summary>
    private static byte[] Sheet(int wall, params (int X, int Y, string Text)[] texts)
    {
        var content = $"4 w 36 36 1152 720 re S {wall} 100 m {wall} 600 l S BT /F1 10 Tf "
            + string.Concat(texts.Select(t => $"1 0 0 1 {t.X} {t.Y} Tm ({t.Text}) Tj ")) + "ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        foreach (var (o, i) in objects.Select((o, i) => (o, i)))
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{o}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n").Append(string.Concat(offsets.Select(o => $"{o:D10} 00000 n \n")));
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The page with a one-sheet drawing open, called as the window calls it.</summary>
    private sealed class Review : IDisposable
    {
        public readonly Page Page = new();
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("allelin-review-");
        private readonly PageCalls _calls = new();
        private readonly List<string> _served = [];
        private readonly List<JsonElement> _seen = [];
        private string _url = "";

        public static async Task<Review> OpenAsync(byte[] drawing)
        {
            var viewer = new Review();
            viewer._url = viewer.Serve(viewer.Write("drawing.pdf", drawing));
            viewer.Page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await viewer.NextAsync("ready");
            await viewer.Page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(viewer._url)}); 0");
            await viewer.NextAsync("page");
            return viewer;
        }

        public string Write(string name, byte[] bytes)
        {
            var path = Path.Combine(_folder.FullName, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public string Serve(string path)
        {
            _served.Add(DocumentScheme.Register(path));
            return _served[^1];
        }

        /// <summary>The messages of a type the page posted since the last call.</summary>
        public IEnumerable<JsonElement> Seen(string type) => _seen.Where(m => PageMessage.Type(m) == type);

        public async Task<JsonElement> NextAsync(params string[] types)
        {
            while (true)
            {
                var message = JsonDocument.Parse(await Page.NextAsync()).RootElement;
                _seen.Add(message);
                if (types.Contains(PageMessage.Type(message))) return message;
            }
        }

        /// <summary>A page call as PageAsync makes it, answered through PageCalls.</summary>
        public async Task<PageCallResult> CallAsync(string body, JsonObject args)
        {
            _seen.Clear();
            var (id, answer) = _calls.Begin();
            await Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, SyncScripts.WebKitPost));
            while (!answer.IsCompleted) _calls.Complete(await NextAsync("shellAsync"));
            return await answer;
        }

        public async Task<DocumentModel> ModelAsync()
            => DocumentModel.Parse((await Page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);

        /// <summary>Saves, opens the file again, and answers its model.</summary>
        public async Task<DocumentModel> ReopenAsync()
        {
            await Page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
            Assert.Equal("saved", PageMessage.Type(await NextAsync("saved", "saveFailed")));
            await Page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(_url)}); 0");
            await NextAsync("page");
            return await ModelAsync();
        }

        public void Dispose()
        {
            foreach (var url in _served) DocumentScheme.Unregister(url);
            Page.Dispose();
            _folder.Delete(true);
        }
    }
}
