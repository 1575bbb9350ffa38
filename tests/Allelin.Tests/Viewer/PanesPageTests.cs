using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>Split View's two panes of one drawing, each the viewer page in the Linux program's web
/// view, kept in step as the window keeps them: pane 2 set up with SplitScripts.SecondReady and
/// seeded from the primary, each pane's messages taken by SplitMessages.Route, its edits relayed
/// through the MirrorBook and SplitScripts.Receive, its view through SplitScripts.Follow, and a view
/// carried with PaneScripts.ShowView.</summary>
public class PanesPageTests
{
    [Fact]
    public Task TwoPanesOfADrawingShowEachOthersMarkupsAndFollowEachOthersView() => Gui.Run(async () =>
    {
        var split = new SplitState();
        split.Open(SplitOrientation.Vertical);
        var calls = new PageCalls();
        using var one = await Pane.OpenAsync(split, calls);
        using var two = await Pane.OpenAsync(split, calls, one);
        (one.Other, two.Other) = (two, one);

        await two.Doc.Run(SplitScripts.SecondReady(false, true, "Ana Ruiz", true, new JsonObject(), false,
            Js.Arg(Measure.Presets[2].ToScale(16).ToJson()), 0, "ft", false, Standards.PageCall()));
        await one.Doc.Run(Js.Statement("applyEdits", new JsonArray(Put("a1", 100))));
        var data = (await one.CallAsync("window.allelin.viewsync.setRole({ pane: 1, role: 'primary', mirror: true }); return window.allelin.viewsync.seedData()", new JsonObject())).GetString()!;
        Assert.Equal(0L, SplitScripts.SeedCoverage(data)!.Value.Item2);
        Assert.Equal(1, (await two.CallAsync("return window.allelin.viewsync.seed(data)", SplitScripts.SeedArgs(data))).GetInt32());
        (split.SecondReady, split.Seeded) = (true, true);

        // A markup drawn in one pane shows in the other, and pane 2's change of it comes back.
        await one.Doc.Run(Js.Statement("applyEdits", new JsonArray(Put("b2", 300))));
        await two.WaitAsync(async () => (await two.Doc.ModelAsync()).Find("b2") != null);
        await two.Doc.Run(Js.Statement("model.remove", "a1"));
        await one.WaitAsync(async () => (await one.Doc.ModelAsync()).Find("a1") == null);
        Assert.Equal(["b2"], (await one.Doc.ModelAsync()).Markups.Select(Markup.Id));

        // With the views synced, pane 2 keeps pane 1's zoom and place, the nudge apart.
        split.Nudge(20, 0, 1);
        foreach (var pane in new[] { one, two }) await pane.Doc.Run(SplitScripts.SetViewSync(split.Sync, split.SyncSheets));
        await one.Doc.Run("window.allelin.zoomTo(2); document.getElementById('view').scrollTo(300, 200)");
        await two.WaitAsync(async () => await two.ViewAsync() is { } v && v["zoom"]!.GetValue<double>() == 2
            && Math.Abs(v["x"]!.GetValue<double>() - (await one.ViewAsync())!["x"]!.GetValue<double>() - split.OffsetX) < 0.5);

        // A view carried to another pane puts it on that sheet, at that zoom and place.
        foreach (var pane in new[] { one, two }) await pane.Doc.Run(SplitScripts.SetViewSync(false, false));
        await two.Doc.Run(SplitScripts.GoTo(2));
        await two.WaitAsync(async () => (await two.ViewAsync())?["page"]?.GetValue<int>() == 2);
        var carried = (await two.ViewAsync())!.ToJsonString();
        await one.Doc.Run(PaneScripts.ShowView(carried));
        await one.WaitAsync(async () => (await one.ViewAsync())!.ToJsonString() == carried);
    });

    private static JsonObject Put(string id, int x) => new()
    {
        ["op"] = "put",
        ["markup"] = new JsonObject
        {
            ["id"] = id, ["type"] = "rect", ["page"] = 0, ["style"] = new JsonObject { ["stroke"] = "#E00000", ["width"] = 2 },
            ["geometry"] = new JsonObject { ["rect"] = new JsonArray(x, 100, x + 100, 200) },
        },
    };

