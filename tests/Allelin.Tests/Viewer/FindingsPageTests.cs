using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's findings in the Linux program's web view: RFIs made, filled and their log
/// exported; a site item placed with a photo and the site report; presentation mode; the area program;
/// tool sets and profiles.</summary>
public class FindingsPageTests
{
    private const string Post = "window.webkit.messageHandlers.allelin.postMessage";

    // A 2 x 2 JPEG, as a phone's photo would come.
    private static readonly byte[] Jpeg = Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAACAAIDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAb/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABgf/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCXAUUYf//Z");

    [Fact]
    public Task MakesAnRfiOfACalloutFillsItAndExportsTheLog() => WithDrawing(async (page, url, folder) =>
    {
        await page.Web.EvaluateJavascriptAsync("""
            (() => { const m = window.allelin.model;
              const c = m.put(m.make('callout', 0, { rect: [300, 500, 450, 530], leaders: [[[250, 450], [300, 515]]] }, {}, { contents: 'Which beam size?' }));
              m.select([c.id]); })(); 0
            """);
        Assert.True(RfiSummary.Makeable((await WaitForAsync(page, "selection")).GetProperty("summary")));
        var (ok, id, _) = RfiPage.MakeResult((await CallAsync(page, RfiPage.MakeBody, new JsonObject { ["kind"] = "rfi" })).Value);
        var row = RfiLogRow.Parse((await CallAsync(page, RfiPage.GetBody, new JsonObject { ["id"] = id })).Value)!;
        Assert.True(ok);
        Assert.Equal(("1", "Which beam size?", "Open"), (row.Number, row.Question, row.Status));

        var edit = new RfiEdit("rfi", "1", "Which beam size?", "Structural", "2020-01-15", "Open", "Grid B/4");
        Assert.Null(RfiPage.SetRefusal((await CallAsync(page, RfiPage.SetBody, new JsonObject { ["id"] = id, ["fields"] = edit.ToJson(row) })).Value));
        var counts = RfiCounts.Parse((await CallAsync(page, RfiPage.CountsBody, new JsonObject())).Value);
        Assert.Equal(new RfiCounts(1, 0, 1, 1), counts);
        var model = DocumentModel.Parse((await page.Web.EvaluateJavascriptAsync("window.allelin.getModel()")).ToString()!);
        Assert.Equal(("Structural", "RFI 1\nWhich beam size?"), (MarkupTable.Row(model.Markups[0], model).Rfi!.AssignedTo, Markup.Text(model.Markups[0], "contents")));

        var options = RfiExportOptions.Defaults(counts);
        var workbook = RfiPage.WorkbookBytes((await CallAsync(page, RfiPage.ExportXlsxBody, new JsonObject { ["options"] = options.ExcelJson("Ann") })).Value, out var error);
        using (var zip = new ZipArchive(new MemoryStream(workbook!)))
            Assert.Contains("Which beam size?", new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd());
        var target = Path.Combine(folder, "RFI Log.pdf");
        DocumentScheme.SetExportTarget(url, target, false);
        JsonElement exported = default;
        await CallAsync(page, RfiPage.ExportPdfBody, new JsonObject { ["options"] = options.PdfJson("Ann", "Firm") }, m => { if (PageMessage.Type(m) == "exported") exported = m.Clone(); });
        Assert.True(RfiPage.IsLogExport(exported));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(target), 0, 5));

