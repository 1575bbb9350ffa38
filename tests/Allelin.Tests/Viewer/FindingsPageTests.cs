/*
 * Drives the viewer page's findings features end to end through a ViewerDoc opened on a two-page
 * test drawing. Each test works the same way: it runs script in the page or calls a named page
 * body with JSON arguments, then reads the answer or waits for a message the page posts, by its
 * type. Ids and counts read from one answer feed the next call, so the steps of each test must
 * keep their order. Exports are sent to a file in the document's folder chosen with
 * DocumentScheme.SetExportTarget, and the test checks that file's header.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's findings in the Linux program's web view: RFIs made, filled and their log
/// exported; a site item placed with a photo and the site report; presentation mode; the area program;
/// tool sets and profiles.</summary>
public class FindingsPageTests
{

    // A 2 x 2 JPEG, as a phone's photo would come.
    private static readonly byte[] Jpeg = Convert.FromBase64String("/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDAAYEBQYFBAYGBQYHBwYIChAKCgkJChQODwwQFxQYGBcUFhYaHSUfGhsjHBYWICwgIyYnKSopGR8tMC0oMCUoKSj/2wBDAQcHBwoIChMKChMoGhYaKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCgoKCj/wAARCAACAAIDASIAAhEBAxEB/8QAFQABAQAAAAAAAAAAAAAAAAAAAAb/xAAUEAEAAAAAAAAAAAAAAAAAAAAA/8QAFQEBAQAAAAAAAAAAAAAAAAAABgf/xAAUEQEAAAAAAAAAAAAAAAAAAAAA/9oADAMBAAIRAxEAPwCXAUUYf//Z");

    /// <summary>
    /// The make call further down names only a kind, never a markup, so the callout is put and
    /// selected first and the new RFI's id is read from the make answer.
    /// </summary>
    [Fact]
    public Task MakesAnRfiOfACalloutFillsItAndExportsTheLog() => ViewerDoc.With(TestPdf.Drawing(2), async doc =>
    {
        // The leader's end point [300, 515] lies on the callout box's left edge, since x is 300
        // and y falls between 500 and 530; the contents become the RFI's question.
        await doc.Run("""
            (() => { const m = window.allelin.model;
              const c = m.put(m.make('callout', 0, { rect: [300, 500, 450, 530], leaders: [[[250, 450], [300, 515]]] }, {}, { contents: 'Which beam size?' }));
              m.select([c.id]); })();
            """);
        // Waits for the selection message that the select call posts; its summary must offer Make
        // RFI before MakeBody is called.
        Assert.True(RfiSummary.Makeable((await doc.WaitForAsync("selection")).GetProperty("summary")));
        // MakeResult splits the answer into success, the new id and a third value that is dropped;
        // ok is asserted only after the row has been read.
        var (ok, id, _) = RfiPage.MakeResult((await doc.CallAsync(RfiPage.MakeBody, new JsonObject { ["kind"] = "rfi" })).Value);
        // The first RFI in the log gets number "1" and status Open, and its question is the
        // callout's contents.
        var row = RfiLogRow.Parse((await doc.CallAsync(RfiPage.GetBody, new JsonObject { ["id"] = id })).Value)!;
        Assert.True(ok);
        Assert.Equal(("1", "Which beam size?", "Open"), (row.Number, row.Question, row.Status));

        // The fourth field, "Structural", is the one read back later as the row's AssignedTo;
        // ToJson builds the edit against the row just read.
        var edit = new RfiEdit("rfi", "1", "Which beam size?", "Structural", "2020-01-15", "Open", "Grid B/4");
        // A null refusal means the page accepted the new fields.
        Assert.Null(RfiPage.SetRefusal((await doc.CallAsync(RfiPage.SetBody, new JsonObject { ["id"] = id, ["fields"] = edit.ToJson(row) })).Value));
        var counts = RfiCounts.Parse((await doc.CallAsync(RfiPage.CountsBody, new JsonObject())).Value);
        // The counts record is compared whole, as built from the counts answer after the edit.
        Assert.Equal(new RfiCounts(1, 0, 1, 1), counts);
        var model = await doc.ModelAsync();
        // After the edit the callout's own contents put "RFI 1" on a line above the question, and
        // the markup table row shows the assignee.
        Assert.Equal(("Structural", "RFI 1\nWhich beam size?"), (MarkupTable.Row(model.Markups[0], model).Rfi!.AssignedTo, Markup.Text(model.Markups[0], "contents")));

        // Export options start from defaults worked out from the current counts.
        var options = RfiExportOptions.Defaults(counts);
        // The workbook is an xlsx, which is a zip, so its first sheet's XML is read from the
        // archive to find the question text.
        var workbook = RfiPage.WorkbookBytes((await doc.CallAsync(RfiPage.ExportXlsxBody, new JsonObject { ["options"] = options.ExcelJson("Ann") })).Value, out var error);
        using (var zip = new ZipArchive(new MemoryStream(workbook!)))
            Assert.Contains("Which beam size?", new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd());
        // The PDF log goes to a file chosen ahead of the call, because the page writes through the
        // document scheme rather than returning the bytes.
        var target = Path.Combine(doc.Folder.FullName, "RFI Log.pdf");
        DocumentScheme.SetExportTarget(doc.Url, target, false);
        JsonElement exported = default;
        // The callback keeps the exported message; Clone gives a JsonElement that stays valid
        // after the message's own JsonDocument is gone.
        await doc.CallAsync(RfiPage.ExportPdfBody, new JsonObject { ["options"] = options.PdfJson("Ann", "Firm") }, m => { if (PageMessage.Type(m) == "exported") exported = m.Clone(); });
        Assert.True(RfiPage.IsLogExport(exported));
        // A PDF file starts with the ASCII bytes "%PDF-", so only the first five bytes are read.
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(target), 0, 5));

        // The selection is told again: its summary offers Make RFI once more.
        JsonElement summary = default;
        // Unmaking the RFI posts a fresh selection message; its summary is kept so the callout can
        // be checked for offering Make RFI again.
        await doc.CallAsync(RfiPage.UnmakeBody, new JsonObject(), m => { if (PageMessage.Type(m) == "selection") summary = m.GetProperty("summary").Clone(); });
        // The value-kind check comes first, so a missing selection message fails the assertion
        // instead of reaching Makeable with a default element.
        Assert.True(summary.ValueKind == JsonValueKind.Object && RfiSummary.Makeable(summary));
        // Once the only RFI is unmade, the counts report none.
        Assert.False(RfiCounts.Parse((await doc.CallAsync(RfiPage.CountsBody, new JsonObject())).Value).Any);
    });

    /// <summary>
    /// Places a site item through the Site Visits panel, gives it a prepared photo and a dropped
    /// one, exports the site report, and saves and reopens the file to check the photos.
    /// </summary>
    [Fact]
    public Task PlacesASiteItemWithAPhotoAndExportsTheSiteReport() => ViewerDoc.With(TestPdf.Drawing(2), async doc =>
    {
        // The Site Visits panel is opened first; without it, the script's find would return
        // undefined and the click would throw.
        await doc.CallAsync(SiteVisitsText.ToggleBody, new JsonObject { ["o"] = SiteVisitsText.ShellOptions(["Closed"], "Ann", "") });
        // The panel's Place Site Item, then a click on the sheet.
        await doc.Run("""
            (() => {
              [...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'Place Site Item').click();
              const v = window.allelin.state.viewport, c = document.getElementById('sheet').getBoundingClientRect();
              const [x, y] = v.convertToViewportPoint(400, 300);
              const fire = (type) => document.getElementById('marks').dispatchEvent(new PointerEvent(type, { bubbles: true, clientX: c.left + x, clientY: c.top + y, pointerId: 1 }));
              fire('pointerdown'); fire('pointerup');
            })();
            """);
        // The click was made at PDF x 400 through convertToViewportPoint, so the reported x rounds
        // back to 400 on the first page.
        var at = SiteItemAt.Parse(await doc.WaitForAsync("siteItemAt"));
        Assert.Equal((0, "1", "1", 400), (at.Page, at.Label, at.Sheet, (int)Math.Round(at.X)));
        // Photos are prepared in the "smaller" size first; the prepared JSON is handed unchanged
        // to the create call.
        var prepared = (await doc.CallAsync(SitePhotos.PrepareBody, new JsonObject { ["items"] = SitePhotos.Items([("site.jpg", Jpeg)]), ["options"] = PhotoSizes.Options("smaller") })).Value;
        // GetRawText and JsonNode.Parse turn the read-only JsonElement into a node that can sit
        // inside the new JsonObject.
        var created = (await doc.CallAsync(SitePhotos.CreateBody, new JsonObject { ["o"] = SitePhotos.CreateArgs(at, "Crack in the slab", "Open", JsonNode.Parse(prepared.GetRawText())) })).Value;
        // The create answer is the new site item's id, which every later photo call uses.
        var id = created.GetString()!;
        // Single asserts that the item holds exactly one photo at this point.
        var photo = PhotoList.Parse((await doc.CallAsync(SitePhotos.ListBody, new JsonObject { ["id"] = id })).Value).Photos.Single();
        var thumb = (await doc.CallAsync(SitePhotos.ThumbBody, new JsonObject { ["ref"] = photo.Ref, ["px"] = SitePhotos.ThumbPixels })).Value;
        // A JPEG begins with the byte 0xFF, so a thumbnail whose data URL decodes to a leading
        // 0xFF came back as JPEG.
        Assert.Equal(0xFF, SitePhotos.DataUrlBytes(thumb.GetString())![0]);
        // The caption is set by the photo's index and is checked again after the reopen.
        await doc.CallAsync(SitePhotos.CaptionBody, new JsonObject { ["id"] = id, ["index"] = photo.Index, ["text"] = "North wall" });
        // A picture dropped on the window goes to the selected item once the program takes it.
        await doc.Run($$"""
            (() => {
              const data = new DataTransfer();
              data.items.add(new File([Uint8Array.from(atob('{{Convert.ToBase64String(Jpeg)}}'), (c) => c.charCodeAt(0))], 'drop.jpg', { type: 'image/jpeg' }));
              document.getElementById('marks').dispatchEvent(new DragEvent('drop', { bubbles: true, cancelable: true, dataTransfer: data, clientX: 5, clientY: 5 }));
            })();
            """);
        // The drop only posts a token; the photo reaches the item once TakeDroppedBody is called
        // with that token, here at full size.
        var dropped = PhotosDropped.Parse(await doc.WaitForAsync("photosDropped"));
        var added = PhotoAddResult.Parse((await doc.CallAsync(SitePhotos.TakeDroppedBody, new JsonObject { ["token"] = dropped.Token, ["options"] = PhotoSizes.Options("full") })).Value);
        // One photo was added through the drop.
        Assert.Equal((true, 1), (added.Ok, added.Count));

        // With an empty id list, the defaults come back with the "selection" scope and one item
        // listed.
        var defaults = SiteReportOptions.FromDefaults((await doc.CallAsync(SitePhotos.DefaultsBody, new JsonObject { ["ids"] = new JsonArray() })).Value);
        Assert.Equal(("selection", 1), (defaults.Scope, defaults.Listed));
        var target = Path.Combine(doc.Folder.FullName, "Site report.pdf");
        DocumentScheme.SetExportTarget(doc.Url, target, false);
        JsonElement exported = default;
        // The report options are the defaults, with an empty list and the author and firm names
        // passed in.
        await doc.CallAsync(SitePhotos.ExportBody, new JsonObject { ["options"] = defaults.ToJson([], "Ann", "Firm") }, m => { if (PageMessage.Type(m) == "exported") exported = m.Clone(); });
        Assert.True(SitePhotos.IsReportExport(exported));
        // The exported message's report counts are compared as one tuple.
        Assert.Equal((1, 2, 2), SitePhotos.Report(exported));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(target), 0, 5));

        // Saved and opened again, the item keeps its photo.
        await doc.Run("window.allelin.save()");
        // Waiting for either saved or saveFailed lets a failed save show up as a wrong type rather
        // than as a timeout.
        Assert.Equal("saved", PageMessage.Type(await doc.WaitForAsync("saved", "saveFailed")));
        // Opening the same URL again loads the file that was just saved.
        await doc.OpenAsync(doc.Url);
        var again = PhotoList.Parse((await doc.CallAsync(SitePhotos.ListBody, new JsonObject { ["id"] = id })).Value).Photos;
        // Both photos survive in order: the captioned one first, then the dropped one with an
        // empty caption, and neither is marked missing.
        Assert.Equal([("North wall", false), ("", false)], again.Select(p => (p.Caption, p.Missing)));
    });

    /// <summary>
    /// Presentation mode is started, moved on one sheet with ArrowRight, and ended with Escape.
    /// </summary>
    [Fact]
    public Task PresentsTheSheetsUntilEscape() => ViewerDoc.With(TestPdf.Drawing(2), async doc =>
    {
        // The start script is evaluated straight on the web view rather than through Run.
        await doc.Page.Web.EvaluateJavascriptAsync(PresentationText.Start);
        await doc.Run("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'ArrowRight', bubbles: true }))");
        // ArrowRight moves from the first sheet to page index 1, the second of the two.
        Assert.Equal(1, PageMessage.Page(await doc.WaitForAsync("page")).Index);
        // The JavaScript boolean comes back as a value whose string form is "true" or "false".
        Assert.Equal("true", (await doc.Page.Web.EvaluateJavascriptAsync("document.body.classList.contains('presenting')")).ToString());
        await doc.Run("document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape', bubbles: true }))");
        // Escape posts a presentation message that is no longer active and takes the presenting
        // class off the body.
        Assert.False(PresentationText.Active(await doc.WaitForAsync("presentation")));
        Assert.Equal("false", (await doc.Page.Web.EvaluateJavascriptAsync("document.body.classList.contains('presenting')")).ToString());
    });

    /// <summary>
    /// Checks the area program against one drawn space: the brief compared with measured areas, the
    /// code summary exported as CSV, the firm's table, and which panel ends up on top.
    /// </summary>
    [Fact]
    public Task SetsTheBriefAgainstTheSpacesAndExportsTheCodeSummary() => ViewerDoc.With(TestPdf.Drawing(2), async doc =>
    {
        // A 5 in square space at the default 1/4" = 1'-0": 400 sq ft.
        await doc.Run("window.allelin.model.pages[0].spaces = [{ id: 's', page: 0, name: 'Office 1', points: [[100, 100], [460, 100], [460, 460], [100, 460]] }]");
        // The firm's table is set before the panel opens: Business allows 100 sq ft per occupant.
        await doc.Page.Web.EvaluateJavascriptAsync(AreaProgramText.FirmTableScript("Use,Area per occupant (sq ft)\nBusiness,100\n"));
        await doc.Page.Web.EvaluateJavascriptAsync(AreaProgramText.ToggleScript);
        // The brief asks for a 1500 sq ft Office, handed in as an opened CSV file.
        await doc.CallAsync(AreaProgramText.OpenedBody, AreaProgramText.OpenedArgs("brief", "brief.csv", Encoding.UTF8.GetBytes("Room,Area\nOffice,1500\n")));
        // The CSV button posts a programSave message carrying the bytes instead of writing a file.
        await doc.Run("[...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'CSV…').click()");
        var save = AreaProgramText.ParseSave(await doc.WaitForAsync("programSave"));
        var text = Encoding.UTF8.GetString(save.Bytes);
        Assert.Equal(("summary", "csv"), (save.Kind, save.Format));
        // Brief 1500, measured 400, and the difference 400 − 1500 = −1100.
        Assert.Contains("Office,1500,400,-1100", text);
        // The space, its use, its 400 sq ft, the 100 sq ft per occupant and 400 / 100 = 4
        // occupants.
        Assert.Contains("Office 1,Business,400,100,4", text);
        // The C# \\' becomes \' inside the JavaScript string, so the button text matched has an
        // apostrophe in it.
        await doc.Run("[...document.querySelectorAll('.findings-panel button')].find((b) => b.textContent === 'Use as the Firm\\'s Table').click()");
        Assert.StartsWith("Use,Area per occupant (sq ft)", AreaProgramText.ParseFirmTable(await doc.WaitForAsync("programFirmTable")));
        // Site Visits opened over it is the panel shown.
        await doc.CallAsync(SiteVisitsText.ToggleBody, new JsonObject { ["o"] = SiteVisitsText.ShellOptions(["Closed"], "Ann", "") });
        // elementFromPoint near the top right finds whatever is drawn on top there; its panel's
        // text starting with Site Visits shows that panel covers the area program.
        Assert.StartsWith("Site Visits", await doc.Text("document.elementFromPoint(innerWidth - 30, 15).closest('.findings-panel').textContent"));
    });

    /// <summary>
    /// Exports a tool set from three entries, imports the file back, then imports a profile zip
    /// that holds it.
    /// </summary>
    [Fact]
    public Task ExportsAToolSetAndImportsItAndAProfileHoldingIt() => ViewerDoc.With(TestPdf.Drawing(2), async doc =>
    {
        // The stamp entry has no style and no preset, unlike the other two.
        JsonObject[] entries =
        [
            new() { ["name"] = "Red Box", ["type"] = "rect", ["style"] = new JsonObject { ["stroke"] = "#E00000", ["width"] = 2 } },
            new() { ["name"] = "Note", ["type"] = "callout", ["style"] = new JsonObject(), ["preset"] = new JsonObject { ["contents"] = "Check" } },
            new() { ["name"] = "OK", ["type"] = "stamp" },
        ];
        var set = ToolSetExport.Parse(await doc.CallAsync("return await window.allelin.exportToolSet(entries, { title });", ToolSetExport.Args(entries, "Site Tools")));
        // Two tools are written and the stamp named "OK" is the single skipped entry.
        Assert.Equal((true, 2, "OK"), (set.Ok, set.Tools, set.Skipped.Single().Name));
        var text = Encoding.UTF8.GetString(set.FileBytes());
        var import = new ToolSetImport();
        import.AddAnswer("site.btx", await doc.CallAsync("return await window.allelin.importToolSet(text, name);", ToolChest.ImportArgs(text, "site.btx")));
        // The import gives back the two written tools by name, in their first order.
        Assert.Equal(["Red Box", "Note"], import.Tools.Select(t => ToolPreset.Parse(t)!.Name));

        // Builds a profile zip in memory with the tool set under ToolSets/site.btx.
        var bpx = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive, and ToArray after the usings
        // still sees the finished zip; the inner writer is disposed first, before the entry is
        // closed.
        using (var zip = new ZipArchive(bpx, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("ToolSets/site.btx").Open()))
            writer.Write(text);
        var profile = RevuProfile.FromAnswer(await doc.CallAsync("return await window.allelin.importRevuProfile(data, name);", RevuProfile.PageArgs(bpx.ToArray(), "Firm.bpx")), "Firm.bpx");
        // The profile answer lists two tool sets.
        Assert.Equal(2, profile["toolSets"]!.AsArray().Count);
    });
}
