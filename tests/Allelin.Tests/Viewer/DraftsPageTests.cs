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
        using var doc = await ViewerDoc.OpenAsync(TestPdf.Drawing(1), until: "markups");

        var markups = new JsonArray(new JsonObject { ["sheet"] = 1, ["type"] = "rect", ["text"] = "Check", ["x"] = 100, ["y"] = 100, ["width"] = 50, ["height"] = 50 },
            new JsonObject { ["sheet"] = 1, ["type"] = "text", ["text"] = "Why?", ["x"] = 300, ["y"] = 100, ["width"] = 80, ["height"] = 20 });
        string? review = null;
        await doc.PageAsync("return await window.allelin.mcp.addMarkups(markups, draft, author, styles, presets);",
            new JsonObject { ["markups"] = markups, ["draft"] = true, ["author"] = "Assistant", ["styles"] = new JsonObject(), ["presets"] = new JsonArray() },
            m => { if (PageMessage.Type(m) == "draftReview") review = PageMessage.Str(m, "layer"); });
        Assert.Equal("Draft", review);
        var model = await doc.ModelAsync();
        Assert.True(EditOps.HasDraft(model.Markups));

        var (rect, text) = (Markup.Id(model.Markups[0]), Markup.Id(model.Markups[1]));
        await doc.Run(Js.Statement("select", new JsonArray(rect)) + EditOps.Find("accept-draft")!.Script);
        await doc.Run(Js.Statement("select", new JsonArray(text)) + EditOps.Find("discard-draft")!.Script);
        model = await doc.ModelAsync();
        var kept = Assert.Single(model.Markups);
        Assert.Equal((rect, false, ""), (Markup.Id(kept), RfiRules.IsDraft(kept), PageTools.Str(kept["layer"])));
    });
}