        // The selection is told again: its summary offers Make RFI once more.
        JsonElement summary = default;
        await CallAsync(page, RfiPage.UnmakeBody, new JsonObject(), m => { if (PageMessage.Type(m) == "selection") summary = m.GetProperty("summary").Clone(); });
        Assert.True(summary.ValueKind == JsonValueKind.Object && RfiSummary.Makeable(summary));
        Assert.False(RfiCounts.Parse((await CallAsync(page, RfiPage.CountsBody, new JsonObject())).Value).Any);
    });

    [Fact]
    public Task PlacesASiteItemWithAPhotoAndExportsTheSiteReport() => WithDrawing(async (page, url, folder) =>
    {
        await CallAsync(page, SiteVisitsText.ToggleBody, new JsonObject { ["o"] = SiteVisitsText.ShellOptions(["Closed"], "Ann", "") });
        // The panel's Place Site Item, then a click on the sheet.
        await page.Web.EvaluateJavascriptAsync("""
            (() => {
              [...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'Place Site Item').click();
              const v = window.allelin.state.viewport, c = document.getElementById('sheet').getBoundingClientRect();
              const [x, y] = v.convertToViewportPoint(400, 300);
              const fire = (type) => document.getElementById('marks').dispatchEvent(new PointerEvent(type, { bubbles: true, clientX: c.left + x, clientY: c.top + y, pointerId: 1 }));
              fire('pointerdown'); fire('pointerup');
            })(); 0
            """);
        var at = SiteItemAt.Parse(await WaitForAsync(page, "siteItemAt"));
        Assert.Equal((0, "1", "1", 400), (at.Page, at.Label, at.Sheet, (int)Math.Round(at.X)));
        var prepared = (await CallAsync(page, SitePhotos.PrepareBody, new JsonObject { ["items"] = SitePhotos.Items([("site.jpg", Jpeg)]), ["options"] = PhotoSizes.Options("smaller") })).Value;
        var created = (await CallAsync(page, SitePhotos.CreateBody, new JsonObject { ["o"] = SitePhotos.CreateArgs(at, "Crack in the slab", "Open", JsonNode.Parse(prepared.GetRawText())) })).Value;
        var id = created.GetString()!;
        var photo = PhotoList.Parse((await CallAsync(page, SitePhotos.ListBody, new JsonObject { ["id"] = id })).Value).Photos.Single();
        var thumb = (await CallAsync(page, SitePhotos.ThumbBody, new JsonObject { ["ref"] = photo.Ref, ["px"] = SitePhotos.ThumbPixels })).Value;
        Assert.Equal(0xFF, SitePhotos.DataUrlBytes(thumb.GetString())![0]);
        await CallAsync(page, SitePhotos.CaptionBody, new JsonObject { ["id"] = id, ["index"] = photo.Index, ["text"] = "North wall" });
        // A picture dropped on the window goes to the selected item once the program takes it.
        await page.Web.EvaluateJavascriptAsync($$"""
            (() => {
              const data = new DataTransfer();
              data.items.add(new File([Uint8Array.from(atob('{{Convert.ToBase64String(Jpeg)}}'), (c) => c.charCodeAt(0))], 'drop.jpg', { type: 'image/jpeg' }));
              document.getElementById('marks').dispatchEvent(new DragEvent('drop', { bubbles: true, cancelable: true, dataTransfer: data, clientX: 5, clientY: 5 }));
            })(); 0
            """);
        var dropped = PhotosDropped.Parse(await WaitForAsync(page, "photosDropped"));
        var added = PhotoAddResult.Parse((await CallAsync(page, SitePhotos.TakeDroppedBody, new JsonObject { ["token"] = dropped.Token, ["options"] = PhotoSizes.Options("full") })).Value);
        Assert.Equal((true, 1), (added.Ok, added.Count));

        var defaults = SiteReportOptions.FromDefaults((await CallAsync(page, SitePhotos.DefaultsBody, new JsonObject { ["ids"] = new JsonArray() })).Value);
        Assert.Equal(("selection", 1), (defaults.Scope, defaults.Listed));
        var target = Path.Combine(folder, "Site report.pdf");
        DocumentScheme.SetExportTarget(url, target, false);
        JsonElement exported = default;
        await CallAsync(page, SitePhotos.ExportBody, new JsonObject { ["options"] = defaults.ToJson([], "Ann", "Firm") }, m => { if (PageMessage.Type(m) == "exported") exported = m.Clone(); });
        Assert.True(SitePhotos.IsReportExport(exported));
        Assert.Equal((1, 2, 2), SitePhotos.Report(exported));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(target), 0, 5));

        // Saved and opened again, the item keeps its photo.
        await page.Web.EvaluateJavascriptAsync("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await WaitForAsync(page, "saved", "saveFailed")));
        await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
        await WaitForAsync(page, "page");
        var again = PhotoList.Parse((await CallAsync(page, SitePhotos.ListBody, new JsonObject { ["id"] = id })).Value).Photos;
        Assert.Equal([("North wall", false), ("", false)], again.Select(p => (p.Caption, p.Missing)));
    });

    [Fact]
    public Task PresentsTheSheetsUntilEscape() => WithDrawing(async (page, _, _) =>
    {
        await page.Web.EvaluateJavascriptAsync(PresentationText.Start);
        await page.Web.EvaluateJavascriptAsync("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'ArrowRight', bubbles: true })); 0");
        Assert.Equal(1, PageMessage.Page(await WaitForAsync(page, "page")).Index);
        Assert.Equal("true", (await page.Web.EvaluateJavascriptAsync("document.body.classList.contains('presenting')")).ToString());
        await page.Web.EvaluateJavascriptAsync("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape', bubbles: true })); 0");
        Assert.False(PresentationText.Active(await WaitForAsync(page, "presentation")));
        Assert.Equal("false", (await page.Web.EvaluateJavascriptAsync("document.body.classList.contains('presenting')")).ToString());
    });

    [Fact]
    public Task SetsTheBriefAgainstTheSpacesAndExportsTheCodeSummary() => WithDrawing(async (page, _, _) =>
    {
        // A 5 in square space at the default 1/4" = 1'-0": 400 sq ft.
        await page.Web.EvaluateJavascriptAsync("window.allelin.model.pages[0].spaces = [{ id: 's', page: 0, name: 'Office 1', points: [[100, 100], [460, 100], [460, 460], [100, 460]] }]; 0");
        await page.Web.EvaluateJavascriptAsync(AreaProgramText.FirmTableScript("Use,Area per occupant (sq ft)\nBusiness,100\n"));
        await page.Web.EvaluateJavascriptAsync(AreaProgramText.ToggleScript);
        await CallAsync(page, AreaProgramText.OpenedBody, AreaProgramText.OpenedArgs("brief", "brief.csv", Encoding.UTF8.GetBytes("Room,Area\nOffice,1500\n")));
        await page.Web.EvaluateJavascriptAsync("[...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'CSV…').click(); 0");
        var save = AreaProgramText.ParseSave(await WaitForAsync(page, "programSave"));
        var text = Encoding.UTF8.GetString(save.Bytes);
        Assert.Equal(("summary", "csv"), (save.Kind, save.Format));
        Assert.Contains("Office,1500,400,-1100", text);
        Assert.Contains("Office 1,Business,400,100,4", text);
        await page.Web.EvaluateJavascriptAsync("[...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'Use as the Firm\\'s Table').click(); 0");
        Assert.StartsWith("Use,Area per occupant (sq ft)", AreaProgramText.ParseFirmTable(await WaitForAsync(page, "programFirmTable")));
    });

    [Fact]
    public Task ExportsAToolSetAndImportsItAndAProfileHoldingIt() => WithDrawing(async (page, _, _) =>
    {
        JsonObject[] entries =
        [
            new() { ["name"] = "Red Box", ["type"] = "rect", ["style"] = new JsonObject { ["stroke"] = "#E00000", ["width"] = 2 } },
            new() { ["name"] = "Note", ["type"] = "callout", ["style"] = new JsonObject(), ["preset"] = new JsonObject { ["contents"] = "Check" } },
            new() { ["name"] = "OK", ["type"] = "stamp" },
        ];
        var set = ToolSetExport.Parse(await CallAsync(page, "return await window.allelin.exportToolSet(entries, { title });", ToolSetExport.Args(entries, "Site Tools")));
        Assert.Equal((true, 2, "OK"), (set.Ok, set.Tools, set.Skipped.Single().Name));
        var text = Encoding.UTF8.GetString(set.FileBytes());
        var import = new ToolSetImport();
        import.AddAnswer("site.btx", await CallAsync(page, "return await window.allelin.importToolSet(text, name);", ToolChest.ImportArgs(text, "site.btx")));
        Assert.Equal(["Red Box", "Note"], import.Tools.Select(t => ToolPreset.Parse(t)!.Name));

        var bpx = new MemoryStream();
        using (var zip = new ZipArchive(bpx, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("ToolSets/site.btx").Open()))
            writer.Write(text);
        var profile = RevuProfile.FromAnswer(await CallAsync(page, "return await window.allelin.importRevuProfile(data, name);", RevuProfile.PageArgs(bpx.ToArray(), "Firm.bpx")), "Firm.bpx");
        Assert.Equal(2, profile["toolSets"]!.AsArray().Count);
    });

    /// <summary>A two-sheet drawing of its own folder, opened in the page.</summary>
    private static Task WithDrawing(Func<Page, string, string, Task> body) => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-findings-");
        var path = Path.Combine(folder.FullName, "drawing.pdf");
        File.WriteAllBytes(path, TestPdf.Drawing(2));
        var url = DocumentScheme.Register(path);
        try
        {
            using var page = new Page();
            page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await WaitForAsync(page, "ready");
            await page.Web.EvaluateJavascriptAsync($"window.allelin.open({JsonSerializer.Serialize(url)}); 0");
            await WaitForAsync(page, "page");
            await body(page, url, folder.FullName);
        }
        finally
        {
            DocumentScheme.Unregister(url);
            folder.Delete(true);
        }
    });

    /// <summary>A page call as the program's PageAsync makes it (SyncScripts.Async), its answer read by
    /// PageCalls; the messages on the way handed to <paramref name="seen"/>.</summary>
    private static async Task<PageCallResult> CallAsync(Page page, string body, JsonObject args, Action<JsonElement>? seen = null)
    {
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        await page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, Post));
        for (var m = await WaitForAsync(page); !(PageMessage.Type(m) == "shellAsync" && calls.Complete(m)); m = await WaitForAsync(page))
            seen?.Invoke(m);
        var result = await answer;
        Assert.True(result.Ok, result.Error);
        return result;
    }

    private static async Task<JsonElement> WaitForAsync(Page page, params string[] types)
    {
        while (true)
        {
            var message = JsonDocument.Parse(await page.NextAsync()).RootElement;
            if (types.Length == 0 || types.Contains(PageMessage.Type(message))) return message;
        }
    }
}
