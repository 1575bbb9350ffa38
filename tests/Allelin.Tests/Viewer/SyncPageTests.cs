/*
 * Runs sync, presence, share links and shared project tools between viewer windows joined to a
 * SyncServer started in the test's own process, with its data kept in a temporary folder.
 * JoinAsync builds each window as the Sync menu does. It redeems the invite, picks the one
 * project, makes sure of the document at "Level 1/A-101.pdf", connects, and waits for a live
 * status. The first window to join uploads the document and later ones find it there, so the
 * expected "uploaded" or "exists" depends on the join order. Each test runs on the GTK thread
 * through Gui.Run, and the windows and the server's app are disposed by using.
 */
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Stubs;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Sync and share links through the viewer page in the Linux program's web view, against
/// the sync stand-in (stubs/Sync) started in-process: every call built by SyncScripts and
/// ShareLinkPage, as the window sends them, and every answer read by the program's own parsers.</summary>
public class SyncPageTests
{
    [Fact]
    public Task TwoWindowsJoinedToOneProjectSeeEachOthersMarkupAndPresence() => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-sync-");
        var server = new SyncServer(Path.Combine(folder.FullName, "server"));
        await using var app = server.App;
        // Ana joins first and uploads the document, so Bo finds that it already exists.
        using var ana = await JoinAsync(server, "Ana Ruiz", "L-ANA", "uploaded");
        using var bo = await JoinAsync(server, "Bo Lind", "L-BO", "exists");

        var markup = new JsonObject
        {
            ["id"] = "5a1e0000000000000000000000000001", ["type"] = "rect", ["page"] = 0, ["author"] = "Ana Ruiz",
            ["style"] = new JsonObject { ["color"] = "#ff0000", ["width"] = 2 },
            ["geometry"] = new JsonObject { ["rect"] = new JsonArray(100, 100, 300, 200) },
        };
        // Ana puts the markup and then selects it; Bo should see both the edit and the selection.
        await ana.Run(Js.Statement("applyEdits", new JsonArray(new JsonObject { ["op"] = "put", ["markup"] = markup })));
        await ana.Run(Js.Statement("model.select", new JsonArray("5a1e0000000000000000000000000001")));

