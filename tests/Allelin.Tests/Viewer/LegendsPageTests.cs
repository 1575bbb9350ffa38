/*
 * Checks legends, the revision schedule, flattening and exported copies on a viewer page that
 * holds a one-sheet drawing. Each test runs inside WithSheet. It puts markups in through
 * applyEdits, makes the page calls the windows make, then reads the model, the posted messages or
 * the pdf.js text back. ReopenAsync saves before it reopens, so any assertion that follows it
 * reads what came back from the file, not what the page still held.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Legends, the revision schedule, flattening and the exported copies through the viewer
/// page in the Linux program's web view, called as the windows call the page and read by their
/// own readers.</summary>
public class LegendsPageTests
{
    [Fact]
    public Task ALegendCountsTheSheetsMarkupsFollowsThemAndOnceFrozenWaitsForRefresh() => WithSheet(async sheet =>
    {
        // Two door boxes and one window box give the rows expected below, since the rows are
        // counted by subject: Door 2, Window 1.
        await PutAsync(sheet, Box("a1", "Door"), Box("a2", "Door"), Box("a3", "Window"));
        // The legend goes in after the markups exist, with the default settings turned into the
        // options the page takes.
        await sheet.Run(Js.Statement("insertLegend", LegendSettings.Default.ToOptions()));
        var legend = await LegendAsync(sheet);
        var def = Legends.Definition(legend)!;
        // A new legend starts live, with group and scope at zero. CanRefresh reports false while
        // it follows the sheet by itself.
        Assert.Equal(("Legend", "Legend", 0, 0, true, false), (Legends.InspectorTitle(legend), Legends.TitleOf(def), Legends.GroupOf(def), Legends.ScopeOf(def),
            Legends.IsLive(def), Legends.CanRefresh(def, true)));
        Assert.Equal("Door 2, Window 1", Rows(def));

        // A fourth markup added after the legend exists shows the live legend recounting: Window
        // goes from 1 to 2 with no refresh call.
        await PutAsync(sheet, Box("a4", "Window"));
        // The legend is read from the model again because the object read earlier does not change
        // with the page.
        legend = await LegendAsync(sheet);
        Assert.Equal("Door 2, Window 2", Rows(Legends.Definition(legend)!));
        // Frozen, as the inspector's Live box writes it: a deletion waits for Refresh.
        Legends.Edit(legend, Legends.LivePatch(false));
        // The frozen legend is put back through applyEdits before the deletion, so the page
        // already holds it frozen when a1 goes.
        await sheet.Run(Js.Statement("applyEdits", new JsonArray(Markup.Put(legend, DateTimeOffset.UtcNow))));
        // Deleting a1, one of the two doors, is the change a frozen legend must not pick up on its
        // own.
        await sheet.Run(Js.Statement("applyEdits", new JsonArray(new JsonObject { ["op"] = "delete", ["id"] = "a1" })));
        def = Legends.Definition(await LegendAsync(sheet))!;
        // While frozen, the rows still read Door 2 and CanRefresh now turns true.
        Assert.Equal(("Door 2, Window 2", true), (Rows(def), Legends.CanRefresh(def, true)));
        // A refreshLegend call with the legend's id recounts once: Door drops to 1 and Window
        // stays at 2.
        await sheet.Run(Js.Statement("refreshLegend", Markup.Id(legend)));
        Assert.Equal("Door 1, Window 2", Rows(Legends.Definition(await LegendAsync(sheet))!));

        // After save and reopen, the refreshed counts are what the file gives back.
        await ReopenAsync(sheet);
        Assert.Equal("Door 1, Window 2", Rows(Legends.Definition(await LegendAsync(sheet))!));
    });

    [Fact]
    public Task TheRevisionScheduleListsTheRevisionsAndFollowsThem() => WithSheet(async sheet =>
    {
        // One revision is added before the schedule is inserted and one after, so the rows show
        // that the schedule takes in existing revisions and also follows new ones.
        await sheet.Run(Revisions.Run("addRevision", Revisions.Entry("", "2024-01-05", "Issued for permit")));
        await sheet.Run("window.allelin.insertRevisionSchedule({})");
        await sheet.Run(Revisions.Run("addRevision", Revisions.Entry("", "2024-03-12", "Bulletin 1")));
        var schedule = await LegendAsync(sheet);
        var def = Legends.Definition(schedule)!;
        // The schedule is a legend markup, so LegendAsync finds it, but its inspector title and
        // IsRevisionSchedule set it apart; CanRefresh reads true for it.
        Assert.Equal(("Revision Schedule", true, true), (Legends.InspectorTitle(schedule), Legends.IsRevisionSchedule(def), Legends.CanRefresh(def, true)));
        Assert.Equal("1 2024-01-05 Issued for permit, 2 2024-03-12 Bulletin 1",
            string.Join(", ", def["rows"]!.AsArray().Select(r => $"{r!["number"]} {r["date"]} {r["description"]}")));
    });

    [Fact]
    public Task FlattenedMarkupsBecomeTheSheetsDrawingAndUnflattenBringsThemBackAfterSave() => WithSheet(async sheet =>
    {
        await PutAsync(sheet, Note("a1", "FLATTENED NOTE"), Box("a2", "Door"));
        // Only a1 is passed, so the box a2 stays a markup while the note goes into the drawing.
        await sheet.Run("window.allelin.flatten(" + Js.Arg(new JsonArray("a1")) + ")");
        // The page posts a pages message whose reason and InPlace flag tell the window the open
        // document was rewritten.
        var flat = PageOps.Parse(await sheet.WaitForAsync("pages"));
        Assert.Equal(("flatten", true), (flat.Reason, flat.InPlace));
        Assert.Equal("a2", string.Join(",", (await sheet.ModelAsync()).Markups.Select(Markup.Id)));
        // pdf.js numbers sheets from 1, so this is the only sheet; the note's words now come from
        // its content.
        Assert.Contains("FLATTENED NOTE", await TextAsync(sheet, 1));

        await ReopenAsync(sheet);
        // Unflatten runs after save and reopen, so the note has to come back from the saved file.
        await sheet.Run("window.allelin.unflatten()");
        Assert.Equal("unflatten", PageOps.Parse(await sheet.WaitForAsync("pages")).Reason);
        // a1 returns as a text markup with its contents, and its words are gone from the sheet's
        // text.
        var back = (await sheet.ModelAsync()).Find("a1")!;
        Assert.Equal(("text", "FLATTENED NOTE"), (Markup.Type(back), Markup.Text(back, "contents")));
        Assert.DoesNotContain("FLATTENED NOTE", await TextAsync(sheet, 1));
    });

    [Fact]
    public Task TheFlattenedCopyAndTheSummaryAreWrittenWhereTheWindowSaid() => WithSheet(async sheet =>
    {
        await PutAsync(sheet, Note("a1", "FLATTENED NOTE"), Box("a2", "Door"));
        var flattened = Path.Combine(sheet.Folder.FullName, "copy flattened.pdf");
        var summary = Path.Combine(sheet.Folder.FullName, "copy summary.pdf");
        foreach (var (fn, path) in new[] { ("exportFlattened", flattened), ("exportSummary", summary) })
        {
            // The target is set before each copy script, so each export writes to the path the
            // loop gives it.
            DocumentScheme.SetExportTarget(sheet.Url, path, false);
            await sheet.Run(ShellScripts.Copy(fn));
            var exported = await sheet.WaitForAsync("exported");
            // The exported message must name the kind matching the function and report a byte
            // count equal to the length of the written file.
            Assert.Equal((fn == "exportFlattened" ? "flattened" : "summary", (int)new FileInfo(path).Length),
                (PageMessage.Str(exported, "kind"), PageMessage.Int(exported, "bytes")));
        }

        // The flattened copy opens with no markups, and the note's words are in its drawing.
        await sheet.OpenAsync(sheet.Serve(flattened), "markups");
        Assert.Empty((await sheet.ModelAsync()).Markups);
        Assert.Contains("FLATTENED NOTE", await TextAsync(sheet, 1));
        // The summary copy keeps both markups and adds a second sheet. Its text starts with the
        // title, counts 2 markups on Sheet 1 and lists the note before the door.
        await sheet.OpenAsync(sheet.Serve(summary), "markups");
        Assert.Equal("a1,a2", string.Join(",", (await sheet.ModelAsync()).Markups.Select(Markup.Id)));
        Assert.Matches("^Markups Summary.*Sheet 1: 2 markups.*Note.*FLATTENED NOTE.*Door", await TextAsync(sheet, 2));
    });

    /// <summary>
    /// Joins each row as name and count, e.g. "Door 2, Window 1", so one string comparison checks
    /// both the order and the counts.
    /// </summary>
    private static string Rows(JsonObject definition) =>
        string.Join(", ", definition["rows"]!.AsArray().Select(r => $"{r!["name"]} {r["count"]}"));

    /// <summary>
    /// Builds a full markup on sheet index 0 with a fixed author, fixed times and a fixed style.
    /// Only id, type, subject, geometry and contents vary.
    /// </summary>
    private static JsonObject Made(string id, string type, string subject, JsonObject geometry, string contents = "") => new()
    {
        ["id"] = id, ["type"] = type, ["page"] = 0, ["subject"] = subject, ["author"] = "Ann", ["created"] = "2026-01-05T10:00:00.000Z",
        ["modified"] = "2026-01-05T10:00:00.000Z", ["layer"] = "", ["group"] = "", ["locked"] = false, ["contents"] = contents,
        ["style"] = new JsonObject { ["stroke"] = "#0000FF", ["color"] = "#000000", ["fontSize"] = 12 }, ["geometry"] = geometry,
    };

    /// <summary>
    /// Boxes differ only in id and subject; they all share one rect.
    /// </summary>
    private static JsonObject Box(string id, string subject) => Made(id, "rect", subject, new() { ["rect"] = new JsonArray(300, 300, 400, 360) });

    private static JsonObject Note(string id, string text) => Made(id, "text", "Note", new() { ["rect"] = new JsonArray(100, 500, 300, 560) }, text);

    /// <summary>
    /// All the markups go in one applyEdits call, each wrapped by Markup.Put with the current time.
    /// </summary>
    private static Task PutAsync(ViewerDoc s, params JsonObject[] markups) =>
        s.Run(Js.Statement("applyEdits", new JsonArray(markups.Select(m => (JsonNode)Markup.Put(m, DateTimeOffset.UtcNow)).ToArray())));

    /// <summary>
    /// Single fails the test if the model holds no legend or more than one.
    /// </summary>
    private static async Task<JsonObject> LegendAsync(ViewerDoc s) => (await s.ModelAsync()).Markups.Single(m => Markup.Type(m) == "legend");

    /// <summary>The words pdf.js reads on a sheet of the open document.</summary>
    private static async Task<string> TextAsync(ViewerDoc s, int sheet) => (await s.ValueAsync(
        "return (await (await window.allelin.state.doc.getPage(i)).getTextContent()).items.map(t => t.str).join(' ');",
        new JsonObject { ["i"] = sheet })).GetString()!;

    /// <summary>Saves, and opens the file again.</summary>
    private static async Task ReopenAsync(ViewerDoc s)
    {
        await s.Run("window.allelin.save()");
        // The saved message is awaited and checked before reopening, so the reopen reads the
        // written file.
        Assert.Equal("saved", PageMessage.Type(await s.WaitForAsync("saved")));
        await s.OpenAsync(s.Url, "markups");
    }

    /// <summary>The page with a one-sheet drawing open.</summary>
    private static Task WithSheet(Func<ViewerDoc, Task> work) => ViewerDoc.With(TestPdf.Drawing(1), work, "markups");
}
