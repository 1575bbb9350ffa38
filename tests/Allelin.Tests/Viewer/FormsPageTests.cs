/*
 * Drives the viewer page's forms, custom columns, markup exchange, workbook and takeoff exports,
 * DXF and SVG output and placed files on a real web view. Each test opens its document through
 * WithDocument, either a one-page form built by FormPdf or a test drawing. Markups are built as
 * JSON by Made, Rect and Line and loaded with Put through applyEdits. Call runs a page call and
 * also catches the first message of a chosen type, whether it is posted during the call or after
 * it. Saves and reopens check what reaches the file.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's forms, custom columns, exports and imports and placed files, called
/// as the Linux window calls them, on the real WebKitGTK web view.</summary>
public class FormsPageTests
{
    /// <summary>
    /// Fills the form's text field on the sheet, checks that its value-change script raises an
    /// alert, then saves, reopens and exports the data.
    /// </summary>
    [Fact]
    public Task AFieldFilledOnTheSheetRunsItsScriptAndIsInTheSavedFile() => WithDocument(FormPdf(), async doc =>
    {
        // The body polls every 20 ms until the form field element exists, because the fields are
        // drawn after the page opens, and then presses on it to focus it.
        var (_, pressed) = await Call(doc, "while (!document.querySelector('#fields .field')) await new Promise(r => setTimeout(r, 20));"
            + " document.querySelector('#fields .field').dispatchEvent(new PointerEvent('pointerdown', { bubbles: true }));", FormScripts.NoArgs(), "formField");
        var focus = FormFieldMessage.Parse(pressed!.Value);
        // The focus message names the field "name" and describes it as a text field.
        Assert.Equal(("name", "Text field"), (focus.Name, focus.KindText));
        // Typing a value and pressing Enter commits it; the trailing 0 makes the script end on a
        // plain number.
        await doc.Text("const i = document.querySelector('#fields input'); i.value = 'Ann'; i.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter' })); 0");
        Assert.True(FormMessage.Parse(await doc.WaitForAsync("form")).Changed);
        // The field's /AA /V action in FormPdf joins 'Checked: ' with event.value, so committing
        // "Ann" alerts "Checked: Ann".
        Assert.Equal(new FormAlertMessage("Form", "Checked: Ann"), FormAlertMessage.Parse(await doc.WaitForAsync("formAlert")));
        await doc.Text("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await doc.WaitForAsync("saved", "saveFailed")));

        // The document is opened again from its URL, so the parsed form comes from the saved file.
        await doc.Text(Js.Statement("open", doc.Url) + " 0");
        // The reopened form has the two fields FormPdf defines, name and approved.
        Assert.Equal(new FormMessage("parsed", 2), FormMessage.Parse(await doc.WaitForAsync("form")));
        var data = await doc.PageAsync("return window.allelin.exportFormData(format);", FormScripts.ExportArgs(FormFiles.Json));
        // The JSON export holds "Ann" under the field's name, so the value was saved.
        Assert.Equal("Ann", JsonNode.Parse(FormText.ExportedText(data.Value)!)!["name"]!.GetValue<string>());
    });

    /// <summary>
    /// Exports FDF, imports JSON and FDF data into the form, and flattens it.
    /// </summary>
    [Fact]
    public Task FormDataGoesOutAndComesBackAndTheFormFlattens() => WithDocument(FormPdf(), async doc =>
    {
        // FDF data starts with the "%FDF-1.2" header.
        var fdf = FormText.ExportedText((await doc.PageAsync("return window.allelin.exportFormData(format);", FormScripts.ExportArgs(FormFiles.Fdf))).Value)!;
        Assert.StartsWith("%FDF-1.2", fdf);
        // The name field has the focus (its input opened and closed) when the data comes in.
        await doc.Text("document.querySelector('#fields .field').dispatchEvent(new PointerEvent('pointerdown', { bubbles: true }));"
            + " document.querySelector('#fields input').dispatchEvent(new KeyboardEvent('keydown', { key: 'Escape' })); 0");
        // Two formField messages are taken off here, one for each step of the script above, so the
        // Call below sees the message posted by the import.
        await doc.WaitForAsync("formField");
        await doc.WaitForAsync("formField");
        // Three keys, but the form has only two fields; "other" matches none.
        var json = "{ \"name\": \"Bo\", \"approved\": true, \"other\": 1 }";
        var (imported, focus) = await Call(doc, "return window.allelin.importFormData(text);", FormScripts.ImportArgs(json), "formField");
        // Only the two keys that name fields are counted.
        Assert.Equal(2, FormText.ImportedCount(imported.Value));
        // The focused field's formField message reports the new value "Bo".
        Assert.Equal(("name", "Bo"), (FormFieldMessage.Parse(focus!.Value).Name, FormFieldMessage.Parse(focus.Value).Value));
        var back = FormText.ExportedText((await doc.PageAsync("return window.allelin.exportFormData(format);", FormScripts.ExportArgs(FormFiles.Json))).Value)!;
        Assert.Equal(("Bo", true), (JsonNode.Parse(back)!["name"]!.GetValue<string>(), JsonNode.Parse(back)!["approved"]!.GetValue<bool>()));
        // With both field names changed in the FDF text, no field matches and nothing is imported.
        Assert.Equal(0, FormText.ImportedCount((await doc.PageAsync("return window.allelin.importFormData(text);", FormScripts.ImportArgs(fdf.Replace("(name)", "(nobody)").Replace("(approved)", "(none)")))).Value));

        var (flattened, form) = await Call(doc, "return await window.allelin.flattenForm();", FormScripts.NoArgs(), "form");
        Assert.True(flattened.Ok);
        // After flattening, the form is parsed again with no fields left.
        Assert.Equal(new FormMessage("parsed", 0), FormMessage.Parse(form!.Value));
    });

    /// <summary>
    /// Custom columns: formula checking, values shown for a number and a formula column, and a
    /// removed column's value cleared.
    /// </summary>
    [Fact]
    public Task CustomColumnsCheckTheirFormulasAndShowWhatTheyWorkOut() => WithDocument(TestPdf.Drawing(1), async doc =>
    {
        // The formula column c2 doubles the Rate column; both show two decimals with "$" after the
        // number.
        ColumnDef[] defs = [new("c1", "Rate", "number", null, "", "$", 2), new("c2", "Double", "formula", null, "[Rate] * 2", "$", 2)];
        // Check returns the message and an error flag; a formula naming an existing column reads
        // with no error.
        Assert.Equal(("The formula reads.", false), CustomColumns.Check("[Rate] * 2", await doc.Text(CustomColumns.CheckScript("[Rate] * 2", defs, "c2"))));
        // [Price] names no column, so the check reports an error.
        Assert.True(CustomColumns.Check("[Price]", await doc.Text(CustomColumns.CheckScript("[Price]", defs, "c2"))).IsError);
        // The rect holds a Rate of 1.5 and a value for a column named "gone".
        await Put(doc, Rect("a", new JsonObject { ["c1"] = "1.5", ["gone"] = "x" }));
        // The column list is set once with the "gone" column, then the model is read, then set
        // again without it.
        await doc.Text("window.allelin.setColumns(" + CustomColumns.ToJson([.. defs, new("gone", "Gone", "text", null, "", "", null)]).ToJsonString() + "); 0");
        var model = await doc.ModelAsync();
        await doc.Text("window.allelin.setColumns(" + CustomColumns.ToJson(defs).ToJsonString() + "); 0");
        // The window reads what changed since the revision it knows.
        Assert.NotNull(model.ApplyDelta(await doc.Text(Js.Call("getModelDelta", model.Rev))));
        Assert.Equal(defs, model.Columns);
        var markup = model.Find("a")!;
        // 1.5 shows as "1.50 $", the formula gives 1.5 × 2 = 3 as "3.00 $", and the dropped
        // column's stored value is now empty.
        Assert.Equal(("1.50 $", "3.00 $", ""), (ColumnValues.Shown(markup, "c1"), ColumnValues.Shown(markup, "c2"), ColumnValues.Stored(markup, "gone")));
    });

    /// <summary>
    /// Exports two markups as .bax and as JSON, then imports each file into a fresh copy of another
    /// drawing and compares them with the first.
    /// </summary>
    [Fact]
    public Task MarkupsExportedToAFileImportIntoAnotherDrawingAsTheSameMarkups() => WithDocument(TestPdf.Drawing(2), async doc =>
    {
        await Put(doc, Rect("a", null), Line("b"));
        foreach (var format in new[] { MarkupFormat.Bax, MarkupFormat.Json })
        {
            var file = Path.Combine(doc.Folder.FullName, "out" + (format == MarkupFormat.Bax ? ".bax" : ".json"));
            // The export target is set just for this call and cleared straight after, so the next
            // format gets its own file.
            DocumentScheme.SetExportTarget(doc.Url, file, true);
            // Null ids are passed; the exported message reports how many bytes were written.
            var (answer, exported) = await Call(doc, "return await window.allelin.exportMarkups(ids, { format });", MarkupExchange.ExportArgs(null, format), "exported");
            DocumentScheme.SetExportTarget(doc.Url, null!, false);
            // ExportError weighs the page answer together with the scheme's last error; null means
            // neither failed.
            Assert.Null(MarkupExchange.ExportError(answer, DocumentScheme.LastError(doc.Url)));
            // The reported byte count must equal the written file's length.
            Assert.Equal(new FileInfo(file).Length, PageMessage.Int(exported!.Value, "bytes"));
        }
        // The markups are kept as JSON strings so the imported ones can be compared exactly, ids
        // included.
        var before = (await doc.ModelAsync()).Markups.Select(m => m.ToJsonString()).ToList();
        var otherUrl = doc.Serve(doc.Write("other.pdf", TestPdf.Drawing(2)));
        foreach (var file in new[] { "out.bax", "out.json" })
        {
            // The other drawing is reopened for each file, so each import starts on a drawing with
            // no markups.
            await doc.OpenAsync(otherUrl, "markups");
            var (text, _) = MarkupExchange.ReadImportFile(Path.Combine(doc.Folder.FullName, file));
            var report = ImportReport.FromAnswer(await doc.PageAsync("return await window.allelin.importMarkups(text, options);", MarkupExchange.ImportArgs(text!)), file);
            // Both markups are added, and they match the first document's JSON.
            Assert.Equal(2, report.Added);
            Assert.Equal(before, (await doc.ModelAsync()).Markups.Select(m => m.ToJsonString()));
        }
    });

    /// <summary>
    /// Exports the markup list to a workbook and the takeoff to CSV, grouped by sheet and then by
    /// space.
    /// </summary>
    [Fact]
    public Task TheListGoesToAWorkbookAndTheTakeoffSumsTheMeasures() => WithDocument(TestPdf.Drawing(1), async doc =>
    {
        var box = Rect("a", null);
        // Only the box gets a space; the line has none.
        box["space"] = "Office";
        await Put(doc, box, Line("b"));
        // The measuring area's totals, as it answers them.
        await doc.Text("window.allelin.totals = ids => ids.map(id => ({ kind: 'length', value: id === 'a' ? 2 : 3, unit: 'ft' })); 0");
        var model = await doc.ModelAsync();
        var rows = MarkupTable.Rows(model);
        // The null is cast so the call picks the overload taking MarkupColumn items.
        var columns = MarkupTable.Columns(rows, (IEnumerable<MarkupColumn>?)null, false);
        var xlsx = await doc.PageAsync("return window.allelin.exportXlsx(o)", new JsonObject { ["o"] = ExcelExport.Request(rows, [], "page", columns, false, "drawing", null, "sheet") });
        var workbook = ExcelExport.Parse(xlsx.Value, out var kind);
        // kind, set by Parse, is the failure text when no workbook comes back.
        Assert.True(workbook is not null, kind);
        using var zip = new ZipArchive(new MemoryStream(workbook.Bytes));
        // The workbook holds a second worksheet besides the markup list.
        Assert.Contains("xl/worksheets/sheet2.xml", zip.Entries.Select(e => e.FullName));
        using var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        // Made gives every markup the subject "Box", which shows as a cell value.
        Assert.Contains(">Box<", sheet.ReadToEnd());
        var takeoff = await doc.PageAsync("return window.allelin.exportTakeoff(o)", new JsonObject { ["o"] = ExcelExport.TakeoffRequest(rows, "page", columns, "drawing", "sheet", null) });
        var csv = Encoding.UTF8.GetString(ExcelExport.TakeoffBytes(takeoff.Value, true, out _)!);
        // Both markups share the subject Box, so the row sums 2 + 3 = 5 ft.
        Assert.Contains("Box,Length,ft,5,5", csv);
        takeoff = await doc.PageAsync("return window.allelin.exportTakeoff(o)", new JsonObject { ["o"] = ExcelExport.TakeoffRequest(rows, "page", columns, "drawing", "space", null) });
        // Grouped by space, the box falls under Office and the line under (none), with a Total
        // column after them.
        Assert.Contains("Space: Office,Space: (none),Total", Encoding.UTF8.GetString(ExcelExport.TakeoffBytes(takeoff.Value, true, out _)!));
    });

    /// <summary>
    /// Exports the same two markups to DXF and to SVG.
    /// </summary>
    [Fact]
    public Task MarkupsGoToDxfAndSvgDrawings() => WithDocument(TestPdf.Drawing(2), async doc =>
    {
        await Put(doc, Rect("a", null), Line("b"));
        var model = await doc.ModelAsync();
        var files = DxfExport.Parse(await doc.PageAsync(DxfExport.Body, DxfExport.Args(true, true, DxfExport.SheetNames(model))), out var error);
        Assert.True(files is { Count: 1 }, error);
        // In DXF, group code 8 carries the layer name, so a POLYLINE on layer Box puts the subject
        // into the layer; units are PDF points.
        Assert.Equal(("pt", true), (files[0].Units, files[0].Text.Contains("\nPOLYLINE\n8\nBox\n")));
        // An empty file list gives a report titled "Nothing to export".
        Assert.Equal("Nothing to export", DxfExport.Report(files.Take(0).ToList(), [], true)?.Title);
        var svg = SvgExport.Parse(await doc.PageAsync(SvgExport.Body, SvgExport.Args(false, 2, DxfExport.SheetNames(model))), out var note, out error);
        Assert.True(svg is not null, error);
        Assert.Contains("<path d=\"M", svg);
        Assert.Contains("data-id=\"a\"", svg);
        // The SVG note says no scale was used.
        Assert.Contains("no scale", note);
    });

    /// <summary>
    /// Places the second page of another PDF as a markup and checks that it comes back from the
    /// saved file.
    /// </summary>
    [Fact]
    public Task APlacedPdfPageIsAMarkupThatStaysThroughSave() => WithDocument(TestPdf.Drawing(1), async doc =>
    {
        var otherUrl = doc.Serve(doc.Write("other.pdf", TestPdf.Drawing(2)));
        var probe = PlacePdf.ParseProbe((await doc.PageAsync(PlacePdf.ProbeBody, PlacePdf.ProbeArgs(otherUrl))).Value);
        // The probe sees two pages; the second is 1224 pt wide, 17 in at 72 pt per inch, and has
        // no calibration.
        Assert.Equal((2, 1224.0, false), (probe!.Pages.Count, probe.Pages[1].W, probe.Calibrated));
        Assert.True((await doc.PageAsync(PlacePdf.PlaceBody, PlacePdf.PlaceArgs(otherUrl, 1, false, "other.pdf"))).Ok);
        await doc.Text("window.allelin.save(); 0");
        Assert.Equal("saved", PageMessage.Type(await doc.WaitForAsync("saved", "saveFailed")));
        // Reopened from the saved file, the placed page is the single markup, and it can be
        // scaled.
        await doc.OpenAsync(doc.Url, "markups");
        var placed = (await doc.ModelAsync()).Markups.Single();
        Assert.True(PictureScale.Scalable([placed]));
        // The placed page is stored as a PNG data URL.
        Assert.StartsWith("data:image/png;base64,", placed["placed"]!["picture"]!.GetValue<string>());
    });

    /// <summary>
    /// Places a small DXF with no scale and checks it is fitted to the sheet as grouped markups.
    /// </summary>
    [Fact]
    public Task APlacedDxfIsGroupedLineworkFittedToASheetWithoutAScale() => WithDocument(TestPdf.Drawing(1), async doc =>
    {
        // In DXF, $INSUNITS 6 means metres. The LINE runs from (0, 0) to (10, 0), and the
        // LWPOLYLINE, closed by flag 70 = 1, runs through (0, 0), (10, 0) and (10, 5), so the
        // extents are 10 × 5 m.
        var dxfUrl = doc.Serve(doc.Write("plan.dxf", Encoding.UTF8.GetBytes(string.Join("\n", "0", "SECTION", "2", "HEADER", "9", "$INSUNITS", "70", "6", "0", "ENDSEC", "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "0", "10", "0", "20", "0", "11", "10", "21", "0",
            "0", "LWPOLYLINE", "8", "0", "90", "3", "70", "1", "10", "0", "20", "0", "10", "10", "20", "0", "10", "10", "20", "5", "0", "ENDSEC", "0", "EOF"))));
        var probe = PlaceDrawing.ParseProbe((await doc.PageAsync(PlaceDrawing.ProbeBody, PlaceDrawing.ProbeArgs(dxfUrl, "plan.dxf"))).Value);
        Assert.Equal(new PlaceDrawing.Probe("10 × 5 m", false), probe);
        // With no scale given, the drawing is fitted to the sheet and the note says so.
        var placed = await doc.PageAsync(PlaceDrawing.PlaceBody, PlaceDrawing.PlaceArgs(dxfUrl, "plan.dxf", null));
        Assert.StartsWith("Fitted to the sheet", PlaceDrawing.PlacedNote(placed.Value));
        var markups = (await doc.ModelAsync()).Markups;
        // The open LINE becomes a polyline and the closed LWPOLYLINE a polygon.
        Assert.Equal(["polyline", "polygon"], markups.Select(Markup.Type));
        // Both markups share one group.
        Assert.Single(markups.Select(Markup.Group).Distinct());
    });

    /// <summary>A form of one page: a text field "name" whose script alerts what was typed, and a
    /// check box "approved".</summary>
    private static byte[] FormPdf()
    {
        // The "n 0 R" references rely on this array's order: entry 5 is the text field, 6 the
        // check box, 7 the font, and 8 and 9 the check box's Yes and Off looks. The C# \\( gives
        // \( in the PDF, escaping the brackets inside the script string, and each /Length of 18
        // matches its 18-byte stream.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R 6 0 R] /DA (/Helv 0 Tf 0 g) /DR << /Font << /Helv 7 0 R >> >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Annots [5 0 R 6 0 R] >>",
            "<< /Length 18 >>\nstream\n36 36 540 720 re S\nendstream",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [100 700 300 724] /P 3 0 R /F 4 /DA (/Helv 12 Tf 0 g) /V ()"
                + " /AA << /V << /S /JavaScript /JS (app.alert\\('Checked: ' + event.value\\);) >> >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (approved) /Rect [100 650 118 668] /P 3 0 R /F 4 /V /Off /AS /Off"
                + " /AP << /N << /Yes 8 0 R /Off 9 0 R >> >> >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length 18 >>\nstream\n0 g 3 3 12 12 re f\nendstream",
            "<< /Type /XObject /Subtype /Form /BBox [0 0 18 18] /Length 0 >>\nstream\n\nendstream",
        ];
        return TestPdf.Write(objects);
    }

    /// <summary>
    /// Every markup gets fixed timestamps, author Ann, subject "Box" and the same red 2-wide
    /// stroke; the takeoff and DXF checks rely on that subject.
    /// </summary>
    private static JsonObject Made(string id, string type, JsonObject geometry, JsonObject? columns) => new()
    {
        ["id"] = id, ["type"] = type, ["page"] = 0, ["subject"] = "Box", ["author"] = "Ann", ["created"] = "2024-01-01T00:00:00.000Z",
        ["modified"] = "2024-01-01T00:00:00.000Z", ["layer"] = "", ["group"] = "", ["locked"] = false, ["contents"] = "",
        ["style"] = new JsonObject { ["stroke"] = "#E00000", ["width"] = 2 }, ["geometry"] = geometry, ["columns"] = columns,
    };

    /// <summary>
    /// A box from (100, 100) to (300, 200) on the first page.
    /// </summary>
    private static JsonObject Rect(string id, JsonObject? columns) => Made(id, "rect", new() { ["rect"] = new JsonArray(100, 100, 300, 200) }, columns);

    /// <summary>
    /// A line from (400, 100) to (600, 300), with no column values.
    /// </summary>
    private static JsonObject Line(string id) => Made(id, "line", new() { ["points"] = new JsonArray(new JsonArray(400, 100), new JsonArray(600, 300)) }, null);

    /// <summary>
    /// Each markup is stamped by Markup.Put with the current UTC time and all are applied in one
    /// applyEdits statement.
    /// </summary>
    private static Task Put(ViewerDoc doc, params JsonObject[] markups) =>
        doc.Run(Js.Statement("applyEdits", new JsonArray(markups.Select(m => (JsonNode)Markup.Put(m, DateTimeOffset.UtcNow)).ToArray())) + " 0");

    /// <summary>A call as the window's PageAsync makes it, and the first message of a type the page posts before or soon after its answer.</summary>
    private static async Task<(PageCallResult Result, JsonElement? Seen)> Call(ViewerDoc doc, string body, JsonObject args, string type)
    {
        JsonElement? seen = null;
        // ??= keeps the first matching message; later messages of the type do not replace it.
        var result = await doc.PageAsync(body, args, m => seen ??= PageMessage.Type(m) == type ? m : null);
        // If no such message came during the call, the next one posted afterwards is awaited.
        return (result, seen ?? await doc.WaitForAsync(type));
    }

    /// <summary>Runs work on a page showing a document of its own, in a folder of its own.</summary>
    private static Task WithDocument(byte[] pdf, Func<ViewerDoc, Task> work) => ViewerDoc.With(pdf, work, "markups");
}
