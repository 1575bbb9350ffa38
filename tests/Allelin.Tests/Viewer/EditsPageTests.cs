using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's edits of markups (EditOps, the clipboard, sequences, history, replace,
/// the Position fields), called as the Linux window calls them, on the real WebKitGTK web view.</summary>
public class EditsPageTests
{
    [Fact]
    public Task ArrangeRestacksTheSelectionAndReorderMovesMarkupsToAnEnd() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("b", 0, 0, 10, 10), Rect("c", 0, 0, 10, 10));
        await Select(page, "a");
        await Eval(page, EditOps.Find("bring-forward")!.Script);
        Assert.Equal(["b", "a", "c"], Ids(await Model(page)));
        await Eval(page, EditOps.ArrangeScript(EditOps.ArrangeKind(true)));
        Assert.Equal(["b", "c", "a"], Ids(await Model(page)));
        await Eval(page, ShellScripts.Reorder(["c"], false));
        Assert.Equal(["c", "b", "a"], Ids(await Model(page)));
    });

    [Fact]
    public Task GroupJoinsTheSelectionAndUngroupAndUndoUndoIt() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10));
        await Select(page, "a", "b");
        await Eval(page, EditOps.Find("group")!.Script);
        var grouped = await Model(page);
        Assert.NotEqual("", Markup.Group(grouped.Find("a")!));
        Assert.Equal(Markup.Group(grouped.Find("a")!), Markup.Group(grouped.Find("b")!));
        await Eval(page, EditOps.Find("ungroup")!.Script);
        Assert.Equal("", Markup.Group((await Model(page)).Find("b")!));
        await Eval(page, "window.allelin.undo()");
        Assert.NotEqual("", Markup.Group((await Model(page)).Find("b")!));
    });

    [Fact]
    public Task AlignDistributeAndMatchSizeMoveAndSizeTheSelection() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("b", 15, 20, 35, 30), Rect("c", 90, 40, 100, 50));
        await Select(page, "a", "b", "c");
        await Eval(page, EditOps.Find("align-bottom")!.Script);
        await Eval(page, EditOps.Find("distribute-horizontal")!.Script);
        await AssertRect(page, "b", 40, 0, 60, 10);
        await Eval(page, EditOps.Find("match-height")!.Script);
        await AssertRect(page, "b", 40, 0, 60, 10);
        await Select(page, "b", "a");
        await Eval(page, EditOps.Find("match-size")!.Script);
        await AssertRect(page, "a", 0, 0, 20, 10);
    });

    [Fact]
    public Task RotateAndFlipTurnTheSelectionAboutItsMiddle() => WithDrawing(async page =>
    {
        await Put(page, Line("l", 0, 0, 20, 0), Rect("r", 30, 0, 40, 10, locked: true));
        await Select(page, "l", "r");
        await Eval(page, EditOps.Find("rotate-90")!.Script);
        var turned = await Model(page);
        Assert.Equal("[[10,10],[10,-10]]", turned.Find("l")!["geometry"]!["points"]!.ToJsonString());
        Assert.Equal([30, 0, 40, 10], RectOf(turned, "r"));
        await Eval(page, EditOps.Find("flip-vertical")!.Script);
        Assert.Equal("[[10,-10],[10,10]]", (await Model(page)).Find("l")!["geometry"]!["points"]!.ToJsonString());
    });

    [Fact]
    public Task WarpSaysWhyItCannotReshapeABox() => WithDrawing(async page =>
    {
        await Put(page, Rect("r", 0, 0, 10, 10));
        await Select(page, "r");
        await Eval(page, EditOps.Find("warp-perspective")!.Script);
        Assert.Equal("Select pen strokes or lines first.", WarpResult.Parse(await WaitFor(page, "warp")).RefusedText);
    });

    [Fact]
    public Task StylesCopyAndPasteAndAMarkupsLookBecomesItsToolsDefault() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10, color: "#00ff00"), Rect("b", 20, 0, 30, 10));
        await Select(page, "a");
        var copied = StyleClipboard.Parse(await Eval(page, EditOps.CopyStyleExpression));
        Assert.Equal("#00ff00", copied!["style"]!["color"]!.GetValue<string>());
        await Select(page, "b");
        await Eval(page, EditOps.PasteStyleScript(copied));
        Assert.Equal("#00ff00", (await Model(page)).Find("b")!["style"]!["color"]!.GetValue<string>());
        var (tool, style) = ToolStyleDefault.Parse(await Eval(page, ToolStyleDefault.FromExpression("a")))!.Value;
        Assert.Equal(("rect", "#00ff00"), (tool, style["color"]!.GetValue<string>()));
        Assert.Equal("", await Eval(page, ToolStyleDefault.ResetExpression("rect", null)));
    });

    [Fact]
    public Task SelectSimilarSelectAllOnSheetAndEveryPointOfACount() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10), Rect("g", 40, 0, 50, 10, color: "#00ff00"),
            Line("l", 0, 0, 5, 5), Rect("other", 0, 0, 5, 5, sheet: 1), Count("c1", "#ff0000"), Count("c2", "#ff0000"), Count("c3", "#0000ff"));
        await Select(page, "a");
        await Eval(page, EditOps.SelectScript(false));
        Assert.Equal(["a", "b"], await Selected(page));
        await Eval(page, EditOps.SelectScript(true));
        Assert.Equal(["a", "b", "g"], await Selected(page));
        await Eval(page, "window.allelin.selectAllOnSheet()");
        Assert.Equal(["a", "b", "g", "l", "c1", "c2", "c3"], await Selected(page));
        await Eval(page, Counts.SelectAllScript(Counts.Type, "c1")!);
        Assert.Equal(["c1", "c2"], await Selected(page));
    });

    [Fact]
    public Task MoveToLayerPutsUnlockedMarkupsOnANewLayer() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("k", 0, 0, 10, 10, locked: true));
        await Select(page, "a", "k");
        await Eval(page, EditOps.MoveToLayerScript(" Notes "));
        var model = await Model(page);
        Assert.Equal(("Notes", ""), (Markup.Layer(model.Find("a")!), Markup.Layer(model.Find("k")!)));
        Assert.Equal(["Notes"], LayerChoice.Names(await Eval(page, EditOps.LayersExpression)));
    });

    [Fact]
    public Task CopiedMarkupsPasteIntoAnotherOpenDocumentAndCutAndDuplicateWork() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10));
        await Select(page, "a");
        var clip = await Eval(page, MarkupClipboard.CopyScript);
        Assert.True(MarkupClipboard.IsMarkups(clip));
        await WithDrawing(async other =>
        {
            var pasted = MarkupClipboard.ReadResult(await Eval(other, MarkupClipboard.PasteOnSheetsScript(clip, [0, 2])));
            Assert.Equal("Pasted 1 markup on 2 sheets", MarkupClipboard.OnSheetsNote(pasted));
            await AssertRect(other, (await Selected(other)).Single(), 0, 0, 10, 10);
        }, sheets: 3);
        await Select(page, "b");
        Assert.True(MarkupClipboard.IsMarkups(await Eval(page, MarkupClipboard.CutScript)));
        await Eval(page, MarkupClipboard.PasteScript(clip, PasteAt.Pointer));
        await Eval(page, "window.allelin.duplicateSelection()");
        Assert.Equal(3, (await Model(page)).Markups.Count);
        await AssertRect(page, (await Selected(page)).Single(), 24, -24, 34, -14);
    });

    [Fact]
    public Task HistoryListsAMarkupsChangesAndShadesThoseSinceATime() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 0, 0, 10, 10));
        await Eval(page, "var m = JSON.parse(window.allelin.getModel()).markups[0]; m.subject = 'Door'; m.modified = new Date().toISOString(); " +
            "window.allelin.applyEdits([{ op: 'put', markup: m }]); 0");
        var answer = HistoryEvents.Parse(await Call(page,
            "return window.allelin.history ? await window.allelin.history.events(id) : null;", HistoryEvents.Args("a")));
        Assert.Equal([("created", ""), ("edited", "subject")], answer!.Events.Select(e => (e.Action, e.Field)));
        Assert.Null(ChangesSince.ParseTime(await Call(page,
            "return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;", new JsonObject())));
        Assert.Equal(1, ChangesSince.Count(await Call(page, "return window.allelin.history.showChanges(since);",
            ChangesSince.ShowArgs(DateTimeOffset.UtcNow.AddMinutes(-1)))));
    });

    [Fact]
    public Task SequencesNumberBoxesOfferToCloseAGapAndRenumber() => WithDrawing(async page =>
    {
        Assert.Equal((true, true, true), Sequences.ParseDetect(await Eval(page,
            "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], ['sequence', 'set'], ['sequence', 'members'], " +
            "['count', 'selectAll']].map(function (p) { return !!(window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); })" +
            ".concat([typeof window.allelin.renumber === 'function']))")));
        await Put(page, Text("a", "1"), Text("b", "2"), Text("c", "3"));
        await Eval(page, Sequences.NumberedScript(["a", "b", "c"], true));
        var list = Sequences.ParseList(await Eval(page, "window.allelin.sequence.list()"));
        Assert.Equal(4, list["Sequence"].Next);
        await Eval(page, Sequences.SetNextScript("Sequence", "7", "1")!);
        Assert.Equal(7, Sequences.ParseList(await Eval(page, "window.allelin.sequence.list()"))["Sequence"].Next);
        await Eval(page, "window.allelin.applyEdits([{ op: 'delete', id: 'b' }]); 0");
        var gap = SequenceGap.Parse(await WaitFor(page, "sequenceGap"));
        Assert.Equal("Renumber “Sequence”?", Sequences.GapTitle(gap));
        await Eval(page, Sequences.GapRenumberScript(gap));
        Assert.Equal(["1", "2"], (await Model(page)).Markups.Select(Markup.Contents));
    });

    [Fact]
    public Task ReplaceInMarkupsCountsOnADryRunThenReplaces() => WithDrawing(async page =>
    {
        await Put(page, Text("a", "1", "Door to door"), Text("k", "2", "door", locked: true));
        var options = new SearchOptions();
        var preview = ReplaceResult.Parse((await Call(page, "return window.allelin.replaceInMarkups(q, w, o)",
            SearchScripts.ReplaceArgs("door", "gate", options, dryRun: true))).Value);
        Assert.Equal(new ReplaceResult(2, 1), preview);
        Assert.Equal("Door to door", Markup.Contents((await Model(page)).Find("a")!));
        await Call(page, "return window.allelin.replaceInMarkups(q, w, o)", SearchScripts.ReplaceArgs("door", "gate", options, dryRun: false));
        Assert.Equal("gate to gate", Markup.Contents((await Model(page)).Find("a")!));
    });

    [Fact]
    public Task PositionFieldsReadAndSetWhereTheSelectionSits() => WithDrawing(async page =>
    {
        await Put(page, Rect("a", 10, 700, 50, 780), Rect("b", 100, 0, 110, 10, locked: true));
        var recorded = PositionFields.Parse(await Eval(page, PositionFields.Expression(["a"])));
        Assert.Equal(["10", "12", "40", "80"], PositionFields.Texts(recorded!).Values);
        Assert.Equal("", await Eval(page, PositionFields.SetExpression("width", "20", ["a"])));
        await AssertRect(page, "a", 10, 700, 30, 780);
        Assert.NotEqual("", await Eval(page, PositionFields.SetExpression("x", "0", ["b"])));
    });

    [Fact]
    public Task PresetFromMakesAToolChestEntryOfAMarkup() => WithDrawing(async page =>
    {
        await Put(page, Text("a", "1", "Check"));
        var preset = ToolPreset.Parse(await Eval(page, "JSON.stringify(window.allelin.presetFrom(\"a\"))"));
        Assert.Equal(("text", true), (preset!.ToolName, preset.HasText));
    });

    private static string Json(string id, string type, string geometry, int sheet = 0, string color = "#ff0000", bool locked = false,
        string contents = "", string created = "2024-01-01T00:00:00.000Z") =>
        $$"""{"id":"{{id}}","type":"{{type}}","page":{{sheet}},"subject":"","author":"Ann","created":"{{created}}","modified":"{{created}}","layer":"","group":"","locked":{{(locked ? "true" : "false")}},"contents":"{{contents}}","style":{"color":"{{color}}"},"geometry":{ {{geometry}} } }""";

    private static string Rect(string id, int x0, int y0, int x1, int y1, int sheet = 0, string color = "#ff0000", bool locked = false) =>
        Json(id, "rect", $"\"rect\":[{x0},{y0},{x1},{y1}]", sheet, color, locked);

    private static string Count(string id, string color) => Json(id, Counts.Type, "\"points\":[[1,1],[2,2]]", color: color);

    private static string Line(string id, int x0, int y0, int x1, int y1) => Json(id, "line", $"\"points\":[[{x0},{y0}],[{x1},{y1}]]");

    private static string Text(string id, string order, string contents = "", bool locked = false) =>
        Json(id, "text", "\"rect\":[0,0,50,20]", locked: locked, contents: contents, created: $"2024-01-0{order}T00:00:00.000Z");

    private static Task Put(Page page, params string[] markups) =>
        Eval(page, "window.allelin.applyEdits([" + string.Join(",", markups.Select(m => "{ op: 'put', markup: " + m + " }")) + "]); 0");

    private static Task Select(Page page, params string[] ids) => Eval(page, $"window.allelin.select({JsonSerializer.Serialize(ids)}); 0");

    private static async Task<string[]> Selected(Page page) =>
        JsonSerializer.Deserialize<string[]>(await Eval(page, "JSON.stringify(window.allelin.model.selection)"))!;

    private static async Task<DocumentModel> Model(Page page) => DocumentModel.Parse(await Eval(page, "window.allelin.getModel()"));

    private static string[] Ids(DocumentModel model) => model.Markups.Select(Markup.Id).ToArray();

    private static async Task AssertRect(Page page, string id, params double[] rect) => Assert.Equal(rect, RectOf(await Model(page), id));

    private static double[] RectOf(DocumentModel model, string id) =>
        model.Find(id)!["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();

    /// <summary>A script's answer as the window's ScriptStringAsync reads it: a string, else "".</summary>
    private static async Task<string> Eval(Page page, string script)
    {
        var value = await page.Web.EvaluateJavascriptAsync(script);
        return value.IsString() ? value.ToString() ?? "" : "";
    }

    /// <summary>A call as the window's PageAsync makes it, answered through PageCalls.</summary>
    private static async Task<PageCallResult> Call(Page page, string body, JsonObject args)
    {
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        await page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, "window.webkit.messageHandlers.allelin.postMessage"));
        calls.Complete(await WaitFor(page, "shellAsync"));
        return await answer;
    }

    /// <summary>Runs work on a page showing a drawing of its own of that many sheets.</summary>
    private static Task WithDrawing(Func<Page, Task> work, int sheets = 2) => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-edits-");
        var path = Path.Combine(folder.FullName, "drawing.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(sheets));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitFor(page, "ready");
            await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
            await WaitFor(page, "markups");
            await work(page);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    private static async Task<JsonElement> WaitFor(Page page, string type)
    {
        while (true)
        {
            var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
            if (message.TryGetProperty("type", out var t) && t.GetString() == type)
                return message;
        }
    }
}
