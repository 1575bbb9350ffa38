using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Legends, the revision schedule, flattening and the exported copies through the viewer
/// page in the Linux program's web view, called as the windows call the page and read by their
/// own readers.</summary>
public class LegendsPageTests
{
    [Fact]
    public Task ALegendCountsTheSheetsMarkupsFollowsThemAndOnceFrozenWaitsForRefresh() => Gui.Run(async () =>
    {
        using var sheet = await Sheet.OpenAsync();
        await sheet.PutAsync(Box("a1", "Door"), Box("a2", "Door"), Box("a3", "Window"));
        await sheet.RunAsync(Js.Statement("insertLegend", LegendSettings.Default.ToOptions()));
        var legend = await sheet.LegendAsync();
        var def = Legends.Definition(legend)!;
        Assert.Equal(("Legend", "Legend", 0, 0, true, false), (Legends.InspectorTitle(legend), Legends.TitleOf(def), Legends.GroupOf(def), Legends.ScopeOf(def),
            Legends.IsLive(def), Legends.CanRefresh(def, true)));
        Assert.Equal("Door 2, Window 1", Rows(def));

        await sheet.PutAsync(Box("a4", "Window"));
        legend = await sheet.LegendAsync();
        Assert.Equal("Door 2, Window 2", Rows(Legends.Definition(legend)!));
        // Frozen, as the inspector's Live box writes it: a deletion waits for Refresh.
        Legends.Edit(legend, Legends.LivePatch(false));
        await sheet.RunAsync(Js.Statement("applyEdits", new JsonArray(Markup.Put(legend, DateTimeOffset.UtcNow))));
        await sheet.RunAsync(Js.Statement("applyEdits", new JsonArray(new JsonObject { ["op"] = "delete", ["id"] = "a1" })));
        def = Legends.Definition(await sheet.LegendAsync())!;
        Assert.Equal(("Door 2, Window 2", true), (Rows(def), Legends.CanRefresh(def, true)));
        await sheet.RunAsync(Js.Statement("refreshLegend", Markup.Id(legend)));
        Assert.Equal("Door 1, Window 2", Rows(Legends.Definition(await sheet.LegendAsync())!));

        await sheet.ReopenAsync();
        Assert.Equal("Door 1, Window 2", Rows(Legends.Definition(await sheet.LegendAsync())!));
    });

    [Fact]
    public Task TheRevisionScheduleListsTheRevisionsAndFollowsThem() => Gui.Run(async () =>
    {
        using var sheet = await Sheet.OpenAsync();
        await sheet.RunAsync(Revisions.Run("addRevision", Revisions.Entry("", "2024-01-05", "Issued for permit")));
        await sheet.RunAsync("window.allelin.insertRevisionSchedule({}); 0");
        await sheet.RunAsync(Revisions.Run("addRevision", Revisions.Entry("", "2024-03-12", "Bulletin 1")));
        var schedule = await sheet.LegendAsync();
        var def = Legends.Definition(schedule)!;
        Assert.Equal(("Revision Schedule", true, true), (Legends.InspectorTitle(schedule), Legends.IsRevisionSchedule(def), Legends.CanRefresh(def, true)));
        Assert.Equal("1 2024-01-05 Issued for permit, 2 2024-03-12 Bulletin 1",
            string.Join(", ", def["rows"]!.AsArray().Select(r => $"{r!["number"]} {r["date"]} {r["description"]}")));
    });

    [Fact]
    public Task FlattenedMarkupsBecomeTheSheetsDrawingAndUnflattenBringsThemBackAfterSave() => Gui.Run(async () =>
    {
        using var sheet = await Sheet.OpenAsync();
        await sheet.PutAsync(Note("a1", "FLATTENED NOTE"), Box("a2", "Door"));
        await sheet.RunAsync("window.allelin.flatten(" + Js.Arg(new JsonArray("a1")) + "); 0");
        Assert.Equal(("flatten", true), (PageOps.Parse(await sheet.NextAsync("pages")).Reason, PageOps.Parse(sheet.Last).InPlace));
        Assert.Equal("a2", string.Join(",", (await sheet.ModelAsync()).Markups.Select(Markup.Id)));
        Assert.Contains("FLATTENED NOTE", await sheet.TextAsync(1));

        await sheet.ReopenAsync();
        await sheet.RunAsync("window.allelin.unflatten(); 0");
        Assert.Equal("unflatten", PageOps.Parse(await sheet.NextAsync("pages")).Reason);
        var back = (await sheet.ModelAsync()).Find("a1")!;
        Assert.Equal(("text", "FLATTENED NOTE"), (Markup.Type(back), Markup.Text(back, "contents")));
        Assert.DoesNotContain("FLATTENED NOTE", await sheet.TextAsync(1));
    });

