/*
 * Drives the viewer page's sheet commands end to end. Each test opens a four-sheet drawing and
 * calls one page function with arguments built by the same helpers the window uses. It then checks
 * the page's answer, or the "pages" message the page sent. ChangeAsync keeps those messages and
 * parses the last one, whose Order gives, for each sheet after the change, its index before it,
 * with -1 for a sheet that is new. Most tests then go through ReopenAsync, which saves, opens the
 * file again and reads back the model and the sheet frames, so each change is checked in the saved
 * file. PrepareAsync waits until every frame is known before it reads frames and papers.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The sheet commands and sheet tools through the viewer page in the Linux program's web
/// view: called as the window calls them (its page-call scripts and argument builders), answered
/// and told as the window reads it (PageOps.Parse, PageMessage.Thumbnail, PageToolsPage…), and
/// each change saved and opened again.</summary>
public class SheetsPageTests
{
    /// <summary>
    /// Sheet sizes in PDF points, as the crop test's point coordinates bear out. The drawing's
    /// sheets start Landscape wide and Short high, so a frame Short wide marks a sheet turned a
    /// quarter turn.
    /// </summary>
    private const int Landscape = 1224, Short = 792;

    [Fact]
    public Task ThumbnailsComeInTheStripsOrderAndATurnedSheetsComesAgain() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Asked for as the document opens again, before it is drawn.
        await viewer.Run($"window.allelin.open({JsonSerializer.Serialize(viewer.Url)}); window.allelin.requestThumbnails([0, 1, 2, 3], 159, {ThumbnailSizes.OptionsJson(72, 1)}); window.allelin.prioritizeThumbnails([3])");
        // Four answers are read, one per sheet asked for. prioritizeThumbnails([3]) moves sheet 3
        // ahead of the rest, so the indexes come 3, 0, 1, 2.
        var thumbs = new List<SheetThumbnail>();
        for (var i = 0; i < 4; i++) thumbs.Add(PageMessage.Thumbnail(await viewer.WaitForAsync("thumbnail")));
        Assert.Equal(new[] { 3, 0, 1, 2 }, thumbs.Select(t => t.Index));
        var picture = ThumbnailTextures.Decode(thumbs[0].Image!);
        // Thumbnails are drawn 72 high. A 1224 by 792 sheet gives 72 × 1224 / 792 ≈ 111.3, so 111
        // wide.
        Assert.Equal((111, 72), (picture.GetWidth(), picture.GetHeight()));

        // Turning is in place: the order stays 0,1,2,3, and the next thumbnail message is sheet
        // 1's, drawn again.
        var turned = await ChangeAsync(viewer, "return await window.allelin.rotatePages(indexes, degrees);", PageOps.RotateArgs([1], true));
        Assert.Equal(("rotate", true, "0,1,2,3"), (turned.Reason, turned.InPlace, string.Join(",", turned.Order)));
        var again = PageMessage.Thumbnail(await viewer.WaitForAsync("thumbnail"));
        picture = ThumbnailTextures.Decode(again.Image!);
        // Turned, sheet 1 is 792 wide and 1224 high, so at 72 high it is 72 × 792 / 1224 ≈ 46.6,
        // drawn 47 wide.
        Assert.Equal((1, 47, 72), (again.Index, picture.GetWidth(), picture.GetHeight()));

        // Edit > Undo turns it back: the strip keeps the sheets that stay, so the page draws it again.
        await viewer.Run("window.allelin.undo()");
        // Thumbnails for other sheets may arrive first, so messages are read and dropped until
        // sheet 1's comes.
        do again = PageMessage.Thumbnail(await viewer.WaitForAsync("thumbnail")); while (again.Index != 1);
        picture = ThumbnailTextures.Decode(again.Image!);
        // Back to the unturned size of 111 by 72.
        Assert.Equal((111, 72), (picture.GetWidth(), picture.GetHeight()));
    });

    [Fact]
    public Task RotatedSheetsStayTurned() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        await ChangeAsync(viewer, "return await window.allelin.rotatePages(indexes, degrees);", PageOps.RotateArgs([1, 2], false));
        var (_, frames) = await ReopenAsync(viewer, 4);
        // After saving and opening again, the two turned middle sheets read Short wide and the end
        // sheets still read Landscape, so the turn was written to the file.
        Assert.Equal(new[] { Landscape, Short, Short, Landscape }, frames.Select(f => (int)f.Width));
    });

    [Fact]
    public Task DeletedSheetsGoAndTheLastCantGo() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Deleting sheets 1 and 2 of four leaves old sheets 0 and 3, so Order is 0,3 and Count is
        // 2.
        var deleted = await ChangeAsync(viewer, "return await window.allelin.deletePages(indexes);", PageOps.RefArgs(Refs(1, 2)));
        Assert.Equal(("delete", 2, "0,3"), (deleted.Reason, deleted.Count, string.Join(",", deleted.Order)));
        // Edit > Undo brings them back, as the Delete dialog says; Redo takes them out again.
        await viewer.Run("window.allelin.undo()");
        var back = PageOps.Parse(await viewer.WaitForAsync("pages"));
        // The undo is reported as a change of its own. The two restored sheets were not among the
        // two before it, so they read -1. Old sheet 3, which was at position 1 in the shortened
        // document, reads 1.
        Assert.Equal(("undo", 4, "0,-1,-1,1"), (back.Reason, back.Count, string.Join(",", back.Order)));
        await viewer.Run("window.allelin.redo()");
        Assert.Equal(2, PageOps.Parse(await viewer.WaitForAsync("pages")).Count);
        // PageAsync returns the answer itself, so the refusal's Ok and Error can be read. Removing
        // both remaining sheets would leave none.
        var refused = await viewer.PageAsync("return await window.allelin.deletePages(indexes);", PageOps.RefArgs(Refs(0, 1)));
        Assert.Equal((false, "A document needs at least one sheet."), (refused.Ok, refused.Error));
        // Saving and opening again confirms the file holds the redo's two sheets, untouched by the
        // refused delete.
        await ReopenAsync(viewer, 2);
    });

    [Fact]
    public Task MovedSheetsKeepTheirOrderWhereTheyWent() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Sheet 3 is turned first so it is the only Short-wide sheet and can be told apart after
        // the move.
        await ChangeAsync(viewer, "return await window.allelin.rotatePages(indexes, degrees);", PageOps.RotateArgs([3], true));
        // These are the sheets left when sheet 3 is taken out. A destination of 0 among them puts
        // the moved sheet ahead of the first.
        var rest = PageOps.RestRefs([3], 4, _ => null);
        var moved = await ChangeAsync(viewer, "return await window.allelin.movePages(indexes, to);",
            PageOps.MoveArgs(Refs(3), PageOps.MoveDestination(rest, 0)));
        // 3,0,1,2: old sheet 3 now comes first, and the others keep their order behind it.
        Assert.Equal(("move", "3,0,1,2"), (moved.Reason, string.Join(",", moved.Order)));
        var (_, frames) = await ReopenAsync(viewer, 4);
        Assert.Equal(new[] { Short, Landscape, Landscape, Landscape }, frames.Select(f => (int)f.Width));
    });

    [Fact]
    public Task PagesOfAnotherPdfGoInAfterASheet() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        var other = viewer.Write("other.pdf", TestPdf.Drawing(2));
        // The sheets go in after sheet 0, referred to with no id. The two new sheets take
        // positions 1 and 2, Current points at the first of them, and old sheets 1 to 3 move down
        // by two.
        var inserted = await ChangeAsync(viewer, "return await window.allelin.insertPages(source, at);",
            PageOps.InsertAfterArgs(viewer.Serve(other), PageOps.SheetRef(null, 0)));
        Assert.Equal(("insert", 1, "0,-1,-1,1,2,3"), (inserted.Reason, inserted.Current, string.Join(",", inserted.Order)));
        await ReopenAsync(viewer, 6);
    });

    [Fact]
    public Task ExtractedSheetsAreAPdfOfTheirOwn() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Extract writes to the file SetExportTarget names for this document's address. The test
        // names it beforehand and then opens it in the page to count its sheets.
        var target = Path.Combine(viewer.Folder.FullName, "drawing 2–3.pdf");
        DocumentScheme.SetExportTarget(viewer.Url, target, false);
        await viewer.CallAsync("return await window.allelin.extractPages(indexes);", PageOps.RefArgs(Refs(1, 2)));
        await viewer.Run(Js.Statement("open", viewer.Serve(target)));
        Assert.Equal(2, PageMessage.Page(await viewer.WaitForAsync("page")).Count);
    });

    [Fact]
    public Task CopiedSheetsPasteWithTheirLabels() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Sheet 1 is labelled, and the test waits for the sheetLabels message so the label is in
        // place before copying.
        await viewer.Run($"window.allelin.setPageLabel({Js.Arg(PageOps.SheetRef(null, 1))}, \"A-102\")");
        Assert.Equal("A-102", SheetNaming.ParseLabels(await viewer.WaitForAsync("sheetLabels")).Labels[1]);
        // Copy writes its sheets to a file of its own. That file is registered as an export for
        // the length of the copy call and unregistered after it.
        var file = SheetClipboard.NewFile(viewer.Folder.FullName);
        var export = DocumentScheme.RegisterExport(file);
        var copied = await viewer.PageAsync(SheetClipboard.CopyBody, SheetClipboard.CopyArgs(Refs(1, 2), export));
        DocumentScheme.Unregister(export);
        // FromAnswer reads the page's answer together with the written file and this document's
        // path. The copy's first label belongs to old sheet 1.
        var copy = SheetClipboard.FromAnswer(copied.Value, file, viewer.Path)!;
        Assert.Equal((2, "A-102"), (copy.Count, copy.Labels[0]));
        // Pasting at End with nothing selected in a four-sheet document answers 4 as the first
        // pasted index, along with the place handed to the page.
        var (at, first) = SheetClipboard.Place(SheetPastePlace.End, [], 4, i => PageOps.SheetRef(null, i));
        var pasted = await ChangeAsync(viewer, SheetClipboard.PasteBody, SheetClipboard.PasteArgs(viewer.Serve(copy.File), at, copy));
        // Pasted sheets are new, so the order ends in -1, -1 after the four old sheets.
        Assert.Equal((4, "0,1,2,3,-1,-1"), (first, string.Join(",", pasted.Order)));
        var (model, _) = await ReopenAsync(viewer, 6);
        // After reopening, sheet 1 keeps its label and its copy at index 4 carries it too. The
        // unlabelled second pasted sheet at index 5 reads 6.
        Assert.Equal(("A-102", "A-102", "6"), (model.LabelFor(1), model.LabelFor(4), model.LabelFor(5)));
    });

    [Fact]
    public Task BlankPagesAndASheetLikeAnotherGoInBeside() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // The frames give the sheet count that the insert position is reckoned against. The papers
        // confirm the paper list offers archD.
        var (papers, frames) = await PrepareAsync(viewer);
        Assert.Contains(papers, p => p.Key == "archD");
        var options = new BlankPageOptions { Size = "letter", Portrait = true, Count = 2, Paper = "grid" };
        // The position is left at its default. With sheet 0 and four sheets it puts the blank
        // pages after sheet 0, as the order checked below shows.
        var at = BlankPageOptions.At(options.Position, 0, frames.Count);
        var blank = await ChangeAsync(viewer, "return await window.allelin.insertBlankPage(o);", PageToolsPage.Options(options.ToPage(at)));
        Assert.Equal(("insert", "0,-1,-1,1,2,3"), (blank.Reason, string.Join(",", blank.Order)));
        // The sheet made like sheet 5 goes in after it, so Current is 6.
        var like = await ChangeAsync(viewer, "return await window.allelin.insertSheetLike(o);", PageOps.LikeArgs(5));
        Assert.Equal(6, like.Current);
        (_, frames) = await ReopenAsync(viewer, 7);
        // The two blank letter portrait pages are 612 points wide. The sheet made like sheet 5 is
        // Landscape wide, as sheet 5 is.
        Assert.Equal(new[] { Landscape, 612, 612, Landscape, Landscape, Landscape, Landscape }, frames.Select(f => (int)f.Width));
    });

    [Fact]
    public Task PicturesBecomeSheetsNamedAfterThem() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // A pixel, as PNG.
        var png = viewer.Write("site photo.png", Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var options = new ImagePagesOptions { Fit = "tabloid", Orientation = "landscape", Position = ImagePosition.End };
        // There is one image entry, made from its served address and the file on disk. The options
        // put it at the end, fitted to tabloid landscape.
        var images = new List<JsonObject> { ImagePagesFiles.Item(viewer.Serve(png), png, null) };
        var added = await ChangeAsync(viewer, "return await window.allelin.insertImagePages(images, o);",
            PageToolsPage.ImagePagesArgs(images, options.ToPage(options.At(PageOps.SheetRef(null, 0), 0))));
        // The picture is appended as one new sheet, -1, after the four old ones.
        Assert.Equal(new[] { 0, 1, 2, 3, -1 }, added.Order);
        var (model, frames) = await ReopenAsync(viewer, 5);
        // The new sheet is labelled with the picture's file name minus its extension, and tabloid
        // landscape makes it Landscape wide.
        Assert.Equal(("site photo", Landscape), (model.LabelFor(4), (int)frames[4].Width));
    });

    [Fact]
    public Task ADrawnBoxCropsTheSheetsToIt() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Starts the crop tool with pan named as the tool to go back to. The page confirms that
        // crop is active in a tool message.
        await viewer.Run("window.allelin." + PageToolsPage.DrawCropCall("pan"));
        Assert.Equal("crop", PageMessage.Str(await viewer.WaitForAsync("tool"), "name"));
        // Dragged on the overlay from PDF point (100, 450) to (700, 50).
        await viewer.Run("""
            const at = (type, [x, y]) => {
              const [vx, vy] = window.allelin.state.viewport.convertToViewportPoint(x, y);
              const box = document.getElementById('sheet').getBoundingClientRect();
              document.getElementById('marks').dispatchEvent(new PointerEvent(type, { clientX: box.left + vx, clientY: box.top + vy,
                pointerId: 1, pointerType: 'mouse', isPrimary: true, button: 0, buttons: type === 'pointerup' ? 0 : 1, bubbles: true }));
            };
            at('pointerdown', [100, 450]); at('pointermove', [400, 250]); at('pointerup', [700, 50]); 0
            """);
        // The page reports the drawn box in a cropDrawn message, then switches back to pan.
        var drawn = CropDrawn.Parse(await viewer.WaitForAsync("cropDrawn"))!;
        Assert.Equal("pan", PageMessage.Str(await viewer.WaitForAsync("tool"), "name"));
        var measured = await viewer.PageAsync("return window.allelin.cropMargins(page, rect);", PageToolsPage.CropMarginsArgs(drawn.Page, drawn.Rect));
        var model = CropModel.From(null, PageTools.Node(measured.Value) as JsonObject, ("in", "all"), null);
        // The left margin of 100 is the box's left edge. The top margin is the sheet's 792-point
        // height less the box's top at y 450: 792 − 450 = 342.
        Assert.Equal((100d, 342d), (Math.Round(model.Left!.Value), Math.Round(model.Top!.Value)));
        // Only sheets 0 and 2 are cropped, in place, so sheet 1 stays as a control.
        var cropped = await ChangeAsync(viewer, "return await window.allelin.cropPages(pages, spec);", PageToolsPage.PagesSpec([0, 2], model.Spec()));
        Assert.True(cropped.InPlace);
        var (_, frames) = await ReopenAsync(viewer, 4);
        // The cropped sheets measure the box, 700 − 100 = 600 by 450 − 50 = 400, while sheet 1
        // keeps 1224 by 792.
        Assert.Equal(new[] { (600, 400), (Landscape, Short), (600, 400) }, frames.Take(3).Select(f => ((int)Math.Round(f.Width), (int)Math.Round(f.Height))));
    });

    [Fact]
    public Task ResizedSheetsTakeThePaper() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // Runs before ResizeOptions.Spec, in the order the sheet tools' dialogs use. That step
        // also stores the papers through Papers.Remember.
        await PrepareAsync(viewer);
        var spec = new ResizeOptions { Paper = "archD" }.Spec();
        await ChangeAsync(viewer, "return await window.allelin.resizePages(pages, spec);", PageToolsPage.PagesSpec([3], spec));
        var (_, frames) = await ReopenAsync(viewer, 4);
        // The resized sheet takes archD's size in points, 2592 by 1728.
        Assert.Equal((2592, 1728), ((int)frames[3].Width, (int)frames[3].Height));
    });

    [Fact]
    public Task TheSelectedStampGoesOnTheOtherSheets() => Gui.Run(async () =>
    {
        using var viewer = await OpenAsync();
        // The stamp sits on sheet 1, and its rect makes it 144 by 50 points.
        var stamp = new JsonObject
        {
            ["id"] = "5a7e0000000000000000000000000001", ["type"] = "stamp", ["page"] = 1, ["subject"] = "APPROVED",
            ["style"] = new JsonObject(), ["geometry"] = new JsonObject { ["rect"] = new JsonArray(100, 100, 244, 150) },
        };
        // The stamp is put into the model through applyOps, so stampToSheets can find it by its
        // id.
        await viewer.Run(Js.Call("applyOps", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = stamp })));
        var options = StampAllOptions.FromStored(null, true);
        // Position 1 is the corner checked below.
        options.Position = 1;
        // All four sheets are asked for, but the answer counts 3, so the stamp's own sheet 1 gets
        // no second copy.
        var answer = await viewer.PageAsync("return await window.allelin.stampToSheets(source, options);",
            PageToolsPage.StampAllArgs(StampAllOptions.SourceFor("5a7e0000000000000000000000000001"), options.ToPage([0, 1, 2, 3])));
        Assert.Equal(3, StampAllOptions.Added(answer.Value));
        var model = await viewer.ModelAsync();
        // Sheet 3 holds just the new stamp, still 144 by 50. Its right edge is 1224 − 36 = 1188,
        // its left 1188 − 144 = 1044, its bottom 36 and its top 36 + 50 = 86.
        var placed = model.OnPage(3).Single();
        // Bottom right, half an inch in.
        Assert.Equal("[1044,36,1188,86]", placed["geometry"]!["rect"]!.ToJsonString());

        // One of the library's, made for its sheet.
        var library = JsonNode.Parse(await viewer.Text("window.allelin.stampLibrary()"))!;
        // The source this time is the first library entry, placed on sheet 2 alone, where it is
        // added as the sheet's last markup.
        answer = await viewer.PageAsync("return await window.allelin.stampToSheets(source, options);",
            PageToolsPage.StampAllArgs(StampAllOptions.SourceForEntry(library[0]!.ToJsonString()), options.ToPage([2])));
        Assert.Equal(1, StampAllOptions.Added(answer.Value));
        model = await viewer.ModelAsync();
        Assert.Equal(("stamp", "APPROVED"), (Markup.Type(model.OnPage(2)[^1]), PageTools.Str(model.OnPage(2)[^1]["subject"])));
    });

    /// <summary>The page with a four-sheet drawing open.</summary>
    private static async Task<ViewerDoc> OpenAsync()
    {
        // The test waits for a page message counting four sheets, so no sheet command runs before
        // the document is loaded.
        var viewer = await ViewerDoc.LoadAsync(TestPdf.Drawing(4));
        await viewer.Run(Js.Statement("open", viewer.Url));
        Assert.Equal(4, PageMessage.Page(await viewer.WaitForAsync("page")).Count);
        return viewer;
    }

    /// <summary>
    /// Sheet refs by index alone. The id function answers null, so no ref carries an id.
    /// </summary>
    private static JsonArray Refs(params int[] sheets) => PageOps.Refs(sheets, _ => null);

    /// <summary>A change of the sheets, and the "pages" message it sent.</summary>
    private static async Task<PagesChanged> ChangeAsync(ViewerDoc viewer, string body, JsonObject args)
    {
        // Every pages message sent during the call is kept and only the last one is parsed. Last
        // throws, failing the test, if none came.
        var told = new List<JsonElement>();
        await viewer.CallAsync(body, args, m => { if (PageMessage.Type(m) == "pages") told.Add(m); });
        return PageOps.Parse(told.Last());
    }

    /// <summary>The papers and the sheets' frames, as the sheet tools' dialogs ask for them.</summary>
    private static async Task<(IReadOnlyList<Paper> Papers, IReadOnlyList<SheetFrame> Frames)> PrepareAsync(ViewerDoc viewer)
    {
        // Polls every 20 ms until every sheet's frame is known, so the next call reads no missing
        // frames.
        await viewer.PageAsync("while (!window.allelin.pageFrames().every(Boolean)) await new Promise(r => setTimeout(r, 20));", new JsonObject());
        var answer = await viewer.PageAsync("return [window.allelin.paperSizes(), window.allelin.pageFrames()];", new JsonObject());
        var prepared = PageToolsPage.ParsePrepare(answer.Value);
        Papers.Remember(prepared.Papers);
        return prepared;
    }

    /// <summary>Saves, opens the file again and answers its model and its sheets' frames.</summary>
    private static async Task<(DocumentModel Model, IReadOnlyList<SheetFrame> Frames)> ReopenAsync(ViewerDoc viewer, int sheets)
    {
        await viewer.Run("window.allelin.save()");
        // A failed save answers saveFailed instead, and the assert then fails with that message's
        // text.
        var saved = await viewer.WaitForAsync("saved", "saveFailed");
        Assert.True(PageMessage.Type(saved) == "saved", saved.ToString());
        await viewer.Run(Js.Statement("open", viewer.Url));
        Assert.Equal(sheets, PageMessage.Page(await viewer.WaitForAsync("page")).Count);
        // Frames are read after reopening, so the sizes come from the saved file.
        var (_, frames) = await PrepareAsync(viewer);
        return (await viewer.ModelAsync(), frames);
    }
}