    /// <summary>A pane of the window: its page, with every message taken as the window takes it
    /// while Split View is open (edits and views relayed to the other pane, answers to calls
    /// completed).</summary>
    private sealed class Pane : IDisposable
    {
        public readonly ViewerDoc Doc = new();
        public Pane? Other;
        private readonly SplitState _split;
        private readonly PageCalls _calls;
        private readonly bool _second;
        private bool _ready, _shown, _gone;

        private Pane(SplitState split, PageCalls calls, bool second)
        {
            (_split, _calls, _second) = (split, calls, second);
            Pump();
        }

        /// <summary>A pane with a three-sheet drawing open; the second pane opens the first's.</summary>
        public static async Task<Pane> OpenAsync(SplitState split, PageCalls calls, Pane? first = null)
        {
            var pane = new Pane(split, calls, first != null);
            pane.Doc.Path = first?.Doc.Path ?? pane.Doc.Write("drawing.pdf", TestPdf.Drawing(3));
            pane.Doc.Page.Web.LoadUri(ResourceScheme.ViewerUrl);
            await pane.WaitAsync(() => Task.FromResult(pane._ready));
            await pane.Doc.Run(Js.Statement("open", pane.Doc.Serve(pane.Doc.Path)));
            await pane.WaitAsync(() => Task.FromResult(pane._shown));
            return pane;
        }

        private async void Pump()
        {
            while (!_gone)
            {
                try { Take(JsonDocument.Parse(await Doc.Page.NextAsync()).RootElement); }
                catch (OperationCanceledException) { }
            }
        }

        private void Take(JsonElement m)
        {
            var type = PageMessage.Type(m);
            (_ready, _shown) = (_ready || type == "ready", _shown || type == "page");
            var route = SplitMessages.Route(type, PageMessage.Str(m, "reason"), PageMessage.Bool(m, "dirty"), _second, _split, shared: false);
            if (route.Action == SplitAction.RelayMirror)
            {
                var (from, seq) = (PageMessage.Int(m, "from"), (long)PageMessage.Int(m, "seq"));
                if (!_split.Book.Accept(from, seq)) return;
                var meta = m.TryGetProperty("meta", out var me) ? me.GetRawText() : null;
                _ = Other!.Doc.Run(SplitScripts.Receive(m.GetProperty("ops").GetRawText(),
                    _second ? _split.Book.RelayFrom(from) : from, seq, meta, m.GetProperty("layout").GetInt64()));
            }
            else if (route.Action == SplitAction.RelayView && _split.Sync && _split.Seeded)
                _ = Other!.Doc.Run(SplitScripts.Follow(SplitScripts.ViewOf(JsonNode.Parse(m.GetRawText())!.AsObject()),
                    _split.OffsetX, _split.OffsetY, _second));
            else if (!route.Swallow && type == "shellAsync") _calls.Complete(m);
        }

        /// <summary>A call as PageAsyncOn makes it, answered through the window's PageCalls.</summary>
        public async Task<JsonElement> CallAsync(string body, JsonObject args)
        {
            var (id, answer) = _calls.Begin();
            await Doc.Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, SyncScripts.WebKitPost));
            await WaitAsync(() => Task.FromResult(answer.IsCompleted));
            var result = await answer;
            Assert.True(result.Ok, result.Error);
            return result.Value;
        }

        public async Task<JsonNode?> ViewAsync() => JsonNode.Parse(await Doc.Text("JSON.stringify(window.allelin.viewsync.current())"));

        /// <summary>Until the condition holds; ten seconds at most.</summary>
        public async Task WaitAsync(Func<Task<bool>> condition)
        {
            for (var i = 0; !await condition(); i++)
            {
                Assert.True(i < 200, "the panes didn't come to it");
                await Task.Delay(50);
            }
        }

        public void Dispose()
        {
            _gone = true;
            Doc.Dispose();
        }
    }
}
