using System.Text.Json;
using System.Text.Json.Nodes;
using Allelin.Tests.WebKitTests;
using Xunit;

namespace Allelin.Tests.Viewer;

/// <summary>The viewer page in the Linux program's web view, served by ResourceScheme, with a document
/// of its own (in a folder of its own) open through DocumentScheme; called and read as the window
/// calls and reads it.</summary>
internal sealed class ViewerDoc : IDisposable
{
    /// <summary>Pointer work at places given as shares of the sheet's width and height:
    /// <c>at(type, [x, y], extra)</c> (answers the client point), <c>drag(...points)</c>, <c>enter()</c>.</summary>
    public const string Pointer = """
        window.at = (type, [x, y], extra) => {
          const box = document.getElementById('sheet').getBoundingClientRect();
          const init = { clientX: Math.round(box.left + x * box.width), clientY: Math.round(box.top + y * box.height), pointerId: 1, pointerType: 'mouse',
            isPrimary: true, button: type === 'contextmenu' ? 2 : 0, buttons: type === 'pointerup' ? 0 : 1, bubbles: true, cancelable: true, ...extra };
          document.getElementById('marks').dispatchEvent(type === 'contextmenu' ? new MouseEvent(type, init) : new PointerEvent(type, init));
          return [init.clientX, init.clientY];
        };
        window.drag = (...points) => { at('pointerdown', points[0]); points.slice(1).forEach(p => at('pointermove', p)); at('pointerup', points[points.length - 1]); };
        window.enter = () => document.body.dispatchEvent(new KeyboardEvent('keydown', { key: 'Enter', bubbles: true }));
        """;

    public readonly Page Page = new();
    public readonly DirectoryInfo Folder = Directory.CreateTempSubdirectory("allelin-viewer-");
    public string Path = "", Url = "";
    private readonly List<string> _served = [];
    private readonly List<JsonElement> _backlog = [];

    /// <summary>The page loaded, with these bytes written as a file of this name and served, not yet open.</summary>
    public static async Task<ViewerDoc> LoadAsync(byte[] bytes, string name = "drawing.pdf", bool large = false)
    {
        var doc = new ViewerDoc();
        if (large) doc.Page.Web.SetSizeRequest(1200, 800);
        doc.Path = doc.Write(name, bytes);
        doc.Url = doc.Serve(doc.Path);
        doc.Page.Web.LoadUri(ResourceScheme.ViewerUrl);
        await doc.WaitForAsync("ready");
        return doc;
    }

    /// <summary>The page with these bytes open as a file of this name, once the page has posted
    /// <paramref name="until"/>; <paramref name="before"/> runs before the open.</summary>
    public static async Task<ViewerDoc> OpenAsync(byte[] pdf, string name = "drawing.pdf", string until = "page", string before = "", bool large = false)
    {
        var doc = await LoadAsync(pdf, name, large);
        if (before != "") await doc.Run(before);
        await doc.OpenAsync(doc.Url, until);
        return doc;
    }

    /// <summary>Runs work on the GTK thread on a page with these bytes open.</summary>
    public static Task With(byte[] pdf, Func<ViewerDoc, Task> work, string until = "page", string name = "drawing.pdf", bool large = false) => Gui.Run(async () =>
    {
        using var doc = await OpenAsync(pdf, name, until, large: large);
        await work(doc);
    });

    /// <summary>Opens a document's address as the window does, once the page has posted <paramref name="until"/>
    /// (the messages before it kept for NextAsync).</summary>
    public async Task OpenAsync(string url, string until = "page")
    {
        _backlog.Clear();
        await Run(Js.Statement("open", url));
        await NextAsync(until);
    }

    /// <summary>Opens a file as the program opens it (its name given first); answers its sheet count.</summary>
    public async Task<int> OpenFileAsync(string file)
    {
        Url = Serve(file);
        await Run($"window.allelin.setDocumentName({JsonSerializer.Serialize(System.IO.Path.GetFileName(file))}); window.allelin.open({JsonSerializer.Serialize(Url)})");
        var shown = await WaitForAsync("page", "openFailed");
        Assert.Equal("page", PageMessage.Type(shown));
        return PageMessage.Page(shown).Count;
    }

