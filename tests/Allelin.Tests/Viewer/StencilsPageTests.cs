/*
 * Exercises stamps, stencils, drafting aids and perspective guides on the one-sheet drawing that
 * WithDrawing opens in a fresh ViewerDoc. Each test sets the page up with scripts built by Stamps,
 * Stencils, DraftingAids or PerspectiveGuides, or with applyEdits. It then acts by clicks, drags
 * or DOM clicks inside the stencil picker. The result is read from the message the page posts or
 * from the model. Select and Count are small helpers for choosing markups and counting DOM
 * elements.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's stamps, stencils, drafting aids and perspective guides, in the Linux
/// program's web view, called with the program's own scripts and read with its own parsers.</summary>
public class StencilsPageTests
{
    [Fact]
    public Task TheLibraryListsStampsAndUpdateFieldsFillsThemAgain() => WithDrawing(async s =>
    {
        // The library comes back as text that Stamps.SetLibrary parses into Stamps.Library; its
        // first entry is APPROVED.
        Stamps.SetLibrary(await s.Text("window.allelin.stampLibrary()"));
        Assert.Equal("APPROVED", Stamps.Library[0].Name);
        Assert.All(Stamps.Library, p => Assert.Equal("stamp", p.ToolName));

        // The stamp's subtitle holds "{author}" and it lists one field, "page". The author is set
        // before the edit so that restamp has a name to fill in.
        var stamp = JsonNode.Parse("""{ "id": "s1", "type": "stamp", "page": 0, "geometry": { "rect": [100, 100, 200, 140] }, "stamp": { "title": "CHECKED", "subtitle": "by {author}", "fields": ["page"] } }""")!.AsObject();
        await s.Run("window.allelin.setAuthor('Ada'); " + Js.Call("applyEdits", new JsonArray(Markup.Put(stamp, DateTimeOffset.Now))));
        await Select(s, "s1");
        // Restamp refills the selected stamp: the title, then the subtitle with the author put in,
        // then "Page: 1" for page index 0.
        await s.Run("window.allelin.restamp()");
        var placed = (await s.ModelAsync()).Markups.Single();
        // CanRestamp passes only when the placed markup still carries the template that restamp
        // fills from.
        Assert.True(Stamps.CanRestamp(Stamps.Template(placed)!, true));
        Assert.Equal("CHECKED\nby Ada\nPage: 1", Markup.Contents(placed));
    });

    [Fact]
    public Task AStampIsPlacedFromItsToolEntryAndItsFieldsFilledAgain() => WithDrawing(async s =>
    {
        // NewEntry builds a tool entry, and its ApplyScript arms the tool so that the click at the
        // sheet's centre places one stamp.
        var checkedStamp = Stamps.NewEntry("CHECKED", "by {author}", ["page"], "box", "#1565C0")!;
        await s.Run("window.allelin.setAuthor('Ada'); " + checkedStamp.ApplyScript());
        await s.Click(0.5, 0.5);
        var placed = (await s.ModelAsync()).Markups.Single();
        Assert.Equal(("stamp", "CHECKED\nby Ada\nPage: 1"), (Markup.Type(placed), Markup.Contents(placed)));
        Assert.True(Stamps.CanRestamp(Stamps.Template(placed)!, true));
        // After the author changes, selecting the stamp and restamping rewrites only the subtitle;
        // "Page: 1" stays.
        await s.Run("window.allelin.setAuthor('Grace'); " + Js.Call("select", new JsonArray(Markup.Id(placed))) + "; window.allelin.restamp()");
        Assert.Equal("CHECKED\nby Grace\nPage: 1", Markup.Contents((await s.ModelAsync()).Markups.Single()));
    });

    [Fact]
    public Task APageOfAPdfBecomesAStamp() => WithDrawing(async s =>
    {
        // A two-page PDF is written into the test's folder and served. Asking for page 2 answers
        // an entry named Details along with the page count and a rendered picture.
        var url = s.Serve(s.Write("details.pdf", TestPdf.Drawing(2)));
        var answer = await s.CallAsync("return await window.allelin.pdfStampEntry(url, options)", Stamps.PdfArgs(url, 2, "Details"));
        var made = Stamps.ParsePdfStamp(answer.Value)!;
        Assert.Equal((2, 2, "Details"), (made.Page, made.PageCount, made.Entry.Name));
        Assert.True(Stamps.IsPdf(made.Entry) && Stamps.IsPicture(made.Entry));
        Assert.Equal(0x89, made.Picture![0]);
    });

    [Fact]
    public Task PlacedPictureAndPdfStampsAndAStencilAreSavedAsAnnotationsAndOpenAgain() => WithDrawing(async s =>
    {
        // The three entries are placed left to right at 0.25, 0.5 and 0.75 across the sheet: a
        // picture stamp made from the PDF stamp's picture, the PDF stamp itself, and a stencil
        // given as an outline path and a size.
        var url = s.Serve(s.Write("details.pdf", TestPdf.Drawing(1)));
        var made = Stamps.ParsePdfStamp((await s.PageAsync("return await window.allelin.pdfStampEntry(url, options)", Stamps.PdfArgs(url, 1, "Details"))).Value)!;
        var post = ToolPreset.Parse("""{ "type": "stencil", "name": "Post", "preset": { "art": "M0 0 H100 V100 H0 Z", "size": [100, 100] } }""")!;
        foreach (var (entry, x) in new[] { (Stamps.PictureEntry("Logo", made.Picture!, 1.5)!, 0.25), (made.Entry, 0.5), (post, 0.75) })
        {
            await s.Run(entry.ApplyScript());
            await s.Click(x, 0.5);
        }
        // The markups are taken before saving so that after the reopen they can be compared as
        // JSON strings, in order.
        var placed = (await s.ModelAsync()).Markups;
        await s.Run("window.allelin.save()");
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        // This opens through the page's own open and not ViewerDoc.OpenAsync, so the backlog is
        // left as it is.
        await s.Run("window.allelin.open(window.allelin.state.url)");
        await s.WaitForAsync("markups");
        Assert.Equal(placed.Select(m => m.ToJsonString()), (await s.ModelAsync()).Markups.Select(m => m.ToJsonString()));
        // getPage counts from 1, so this reads the first sheet. The two stamps are saved as Stamp
        // annotations and the stencil as an Ink annotation.
        var annots = await s.PageAsync("return (await (await window.allelin.state.doc.getPage(1)).getAnnotations()).map(a => a.subtype).join()", new JsonObject());
        Assert.Equal("Stamp,Stamp,Ink", annots.Value.GetString());
    });

    [Fact]
    public Task ThePickerTellsTheStencilChosenWithItsRecentAndHand() => WithDrawing(async s =>
    {
        // Recent starts with only "lib:Window". Choosing Single Door through its category tab puts
        // it first in the recent list, ahead of Window, and the hand setting comes back with the
        // choice.
        await s.Run(string.Join("; ", Stencils.SetRecentScript(["lib:Window"]), Stencils.SetHandScript(true), Stencils.ShowPickerScript));
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Doors & Windows').click(); " +
            "document.querySelector('.stencil-picker [data-key=\"lib:Single Door\"]').click()");
        var chosen = Stencils.Parse(await s.WaitForAsync("stencil"))!;
        Assert.Equal(("Single Door", "Doors & Windows", true), (chosen.Name, chosen.Category, chosen.Hand));
        Assert.Equal(["lib:Single Door", "lib:Window"], chosen.Recent);
        Assert.Equal(0x89, Stencils.ThumbBytes(chosen.Thumb)![0]);
        // Chosen, the picker is out of the way.
        Assert.Equal("0", await s.Text("String(document.querySelector('.stencil-picker').getClientRects().length)"));
    });

    [Fact]
    public Task AStencilIsPlacedAtItsRealSizeAndDrawnByHand() => WithDrawing(async s =>
    {
        // With sticky off, the stencil tool places once. The picker's choice arms it before the
        // click at the centre.
        await s.Run(Js.Call("setTool", "stencil", new JsonObject { ["sticky"] = false }) + "; " + Stencils.ShowPickerScript);
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Doors & Windows').click(); " +
            "document.querySelector('.stencil-picker [data-key=\"lib:Single Door\"]').click()");
        await s.Click(0.5, 0.5);
        var placed = (await s.ModelAsync()).Markups.Single();
        // 900 mm at the default scale, 1/4" = 1'-0".
        Assert.Equal("2.95 × 2.95 ft", Stencils.RealSize(placed));
        Assert.Equal(new Stencils.HandState(true, 1, 0, true), Stencils.PlacedHand([placed]));
        // Setting the hand on the placed id makes PlacedHand report it for all of the markups.
        await s.Run(Stencils.SetPlacedHandScript(true, [Markup.Id(placed)]));
        Assert.True(Stencils.PlacedHand((await s.ModelAsync()).Markups).All);
    });

    [Fact]
    public Task TheSelectionBecomesAStencilForMyStencils() => WithDrawing(async s =>
    {
        var rect = JsonNode.Parse("""{ "id": "r1", "type": "rect", "page": 0, "style": { "stroke": "#00FF00", "width": 2 }, "geometry": { "rect": [100, 100, 154, 127] } }""")!.AsObject();
        await s.Run(Js.Call("applyEdits", new JsonArray(Markup.Put(rect, DateTimeOffset.Now))));
        await Select(s, "r1");
        // FromSelectionExpression answers text that ParseSaved splits into an error or an entry.
        // The size is kept in millimetres: at 1/4" = 1'-0", 18 pt is a foot, so 54 pt is 3 ft,
        // which is 914.4 mm.
        var (error, entry) = Stencils.ParseSaved(await s.Text(Stencils.FromSelectionExpression("Post")), "Post");
        Assert.Null(error);
        var saved = ToolPreset.Parse(entry)!;
        Assert.Equal(("stencil", "Post", Stencils.MySet), (saved.ToolName, saved.Name, saved.Set));
        // 54 by 27 points at the default scale, 1/4" = 1'-0": 3 by 1.5 feet.
        Assert.Equal("[914.4,457.2]", saved.Preset!["size"]!.ToJsonString());
    });

    [Fact]
    public Task AStencilSetExportsAsAPackThatReadsBack() => WithDrawing(async s =>
    {
        // The stencil is in set "Site". Loading it into My stencils gives the picker a Site tab
        // whose Export button posts a stencilPack.
        var post = """{ "type": "stencil", "name": "Post", "set": "Site", "preset": { "art": "M0 0 H100 V100 H0 Z", "size": [100, 100] } }""";
        await s.Run(Stencils.SetMineScript(Stencils.MineJson([post])) + "; " + Stencils.ShowPickerScript);
        await s.Run("[...document.querySelectorAll('.stencil-picker nav button')].find(b => b.textContent === 'Site').click(); " +
            "[...document.querySelectorAll('.stencil-picker footer button')].find(b => b.textContent.startsWith('Export')).click()");
        var pack = Stencils.ParsePack(await s.WaitForAsync("stencilPack"))!;
        Assert.Equal(("export", "Site", 1, "Site.allelin-tools.json"), (pack.Action, pack.Name, pack.Count, pack.File));
        // Reading the pack's text back names the set again, and FreshEntries finds nothing there
        // that the original list lacks. An empty object is not read as a pack.
        var (error, name, entries) = Stencils.ParseReadPack(await s.Text(Stencils.ReadPackExpression(pack.Text)));
        Assert.Equal((null, "Site"), (error, name));
        Assert.Empty(Stencils.FreshEntries([post], entries));
        Assert.Equal(Stencils.NotAPack, Stencils.ParseReadPack(await s.Text(Stencils.ReadPackExpression("{}"))).Error);
    });

    [Fact]
    public Task TheDraftingAidsShowAndKeepTheirSettings() => WithDrawing(async s =>
    {
        // The prefs are set before the triangle is shown, and the shown message echoes them with
        // the protractor off.
        await s.Run(DraftingAids.PrefsScript("""{ "triangle": { "kind": "30", "size": 144 } }"""));
        await s.Run(DraftingAids.TriangleScript);
        var shown = await s.WaitForAsync(DraftingAids.Message);
        Assert.True(DraftingAids.ParseTriangle(shown));
        Assert.False(DraftingAids.ParseProtractor(shown));
        var prefs = JsonNode.Parse(DraftingAids.ParsePrefs(shown)!)!;
        Assert.Equal(("30", 144), (prefs["triangle"]!["kind"]!.GetValue<string>(), prefs["triangle"]!["size"]!.GetValue<int>()));
        // The shown triangle puts two polygons under .drafting. Running TriangleScript again hides
        // it.
        Assert.Equal(2, await Count(s, ".drafting polygon"));
        await s.Run(DraftingAids.TriangleScript);
        Assert.False(DraftingAids.ParseTriangle(await s.WaitForAsync(DraftingAids.Message)));
    });

    [Fact]
    public Task GuidesShowHoldAndCopyOntoTheSheet() => WithDrawing(async s =>
    {
        await s.Run(PerspectiveGuides.SetScript("2pt"));
        Assert.Equal(new PerspectiveGuides.State("2pt", true, true), PerspectiveGuides.Parse(await s.WaitForAsync(PerspectiveGuides.Message)));
        // A line drawn while the guides hold runs toward the right vanishing point, 90% across
        // the sheet and 45% up (PDF space runs up).
        await s.Run(Js.Call("setTool", "line", new JsonObject { ["sticky"] = false }));
        await s.Drag(0.4, 0.3, 0.6, 0.35);
        // The line's slope, dx over dy, must match the slope from its first point to (1224 × 0.9,
        // 792 × 0.55) to six places, so the drag's own end is not kept.
        var held = (await s.ModelAsync()).Markups.Single()["geometry"]!["points"]!.AsArray().Select(p => (p![0]!.GetValue<double>(), p[1]!.GetValue<double>())).ToArray();
        Assert.Equal((1224 * 0.9 - held[0].Item1) / (792 * 0.55 - held[0].Item2), (held[1].Item1 - held[0].Item1) / (held[1].Item2 - held[0].Item2), 6);
        // The select tool is set before Keep, so the line tool draws nothing more. Keep turns hold
        // off.
        await s.Run(Js.Call("setTool", "select"));
        await s.Run(PerspectiveGuides.KeepScript);
        Assert.False(PerspectiveGuides.Parse(await s.WaitForAsync(PerspectiveGuides.Message)).Hold);
        // AddMarkupsScript copies the shown guides onto the sheet as line markups, more than 20 of
        // them. Setting "2pt" again then leaves Shown null.
        await s.Run(PerspectiveGuides.AddMarkupsScript);
        var lines = (await s.ModelAsync()).Markups;
        Assert.True(lines.Count > 20);
        Assert.All(lines, m => Assert.Equal("line", Markup.Type(m)));
        await s.Run(PerspectiveGuides.SetScript("2pt"));
        Assert.Null(PerspectiveGuides.Parse(await s.WaitForAsync(PerspectiveGuides.Message)).Shown);
    });

    private static async Task<int> Count(ViewerDoc s, string selector) =>
        int.Parse(await s.Text($"String(document.querySelectorAll({JsonSerializer.Serialize(selector)}).length)"));

    /// <summary>
    /// Each id is cast to JsonNode so the collection expression builds a JsonArray of string nodes.
    /// </summary>
    private static Task Select(ViewerDoc s, params string[] ids) => s.Run(Js.Call("select", new JsonArray(ids.Select(id => (JsonNode)id).ToArray())));

    /// <summary>The page with a drawing open, in a folder of its own.</summary>
    private static Task WithDrawing(Func<ViewerDoc, Task> work) => ViewerDoc.With(TestPdf.Drawing(1), work, "markups", large: true);
}
