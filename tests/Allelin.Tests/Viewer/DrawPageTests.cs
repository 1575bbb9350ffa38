using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The markup tools on the viewer page in the Linux program's web view: tools put up and
/// styled with the programs' own scripts, pointer work on the sheet, and what the window reads back
/// through its own parsers.</summary>
public class DrawPageTests
{
    // Pointer work at places given as shares of the sheet's width and height.
    private const string Pointer = """
        window.at = (type, [x, y], extra) => {
          const box = document.getElementById('sheet').getBoundingClientRect();
          const init = { clientX: Math.round(box.left + x * box.width), clientY: Math.round(box.top + y * box.height), pointerId: 1, pointerType: 'mouse',
            isPrimary: true, button: type === 'contextmenu' ? 2 : 0, buttons: type === 'pointerup' ? 0 : 1, bubbles: true, cancelable: true, ...extra };
          document.getElementById('marks').dispatchEvent(type === 'contextmenu' ? new MouseEvent(type, init) : new PointerEvent(type, init));
          return [init.clientX, init.clientY];
        };
        window.drag = (...points) => { at('pointerdown', points[0]); points.slice(1).forEach(p => at('pointermove', p)); at('pointerup', points[points.length - 1]); };
        0
        """;

    [Fact]
    public Task APickedToolDrawsItsMarkupInTheLookSetForIt() => WithDrawing(async page =>
    {
        await Run(page, "window.allelin.model.author = \"Ann\"; 0");
        await Run(page, Js.Statement("setTool", "rect", new JsonObject { ["sticky"] = false })
            + Js.Statement("setStyle", new JsonObject { ["stroke"] = "#0000FF", ["width"] = 3, ["hatch"] = "diagonal" }) + " 0");
        Assert.Equal("rect", PageMessage.Str(await WaitForAsync(page, "tool"), "name"));

        await Run(page, "drag([0.2, 0.2], [0.3, 0.25], [0.5, 0.5]); 0");
        Assert.Equal("select", PageMessage.Str(await WaitForAsync(page, "tool"), "name"));
        var selection = await WaitForAsync(page, "selection");
        var m = Assert.Single((await Model(page)).Markups);
        Assert.Equal(("rect", "Rectangle", "Ann"), (Markup.Type(m), Markup.Subject(m), Markup.Author(m)));
        Assert.Equal(("#0000FF", "diagonal"), (Styles.Colour(Markup.Style(m)["stroke"]), Hatches.Id(Markup.Style(m))));
        Assert.Equal([Markup.Id(m)], PageMessage.Selection(selection).Ids);
        Assert.Equal("Rectangle", SelectionSummary.Parse(selection.GetProperty("summary"))!.Subject);
        var drawn = await Text(page, $"document.querySelector('#marks [data-id=\"{Markup.Id(m)}\"]').outerHTML");
        Assert.Contains("stroke=\"#0000FF\"", drawn);
        Assert.Contains("url(#hatch-", drawn);
    });

