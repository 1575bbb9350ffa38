/*
 * Tests that drive the viewer page's drawing tools through a ViewerDoc. Each test gets a one-sheet
 * drawing from WithDrawing, with the pointer helpers already loaded. It runs script strings on the
 * page and waits for page messages by type ("tool", "selection", "editing", "context",
 * "shellToolKey"). It then reads the model back with ModelAsync and checks the markups with the
 * window's own parsers. A test relies on messages arriving in order, so a test that waits twice
 * for "selection" reads two separate reports.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The markup tools on the viewer page in the Linux program's web view: tools put up and
/// styled with the programs' own scripts, pointer work on the sheet, and what the window reads back
/// through its own parsers.</summary>
public class DrawPageTests
{
    /// <summary>
    /// A non-sticky rect tool with a stroke, width and hatch draws one markup that carries that
    /// look and the author set on the model. After the drag, the tool goes back to select and the
    /// new markup becomes the selection.
    /// </summary>
    [Fact]
    public Task APickedToolDrawsItsMarkupInTheLookSetForIt() => WithDrawing(async doc =>
    {
        // The author is set before drawing because the new markup's author is taken from the
        // model; the assertion at the Markup.Author check expects "Ann".
        await doc.Run("window.allelin.model.author = \"Ann\"; 0");
        await doc.Run(Js.Statement("setTool", "rect", new JsonObject { ["sticky"] = false })
            + Js.Statement("setStyle", new JsonObject { ["stroke"] = "#0000FF", ["width"] = 3, ["hatch"] = "diagonal" }) + " 0");
        Assert.Equal("rect", PageMessage.Str(await doc.WaitForAsync("tool"), "name"));

        // drag comes from ViewerDoc.Pointer, which WithDrawing loads before the test body.
        await doc.Run("drag([0.2, 0.2], [0.3, 0.25], [0.5, 0.5]); 0");
        // Because the tool was set with sticky false, the page reports a switch back to "select"
        // once one markup is drawn.
        Assert.Equal("select", PageMessage.Str(await doc.WaitForAsync("tool"), "name"));
        var selection = await doc.WaitForAsync("selection");
        var m = Assert.Single((await doc.ModelAsync()).Markups);
        Assert.Equal(("rect", "Rectangle", "Ann"), (Markup.Type(m), Markup.Subject(m), Markup.Author(m)));
        Assert.Equal(("#0000FF", "diagonal"), (Styles.Colour(Markup.Style(m)["stroke"]), Hatches.Id(Markup.Style(m))));
        Assert.Equal([Markup.Id(m)], PageMessage.Selection(selection).Ids);
        Assert.Equal("Rectangle", SelectionSummary.Parse(selection.GetProperty("summary"))!.Subject);
        // The markup's rendered element under #marks is found by its data-id. Its markup must hold
        // the stroke colour as an attribute and a fill reference starting "url(#hatch-" for the
        // diagonal hatch.
        var drawn = await doc.Text($"document.querySelector('#marks [data-id=\"{Markup.Id(m)}\"]').outerHTML");
        Assert.Contains("stroke=\"#0000FF\"", drawn);
        Assert.Contains("url(#hatch-", drawn);
    });

    [Fact]
    public Task TheSelectionMovesTakesALookIsDeletedAndComesBackWithUndo() => WithDrawing(async doc =>
    {
        await doc.Run(Js.Statement("setTool", "ellipse", new JsonObject { ["sticky"] = true }) + "drag([0.2, 0.2], [0.4, 0.4]); 0");
        var drawn = Assert.Single((await doc.ModelAsync()).Markups);
        // The select drag starts at 0.3, 0.3, inside the ellipse drawn from 0.2 to 0.4. It ends at
        // the same height (0.5, 0.3), so the markup should move right by more than 10 while its
        // rect's second entry changes by less than 0.01.
        await doc.Run("window.allelin.setTool('select'); drag([0.3, 0.3], [0.4, 0.35], [0.5, 0.3]); 0");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await doc.WaitForAsync("selection")).Ids);
        var (before, after) = (Rect(drawn), Rect(Assert.Single((await doc.ModelAsync()).Markups)));
        Assert.True(after[0] > before[0] + 10 && Math.Abs(after[1] - before[1]) < 0.01, $"{before[0]} → {after[0]}");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await doc.WaitForAsync("selection")).Ids);  // told again, moved
        // A one-point drag at 0.9, 0.9 lands outside the ellipse and clears the selection. The
        // next drag, from 0.05 to 0.95, spans the whole ellipse and selects it again.
        await doc.Run("drag([0.9, 0.9]); 0");
        Assert.Empty(PageMessage.Selection(await doc.WaitForAsync("selection")).Ids);
        await doc.Run("drag([0.05, 0.05], [0.95, 0.95]); 0");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await doc.WaitForAsync("selection")).Ids);

        // Given the options from OptionsBarRules.EditOptions, setStyle restyles the selected
        // markup, and both the model and the selection summary report the new stroke.
        await doc.Run($"window.allelin.setStyle({new JsonObject { ["stroke"] = "#00AA00" }.ToJsonString()}, {OptionsBarRules.EditOptions().ToJsonString()}); 0");
        Assert.Equal("#00AA00", Styles.Colour(Markup.Style(Assert.Single((await doc.ModelAsync()).Markups))["stroke"]));
        Assert.Equal("#00AA00", Styles.Colour(SelectionSummary.Parse((await doc.WaitForAsync("selection")).GetProperty("summary"))!.Style!["stroke"]));
        await doc.Run("window.allelin.deleteSelection(); 0");
        Assert.Empty((await doc.ModelAsync()).Markups);
        // Undo after the delete must bring back the restyled markup, so the green stroke is
        // checked rather than only the count.
        await doc.Run("window.allelin.undo(); 0");
        Assert.Equal("#00AA00", Styles.Colour(Markup.Style(Assert.Single((await doc.ModelAsync()).Markups))["stroke"]));
    });

    [Fact]
    public Task ATextBoxIsTypedIntoWhileThePageSaysItIsEditing() => WithDrawing(async doc =>
    {
        // Typed in the same turn as the box opens: another test's window taking the focus would
        // end the typing (a blur) before a later script reached the box.
        var typing = await doc.Text(Js.Statement("setTool", "text", new JsonObject { ["sticky"] = false }) + """
            drag([0.3, 0.3], [0.3, 0.3]);
            const area = document.querySelector('textarea.editor'), model = window.allelin.getModel();
            area.value = 'Fire door';
            area.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape', bubbles: true }));
            model
            """);
        // The first "editing" message carries the new box's id and says tool keys are suspended
        // while typing.
        var editing = PageMessage.Editing(await doc.WaitForAsync("editing"));
        Assert.True(editing.SuspendsToolKeys);
        // The model in typing was taken by getModel before Escape was dispatched, so it has no
        // markups yet. The box becomes a markup only once editing ends.
        Assert.Empty(DocumentModel.Parse(typing).Markups);
        // The second "editing" message reports that editing has ended and tool keys are no longer
        // suspended.
        Assert.False(PageMessage.Editing(await doc.WaitForAsync("editing")).SuspendsToolKeys);
        var m = Assert.Single((await doc.ModelAsync()).Markups);
        Assert.Equal(("text", "Text Box", "Fire door", editing.Id), (Markup.Type(m), Markup.Subject(m), Markup.Contents(m), Markup.Id(m)));

        // Fit Box to Text: the box narrows to its one line, its top left kept.
        await doc.Run(Js.Statement("select", new JsonArray(Markup.Id(m))) + EditOps.Find("autosize-text")!.Script + "; 0");
        // Rect gives the rect's four entries. Width is entry 2 minus entry 0, and the fit must
        // shrink it while entries 0 and 3 stay equal.
        var (before, after) = (Rect(m), Rect(Assert.Single((await doc.ModelAsync()).Markups)));
        Assert.True(after[2] - after[0] < before[2] - before[0], $"{before[2] - before[0]} → {after[2] - after[0]}");
        Assert.Equal((before[0], before[3]), (after[0], after[3]));
    });

    [Fact]
    public Task ACalloutAsksForItsMenuAndTakesAndLosesLeaders() => WithDrawing(async doc =>
    {
        // The callout is dragged from 0.1, 0.6 to 0.3, 0.3, then given text. Blurring the editor
        // commits it as a markup.
        await doc.Run(Js.Statement("setTool", "callout", new JsonObject { ["sticky"] = false }) + """
            drag([0.1, 0.6], [0.3, 0.3]);
            const area = document.querySelector('textarea.editor');
            area.value = 'See detail';
            area.blur();
            0
            """);
        var id = Markup.Id(Assert.Single((await doc.ModelAsync()).Markups));
        // at fires the event and returns the point it used. That point, serialized, must equal the
        // X and Y the "context" message reports.
        var point = await doc.Text("JSON.stringify(at('contextmenu', [0.2, 0.45]))");
        var context = PageMessage.Context(await doc.WaitForAsync("context"));
        Assert.Equal([id], context.Ids);
        Assert.Equal(JsonSerializer.Deserialize<double[]>(point), new[] { context.X, context.Y });
        // A new callout has one leader, at index 0, and CanDelete is false for that sole leader.
        Assert.Equal((id, 0, 1, false), (context.Callout!.Id, context.Callout.Leader, context.Callout.Leaders, context.Callout.CanDelete));

        // After AddCall, a pointerdown at 0.8, 0.9 places the new leader. DeleteCall(id, 0) then
        // removes the first leader, so the one left is the new one, whose first point's second
        // coordinate is below its end's.
        await doc.Run("window.allelin." + CalloutLeaders.AddCall(id) + "; at('pointerdown', [0.8, 0.9]); 0");
        await doc.Run("window.allelin." + CalloutLeaders.DeleteCall(id, 0) + "; 0");
        var leaders = Assert.Single((await doc.ModelAsync()).Markups)["geometry"]!["leaders"]!.AsArray();
        Assert.Single(leaders);
        Assert.True(leaders[0]![0]![1]!.GetValue<double>() < leaders[0]![1]![1]!.GetValue<double>(), "the new leader points down the sheet");
    });

    [Fact]
    public Task AToolKeyIsReportedAndDeleteRemovesTheSelection() => WithDrawing(async doc =>
    {
        // The shell's tool-key script is installed with the page key map, so Shift+C is reported
        // in a "shellToolKey" message naming "revcloud".
        await doc.Run(ShellScripts.ToolKeys(Tools.PageKeyMap()));
        await doc.Run("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'C', shiftKey: true, bubbles: true })); 0");
        Assert.Equal("revcloud", PageMessage.Str(await doc.WaitForAsync("shellToolKey"), "tool"));

        await doc.Run(Js.Statement("setTool", "polygon") + "drag([0.1, 0.1], [0.4, 0.4]); 0");
        // A two-point polygon drag is expected to give four points. The drawn polygon is left
        // selected, so the Delete key below removes it.
        Assert.Equal(4, Assert.Single((await doc.ModelAsync()).Markups)["geometry"]!["points"]!.AsArray().Count);
        await doc.Run("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Delete', bubbles: true })); 0");
        Assert.Empty((await doc.ModelAsync()).Markups);
    });

    /// <summary>
    /// Reads geometry.rect as doubles in stored order.
    /// </summary>
    private static double[] Rect(JsonObject m) => m["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();

    /// <summary>The page with a one-sheet drawing open and the pointer helpers in it.</summary>
    private static Task WithDrawing(Func<ViewerDoc, Task> body) => ViewerDoc.With(TestPdf.Drawing(1), async doc =>
    {
        // The pointer helpers (drag, at) must be on the page before the body runs its scripts.
        await doc.Run(ViewerDoc.Pointer);
        await body(doc);
    });
}
