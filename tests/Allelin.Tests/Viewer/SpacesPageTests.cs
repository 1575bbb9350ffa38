using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page's spaces, links and title-block labels, in the Linux program's web view,
/// called with the program's own scripts and read with its own parsers.</summary>
public class SpacesPageTests
{
    [Fact]
    public Task ASpaceDrawnNamesTheMarkupsInsideAndUndoTakesItOff() => WithRooms(async s =>
    {
        await s.Run(Js.Call("setTool", "space", new JsonObject()));
        // The office's corners, then Return.
        foreach (var (x, y) in new[] { (0.09, 0.12), (0.32, 0.12), (0.32, 0.46), (0.09, 0.46) }) await s.Click(x, y);
        await s.Run("document.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', bubbles: true }))");
        var added = SpaceAddedMessage.Parse(await s.WaitForAsync("spaceAdded"))!;
        Assert.Equal("OFFICE 101", added.Name);
        await s.Run(Spaces.RenameScript(added.Id, "Office"));
        Assert.Equal(["Office"], SpacesMessage.Parse(await s.WaitForAsync("spaces")).Spaces.Select(x => x.Name));

        var box = JsonNode.Parse("""{ "id": "r1", "type": "rect", "page": 0, "geometry": { "rect": [150, 600, 200, 650] } }""")!.AsObject();
        await s.Run(Js.Call("applyEdits", new JsonArray(Markup.Put(box, DateTimeOffset.Now))));
        Assert.Equal("Office", Markup.Space((await s.ModelAsync()).Markups.Single()));
        await s.Run(Spaces.RemoveScript(added.Id));
        Assert.Empty(SpacesMessage.Parse(await s.WaitForAsync("spaces")).Spaces);
        Assert.Equal("", Markup.Space((await s.ModelAsync()).Markups.Single()));
        await s.Run("window.allelin.undo()");
        Assert.Equal("Office", Markup.Space((await s.ModelAsync()).Markups.Single()));
        Assert.Single(SpacesMessage.Parse(await s.WaitForAsync("spaces")).Spaces);
    });

