using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's stamps, stencils, drafting aids and perspective guides, in the Linux
/// program's web view, called with the program's own scripts and read with its own parsers.</summary>
public class StencilsPageTests
{
    [Fact]
    public Task TheLibraryListsStampsAndUpdateFieldsFillsThemAgain() => Sheet.Run(async s =>
    {
        Stamps.SetLibrary(await s.Text("window.allelin.stampLibrary()"));
        Assert.Equal("APPROVED", Stamps.Library[0].Name);
        Assert.All(Stamps.Library, p => Assert.Equal("stamp", p.ToolName));

        var stamp = JsonNode.Parse("""{ "id": "s1", "type": "stamp", "page": 0, "geometry": { "rect": [100, 100, 200, 140] }, "stamp": { "title": "CHECKED", "subtitle": "by {author}", "fields": ["page"] } }""")!.AsObject();
        await s.Run("window.allelin.setAuthor('Ada'); " + Js.Call("applyEdits", new JsonArray(Markup.Put(stamp, DateTimeOffset.Now))));
        await s.Select("s1");
        await s.Run("window.allelin.restamp()");
        var placed = (await s.Model()).Markups.Single();
        Assert.True(Stamps.CanRestamp(Stamps.Template(placed)!, true));
        Assert.Equal("CHECKED\nby Ada\nPage: 1", Markup.Contents(placed));
    });

    [Fact]
    public Task AStampIsPlacedFromItsToolEntryAndItsFieldsFilledAgain() => Sheet.Run(async s =>
    {
        var checkedStamp = Stamps.NewEntry("CHECKED", "by {author}", ["page"], "box", "#1565C0")!;
        await s.Run("window.allelin.setAuthor('Ada'); " + checkedStamp.ApplyScript());
        await s.Click(0.5, 0.5);
        var placed = (await s.Model()).Markups.Single();
        Assert.Equal(("stamp", "CHECKED\nby Ada\nPage: 1"), (Markup.Type(placed), Markup.Contents(placed)));
        Assert.True(Stamps.CanRestamp(Stamps.Template(placed)!, true));
        await s.Run("window.allelin.setAuthor('Grace'); " + Js.Call("select", new JsonArray(Markup.Id(placed))) + "; window.allelin.restamp()");
        Assert.Equal("CHECKED\nby Grace\nPage: 1", Markup.Contents((await s.Model()).Markups.Single()));
    });

    [Fact]
    public Task APageOfAPdfBecomesAStamp() => Sheet.Run(async s =>
    {
        var path = Path.Combine(s.Folder, "details.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(2));
        var url = DocumentScheme.Register(path);
        try
        {
            var answer = await s.Async("return await window.allelin.pdfStampEntry(url, options)", Stamps.PdfArgs(url, 2, "Details"));
            Assert.True(answer.Ok, answer.Error);
            var made = Stamps.ParsePdfStamp(answer.Value)!;
            Assert.Equal((2, 2, "Details"), (made.Page, made.PageCount, made.Entry.Name));
            Assert.True(Stamps.IsPdf(made.Entry) && Stamps.IsPicture(made.Entry));
            Assert.Equal(0x89, made.Picture![0]);
        }
        finally { DocumentScheme.Unregister(url); }
    });

    [Fact]
    public Task PlacedPictureAndPdfStampsAndAStencilAreSavedAsAnnotationsAndOpenAgain() => Sheet.Run(async s =>
    {
        var path = Path.Combine(s.Folder, "details.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(1));
        var url = DocumentScheme.Register(path);
        try
        {
            var made = Stamps.ParsePdfStamp((await s.Async("return await window.allelin.pdfStampEntry(url, options)", Stamps.PdfArgs(url, 1, "Details"))).Value)!;
            var post = ToolPreset.Parse("""{ "type": "stencil", "name": "Post", "preset": { "art": "M0 0 H100 V100 H0 Z", "size": [100, 100] } }""")!;
            foreach (var (entry, x) in new[] { (Stamps.PictureEntry("Logo", made.Picture!, 1.5)!, 0.25), (made.Entry, 0.5), (post, 0.75) })
            {
                await s.Run(entry.ApplyScript());
                await s.Click(x, 0.5);
            }
            var placed = (await s.Model()).Markups;
            await s.Run("window.allelin.save()");
            Assert.Equal("saved", PageMessage.Type(await s.Next("saved", "saveFailed")));
            await s.Run("window.allelin.open(window.allelin.state.url)");
            await s.Next("markups");
            Assert.Equal(placed.Select(m => m.ToJsonString()), (await s.Model()).Markups.Select(m => m.ToJsonString()));
            var annots = await s.Async("return (await (await window.allelin.state.doc.getPage(1)).getAnnotations()).map(a => a.subtype).join()", new JsonObject());
            Assert.Equal("Stamp,Stamp,Ink", annots.Value.GetString());
        }
        finally { DocumentScheme.Unregister(url); }
    });

    [Fact]
    public Task ThePickerTellsTheStencilChosenWithItsRecentAndHand() => Sheet.Run(async s =>
    {
        await s.Run(string.Join("; ", Stencils.SetRecentScript(["lib:Window"]), Stencils.SetHandScript(true), Stencils.ShowPickerScript));
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Doors & Windows').click(); " +
            "document.querySelector('.stencil-picker [data-key=\"lib:Single Door\"]').click()");
        var chosen = Stencils.Parse(await s.Next("stencil"))!;
        Assert.Equal(("Single Door", "Doors & Windows", true), (chosen.Name, chosen.Category, chosen.Hand));
        Assert.Equal(["lib:Single Door", "lib:Window"], chosen.Recent);
        Assert.Equal(0x89, Stencils.ThumbBytes(chosen.Thumb)![0]);
        // Chosen, the picker is out of the way.
        Assert.Equal("0", await s.Text("String(document.querySelector('.stencil-picker').getClientRects().length)"));
    });

    [Fact]
    public Task AStencilIsPlacedAtItsRealSizeAndDrawnByHand() => Sheet.Run(async s =>
    {
        await s.Run(Js.Call("setTool", "stencil", new JsonObject { ["sticky"] = false }) + "; " + Stencils.ShowPickerScript);
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Doors & Windows').click(); " +
            "document.querySelector('.stencil-picker [data-key=\"lib:Single Door\"]').click()");
        await s.Click(0.5, 0.5);
        var placed = (await s.Model()).Markups.Single();
        // 900 mm at the default scale, 1/4" = 1'-0".
        Assert.Equal("2.95 × 2.95 ft", Stencils.RealSize(placed));
        Assert.Equal(new Stencils.HandState(true, 1, 0, true), Stencils.PlacedHand([placed]));
        await s.Run(Stencils.SetPlacedHandScript(true, [Markup.Id(placed)]));
        Assert.True(Stencils.PlacedHand((await s.Model()).Markups).All);
    });