        // Bo's model takes Ana's markup, and Bo sees Ana in the document with it selected.
        await bo.NextAsync(m => PageMessage.Type(m) == "markups" && PageMessage.Str(m, "reason") == "edit");
        // NextAsync keeps messages passed over in the backlog, so the presence message asked for
        // next is not lost while waiting for the edit.
        var model = await bo.ModelAsync();
        Assert.Equal("#ff0000", Markup.Style(model.Find("5a1e0000000000000000000000000001")!)["color"]!.GetValue<string>());
        // The wait is for a presence message with exactly one selection dot; earlier presence
        // messages may not yet have Ana's selection.
        var seen = await bo.NextAsync(m => PageMessage.Type(m) == "presence" && Presence.Dots(Presence.Parse(m)).Count == 1);
        var people = Presence.Parse(seen);
        Assert.Equal(("L-ANA", "Ana Ruiz", 0), (people[0].Client, people[0].Name, people[0].Page));
        // The dots are keyed by markup id, so Ana's selection shows on the markup she put.
        Assert.Contains("5a1e0000000000000000000000000001", Presence.Dots(people).Keys);
        folder.Delete(true);
    });

    [Fact]
    public Task AShareLinkIsMadeListedAndTurnedOff() => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-share-");
        var server = new SyncServer(Path.Combine(folder.FullName, "server"));
        await using var app = server.App;
        using var ana = await JoinAsync(server, "Ana Ruiz", "L-ANA", "uploaded");
        using var http = new HttpClient();

        var status = ShareStatus.Parse((await ana.CallAsync(ShareLinkPage.StatusBody, new JsonObject())).Value);
        Assert.Equal((true, "Sheet 1"), (status.Available, status.SheetLabel));
        // The created address serves a PDF, so its first five characters are "%PDF-".
        var made = await ana.CallAsync(ShareLinkPage.CreateBody, ShareLinkPage.CreateArgs(new ShareLinkOptions(false, true, false, 1)));
        var url = ShareLinkPage.CreatedUrl(made.Value);
        Assert.Equal("%PDF-", (await http.GetStringAsync(url))[..5]);
        var links = ShareLinkItem.ParseList((await ana.CallAsync(ShareLinkPage.ListBody, new JsonObject())).Value);
        Assert.Equal((url, "Whole document", true), (links[0].Url, links[0].Title, links[0].Live));
        // The receipt counts the GET just made, hence "opened 1 time".
        Assert.Contains("opened 1 time", links[0].Receipt);

        // Revoking by the listed id leaves the link listed as revoked, and its address then
        // answers 410 Gone.
        await ana.CallAsync(ShareLinkPage.RevokeBody, ShareLinkPage.RevokeArgs(links[0].Id));
        links = ShareLinkItem.ParseList((await ana.CallAsync(ShareLinkPage.ListBody, new JsonObject())).Value);
        Assert.Equal("revoked", links.Single().State);
        Assert.Equal(System.Net.HttpStatusCode.Gone, (await http.GetAsync(url)).StatusCode);
        folder.Delete(true);
    });

    [Fact]
    public Task ToolsSharedWithTheProjectReachItsOtherMembersAndAreRemoved() => Gui.Run(async () =>
    {
        var folder = Directory.CreateTempSubdirectory("allelin-tools-");
        var server = new SyncServer(Path.Combine(folder.FullName, "server"));
        await using var app = server.App;
        using var ana = await JoinAsync(server, "Ana Ruiz", "L-ANA", "uploaded");
        var door = new JsonObject { ["name"] = "Fire door", ["type"] = "rect", ["set"] = "Life Safety", ["style"] = new JsonObject { ["stroke"] = "#FF0000" } };
        // The tool is shared through the page call. The projectTools message that follows names
        // the server without its trailing slash and labels the tool with its name and set.
        await ana.CallAsync("return await window.allelin.projectTools.share(arg)", ProjectTools.ShareArgs([door]));
        var shared = ProjectTools.Parse(await ana.NextAsync(m => PageMessage.Type(m) == "projectTools" && ProjectTools.Parse(m).Shown));
        Assert.Equal((server.Url.TrimEnd('/'), "Fire door (Life Safety)"), (shared.Server, ProjectTools.Label(shared.Tools.Single())));

        // Bo's window hears the project's tools when it connects, and removing one leaves none.
        using var bo = await JoinAsync(server, "Bo Lind", "L-BO", "exists");
        // Bo joins after the share and still gets the tool when his window connects, with its
        // style intact.
        var seen = ProjectTools.Parse(await bo.NextAsync(m => PageMessage.Type(m) == "projectTools" && ProjectTools.Parse(m).Shown));
        Assert.Equal("#FF0000", seen.Tools.Single().Style!["stroke"]!.GetValue<string>());
        await bo.CallAsync("return await window.allelin.projectTools.remove(arg)", ProjectTools.RemoveArgs(seen.Tools[0]));
        // The wait is for a projectTools message that names a server, and it must list no tools
        // after the removal.
        Assert.Empty(ProjectTools.Parse(await bo.NextAsync(m => PageMessage.Type(m) == "projectTools" && PageMessage.Str(m, "server").Length > 0)).Tools);
        folder.Delete(true);
    });

    /// <summary>A window of the program: the page with a drawing open, joined to the stand-in and
    /// connected to the project's document as the Sync menu does it.</summary>
    private static async Task<ViewerDoc> JoinAsync(SyncServer server, string name, string client, string ensured)
    {
        var window = await ViewerDoc.OpenAsync(TestPdf.Drawing(2), "A-101.pdf");
        // Redeeming the invite as this name answers the token used by every later call.
        var redeemed = await window.CallAsync(SyncScripts.RedeemBody, SyncScripts.RedeemArgs(server.Url, server.InviteCode, name, "", null));
        var (token, _) = SyncMessages.Redeemed(redeemed.Value);
        // The in-process server is expected to hold exactly one project, and Single throws
        // otherwise.
        var projects = SyncMessages.Projects((await window.CallAsync(SyncScripts.ProjectsBody, SyncScripts.ProjectsArgs(server.Url, token))).Value);
        var link = new SyncLink { Server = server.Url, Project = projects.Single().Id, Path = "Level 1/A-101.pdf" };
        // Ensuring the document answers whether it was uploaded or already there, which the caller
        // passes in as ensured.
        var ensure = await window.CallAsync(SyncScripts.EnsureDocumentBody, SyncScripts.EnsureDocumentArgs(server.Url, token, link.Project, link.Path));
        Assert.Equal(ensured, ensure.Value.GetString());
        // Connect takes the client id, which Bo's presence later reports for Ana, and the window
        // is handed back only once sync reports "live".
        await window.Run(SyncScripts.Connect(link, token!, client));
        await window.NextAsync(m => PageMessage.Type(m) == "syncStatus" && SyncMessages.Status(m).State == "live");
        return window;
    }
}