    [Fact]
    public Task RoomsBecomeSpacesThatCopyToTheOtherSheet() => WithRooms(async s =>
    {
        var found = await s.CallAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return await window.allelin.spaces.fromRooms({ pages });",
            new JsonObject { ["pages"] = new JsonArray(0) });
        var rooms = RoomSpaces.Parse(found.Value);
        // The rooms with their names; the title block's cells are none.
        Assert.Equal(["OFFICE 101", "CONFERENCE", "STORAGE", "CORRIDOR"], rooms.Select(r => r.Name));
        Assert.All(rooms, r => Assert.Equal(("A-101", true), (r.Label, r.Use)));
        var made = await s.PageAsync("return window.allelin.spaces.addMany(list).length;", RoomSpaces.CreateArgs(rooms));
        Assert.Equal(4, made.Value.GetInt32());
        // Found again, the rooms are spaces already.
        Assert.All(RoomSpaces.Parse((await s.PageAsync("return await window.allelin.spaces.fromRooms({ pages });", new JsonObject { ["pages"] = new JsonArray(0) })).Value),
            r => Assert.Equal("Already a space", r.Skip));

        var copied = await s.PageAsync("return window.allelin.spaces.copyToAll(page);", Spaces.CopyArgs(0));
        Assert.Equal(4, Spaces.CopiedCount(copied.Value));
        Assert.Equal(0, Spaces.CopiedCount((await s.PageAsync("return window.allelin.spaces.copyToAll(page);", Spaces.CopyArgs(0))).Value));
        await s.Run(Js.Call("goTo", 1));
        Assert.Equal(rooms.Select(r => r.Name), SpacesMessage.Parse(await s.WaitForAsync("spaces")).Spaces.Select(x => x.Name));
    });

    [Fact]
    public Task ALinkDrawnGoesToItsSheetOrAddressAndKeepsThroughSave() => WithRooms(async s =>
    {
        await s.Run(Js.Call("setTool", "link", new JsonObject()));
        await s.Drag(0.3, 0.66, 0.4, 0.72);
        var draft = LinkDraft.FromDrawn(LinkDrawnMessage.Parse(await s.WaitForAsync("linkDrawn"))!, 0, 2, "thick", null);
        draft.Sheet = 1;
        await s.Run(Links.AddScript(draft.Spec()!));
        var web = new LinkDraft { Page = 0, Rect = [100, 100, 200, 150], Kind = Links.Kind.Url, Url = "example.com/a-102" };
        await s.Run(Links.AddScript(web.Spec()!));

        // A click picks a link as the inspector shows it; Ctrl-click follows one.
        await s.Click(0.35, 0.69);
        var link = Links.SelectionOf(await s.WaitForAsync("linkSelection"))!;
        Assert.Equal(("Sheet 2", "thick", false), (Links.TargetOf(link), Links.BorderOf(link), Links.IsOther(link)));
        await s.Click(0.12, 0.83, ", ctrlKey: true");
        Assert.Equal("https://example.com/a-102", PageMessage.Link(await s.WaitForAsync("openLink")).Href);
        await s.Run(Links.FollowScript(Markup.Id(link)));
        Assert.Equal(1, PageMessage.Page(await s.WaitForAsync("page")).Index);

        await s.Run("window.allelin.save()");
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved", "saveFailed")));
        await s.OpenAsync(s.Url, "markups");
        await s.Click(0.35, 0.69);
        Assert.True(JsonNode.DeepEquals(link, Links.SelectionOf(await s.WaitForAsync("linkSelection"))));
        await s.Run(Links.RemoveScript());
        Assert.Null(Links.SelectionOf(await s.WaitForAsync("linkSelection")));
    });

    [Fact]
    public Task SheetReferencesLinkToTheSheetsAndFilesTheyName() => WithRooms(async s =>
    {
        var args = AutoLink.Args(new Dictionary<string, string> { ["S-201"] = "S-201.pdf" });
        const string body = "if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.autoLink({ external: external }));";
        Assert.Equal(new AutoLinkResult(4, 2, 2), AutoLinkResult.Parse((await s.PageAsync(body, args)).Value));
        // Again, the links it made are made anew, not added to.
        Assert.Equal(new AutoLinkResult(4, 2, 2), AutoLinkResult.Parse((await s.PageAsync(body, args)).Value));
        // "SEE A-102" on the first sheet names where it goes, and Ctrl-click goes there.
        await s.Run("""
            (() => { const c = document.getElementById('sheet').getBoundingClientRect();
              document.getElementById('marks').dispatchEvent(new PointerEvent('pointermove', { clientX: c.left + c.width * 176 / 1224, clientY: c.top + c.height * (792 - 473) / 792, bubbles: true })); })()
            """);
        Assert.Equal("Link to A-102", Links.HoverText(PageMessage.Str(await s.WaitForAsync("linkHover"), "text")));
        await s.Click(176 / 1224.0, (792 - 473) / 792.0, ", ctrlKey: true");
        Assert.Equal(1, PageMessage.Page(await s.WaitForAsync("page")).Index);
    });

    [Fact]
    public Task TheTitleBlockNamesTheSheetsAndMakesTheirBookmarks() => WithRooms(async s =>
    {
        var pick = s.PageAsync("return await window.allelin.regionLabels.pick(o);", TitleBlockLabels.PickArgs(null));
        // The sheet number's box, then the title's.
        await s.Drag(0.73, 0.88, 0.95, 0.93);
        await s.Drag(0.73, 0.82, 0.95, 0.87);
        var regions = TitleBlockLabels.PickedRegions((await pick).Value)!;
        var read = await s.PageAsync("if (window.allelin.ensureLabels) await window.allelin.ensureLabels(); return JSON.parse(await window.allelin.regionLabels.read(o));",
            TitleBlockLabels.ReadArgs(regions, ""));
        var block = TitleBlockLabels.ParseRead(read.Value);
        Assert.Equal([new TitleBlockRow(0, "A-101", "FIRST FLOOR PLAN"), new TitleBlockRow(1, "A-102", "SECOND FLOOR PLAN")], block.Rows);
        Assert.Equal((2, 0), (block.Count, block.Bookmarks));
        var preview = TitleBlockLabels.ParsePreview((await s.PageAsync("return JSON.parse(window.allelin.regionLabels.preview(o));",
            TitleBlockLabels.PreviewArgs(block.Rows, LabelFormat.Title))).Value);
        Assert.Equal(["FIRST FLOOR PLAN", "SECOND FLOOR PLAN"], preview.Rows.Select(r => r.Label));

        var choice = new TitleBlockChoice(block.Rows, LabelFormat.NumberTitle, true, true, false, "");
        var done = await s.PageAsync("return JSON.parse(await window.allelin.regionLabels.apply(o));", TitleBlockLabels.ApplyArgs(choice));
        Assert.Equal(new TitleBlockOutcome(2, 0, 0, 2, 0), TitleBlockLabels.ParseOutcome(done.Value));
        Assert.Equal("A-102 SECOND FLOOR PLAN", (await s.ModelAsync()).LabelFor(1));
        var outline = await s.PageAsync("return JSON.parse(await window.allelin.outline()).map((b) => b.title);", []);
        Assert.Equal(["A-101 - FIRST FLOOR PLAN", "A-102 - SECOND FLOOR PLAN"], outline.Value.EnumerateArray().Select(t => t.GetString()));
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
            Text(500, 355, 14, "CORRIDOR") + Text(140, 470, 10, $"SEE {other} FOR FINISHES") + Text(760, 460, 10, "3/S-201") + Text(140, 440, 10, "SEE E-501") +
            Text(960, 62, 20, number) + Text(960, 112, 14, title);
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
        return TestPdf.Write(objects);
    }

    /// <summary>The page with the rooms' drawing open, in a folder of its own.</summary>
    private static Task WithRooms(Func<ViewerDoc, Task> work) => ViewerDoc.With(Rooms(), work, "markups", "rooms.pdf", large: true);
}
