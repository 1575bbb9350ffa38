/*
 * Drives the viewer's markup layers and folders, the drawing's own layer and text, Ortho, snap,
 * typed lengths, cut-outs and Dynamic Fill on a 17 × 11 in sheet built by Sheet. WithSheet opens
 * that sheet and first installs the Pointer helpers at, click and type, which turn PDF points into
 * pointer events on the overlay; the test bodies then script clicks and keys with them. Results
 * come from the model, from getLayers, or from messages read with WaitForAsync or Until, which
 * skips messages that do not pass its check. One test builds the libadwaita layers panel straight
 * on the GTK thread instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's markup layers and folders, the drawing's own layers and text,
/// Ortho and cut-outs, in the Linux program's web view, called and read as the window does.</summary>
public class LayersPenPageTests
{
    /// <summary>
    /// Adds a layer, draws on it, renames it, deletes it with its markups, and undoes the delete.
    /// </summary>
    [Fact]
    public Task ANewLayerTakesWhatIsDrawnItsMarkupsFollowARenameAndUndoBringsADeletedOneBack() => WithSheet(async page =>
    {
        // The name is trimmed and its inner run of spaces closed up, so "  Site   notes " becomes
        // "Site notes".
        var added = LayerResult.Parse(await page.Text(MarkupLayers.AddScript("  Site   notes ")));
        Assert.Equal((true, "Site notes"), (added.Ok, added.Name));
        // Waits for the layers message that lists the new layer; the layer just added is the
        // current one.
        var layers = PageMessage.Layers(await Until(page, "layers", m => PageMessage.Layers(m).Any(l => l.Name == "Site notes")));
        Assert.Equal("Site notes", MarkupLayers.CurrentName(layers));

        // A markup made with no layer named lands on the current layer.
        await page.Run("window.allelin.model.put(window.allelin.model.make('rect', 0, { rect: [300, 300, 400, 400] })).id");
        Assert.Equal("Site notes", Markup.Layer((await page.ModelAsync()).Markups[0]));
        Assert.Equal("Notes", LayerResult.Parse(await page.Text(MarkupLayers.RenameScript("Site notes", "Notes"))).Name);
        Assert.Equal("Notes", Markup.Layer((await page.ModelAsync()).Markups[0]));

        // Passing true removes the layer's markups with it, so its one markup goes.
        Assert.Equal(1, LayerResult.Parse(await page.Text(MarkupLayers.RemoveScript("Notes", true))).Deleted);
        Assert.Empty((await page.ModelAsync()).Markups);
        await page.Run("window.allelin.undo()");
        Assert.Equal("Notes", Markup.Layer((await page.ModelAsync()).Markups[0]));
        // After undo, getLayers counts the restored markup on "Notes".
        Assert.Equal(1, PageMessage.ParseLayers(await page.Text("window.allelin.getLayers()")).Single(l => l.Name == "Notes").Count);
    });

    /// <summary>
    /// Moves a selected markup to a layer, hides that layer, and shows and hides the drawing's own
    /// "Walls" layer.
    /// </summary>
    [Fact]
    public Task SelectedMarkupsMoveToALayerAndTheLayersMenuShowsAndHidesTheDrawingsOwnAndTheMarkups() => WithSheet(async page =>
    {
        var id = await page.Text("window.allelin.model.put(window.allelin.model.make('rect', 0, { rect: [300, 300, 400, 400] })).id");
        await page.Run(MarkupLayers.AddScript("Site"));
        await page.Run($"window.allelin.model.select([{Js.Arg(id)}])");
        var moved = LayerResult.Parse(await page.Text(MarkupLayers.MoveSelectionScript("Site")));
        // One markup moved, out of one selected.
        Assert.Equal((1, 1), (moved.Moved, moved.Selected));
        Assert.Equal("Moved 1 markup to “Site”.", MarkupLayers.MoveNote("Site", moved));

        // The markup counts as drawn while an element with its data-id is in #marks.
        var drawn = $"String(document.querySelector('#marks [data-id=\"{id}\"]') !== null)";
        Assert.Equal("true", await page.Text(drawn));
        await page.Run(MarkupLayers.SetVisibleScript("Site", false));
        Assert.Equal("false", await page.Text(drawn));
        // Hiding the layer also clears the selection.
        Assert.Equal("[]", await page.Text("JSON.stringify(window.allelin.model.selection)"));
        var hidden = PageMessage.Layers(await Until(page, "layers", m => PageMessage.Layers(m).Any(l => l.Name == "Site" && !l.Visible)));
        // The single row's spoken name gives its count, that it is hidden, and that new markups go
        // there.
        Assert.Equal("Site, 1 markup, hidden, new markups go here", MarkupLayers.RowName(MarkupLayers.Rows(hidden).Single()));

        var all = PageMessage.ParseLayers(await page.Text("window.allelin.getLayers()"));
        // Layers.Ordered puts the drawing's own layer first; it comes from the sheet's optional
        // content group.
        var walls = Layers.Ordered(all)[0];
        Assert.Equal((true, "Walls", true), (walls.IsPdf, walls.Name, walls.Visible));
        // Hides the PDF layer and shows the Site layer again in one script.
        await page.Run($"window.allelin.setLayerVisible({Js.Arg(walls.Id)}, false); window.allelin.setLayerVisible({Js.Arg(all.Single(l => l.Name == "Site").Id)}, true)");
        all = PageMessage.ParseLayers(await page.Text("window.allelin.getLayers()"));
        Assert.Equal((false, true), (all.Single(l => l.IsPdf).Visible, all.Single(l => l.Name == "Site").Visible));
    });

    /// <summary>
    /// Adds a folder, moves a layer into it, and hides the folder.
    /// </summary>
    [Fact]
    public Task AFolderHoldsALayerAndHidesIt() => WithSheet(async page =>
    {
        await page.Run(MarkupLayers.AddScript("Site"));
        // With no folders yet, the suggested name is "Folder 1".
        Assert.Equal("Folder 1", LayerFolders.Suggested(await page.Text(LayerFolders.SuggestScript("markup"))));
        var folder = LayerResult.Parse(await page.Text(LayerFolders.AddScript("markup", "Phase 1")));
        var state = LayerFolderState.Parse(await Until(page, "layers", m => LayerFolderState.Parse(m, "markup").Folders.Count == 1), "markup");
        var id = state.Folders[0].Id;
        Assert.Equal(folder.Name, state.Folders[0].Name);

        // The Site layer row is dropped into the new folder.
        await page.Run(LayerFolders.MoveScript("markup", new FolderRow("layer", "Site", 0, null!), new FolderDrop(id, null)));
        await page.Run(LayerFolders.SetVisibleScript(id, false));
        var message = await Until(page, "layers", m => LayerFolderState.Parse(m, "markup").Folders.Any(f => !f.Visible));
        var layers = PageMessage.Layers(message);
        var rows = LayerFolders.MarkupRows(MarkupLayers.Rows(layers), LayerFolderState.Parse(message, "markup"));
        // Rows come out as the no-folder row, then the folder, then the layer inside it.
        Assert.Equal(["none:", "folder:" + id, "layer:Site"], rows.Select(r => r.Type + ":" + r.Key));
        // The layer row sits one level deep under the folder.
        Assert.Equal((id, 1), (rows[2].Folder, rows[2].Depth));
        // The layer is hidden by the folder, not by its own switch.
        Assert.Equal(id, layers.Single(l => l.Name == "Site").HiddenBy);
        Assert.Equal("Folder Phase 1, 1 layer, hidden", LayerFolders.RowName("markup", LayerFolderState.Parse(message, "markup").Folders[0]));
    });

    /// <summary>
    /// Builds the layers panel itself with stub callbacks, on the GTK thread inside Gui.Run.
    /// </summary>
    [Fact]
    public Task ChoosingALayerKeepsItsRowAndItsDoubleClick() => Gui.Run(() =>
    {
        // The panel's rows are libadwaita's, set up on the GTK thread as the program does.
        Adw.Module.Initialize();
        var panel = new LayersPanel(() => null!, _ => Task.FromResult("null"), () => { }, () => true);
        // Two markup layers, so the list has rows at index 0 and 1.
        panel.Apply([new LayerInfo("1", "Site", true, "markup", 0, 2), new LayerInfo("2", "Notes", true, "markup", 0, 1)], false);
        var list = A11y.Descendants(panel.Root).OfType<Gtk.ListBox>().Single();
        var row = list.GetRowAtIndex(1)!;
        // The first click of a double-click chooses the row; the row, and its double-click, stay.
        list.SelectRow(row);
        // The native handles are compared, to check that choosing the row leaves it in the same
        // list.
        Assert.Equal(list.Handle.DangerousGetHandle(), row.GetParent()?.Handle.DangerousGetHandle());
        Assert.True(row.IsSelected());
        return Task.CompletedTask;
    });

    /// <summary>
    /// Selects the drawing's text, then checks that it is reported, in the context menu and on
    /// copy, and that it can become a highlight.
    /// </summary>
    [Fact]
    public Task SelectedDrawingTextIsToldCopiedAndHighlighted() => WithSheet(async page =>
    {
        // The script polls every 50 ms until the text layer's span exists, then selects that
        // span's contents.
        await page.Run("""
            (async () => {
              while (!document.querySelector('.sheetText span')) await new Promise(r => setTimeout(r, 50));
              const range = document.createRange();
              range.selectNodeContents(document.querySelector('.sheetText span'));
              getSelection().addRange(range);
            })(); 0
            """);
        // Until skips the empty textSelection messages posted along the way.
        Assert.Equal("Ground floor", PageMessage.TextSelection(await Until(page, "textSelection", m => PageMessage.TextSelection(m).Length > 0)));
        await page.Run("document.querySelector('.sheetText span').dispatchEvent(new MouseEvent('contextmenu', { bubbles: true, cancelable: true }))");
        Assert.Equal("Ground floor", PageMessage.Context(await page.WaitForAsync("context")).Text);
        await page.Run("document.dispatchEvent(new ClipboardEvent('copy'))");
        Assert.Equal("Ground floor", DraftingAids.ParseCopyText(await page.WaitForAsync("copyText")));

        // A highlight is made from the selected text in the given colour.
        await page.Run(TextSelection.MarkupScript("highlight", new JsonObject { ["color"] = "#FFEB3B" })!);
        var mark = (await page.ModelAsync()).Markups.Single();
        Assert.Equal(("highlight", "#FFEB3B"), (Markup.Text(mark, "type"), mark["style"]!["color"]!.GetValue<string>()));
        // A stroke along the text's line (from x 200, between its foot under the baseline at y 600
        // and its top), as wide as the line is high, its round ends inside it.
        var points = Points(mark);
        Assert.Equal(2, points.Count);
        // Half of a stroke about 48 wide is about 24, so the round end's centre sits near 200 + 24
        // = 224.
        Assert.InRange(points[0].X, 215, 235);
        Assert.InRange(points[0].Y, 600, 625);
        // The width tracks the 48 pt text height.
        Assert.InRange(mark["style"]!["width"]!.GetValue<double>(), 40, 56);
        // Making the highlight clears the text selection.
        Assert.Equal("", PageMessage.TextSelection(await page.WaitForAsync("textSelection")));
    });

    /// <summary>
    /// Picks Ortho's angle from the sheet's diagonal, then checks that a drawn line is held to it
    /// and that a double-click ends a polyline.
    /// </summary>
    [Fact]
    public Task OrthoTakesItsAngleFromALineOfTheDrawingAndHoldsADrawnLineToIt() => WithSheet(async page =>
    {
        // Each script ends in "; 0"; removing "; 0 " drops the zeros between the joined scripts,
        // so only the last one keeps its 0.
        await page.Run(string.Join(" ", PenRules.OrthoScript(true), PenRules.OrthoStepScript(45), PenRules.OrthoPickScript()).Replace("; 0 ", "; "));
        Assert.Equal("orthopick", PageMessage.Str(await page.WaitForAsync("tool"), "name"));
        // The middle of the sheet is on its diagonal, from (100, 100) to (1124, 692).
        await page.Run("click([612, 396])");
        var (angle, picked) = PenRules.OrthoAngleFrom(await page.WaitForAsync("orthoAngle"))!.Value;
        Assert.True(picked);
        // The diagonal rises 692 − 100 = 592 over 1124 − 100 = 1024, and atan(592 / 1024) ≈
        // 30.03°.
        Assert.InRange(angle, 30, 30.1);

        // Unheld, the pointer's segment from (250, 150) to (617, 348) would be at atan(198 / 367)
        // ≈ 28.4°.
        await page.Run("window.allelin.setTool('polyline'); click([250, 150]); at('pointermove', [617, 348]); click([617, 348]); type('\\n')");
        var points = Points((await page.ModelAsync()).Markups.Single());
        // The drawn segment keeps the picked angle to within 0.01°.
        Assert.InRange(Math.Atan2(points[1].Y - points[0].Y, points[1].X - points[0].X) * 180 / Math.PI, angle - 0.01, angle + 0.01);
        // A double-click ends the next one where its first press put the point.
        await page.Run("window.allelin.setTool('polyline'); click([250, 150]); click([600, 300]); click([600, 300]); document.getElementById('marks').dispatchEvent(new MouseEvent('dblclick', { bubbles: true }))");
        // The repeated press and the double-click add no third point.
        Assert.Equal(2, Points((await page.ModelAsync()).Markups[1]).Count);
    });

    /// <summary>
    /// Checks snap to the border's corner, typed lengths, and that a line dragged onto the corner
    /// shows no blue marker.
    /// </summary>
    [Fact]
    public Task SnapTakesTheDrawingsCornerAndATypedLengthTheLinesLength() => WithSheet(async page =>
    {
        await page.Run(SnapModel.Script(true, SnapModel.Normalize(null)));
        await Task.Delay(500);
        // The press at (40, 40) is near the border's corner at (36, 36).
        await page.Run("window.allelin.setTool('polyline'); click([40, 40]); at('pointermove', [600, 45])");
        await page.Run("type('1//2\\n')");
        // "1//2" cannot be read as a length, so the answer asks for a beep.
        Assert.True(PageMessage.TypedLength(await Until(page, "typedLength", m => m.TryGetProperty("ok", out _))).ShouldBeep);
        await page.Run("type('10 in\\n')");
        var typed = PageMessage.TypedLength(await Until(page, "typedLength", m => m.TryGetProperty("ok", out _)));
        Assert.Equal((true, "10 in"), (typed.Ok, typed.Text));
        // 10 in is 0.254 m.
        Assert.InRange(typed.Metres!.Value, 0.2539, 0.2541);

        await page.Run("click([600, 45]); type('\\n')");
        var points = Points((await page.ModelAsync()).Markups.Single());
        // The first point snapped onto the corner, (36, 36).
        Assert.Equal((36d, 36d), points[0]);
        // 10 in at 72 pt per inch is 720 pt, and the end keeps y 36 though the pointer was at y
        // 45.
        Assert.InRange(points[1].X - points[0].X, 719.99, 720.01);
        Assert.InRange(points[1].Y, 35.99, 36.01);

        await page.Run("window.allelin.setTool('line'); at('pointerdown', [300, 300]); at('pointermove', [40, 40]); at('pointerup', [40, 40])");
        // Counts the #paper divs with the blue border colour rgb(10, 132, 255); none are left
        // after the drag ends.
        Assert.Equal("0", await page.Text("String([...document.querySelectorAll('#paper > div')].filter(d => d.style.borderColor === 'rgb(10, 132, 255)').length)"));
    });

    /// <summary>
    /// Draws a cut-out inside a selected area measurement, then uses Dynamic Fill on a spot inside
    /// the border.
    /// </summary>
    [Fact]
    public Task ACutOutDrawnInsideTheSelectedAreaBecomesItsHole() => WithSheet(async page =>
    {
        // A 500 × 400 area from (100, 100) to (600, 500).
        var id = await page.Text("window.allelin.model.put(window.allelin.model.make('measureArea', 0, { points: [[100, 100], [600, 100], [600, 500], [100, 500]] })).id");
        await page.Run($"window.allelin.model.select([{Js.Arg(id)}]); {Cutouts.ToolScript}");
        Assert.Equal("cutout", PageMessage.Str(await page.WaitForAsync("tool"), "name"));
        // A triangle at (200, 200), (300, 200) and (300, 300), closed by clicking its first point
        // again, well inside the area.
        await page.Run("[[200, 200], [300, 200], [300, 300], [200, 200]].forEach(click)");
        Assert.True(Cutouts.Parse(await page.WaitForAsync("cutout")).Ok);
        var area = (await page.ModelAsync()).Find(id)!;
        Assert.Equal((1, "1 cut-out"), (Cutouts.Count(area), Cutouts.CountText(Cutouts.Count(area))));

        // Dynamic Fill: a double-click on one spot inside the drawing's border fills it as an area.
        await page.Run("window.allelin.setTool('measureArea'); click([1000, 200]); click([1000, 200]); document.getElementById('marks').dispatchEvent(new MouseEvent('dblclick', { bubbles: true }))");
        var fill = DynamicFillRules.Parse(await page.WaitForAsync("dynamicFill"));
        // fill.Reason is the failure text if the fill is refused.
        Assert.True(fill.Ok, fill.Reason);
        // The filled region becomes a markup with the subject "Area".
        Assert.Equal("Area", Markup.Subject((await page.ModelAsync()).Find(fill.Id!)!));
    });

    [Fact]
    public Task OrthosAngleIsSaidBackAndACutOutWantsOneArea() => WithSheet(async page =>
    {
        // 200° is said back as 20°, that is 200 − 180, and is not marked as picked.
        await page.Run(PenRules.OrthoAngleScript(200));
        Assert.Equal<(double, bool)?>((20d, false), PenRules.OrthoAngleFrom(await page.WaitForAsync("orthoAngle")));

        await page.Run(Cutouts.ToolScript);
        var refused = Cutouts.Parse(await page.WaitForAsync("cutout"));
        // With no area measurement selected, the cut-out tool is refused.
        Assert.Equal("Select one area measurement first.", Cutouts.RefusedText(refused.Reason));
    });

    // Pointer work on the overlay at PDF points of the sheet, and keys typed.
    private const string Pointer = """
        window.at = (type, [x, y]) => {
          const [vx, vy] = window.allelin.state.viewport.convertToViewportPoint(x, y);
          const box = document.getElementById('sheet').getBoundingClientRect();
          document.getElementById('marks').dispatchEvent(new PointerEvent(type, { clientX: box.left + vx, clientY: box.top + vy,
            pointerId: 1, pointerType: 'mouse', isPrimary: true, button: 0, buttons: type === 'pointerup' ? 0 : 1, bubbles: true, cancelable: true }));
        };
        window.click = (p) => { at('pointerdown', p); at('pointerup', p); };
        window.type = (keys) => [...keys].forEach(k => document.dispatchEvent(new KeyboardEvent('keydown', { key: k === '\n' ? 'Enter' : k, bubbles: true, cancelable: true })));
        0
        """;

    /// <summary>
    /// Reads a markup's geometry points as (x, y) pairs in PDF points.
    /// </summary>
    private static List<(double X, double Y)> Points(JsonObject markup) =>
        markup["geometry"]!["points"]!.AsArray().Select(p => (p![0]!.GetValue<double>(), p[1]!.GetValue<double>())).ToList();

    /// <summary>A 17 × 11 in sheet: a border and a diagonal on the drawing's own layer "Walls",
    /// and "Ground floor" in 48 pt Helvetica from (200, 600).</summary>
    private static byte[] Sheet()
    {
        // The border and the diagonal sit inside /OC /W marked content, which ties them to the
        // "Walls" group; the border runs from (36, 36) to (1188, 756), and the text is 48 pt with
        // its start at (200, 600).
        const string content = "/OC /W BDC 4 w 36 36 1152 720 re S 100 100 m 1124 692 l S EMC BT /F1 48 Tf 200 600 Td (Ground floor) Tj ET";
        // The references rely on this order: entry 5 is the Walls content group and 6 the font,
        // both named from the page's resources.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /OCProperties << /OCGs [5 0 R] /D << /Order [5 0 R] >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 1224 792] /Resources << /Font << /F1 6 0 R >> /Properties << /W 5 0 R >> >> /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /OCG /Name (Walls) >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        return TestPdf.Write(objects);
    }

    /// <summary>The page with the sheet open in it and the pointer helpers, for the body.</summary>
    private static Task WithSheet(Func<ViewerDoc, Task> body) => ViewerDoc.With(Sheet(), async page =>
    {
        // The pointer helpers are installed before the body runs, because its scripts call at,
        // click and type.
        await page.Run(Pointer);
        await body(page);
    }, "markups", "sheet.pdf");

    /// <summary>The next message of a type that passes the test; the others on the way are kept for a later ask.</summary>
    private static Task<JsonElement> Until(ViewerDoc page, string type, Func<JsonElement, bool> test) =>
        page.NextAsync(m => PageMessage.Type(m) == type && test(m));
}