    [Fact]
    public Task TheSelectionMovesTakesALookIsDeletedAndComesBackWithUndo() => WithDrawing(async page =>
    {
        await Run(page, Js.Statement("setTool", "ellipse", new JsonObject { ["sticky"] = true }) + "drag([0.2, 0.2], [0.4, 0.4]); 0");
        var drawn = Assert.Single((await Model(page)).Markups);
        await Run(page, "window.allelin.setTool('select'); drag([0.3, 0.3], [0.4, 0.35], [0.5, 0.3]); 0");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await WaitForAsync(page, "selection")).Ids);
        var (before, after) = (Rect(drawn), Rect(Assert.Single((await Model(page)).Markups)));
        Assert.True(after[0] > before[0] + 10 && Math.Abs(after[1] - before[1]) < 0.01, $"{before[0]} → {after[0]}");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await WaitForAsync(page, "selection")).Ids);  // told again, moved
        await Run(page, "drag([0.9, 0.9]); 0");
        Assert.Empty(PageMessage.Selection(await WaitForAsync(page, "selection")).Ids);
        await Run(page, "drag([0.05, 0.05], [0.95, 0.95]); 0");
        Assert.Equal([Markup.Id(drawn)], PageMessage.Selection(await WaitForAsync(page, "selection")).Ids);

        await Run(page, $"window.allelin.setStyle({new JsonObject { ["stroke"] = "#00AA00" }.ToJsonString()}, {OptionsBarRules.EditOptions().ToJsonString()}); 0");
        Assert.Equal("#00AA00", Styles.Colour(Markup.Style(Assert.Single((await Model(page)).Markups))["stroke"]));
        Assert.Equal("#00AA00", Styles.Colour(SelectionSummary.Parse((await WaitForAsync(page, "selection")).GetProperty("summary"))!.Style!["stroke"]));
        await Run(page, "window.allelin.deleteSelection(); 0");
        Assert.Empty((await Model(page)).Markups);
        await Run(page, "window.allelin.undo(); 0");
        Assert.Equal("#00AA00", Styles.Colour(Markup.Style(Assert.Single((await Model(page)).Markups))["stroke"]));
    });

    [Fact]
    public Task ATextBoxIsTypedIntoWhileThePageSaysItIsEditing() => WithDrawing(async page =>
    {
        await Run(page, Js.Statement("setTool", "text", new JsonObject { ["sticky"] = false }) + "drag([0.3, 0.3], [0.3, 0.3]); 0");
        var editing = PageMessage.Editing(await WaitForAsync(page, "editing"));
        Assert.True(editing.SuspendsToolKeys);
        Assert.Empty((await Model(page)).Markups);

        await Run(page, """
            const area = document.querySelector('textarea.editor');
            area.value = 'Fire door';
            area.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape', bubbles: true }));
            0
            """);
        Assert.False(PageMessage.Editing(await WaitForAsync(page, "editing")).SuspendsToolKeys);
        var m = Assert.Single((await Model(page)).Markups);
        Assert.Equal(("text", "Text Box", "Fire door", editing.Id), (Markup.Type(m), Markup.Subject(m), Markup.Contents(m), Markup.Id(m)));

        // Fit Box to Text: the box narrows to its one line, its top left kept.
        await Run(page, Js.Statement("select", new JsonArray(Markup.Id(m))) + EditOps.Find("autosize-text")!.Script + "; 0");
        var (before, after) = (Rect(m), Rect(Assert.Single((await Model(page)).Markups)));
        Assert.True(after[2] - after[0] < before[2] - before[0], $"{before[2] - before[0]} → {after[2] - after[0]}");
        Assert.Equal((before[0], before[3]), (after[0], after[3]));
    });

    [Fact]
    public Task ACalloutAsksForItsMenuAndTakesAndLosesLeaders() => WithDrawing(async page =>
    {
        await Run(page, Js.Statement("setTool", "callout", new JsonObject { ["sticky"] = false }) + """
            drag([0.1, 0.6], [0.3, 0.3]);
            const area = document.querySelector('textarea.editor');
            area.value = 'See detail';
            area.blur();
            0
            """);
        var id = Markup.Id(Assert.Single((await Model(page)).Markups));
        var point = await Text(page, "JSON.stringify(at('contextmenu', [0.2, 0.45]))");
        var context = PageMessage.Context(await WaitForAsync(page, "context"));
        Assert.Equal([id], context.Ids);
        Assert.Equal(JsonSerializer.Deserialize<double[]>(point), new[] { context.X, context.Y });
        Assert.Equal((id, 0, 1, false), (context.Callout!.Id, context.Callout.Leader, context.Callout.Leaders, context.Callout.CanDelete));

        await Run(page, "window.allelin." + CalloutLeaders.AddCall(id) + "; at('pointerdown', [0.8, 0.9]); 0");
        await Run(page, "window.allelin." + CalloutLeaders.DeleteCall(id, 0) + "; 0");
        var leaders = Assert.Single((await Model(page)).Markups)["geometry"]!["leaders"]!.AsArray();
        Assert.Single(leaders);
        Assert.True(leaders[0]![0]![1]!.GetValue<double>() < leaders[0]![1]![1]!.GetValue<double>(), "the new leader points down the sheet");
    });

    [Fact]
    public Task AToolKeyIsReportedAndDeleteRemovesTheSelection() => WithDrawing(async page =>
    {
        await Run(page, ShellScripts.ToolKeys(Tools.PageKeyMap()));
        await Run(page, "document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'C', shiftKey: true, bubbles: true })); 0");
        Assert.Equal("revcloud", PageMessage.Str(await WaitForAsync(page, "shellToolKey"), "tool"));

        await Run(page, Js.Statement("setTool", "polygon") + "drag([0.1, 0.1], [0.4, 0.4]); 0");
        Assert.Equal(4, Assert.Single((await Model(page)).Markups)["geometry"]!["points"]!.AsArray().Count);
        await Run(page, "document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Delete', bubbles: true })); 0");
        Assert.Empty((await Model(page)).Markups);
    });

    private static double[] Rect(JsonObject m) => m["geometry"]!["rect"]!.AsArray().Select(n => n!.GetValue<double>()).ToArray();

    private static async Task<DocumentModel> Model(Page page) =>
        DocumentModel.Parse(await Text(page, "window.allelin.getModel()"));

    private static async Task<string> Text(Page page, string script) =>
        (await page.Web.EvaluateJavascriptAsync(script)).ToString()!;

    private static async Task Run(Page page, string script) => await page.Web.EvaluateJavascriptAsync(script);

    /// <summary>The page with a one-sheet drawing open and the pointer helpers in it.</summary>
    private static Task WithDrawing(Func<Page, Task> body) => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-draw-");
        var path = Path.Combine(folder.FullName, "drawing.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(1));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitForAsync(page, "ready");
            await Run(page, $"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
            await WaitForAsync(page, "page");
            await Run(page, Pointer);
            await body(page);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    /// <summary>The next message of one of these types; the others on the way are passed over.</summary>
    private static async Task<JsonElement> WaitForAsync(Page page, params string[] types)
    {
        while (true)
        {
            var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
            if (message.TryGetProperty("type", out var type) && types.Contains(type.GetString()))
                return message;
        }
    }
}
