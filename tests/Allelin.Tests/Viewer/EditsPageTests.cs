/*
 * Tests of the viewer page's markup edits on a two-sheet drawing from WithDrawing. Each test seeds
 * markups with Put, which sends one applyEdits call of "put" ops built by the Json helpers. It
 * selects by id, runs scripts from EditOps, ShellScripts, MarkupClipboard and similar sources
 * through Text or PageAsync, and then reads the model back. Model order is stacking order, so Ids
 * lists bottom to top. Seeded markups default to sheet 0, colour "#ff0000", author "Ann", and
 * empty layer and group.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's edits of markups (EditOps, the clipboard, sequences, history, replace,
/// the Position fields), called as the Linux window calls them, on the real WebKitGTK web view.</summary>
public class EditsPageTests
{
    /// <summary>
    /// Starting order is [a, b, c]. bring-forward moves a up one, to [b, a, c]. ArrangeKind(true)
    /// sends it to the end, [b, c, a]. Reorder(["c"], false) moves c to the start, [c, b, a].
    /// </summary>
    [Fact]
    public Task ArrangeRestacksTheSelectionAndReorderMovesMarkupsToAnEnd() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("b", 0, 0, 10, 10), Rect("c", 0, 0, 10, 10));
        await Select(doc, "a");
        await doc.Text(EditOps.Find("bring-forward")!.Script);
        Assert.Equal(["b", "a", "c"], Ids(await doc.ModelAsync()));
        await doc.Text(EditOps.ArrangeScript(EditOps.ArrangeKind(true)));
        Assert.Equal(["b", "c", "a"], Ids(await doc.ModelAsync()));
        await doc.Text(ShellScripts.Reorder(["c"], false));
        Assert.Equal(["c", "b", "a"], Ids(await doc.ModelAsync()));
    });

    [Fact]
    public Task GroupJoinsTheSelectionAndUngroupAndUndoUndoIt() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10));
        await Select(doc, "a", "b");
        await doc.Text(EditOps.Find("group")!.Script);
        var grouped = await doc.ModelAsync();
        // Grouping gives a and b the same non-empty group. Ungroup clears it, and undo restores
        // it.
        Assert.NotEqual("", Markup.Group(grouped.Find("a")!));
        Assert.Equal(Markup.Group(grouped.Find("a")!), Markup.Group(grouped.Find("b")!));
        await doc.Text(EditOps.Find("ungroup")!.Script);
        Assert.Equal("", Markup.Group((await doc.ModelAsync()).Find("b")!));
        await doc.Text("window.allelin.undo()");
        Assert.NotEqual("", Markup.Group((await doc.ModelAsync()).Find("b")!));
    });

    [Fact]
    public Task AlignDistributeAndMatchSizeMoveAndSizeTheSelection() => WithDrawing(async doc =>
    {
        // Align-bottom sets each y0 to 0, so b becomes 15,0,35,10. Distributing between a (0–10)
        // and c (90–100) leaves 100 − 40 = 60 of free width, split into two gaps of 30, so b
        // starts at 10 + 30 = 40. Match-height changes nothing, since each height is already 10.
        // With b selected first, match-size gives a b's 20×10 and keeps a's x0 and y0.
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("b", 15, 20, 35, 30), Rect("c", 90, 40, 100, 50));
        await Select(doc, "a", "b", "c");
        await doc.Text(EditOps.Find("align-bottom")!.Script);
        await doc.Text(EditOps.Find("distribute-horizontal")!.Script);
        await AssertRect(doc, "b", 40, 0, 60, 10);
        await doc.Text(EditOps.Find("match-height")!.Script);
        await AssertRect(doc, "b", 40, 0, 60, 10);
        await Select(doc, "b", "a");
        await doc.Text(EditOps.Find("match-size")!.Script);
        await AssertRect(doc, "a", 0, 0, 20, 10);
    });

    [Fact]
    public Task RotateAndFlipTurnTheSelectionAboutItsMiddle() => WithDrawing(async doc =>
    {
        // The turn is about (10, 0), the middle of l alone. Under the rotation, (0, 0) becomes
        // (10, 10) and (20, 0) becomes (10, −10), while locked r keeps its rect. Flip-vertical
        // about y = 0 then swaps the two points' signs.
        await Put(doc, Line("l", 0, 0, 20, 0), Rect("r", 30, 0, 40, 10, locked: true));
        await Select(doc, "l", "r");
        await doc.Text(EditOps.Find("rotate-90")!.Script);
        var turned = await doc.ModelAsync();
        Assert.Equal("[[10,10],[10,-10]]", turned.Find("l")!["geometry"]!["points"]!.ToJsonString());
        Assert.Equal([30, 0, 40, 10], RectOf(turned, "r"));
        await doc.Text(EditOps.Find("flip-vertical")!.Script);
        Assert.Equal("[[10,-10],[10,10]]", (await doc.ModelAsync()).Find("l")!["geometry"]!["points"]!.ToJsonString());
    });

    [Fact]
    public Task WarpSaysWhyItCannotReshapeABox() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("r", 0, 0, 10, 10));
        await Select(doc, "r");
        await doc.Text(EditOps.Find("warp-perspective")!.Script);
        // A box is refused, and the "warp" message carries the refusal text.
        Assert.Equal("Select pen strokes or lines first.", WarpResult.Parse(await doc.WaitForAsync("warp")).RefusedText);
    });

    [Fact]
    public Task StylesCopyAndPasteAndAMarkupsLookBecomesItsToolsDefault() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10, color: "#00ff00"), Rect("b", 20, 0, 30, 10));
        await Select(doc, "a");
        // Copying a's style gives its colour. Pasting it onto b recolours b, and the tool default
        // taken from a is rect with that colour. Reset answers with an empty string.
        var copied = StyleClipboard.Parse(await doc.Text(EditOps.CopyStyleExpression));
        Assert.Equal("#00ff00", copied!["style"]!["color"]!.GetValue<string>());
        await Select(doc, "b");
        await doc.Text(EditOps.PasteStyleScript(copied));
        Assert.Equal("#00ff00", (await doc.ModelAsync()).Find("b")!["style"]!["color"]!.GetValue<string>());
        var (tool, style) = ToolStyleDefault.Parse(await doc.Text(ToolStyleDefault.FromExpression("a")))!.Value;
        Assert.Equal(("rect", "#00ff00"), (tool, style["color"]!.GetValue<string>()));
        Assert.Equal("", await doc.Text(ToolStyleDefault.ResetExpression("rect", null)));
    });

    [Fact]
    public Task SelectSimilarSelectAllOnSheetAndEveryPointOfACount() => WithDrawing(async doc =>
    {
        // The page holds red rects a and b, green rect g, line l, rect "other" on sheet 1, red
        // counts c1 and c2, and blue count c3.
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10), Rect("g", 40, 0, 50, 10, color: "#00ff00"),
            Line("l", 0, 0, 5, 5), Rect("other", 0, 0, 5, 5, sheet: 1), Count("c1", "#ff0000"), Count("c2", "#ff0000"), Count("c3", "#0000ff"));
        await Select(doc, "a");
        // SelectScript(false) takes a and b but not green g, while SelectScript(true) adds g.
        // Select-all on the sheet leaves out "other" on sheet 1. Selecting all points of c1's
        // count takes only the red counts c1 and c2.
        await doc.Text(EditOps.SelectScript(false));
        Assert.Equal(["a", "b"], await Selected(doc));
        await doc.Text(EditOps.SelectScript(true));
        Assert.Equal(["a", "b", "g"], await Selected(doc));
        await doc.Text("window.allelin.selectAllOnSheet()");
        Assert.Equal(["a", "b", "g", "l", "c1", "c2", "c3"], await Selected(doc));
        await doc.Text(Counts.SelectAllScript(Counts.Type, "c1")!);
        Assert.Equal(["c1", "c2"], await Selected(doc));
    });

    [Fact]
    public Task MoveToLayerPutsUnlockedMarkupsOnANewLayer() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("k", 0, 0, 10, 10, locked: true));
        await Select(doc, "a", "k");
        // The name " Notes " is stored trimmed as "Notes". Locked k stays on the empty layer, and
        // the layer list then holds just "Notes".
        await doc.Text(EditOps.MoveToLayerScript(" Notes "));
        var model = await doc.ModelAsync();
        Assert.Equal(("Notes", ""), (Markup.Layer(model.Find("a")!), Markup.Layer(model.Find("k")!)));
        Assert.Equal(["Notes"], LayerChoice.Names(await doc.Text(EditOps.LayersExpression)));
    });

    [Fact]
    public Task CopiedMarkupsPasteIntoAnotherOpenDocumentAndCutAndDuplicateWork() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10), Rect("b", 20, 0, 30, 10));
        await Select(doc, "a");
        var clip = await doc.Text(MarkupClipboard.CopyScript);
        Assert.True(MarkupClipboard.IsMarkups(clip));
        await WithDrawing(async other =>
        {
            // Pasting a's copy into a three-sheet document on sheets 0 and 2 reports one markup on
            // two sheets. The pasted markup, now selected, keeps rect 0,0,10,10.
            var pasted = MarkupClipboard.ReadResult(await other.Text( MarkupClipboard.PasteOnSheetsScript(clip, [0, 2])));
            Assert.Equal("Pasted 1 markup on 2 sheets", MarkupClipboard.OnSheetsNote(pasted));
            await AssertRect(other, (await Selected(other)).Single(), 0, 0, 10, 10);
        }, sheets: 3);
        await Select(doc, "b");
        Assert.True(MarkupClipboard.IsMarkups(await doc.Text(MarkupClipboard.CutScript)));
        await doc.Text(MarkupClipboard.PasteScript(clip, PasteAt.Pointer));
        await doc.Text("window.allelin.duplicateSelection()");
        // Three markups remain: a, the copy pasted at the pointer, and its duplicate. b was
        // removed by the cut.
        Assert.Equal(3, (await doc.ModelAsync()).Markups.Count);
        await AssertRect(doc, (await Selected(doc)).Single(), 24, -24, 34, -14);
    });

    [Fact]
    public Task HistoryListsAMarkupsChangesAndShadesThoseSinceATime() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 0, 0, 10, 10));
        // Changing a's subject through a put op with a fresh modified time should be recorded as
        // an "edited" event on "subject" after "created".
        await doc.Text("var m = JSON.parse(window.allelin.getModel()).markups[0]; m.subject = 'Door'; m.modified = new Date().toISOString(); " +
            "window.allelin.applyEdits([{ op: 'put', markup: m }]); 0");
        var answer = HistoryEvents.Parse(await doc.PageAsync(
            "return window.allelin.history ? await window.allelin.history.events(id) : null;", HistoryEvents.Args("a")));
        Assert.Equal([("created", ""), ("edited", "subject")], answer!.Events.Select(e => (e.Action, e.Field)));
        Assert.Null(ChangesSince.ParseTime(await doc.PageAsync(
            "return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;", new JsonObject())));
        // Changes shown since a minute ago count the one markup edited just before.
        Assert.Equal(1, ChangesSince.Count(await doc.PageAsync("return window.allelin.history.showChanges(since);",
            ChangesSince.ShowArgs(DateTimeOffset.UtcNow.AddMinutes(-1)))));
    });

    [Fact]
    public Task SequencesNumberBoxesOfferToCloseAGapAndRenumber() => WithDrawing(async doc =>
    {
        // Each detected flag is true only if every name in its group resolves to a function on
        // window.allelin.
        Assert.Equal((true, true, true), Sequences.ParseDetect(await doc.Text(
            "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], ['sequence', 'set'], ['sequence', 'members'], " +
            "['count', 'selectAll']].map(function (p) { return !!(window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); })" +
            ".concat([typeof window.allelin.renumber === 'function']))")));
        // Text uses its order digit as the creation day, so a, b and c were created in that order.
        await Put(doc, Text("a", "1"), Text("b", "2"), Text("c", "3"));
        await doc.Text(Sequences.NumberedScript(["a", "b", "c"], true));
        var list = Sequences.ParseList(await doc.Text("window.allelin.sequence.list()"));
        // After numbering a, b and c, the "Sequence" list's next number is 4, and setting it moves
        // next to 7.
        Assert.Equal(4, list["Sequence"].Next);
        await doc.Text(Sequences.SetNextScript("Sequence", "7", "1")!);
        Assert.Equal(7, Sequences.ParseList(await doc.Text("window.allelin.sequence.list()"))["Sequence"].Next);
        await doc.Text("window.allelin.applyEdits([{ op: 'delete', id: 'b' }]); 0");
        // Deleting b leaves a gap, which the page reports in a "sequenceGap" message. Renumbering
        // then leaves the two remaining contents as "1" and "2".
        var gap = SequenceGap.Parse(await doc.WaitForAsync("sequenceGap"));
        Assert.Equal("Renumber “Sequence”?", Sequences.GapTitle(gap));
        await doc.Text(Sequences.GapRenumberScript(gap));
        Assert.Equal(["1", "2"], (await doc.ModelAsync()).Markups.Select(Markup.Contents));
    });

    [Fact]
    public Task ReplaceInMarkupsCountsOnADryRunThenReplaces() => WithDrawing(async doc =>
    {
        await Put(doc, Text("a", "1", "Door to door"), Text("k", "2", "door", locked: true));
        var options = new SearchOptions();
        // A dry run answers ReplaceResult(2, 1) and leaves a's contents unchanged. The real run
        // then replaces both "Door" and "door", giving "gate to gate" with default SearchOptions.
        var preview = ReplaceResult.Parse((await doc.PageAsync("return window.allelin.replaceInMarkups(q, w, o)",
            SearchScripts.ReplaceArgs("door", "gate", options, dryRun: true))).Value);
        Assert.Equal(new ReplaceResult(2, 1), preview);
        Assert.Equal("Door to door", Markup.Contents((await doc.ModelAsync()).Find("a")!));
        await doc.PageAsync("return window.allelin.replaceInMarkups(q, w, o)", SearchScripts.ReplaceArgs("door", "gate", options, dryRun: false));
        Assert.Equal("gate to gate", Markup.Contents((await doc.ModelAsync()).Find("a")!));
    });

    [Fact]
    public Task PositionFieldsReadAndSetWhereTheSelectionSits() => WithDrawing(async doc =>
    {
        await Put(doc, Rect("a", 10, 700, 50, 780), Rect("b", 100, 0, 110, 10, locked: true));
        var recorded = PositionFields.Parse(await doc.Text(PositionFields.Expression(["a"])));
        // Width 40 and height 80 follow from a's spans, 50 − 10 and 780 − 700.
        Assert.Equal(["10", "12", "40", "80"], PositionFields.Texts(recorded!).Values);
        // Setting width 20 answers an empty string and keeps x0 = 10, so x1 becomes 30. Setting x
        // on locked b answers with non-empty text.
        Assert.Equal("", await doc.Text(PositionFields.SetExpression("width", "20", ["a"])));
        await AssertRect(doc, "a", 10, 700, 30, 780);
        Assert.NotEqual("", await doc.Text(PositionFields.SetExpression("x", "0", ["b"])));
    });

    [Fact]
    public Task PresetFromMakesAToolChestEntryOfAMarkup() => WithDrawing(async doc =>
    {
        await Put(doc, Text("a", "1", "Check"));
        // presetFrom turns text markup a into a preset for the text tool that carries text.
        var preset = ToolPreset.Parse(await doc.Text("JSON.stringify(window.allelin.presetFrom(\"a\"))"));
        Assert.Equal(("text", true), (preset!.ToolName, preset.HasText));
    });

    /// <summary>
    /// Builds one markup's JSON. The created value is also used as modified, and geometry is
    /// spliced in raw, so callers pass the inner members.
    /// </summary>
    private static string Json(string id, string type, string geometry, int sheet = 0, string color = "#ff0000", bool locked = false,
        string contents = "", string created = "2024-01-01T00:00:00.000Z") =>
        $$"""{"id":"{{id}}","type":"{{type}}","page":{{sheet}},"subject":"","author":"Ann","created":"{{created}}","modified":"{{created}}","layer":"","group":"","locked":{{(locked ? "true" : "false")}},"contents":"{{contents}}","style":{"color":"{{color}}"},"geometry":{ {{geometry}} } }""";

    private static string Rect(string id, int x0, int y0, int x1, int y1, int sheet = 0, string color = "#ff0000", bool locked = false) =>
        Json(id, "rect", $"\"rect\":[{x0},{y0},{x1},{y1}]", sheet, color, locked);

    private static string Count(string id, string color) => Json(id, Counts.Type, "\"points\":[[1,1],[2,2]]", color: color);

    private static string Line(string id, int x0, int y0, int x1, int y1) => Json(id, "line", $"\"points\":[[{x0},{y0}],[{x1},{y1}]]");

    /// <summary>
    /// The order digit becomes the day in the created date, so only one digit gives a valid date.
    /// </summary>
    private static string Text(string id, string order, string contents = "", bool locked = false) =>
        Json(id, "text", "\"rect\":[0,0,50,20]", locked: locked, contents: contents, created: $"2024-01-0{order}T00:00:00.000Z");

    /// <summary>
    /// All markups go in one applyEdits call, in argument order.
    /// </summary>
    private static Task Put(ViewerDoc doc, params string[] markups) =>
        doc.Text("window.allelin.applyEdits([" + string.Join(",", markups.Select(m => "{ op: 'put', markup: " + m + " }")) + "]); 0");

    private static Task Select(ViewerDoc doc, params string[] ids) => doc.Text($"window.allelin.select({JsonSerializer.Serialize(ids)}); 0");

    /// <summary>
    /// Reads model.selection in the page's own order.
    /// </summary>
    private static async Task<string[]> Selected(ViewerDoc doc) =>
        JsonSerializer.Deserialize<string[]>(await doc.Text("JSON.stringify(window.allelin.model.selection)"))!;

    private static string[] Ids(DocumentModel model) => model.Markups.Select(Markup.Id).ToArray();

    private static async Task AssertRect(ViewerDoc doc, string id, params double[] rect) => Assert.Equal(rect, RectOf(await doc.ModelAsync(), id));

    /// <summary>
    /// Returns the rect of the markup with that id as doubles. It assumes the id exists and has a
    /// rect geometry.
    /// </summary>
    private static double[] RectOf(DocumentModel model, string id) =>
        model.Find(id)!["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();

    /// <summary>Runs work on a page showing a drawing of its own of that many sheets.</summary>
    private static Task WithDrawing(Func<ViewerDoc, Task> work, int sheets = 2) => ViewerDoc.With(TestPdf.Drawing(sheets), work, "markups");
}
