using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>An assistant's markups taken as drafts in the Linux program's web view: added as McpHost
/// adds them, the review the window opens (draftReview), and Accept Draft and Discard Draft as the
/// Markups menu runs them (EditOps), the drafts read as the window reads them (RfiRules.IsDraft).</summary>
public class DraftsPageTests
{
    [Fact]
    public Task AnAssistantsDraftsAreReviewedThenAcceptedOrDiscarded() => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-drafts-");
        var path = Path.Combine(folder.FullName, "drawing.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(1));
        var url = DocumentScheme.Register(path);
        using var page = new Page();
        page.Web.LoadUri(ResourceScheme.ViewerUrl);
        await NextAsync(page, "ready");
        await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
        await NextAsync(page, "markups");

        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        var markups = new JsonArray(new JsonObject { ["sheet"] = 1, ["type"] = "rect", ["text"] = "Check", ["x"] = 100, ["y"] = 100, ["width"] = 50, ["height"] = 50 },
            new JsonObject { ["sheet"] = 1, ["type"] = "text", ["text"] = "Why?", ["x"] = 300, ["y"] = 100, ["width"] = 80, ["height"] = 20 });
        await page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, "return await window.allelin.mcp.addMarkups(markups, draft, author, styles, presets);",
            new JsonObject { ["markups"] = markups, ["draft"] = true, ["author"] = "Assistant", ["styles"] = new JsonObject(), ["presets"] = new JsonArray() }, SyncScripts.WebKitPost));
        var review = await NextAsync(page, "draftReview");
        Assert.Equal("Draft", PageMessage.Str(review, "layer"));
        while (!answer.IsCompleted) calls.Complete(await NextAsync(page, "shellAsync"));
        var model = await ModelAsync(page);
        Assert.True(EditOps.HasDraft(model.Markups));

        var (rect, text) = (Markup.Id(model.Markups[0]), Markup.Id(model.Markups[1]));
        await page.Web.EvaluateJavascriptAsync(Js.Statement("select", new JsonArray(rect)) + EditOps.Find("accept-draft")!.Script + "; 0");
        await page.Web.EvaluateJavascriptAsync(Js.Statement("select", new JsonArray(text)) + EditOps.Find("discard-draft")!.Script + "; 0");
        model = await ModelAsync(page);
        var kept = Assert.Single(model.Markups);
        Assert.Equal((rect, false, ""), (Markup.Id(kept), RfiRules.IsDraft(kept), PageTools.Str(kept["layer"])));
        DocumentScheme.Unregister(url);
        folder.Delete(true);
    });

    private static async Task<DocumentModel> ModelAsync(Page page) =>
        DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);

    private static async Task<JsonElement> NextAsync(Page page, string type)
    {
        while (true)
        {
            var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
            if (PageMessage.Type(message) == type) return message;
        }
    }
}