    /// <summary>Writes a file into the folder; answers its path.</summary>
    public string Write(string name, byte[] bytes)
    {
        var path = System.IO.Path.Combine(Folder.FullName, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>A file's address, registered with DocumentScheme for as long as the page lives.</summary>
    public string Serve(string path)
    {
        _served.Add(DocumentScheme.Register(path));
        return _served[^1];
    }

    /// <summary>Runs a script, its answer left aside.</summary>
    public async Task Run(string script) => await Page.Web.EvaluateJavascriptAsync(script + "; 0");

    /// <summary>A script's answer as the window's ScriptStringAsync reads it: a string, else "".</summary>
    public async Task<string> Text(string script)
    {
        var value = await Page.Web.EvaluateJavascriptAsync(script);
        return value.IsString() ? value.ToString() ?? "" : "";
    }

    public async Task<DocumentModel> ModelAsync() => DocumentModel.Parse(await Text("window.allelin.getModel()"));

    /// <summary>The next message of one of these types (any, with none given); the others on the way are passed over.</summary>
    public async Task<JsonElement> WaitForAsync(params string[] types)
    {
        while (true)
        {
            var message = JsonDocument.Parse(await Page.NextAsync()).RootElement;
            if (types.Length == 0 || types.Contains(PageMessage.Type(message))) return message;
        }
    }

    /// <summary>The next message of one of these types, those passed over (here or during a call) kept for a later ask.</summary>
    public Task<JsonElement> NextAsync(params string[] types) => NextAsync(m => types.Contains(PageMessage.Type(m)));

    /// <summary>A page call as the program's PageAsync makes it (SyncScripts.Async), its answer read by
    /// PageCalls; the messages on the way handed to <paramref name="seen"/> and kept for NextAsync.</summary>
    public async Task<PageCallResult> PageAsync(string body, JsonObject args, Action<JsonElement>? seen = null)
    {
        var calls = new PageCalls();
        var (id, answer) = calls.Begin();
        await Page.Web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, SyncScripts.WebKitPost));
        for (var m = await WaitForAsync(); !(PageMessage.Type(m) == "shellAsync" && calls.Complete(m)); m = await WaitForAsync())
        {
            seen?.Invoke(m);
            _backlog.Add(m);
        }
        return await answer;
    }

    /// <summary>A page call that must succeed.</summary>
    public async Task<PageCallResult> CallAsync(string body, JsonObject args, Action<JsonElement>? seen = null)
    {
        var result = await PageAsync(body, args, seen);
        Assert.True(result.Ok, result.Error);
        return result;
    }

    /// <summary>The answer of a page call that must succeed.</summary>
    public async Task<JsonElement> ValueAsync(string body, JsonObject? args = null, Action<JsonElement>? seen = null) =>
        (await CallAsync(body, args ?? [], seen)).Value;

    /// <summary>A click on the sheet at a fraction of its width and height from its top left.</summary>
    public Task Click(double x, double y, string keys = "") => Drag(x, y, x, y, keys);

    /// <summary>A drag across the sheet, from and to fractions of its width and height, given to what
    /// is under its start; <paramref name="keys"/> adds to each event's init (e.g. ", shiftKey: true").</summary>
    public Task Drag(double x0, double y0, double x1, double y1, string keys = "") => Run($$"""
        (() => { const c = document.getElementById('sheet').getBoundingClientRect(), at = (x, y) => [c.left + c.width * x, c.top + c.height * y];
          const target = document.elementFromPoint(...at({{x0}}, {{y0}}));
          for (const [type, [x, y]] of [['pointerdown', at({{x0}}, {{y0}})], ['pointermove', at({{x1}}, {{y1}})], ['pointerup', at({{x1}}, {{y1}})]])
            target.dispatchEvent(new PointerEvent(type, { clientX: x, clientY: y, bubbles: true, pointerId: 1, pointerType: 'mouse', button: 0, isPrimary: true{{keys}} })); })()
        """);

    public void Dispose()
    {
        Page.Dispose();
        foreach (var url in _served) DocumentScheme.Unregister(url);
        Folder.Delete(true);
    }

    /// <summary>The first message, kept or to come, that matches; those passed over kept for a later ask.</summary>
    public async Task<JsonElement> NextAsync(Func<JsonElement, bool> match)
    {
        var kept = _backlog.FindIndex(m => match(m));
        if (kept >= 0)
        {
            var message = _backlog[kept];
            _backlog.RemoveAt(kept);
            return message;
        }
        while (true)
        {
            var message = JsonDocument.Parse(await Page.NextAsync()).RootElement;
            if (match(message)) return message;
            _backlog.Add(message);
        }
    }
}
