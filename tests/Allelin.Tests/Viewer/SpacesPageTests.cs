using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's spaces, links and title-block labels, in the Linux program's web view,
/// called with the program's own scripts and read with its own parsers.</summary>
public class SpacesPageTests
{
    [Fact]
    public Task ASpaceDrawnNamesTheMarkupsInsideAndUndoTakesItOff() => Sheet.Run(async s =>
    {
        await s.Run(Js.Call("setTool", "space", new JsonObject()));
        // The office's corners, then Return.
        foreach (var (x, y) in new[] { (0.09, 0.12), (0.32, 0.12), (0.32, 0.46), (0.09, 0.46) }) await s.Click(x, y);
        await s.Run("document.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', bubbles: true }))");
        var added = SpaceAddedMessage.Parse(await s.Next("spaceAdded"))!;
        Assert.Equal("OFFICE 101", added.Name);
        await s.Run(Spaces.RenameScript(added.Id, "Office"));
        Assert.Equal(["Office"], SpacesMessage.Parse(await s.Next("spaces")).Spaces.Select(x => x.Name));

        var box = JsonNode.Parse("""{ "id": "r1", "type": "rect", "page": 0, "geometry": { "rect": [150, 600, 200, 650] } }""")!.AsObject();
        await s.Run(Js.Call("applyEdits", new JsonArray(Markup.Put(box, DateTimeOffset.Now))));
        Assert.Equal("Office", Markup.Space((await s.Model()).Markups.Single()));
        await s.Run(Spaces.RemoveScript(added.Id));
        Assert.Empty(SpacesMessage.Parse(await s.Next("spaces")).Spaces);
        Assert.Equal("", Markup.Space((await s.Model()).Markups.Single()));
        await s.Run("window.allelin.undo()");
        Assert.Equal("Office", Markup.Space((await s.Model()).Markups.Single()));
        Assert.Single(SpacesMessage.Parse(await s.Next("spaces")).Spaces);
    });

    /// <summary>Two 17 x 11 in sheets labelled: three rooms and a corridor with
    /// their names, a reference to the other sheet in the office, and a title block.</summary>
    private static byte[] Rooms()
    {
        static string Text(double x, double y, int size, string text) => $"BT /F1 {size} Tf {x} {y} Td ({text}) Tj ET ";
        string Sheet(string number, string title, string other) =>
            "4 w 100 420 900 280 re S 400 420 m 400 700 l S 700 420 m 700 700 l S 100 300 900 120 re S " +
            "1 w 880 50 290 100 re S 880 100 m 1170 100 l S " +
            Text(220, 570, 14, "OFFICE") + Text(238, 552, 12, "101") + Text(500, 570, 14, "CONFERENCE") + Text(810, 570, 14, "STORAGE") +
            Text(500, 355, 14, "CORRIDOR") + Text(140, 470, 10, $"SEE {other} FOR FINISHES") + Text(960, 62, 20, number) + Text(960, 112, 14, title);
        var contents = new[] { Sheet("A-101", "FIRST FLOOR PLAN", "A-102"), Sheet("A-102", "SECOND FLOOR PLAN", "A-101") };
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R /PageLabels << /Nums [0 << /P (A-101) >> 1 << /P (A-102) >>] >> >>",
            "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>",
        };
        for (var i = 0; i < 2; i++)
        {
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Contents {4 + 2 * i} 0 R >>");
            objects.Add($"<< /Length {contents[i].Length} >>\nstream\n{contents[i]}\nendstream");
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
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The page with the rooms' drawing open, in a folder of its own.</summary>
    private sealed class Sheet(Page page, string folder, string url)
    {
        public string Folder => folder;
        public string Url => url;

        public static Task Run(Func<Sheet, Task> work) => Gui.Run(async () =>
        {
            var folder = Directory.CreateTempSubdirectory("allelin-spaces-");
            var path = Path.Combine(folder.FullName, "rooms.pdf");
            File.WriteAllBytes(path, Rooms());
            var url = DocumentScheme.Register(path);
            try
            {
                using var page = new Page();
                page.Web.SetSizeRequest(1200, 800);
                page.Web.LoadUri(ResourceScheme.ViewerUrl);
                var sheet = new Sheet(page, folder.FullName, url);
                await sheet.Next("ready");
                await sheet.Run(Js.Call("open", url));
                await sheet.Next("markups");
                await work(sheet);
            }
            finally
            {
                DocumentScheme.Unregister(url);
                folder.Delete(true);
            }
        });

        public async Task Run(string script) => await page.Web.EvaluateJavascriptAsync(script + "; 0");

        /// <summary>A script's answer as ScriptStringAsync reads it: a string, else "".</summary>
        public async Task<string> Text(string script)
        {
            var value = await page.Web.EvaluateJavascriptAsync(script);
            return value.IsString() ? value.ToString()! : "";
        }

        /// <summary>A click on the sheet at a fraction of its width and height from its top left.</summary>
        public Task Click(double x, double y, string keys = "") => Drag(x, y, x, y, keys);

        /// <summary>A drag across the sheet, from and to fractions of its width and height.</summary>
        public Task Drag(double x0, double y0, double x1, double y1, string keys = "") => Run($$"""
            (() => { const c = document.getElementById('sheet').getBoundingClientRect(), at = (x, y) => [c.left + c.width * x, c.top + c.height * y];
              const target = document.elementFromPoint(...at({{x0}}, {{y0}}));
              for (const [type, [x, y]] of [['pointerdown', at({{x0}}, {{y0}})], ['pointermove', at({{x1}}, {{y1}})], ['pointerup', at({{x1}}, {{y1}})]])
                target.dispatchEvent(new PointerEvent(type, { clientX: x, clientY: y, bubbles: true, pointerId: 1, pointerType: 'mouse', button: 0, isPrimary: true{{keys}} })); })()
            """);

        public async Task<DocumentModel> Model() => DocumentModel.Parse(await Text("window.allelin.getModel()"));

        /// <summary>A PageAsync call, answered as the window's PageCalls reads it.</summary>
        public async Task<PageCallResult> Async(string body, JsonObject args)
        {
            var calls = new PageCalls();
            var (id, answer) = calls.Begin();
            await Run(SyncScripts.Async(id, body, args, "window.webkit.messageHandlers.allelin.postMessage"));
            calls.Complete(await Next("shellAsync"));
            return await answer;
        }

        /// <summary>The next message of one of these types; the others on the way are passed over.</summary>
        public async Task<JsonElement> Next(params string[] types)
        {
            while (true)
            {
                var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
                if (message.TryGetProperty("type", out var type) && types.Contains(type.GetString()))
                    return message;
            }
        }
    }
}
