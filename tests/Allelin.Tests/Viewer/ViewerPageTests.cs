using System.Text;
using System.Text.Json;
using Allelin.Tests.WebKitTests;
using WebKit;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page the Linux program embeds, in its web view on the real WebKitGTK,
/// served by ResourceScheme and reading and saving its document through DocumentScheme.</summary>
public class ViewerPageTests
{
    [Fact]
    public Task OpensADrawingShowsItsSheetsAndSavesAPdfThatOpensAgain() => Gui.Run(async () =>
    {
        // A folder of its own: Save leaves the backup beside the file.
        var folder = Directory.CreateTempSubdirectory("allelin-viewer-");
        var path = Path.Combine(folder.FullName, "drawing.pdf");
        // Each sheet padded past the page's first 64 KiB read, so the document is read in ranges.
        File.WriteAllBytes(path, TestPdf.Drawing(3, padding: 40000));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitForAsync(page, "ready");

            var open = $"window.allelin.open({JsonSerializer.Serialize(url)}); 0";
            await page.Web.EvaluateJavascriptAsync(open);
            // Each answer is read by the window's own readers, as OnPageMessage reads it.
            var shown = await WaitForAsync(page, "page", "openFailed");
            Assert.Equal("page", PageMessage.Type(shown));
            Assert.Equal(new PageShown(0, 3, "1"), PageMessage.Page(shown));
            var model = DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
            Assert.Equal((3, 0L, "2"), (model.PageCount, model.Rev, model.LabelFor(1)));
            var plan = SavePlan.Parse(JsonDocument.Parse(
                (await page.Web.EvaluateJavascriptAsync("JSON.stringify(window.allelin.savePlan())")).ToString()!).RootElement);
            Assert.False(SignedSave.NeedsAsk(plan));

            await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
            var saved = await WaitForAsync(page, "saved", "saveFailed");
            Assert.True(PageMessage.Type(saved) == "saved", saved.ToString());
            Assert.Equal(new SaveMessages.SavedMessage(false, false, true), SaveMessages.Saved(saved));
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));

            await page.Web.EvaluateJavascriptAsync(open);
            Assert.Equal(3, PageMessage.Page(await WaitForAsync(page, "page", "openFailed")).Count);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    [Fact]
    public Task APictureOpensAsADocumentOfOneSheetNamedAfterIt() => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-picture-");
        var path = Path.Combine(folder.FullName, "site photo.png");
        // A pixel, as PNG.
        File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitForAsync(page, "ready");
            await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}, {PictureDocs.OpenOptions(path, null, 72).ToJsonString()}); 0");
            Assert.Equal(new PageShown(0, 1, "site photo"), PageMessage.Page(await WaitForAsync(page, "page", "openFailed")));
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
