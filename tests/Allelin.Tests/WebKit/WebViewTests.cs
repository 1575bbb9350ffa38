/*
 * These tests drive a real WebKitGTK web view on the shared GTK thread through Gui.Run. Each
 * builds a Page and loads ResourceScheme.ViewerUrl, then waits for the page's first posted message
 * before running script, so the script only runs once the viewer has loaded. Replies the page
 * posts to the "allelin" handler come back as JSON text through Page.NextAsync, which waits up to
 * 30 seconds.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using WebKit;
using Xunit;

namespace Allelin.Tests.WebKitTests;

/// <summary>The Linux program's web view jobs on the real WebKitGTK 6.0, under a display.</summary>
public class WebViewTests
{
    [Fact]
    public Task SchemeServesThePageAndAnswers404ForAnUnknownPath() => Gui.Run(async () =>
    {
        using var page = new Page();
        page.Web.LoadUri(ResourceScheme.ViewerUrl);
        // The viewer's first message holds "ready". Receiving it shows the scheme served the page.
        Assert.Contains("\"ready\"", await page.NextAsync());

        // The fetch result comes back through the message handler, not as the evaluation's value.
        // The trailing 0 makes the script's completion value a plain number instead of the
        // promise.
        await page.Web.EvaluateJavascriptAsync("""
            fetch("allelin-res://app/missing.js").then(async r =>
                window.webkit.messageHandlers.allelin.postMessage({ status: r.status,
                    cors: r.headers.get("Access-Control-Allow-Origin"), body: await r.text() })); 0
            """);
        using var answer = JsonDocument.Parse(await page.NextAsync());
        Assert.Equal(404, answer.RootElement.GetProperty("status").GetInt32());
        // Even an unknown path is answered with the wildcard CORS header and an empty body.
        Assert.Equal("*", answer.RootElement.GetProperty("cors").GetString());
        Assert.Equal("", answer.RootElement.GetProperty("body").GetString());
    });

    [Fact]
    public Task PostedMessageReachesTheHandlerAsJson() => Gui.Run(async () =>
    {
        using var page = new Page();
        page.Web.LoadUri(ResourceScheme.ViewerUrl);
        // The "ready" message is read and dropped only to wait for the load.
        await page.NextAsync();

        await page.Web.EvaluateJavascriptAsync("""
            window.webkit.messageHandlers.allelin.postMessage({ type: "ready", text: "Grüße", n: [1, 2.5] }); 0
            """);
        var json = await page.NextAsync();
        // DeepEquals compares structure, so key order and spacing in ToJson's output don't matter.
        // Non-ASCII text and the fractional 2.5 must survive unchanged.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"type":"ready","text":"Grüße","n":[1,2.5]}"""),
            JsonNode.Parse(json)), json);
    });

    [Fact]
    public Task EvaluateReturnsAStringAndRaisesForAScriptError() => Gui.Run(async () =>
    {
        using var page = new Page();
        page.Web.LoadUri(ResourceScheme.ViewerUrl);
        await page.NextAsync();

        var title = await page.Web.EvaluateJavascriptAsync("document.title + '!'");
        Assert.True(title.IsString());
        Assert.Equal("Allelin PDF!", title.ToString());
        // A number result such as 2 is not a string, so IsString tells the two kinds apart.
        Assert.False((await page.Web.EvaluateJavascriptAsync("1 + 1")).IsString());
        // A thrown script error surfaces as a GLib.GException whose message carries the error's
        // text.
        var error = await Assert.ThrowsAsync<GLib.GException>(() => page.Web.EvaluateJavascriptAsync("throw new Error('boom')"));
        Assert.Contains("boom", error.Message);
    });

    [Fact]
    public Task NavigationPolicyRefusesAnyOtherAddress() => Gui.Run(async () =>
    {
        // Holds the first address outside the viewer that the policy handler sees; TrySetResult
        // ignores later ones.
        var decided = new TaskCompletionSource<string>();
        using var page = new Page(web => web.OnDecidePolicy += (_, e) =>
        {
            // The real decision is MainWindow.DecidePolicy's; the handler only watches and returns
            // its result.
            var used = MainWindow.DecidePolicy(e.Decision, e.DecisionType);
            if (e.Decision is NavigationPolicyDecision nav && nav.GetNavigationAction().GetRequest().GetUri() is { } uri
                && !uri.StartsWith(ResourceScheme.ViewerUrl, StringComparison.Ordinal))
                decided.TrySetResult(uri);
            return used;
        });
        page.Web.LoadUri(ResourceScheme.ViewerUrl);
        await page.NextAsync();

        page.Web.LoadUri("allelin-res://app/other.html");
        Assert.Equal("allelin-res://app/other.html", await decided.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        // The pause gives a navigation time to land before the test checks that the page is still
        // at the viewer URL.
        await Task.Delay(500);
        Assert.Equal(ResourceScheme.ViewerUrl, (await page.Web.EvaluateJavascriptAsync("location.href")).ToString());
    });
}