    [Fact]
    public Task TheSelectionBecomesAStencilForMyStencils() => Sheet.Run(async s =>
    {
        var rect = JsonNode.Parse("""{ "id": "r1", "type": "rect", "page": 0, "style": { "stroke": "#00FF00", "width": 2 }, "geometry": { "rect": [100, 100, 154, 127] } }""")!.AsObject();
        await s.Run(Js.Call("applyEdits", new JsonArray(Markup.Put(rect, DateTimeOffset.Now))));
        await s.Select("r1");
        var (error, entry) = Stencils.ParseSaved(await s.Text(Stencils.FromSelectionExpression("Post")), "Post");
        Assert.Null(error);
        var saved = ToolPreset.Parse(entry)!;
        Assert.Equal(("stencil", "Post", Stencils.MySet), (saved.ToolName, saved.Name, saved.Set));
        // 54 by 27 points at the default scale, 1/4" = 1'-0": 3 by 1.5 feet.
        Assert.Equal("[914.4,457.2]", saved.Preset!["size"]!.ToJsonString());
    });

    [Fact]
    public Task AStencilSetExportsAsAPackThatReadsBack() => Sheet.Run(async s =>
    {
        var post = """{ "type": "stencil", "name": "Post", "set": "Site", "preset": { "art": "M0 0 H100 V100 H0 Z", "size": [100, 100] } }""";
        await s.Run(Stencils.SetMineScript(Stencils.MineJson([post])) + "; " + Stencils.ShowPickerScript);
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Site').click(); " +
            "[...document.querySelectorAll('.stencil-picker footer button')].find(b => b.textContent.startsWith('Export')).click()");
        var pack = Stencils.ParsePack(await s.Next("stencilPack"))!;
        Assert.Equal(("export", "Site", 1, "Site.allelin-tools.json"), (pack.Action, pack.Name, pack.Count, pack.File));
        var (error, name, entries) = Stencils.ParseReadPack(await s.Text(Stencils.ReadPackExpression(pack.Text)));
        Assert.Equal((null, "Site"), (error, name));
        Assert.Empty(Stencils.FreshEntries([post], entries));
        Assert.Equal(Stencils.NotAPack, Stencils.ParseReadPack(await s.Text(Stencils.ReadPackExpression("{}"))).Error);
    });

    [Fact]
    public Task TheDraftingAidsShowAndKeepTheirSettings() => Sheet.Run(async s =>
    {
        await s.Run(DraftingAids.PrefsScript("""{ "triangle": { "kind": "30", "size": 144 } }"""));
        await s.Run(DraftingAids.TriangleScript);
        var shown = await s.Next(DraftingAids.Message);
        Assert.True(DraftingAids.ParseTriangle(shown));
        Assert.False(DraftingAids.ParseProtractor(shown));
        var prefs = JsonNode.Parse(DraftingAids.ParsePrefs(shown)!)!;
        Assert.Equal(("30", 144), (prefs["triangle"]!["kind"]!.GetValue<string>(), prefs["triangle"]!["size"]!.GetValue<int>()));
        Assert.Equal(2, await s.Count(".drafting polygon"));
        await s.Run(DraftingAids.TriangleScript);
        Assert.False(DraftingAids.ParseTriangle(await s.Next(DraftingAids.Message)));
    });

    [Fact]
    public Task GuidesShowHoldAndCopyOntoTheSheet() => Sheet.Run(async s =>
    {
        await s.Run(PerspectiveGuides.SetScript("2pt"));
        Assert.Equal(new PerspectiveGuides.State("2pt", true, true), PerspectiveGuides.Parse(await s.Next(PerspectiveGuides.Message)));
        // A line drawn while the guides hold runs toward the right vanishing point, 90% across
        // the sheet and 45% up (PDF space runs up).
        await s.Run(Js.Call("setTool", "line", new JsonObject { ["sticky"] = false }));
        await s.Drag(0.4, 0.3, 0.6, 0.35);
        var held = (await s.Model()).Markups.Single()["geometry"]!["points"]!.AsArray().Select(p => (p![0]!.GetValue<double>(), p[1]!.GetValue<double>())).ToArray();
        Assert.Equal((1224 * 0.9 - held[0].Item1) / (792 * 0.55 - held[0].Item2), (held[1].Item1 - held[0].Item1) / (held[1].Item2 - held[0].Item2), 6);
        await s.Run(Js.Call("setTool", "select"));
        await s.Run(PerspectiveGuides.KeepScript);
        Assert.False(PerspectiveGuides.Parse(await s.Next(PerspectiveGuides.Message)).Hold);
        await s.Run(PerspectiveGuides.AddMarkupsScript);
        var lines = (await s.Model()).Markups;
        Assert.True(lines.Count > 20);
        Assert.All(lines, m => Assert.Equal("line", Markup.Type(m)));
        await s.Run(PerspectiveGuides.SetScript("2pt"));
        Assert.Null(PerspectiveGuides.Parse(await s.Next(PerspectiveGuides.Message)).Shown);
    });

    /// <summary>The page with a drawing open, in a folder of its own.</summary>
    private sealed class Sheet(Page page, string folder)
    {
        public string Folder => folder;

        public static Task Run(Func<Sheet, Task> work) => Gui.Run(async () =>
        {
            var folder = Directory.CreateTempSubdirectory("allelin-stencils-");
            var path = Path.Combine(folder.FullName, "drawing.pdf");
            File.WriteAllBytes(path, TestPdf.Drawing(1));
            var url = DocumentScheme.Register(path);
            try
            {
                using var page = new Page();
                page.Web.SetSizeRequest(1200, 800);
                page.Web.LoadUri(ResourceScheme.ViewerUrl);
                var sheet = new Sheet(page, folder.FullName);
                await sheet.Next("ready");
                await sheet.Run(Js.Call("open", url));
                await sheet.Next("markups");
                await work(sheet);
            }
            finally
            {
                DocumentScheme.Unregister(url);
                folder.Delete(true);
            }
        });

        public async Task Run(string script) => await page.Web.EvaluateJavascriptAsync(script + "; 0");

        /// <summary>A script's answer as ScriptStringAsync reads it: a string, else "".</summary>
        public async Task<string> Text(string script)
        {
            var value = await page.Web.EvaluateJavascriptAsync(script);
            return value.IsString() ? value.ToString()! : "";
        }

        public async Task<int> Count(string selector) =>
            int.Parse(await Text($"String(document.querySelectorAll({JsonSerializer.Serialize(selector)}).length)"));

        public Task Select(params string[] ids) => Run(Js.Call("select", new JsonArray(ids.Select(id => (JsonNode)id).ToArray())));

        /// <summary>A click on the sheet at a fraction of its width and height from its top left.</summary>
        public Task Click(double x, double y) => Drag(x, y, x, y);

        /// <summary>A drag across the sheet, from and to fractions of its width and height.</summary>
        public Task Drag(double x0, double y0, double x1, double y1) => Run($$"""
            (() => { const c = document.getElementById('sheet').getBoundingClientRect(), at = (x, y) => [c.left + c.width * x, c.top + c.height * y];
              const target = document.elementFromPoint(...at({{x0}}, {{y0}}));
              for (const [type, [x, y]] of [['pointerdown', at({{x0}}, {{y0}})], ['pointermove', at({{x1}}, {{y1}})], ['pointerup', at({{x1}}, {{y1}})]])
                target.dispatchEvent(new PointerEvent(type, { clientX: x, clientY: y, bubbles: true, pointerId: 1, pointerType: 'mouse', button: 0, isPrimary: true })); })()
            """);

        public async Task<DocumentModel> Model() => DocumentModel.Parse(await Text("window.allelin.getModel()"));

        /// <summary>A PageAsync call, answered as the window's PageCalls reads it.</summary>
        public async Task<PageCallResult> Async(string body, JsonObject args)
        {
            var calls = new PageCalls();
            var (id, answer) = calls.Begin();
            await Run(SyncScripts.Async(id, body, args, "window.webkit.messageHandlers.allelin.postMessage"));
            calls.Complete(await Next("shellAsync"));
            return await answer;
        }

        /// <summary>The next message of one of these types; the others on the way are passed over.</summary>
        public async Task<JsonElement> Next(params string[] types)
        {
            while (true)
            {
                var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
                if (message.TryGetProperty("type", out var type) && types.Contains(type.GetString()))
                    return message;
            }
        }
    }
}