    [Fact]
    public Task TheFlattenedCopyAndTheSummaryAreWrittenWhereTheWindowSaid() => Gui.Run(async () =>
    {
        using var sheet = await Sheet.OpenAsync();
        await sheet.PutAsync(Note("a1", "FLATTENED NOTE"), Box("a2", "Door"));
        var flattened = sheet.Path("copy flattened.pdf");
        var summary = sheet.Path("copy summary.pdf");
        foreach (var (fn, path) in new[] { ("exportFlattened", flattened), ("exportSummary", summary) })
        {
            DocumentScheme.SetExportTarget(sheet.Url, path, false);
            await sheet.RunAsync(ShellScripts.Copy(fn));
            var exported = await sheet.NextAsync("exported");
            Assert.Equal((fn == "exportFlattened" ? "flattened" : "summary", (int)new FileInfo(path).Length),
                (PageMessage.Str(exported, "kind"), PageMessage.Int(exported, "bytes")));
        }

        await sheet.OpenAsync(flattened);
        Assert.Empty((await sheet.ModelAsync()).Markups);
        Assert.Contains("FLATTENED NOTE", await sheet.TextAsync(1));
        await sheet.OpenAsync(summary);
        Assert.Equal("a1,a2", string.Join(",", (await sheet.ModelAsync()).Markups.Select(Markup.Id)));
        Assert.Matches("^Markups Summary.*Sheet 1: 2 markups.*Note.*FLATTENED NOTE.*Door", await sheet.TextAsync(2));
    });

    private static string Rows(JsonObject definition) =>
        string.Join(", ", definition["rows"]!.AsArray().Select(r => $"{r!["name"]} {r["count"]}"));

    private static JsonObject Made(string id, string type, string subject, JsonObject geometry, string contents = "") => new()
    {
        ["id"] = id, ["type"] = type, ["page"] = 0, ["subject"] = subject, ["author"] = "Ann", ["created"] = "2026-01-05T10:00:00.000Z",
        ["modified"] = "2026-01-05T10:00:00.000Z", ["layer"] = "", ["group"] = "", ["locked"] = false, ["contents"] = contents,
        ["style"] = new JsonObject { ["stroke"] = "#0000FF", ["color"] = "#000000", ["fontSize"] = 12 }, ["geometry"] = geometry,
    };

    private static JsonObject Box(string id, string subject) => Made(id, "rect", subject, new() { ["rect"] = new JsonArray(300, 300, 400, 360) });

    private static JsonObject Note(string id, string text) => Made(id, "text", "Note", new() { ["rect"] = new JsonArray(100, 500, 300, 560) }, text);

    /// <summary>The page with a one-sheet drawing open.</summary>
    private sealed class Sheet : IDisposable
    {
        private readonly Page _page = new();
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("allelin-legends-");
        private readonly List<string> _served = [];
        public string Url = "";
        public JsonElement Last;

        public static async Task<Sheet> OpenAsync()
        {
            var sheet = new Sheet();
            File.WriteAllBytes(sheet.Path("drawing.pdf"), TestPdf.Drawing(1));
            sheet._page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await sheet.NextAsync("ready");
            sheet.Url = await sheet.OpenAsync(sheet.Path("drawing.pdf"));
            return sheet;
        }

        public string Path(string name) => System.IO.Path.Combine(_folder.FullName, name);

        /// <summary>Opens a file as the window opens its document; answers its address.</summary>
        public async Task<string> OpenAsync(string path)
        {
            _served.Add(DocumentScheme.Register(path));
            await RunAsync(Js.Statement("open", _served[^1]) + " 0");
            await NextAsync("markups");
            return _served[^1];
        }

        public async Task RunAsync(string script) => await _page.Web.EvaluateJavascriptAsync(script);

        public Task PutAsync(params JsonObject[] markups) =>
            RunAsync(Js.Statement("applyEdits", new JsonArray(markups.Select(m => (JsonNode)Markup.Put(m, DateTimeOffset.UtcNow)).ToArray())) + " 0");

        public async Task<JsonElement> NextAsync(string type)
        {
            do Last = JsonDocument.Parse(await _page.NextAsync()).RootElement;
            while (PageMessage.Type(Last) != type);
            return Last;
        }

        public async Task<DocumentModel> ModelAsync()
            => DocumentModel.Parse((await _page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);

        public async Task<JsonObject> LegendAsync() => (await ModelAsync()).Markups.Single(m => Markup.Type(m) == "legend");

        /// <summary>The words pdf.js reads on a sheet of the open document.</summary>
        public async Task<string> TextAsync(int sheet)
        {
            await RunAsync($$"""
                window.allelin.state.doc.getPage({{sheet}}).then(p => p.getTextContent()).then(t =>
                  window.webkit.messageHandlers.allelin.postMessage({ type: "probe", text: t.items.map(i => i.str).join(" ") })); 0
                """);
            return PageMessage.Str(await NextAsync("probe"), "text");
        }

        /// <summary>Saves, and opens the file again.</summary>
        public async Task ReopenAsync()
        {
            await RunAsync("window.allelin.save(); 0");
            Assert.Equal("saved", PageMessage.Type(await NextAsync("saved")));
            await RunAsync(Js.Statement("open", Url) + " 0");
            await NextAsync("markups");
        }

        public void Dispose()
        {
            foreach (var url in _served) DocumentScheme.Unregister(url);
            _page.Dispose();
            _folder.Delete(true);
        }
    }
}
