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
        File.WriteAllBytes(path, Drawing(3));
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
            Assert.Equal((3, null, "2"), (model.PageCount, model.Rev, model.LabelFor(1)));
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

    /// <summary>A drawing of the given number of 17 x 11 in sheets: a border and a diagonal, each
    /// sheet padded past the page's first 64 KiB read so the document is read in ranges.</summary>
    private static byte[] Drawing(int sheets)
    {
        var kids = string.Join(" ", Enumerable.Range(0, sheets).Select(i => $"{3 + 2 * i} 0 R"));
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{kids}] /Count {sheets} >>" };
        for (var i = 0; i < sheets; i++)
        {
            var content = "4 w 36 36 1152 720 re S 100 100 m 1124 692 l S" + new string(' ', 40000);
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Contents {4 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
