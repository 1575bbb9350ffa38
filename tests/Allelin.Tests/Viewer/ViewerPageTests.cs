using System.Text;
using System.Text.Json;
using Allelin.Tests.WebKitTests;
using WebKit;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page the Linux program embeds, in its web view on the real WebKitGTK,
/// served by ResourceScheme's resources and reading and saving its document through
/// DocumentScheme.</summary>
public class ViewerPageTests
{
    // The WebKit tests' own page holds allelin-res:// on the shared context, so the embedded page
    // is served here under a scheme of its own, the way ResourceScheme.Serve answers.
    private const string PageScheme = "allelin-viewer";
    private static bool _registered;

    private static void Register()
    {
        if (_registered) return;
        _registered = true;
        var context = WebContext.GetDefault();
        context.RegisterUriScheme(PageScheme, request =>
        {
            var path = ResourceScheme.PathOf(ResourceScheme.Base + request.GetUri()[(PageScheme + "://app/").Length..]);
            if (path is null || ResourceScheme.Bytes(path) is not { } bytes)
                SchemeResponse.Send(request, 404, "Not Found", [], "text/plain");
            else
                SchemeResponse.Send(request, 200, "OK", bytes, ResourceScheme.ContentType(path));
        });
        context.RegisterUriScheme(DocumentScheme.Scheme, DocumentScheme.Serve);
        var security = context.GetSecurityManager();
        foreach (var scheme in new[] { PageScheme, DocumentScheme.Scheme })
        {
            security.RegisterUriSchemeAsSecure(scheme);
            security.RegisterUriSchemeAsCorsEnabled(scheme);
        }
    }

    [Fact]
    public Task OpensADrawingShowsItsSheetsAndSavesAPdfThatOpensAgain() => Gui.Run(async () =>
    {
        Register();
        var path = Path.Combine(Path.GetTempPath(), $"allelin-viewer-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, Drawing(3));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(PageScheme + "://app/viewer.html");
            await WaitForAsync(page, "ready");

            var open = $"window.allelin.open({JsonSerializer.Serialize(url)}); 0";
            await page.Web.EvaluateJavascriptAsync(open);
            var shown = await WaitForAsync(page, "page", "openFailed");
            Assert.Equal("page", shown.GetProperty("type").GetString());
            Assert.Equal(3, shown.GetProperty("count").GetInt32());
            Assert.Equal(0, shown.GetProperty("index").GetInt32());

            await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
            var saved = await WaitForAsync(page, "saved", "saveFailed");
            Assert.True(saved.GetProperty("type").GetString() == "saved", saved.ToString());
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));

            await page.Web.EvaluateJavascriptAsync(open);
            Assert.Equal(3, (await WaitForAsync(page, "page", "openFailed")).GetProperty("count").GetInt32());
        }
        finally
        {
            DocumentScheme.Unregister(url);
            File.Delete(path);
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

    /// <summary>A drawing of the given number of 17 x 11 in sheets: a border and a diagonal.</summary>
    private static byte[] Drawing(int sheets)
    {
        var kids = string.Join(" ", Enumerable.Range(0, sheets).Select(i => $"{3 + 2 * i} 0 R"));
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", $"<< /Type /Pages /Kids [{kids}] /Count {sheets} >>" };
        for (var i = 0; i < sheets; i++)
        {
            var content = "4 w 36 36 1152 720 re S 100 100 m 1124 692 l S";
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
