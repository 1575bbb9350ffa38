using System.Text;
using System.Text.Json;
using Allelin.Tests.WebKitTests;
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
        // Each sheet padded past the page's first 64 KiB read, so the document is read in ranges.
        using var doc = await ViewerDoc.LoadAsync(TestPdf.Drawing(3, padding: 40000));
        var open = $"window.allelin.open({JsonSerializer.Serialize(doc.Url)})";
        await doc.Run(open);
        // Each answer is read by the window's own readers, as OnPageMessage reads it.
        var shown = await doc.WaitForAsync("page", "openFailed");
        Assert.Equal("page", PageMessage.Type(shown));
        Assert.Equal(new PageShown(0, 3, "1"), PageMessage.Page(shown));
        var model = await doc.ModelAsync();
        Assert.Equal((3, 0L, "2"), (model.PageCount, model.Rev, model.LabelFor(1)));
        var plan = SavePlan.Parse(JsonDocument.Parse(
            (await doc.Page.Web.EvaluateJavascriptAsync("JSON.stringify(window.allelin.savePlan())")).ToString()!).RootElement);
        Assert.False(SignedSave.NeedsAsk(plan));

        await doc.Run("window.allelin.save()");
        var saved = await doc.WaitForAsync("saved", "saveFailed");
        Assert.True(PageMessage.Type(saved) == "saved", saved.ToString());
        Assert.Equal(new SaveMessages.SavedMessage(false, false, true), SaveMessages.Saved(saved));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(doc.Path), 0, 5));

        await doc.Run(open);
        Assert.Equal(3, PageMessage.Page(await doc.WaitForAsync("page", "openFailed")).Count);
    });

    [Fact]
    public Task APictureOpensAsADocumentOfOneSheetNamedAfterIt() => Gui.Run(async () =>
    {
        // A pixel, as PNG.
        using var doc = await ViewerDoc.LoadAsync(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="), "site photo.png");
        await doc.Run($"window.allelin.open({JsonSerializer.Serialize(doc.Url)}, {PictureDocs.OpenOptions(doc.Path, null, 72).ToJsonString()})");
        Assert.Equal(new PageShown(0, 1, "site photo"), PageMessage.Page(await doc.WaitForAsync("page", "openFailed")));
    });

    [Fact]
    public Task PreviousAndNextViewStepThroughTheSheetsAndZoomsGoneThrough() => ViewerDoc.With(TestPdf.Drawing(3), async doc =>
    {
        var seen = (await doc.ValueAsync("""
            const v = window.allelin, seen = [], at = () => seen.push(v.state.pageIndex + " at " + v.state.zoom);
            at(); await v.goTo(2); at(); await v.zoomBy(2); at();
            for (const step of [v.previousView, v.previousView, v.previousView, v.nextView, v.nextView, v.nextView]) { await step(); at(); }
            return seen;
            """)).EnumerateArray().Select(v => v.GetString()).ToArray();
        Assert.Equal([seen[1], seen[0], seen[0], seen[1], seen[2], seen[2]], seen[3..]);
        Assert.NotEqual(seen[1], seen[2]);
    });
}
