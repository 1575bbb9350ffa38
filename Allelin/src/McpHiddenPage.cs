using System.Text.Json;
using System.Text.Json.Nodes;
using GObject;
using Gtk;
using WebKit;
using Window = Gtk.Window;

namespace Allelin;

/// <summary>A WebView the user never sees, to run the assistant's work in.</summary>
///
/// <remarks>
/// <para>
/// The window this page lives in is never shown, and the page takes no input.
/// </para>
/// </remarks>
internal sealed class McpHiddenPage : IMcpHiddenPage, IMcpPage, IDisposable
{
    private Window? _window;
    private WebView? _web;
    private bool _disposed;
    public bool Failed { get; private set; }

    private readonly PageCalls _calls = new();
    private readonly Dictionary<string, string> _urls =
        new(SetPaths.Comparer);
    /// <summary>
    /// Continuations run asynchronously, so a caller awaiting readiness never runs inline on the
    /// GTK thread inside a WebKit signal.
    /// </summary>
    private readonly TaskCompletionSource<bool> _ready = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _gate = new();

    public McpHiddenPage()
    {
        OnUi(Build);
        // Not awaited: readiness settles on its own as false after 30 seconds if the page never
        // sends "ready".
        TimeoutAsync();
    }

    private async Task TimeoutAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        if (!_ready.Task.IsCompleted)
        {
            // A page that never starts must not keep the tools waiting
            // forever; end that and make the tools say so instead.
            Failed = true;
            _ready.TrySetResult(false);
        }
    }

    /// <summary>
    /// Marshals a piece of work onto the GTK thread. The host can call this
    /// from any thread.
    /// </summary>
    private static void OnUi(Action work)
    {
        var ui = McpApp.Ui;
        // With no captured UI context, or when already on it, the work runs inline on the calling
        // thread.
        if (ui == null || SynchronizationContext.Current == ui)
        {
            work();
            return;
        }
        ui.Post(_ => work(), null);
    }

    private void Build()
    {
        // Dispose can run before the posted Build does; nothing is built then.
        if (_disposed) { return; }
        try
        {
            var web = WebView.New();
            var settings = web.GetSettings();
            settings.SetEnableDeveloperExtras(false);
            settings.SetJavascriptCanOpenWindowsAutomatically(false);
            settings.SetEnableBackForwardNavigationGestures(false);

            // Same controls as the real viewer: nothing leaves the page, no
            // window opens, and there is no menu to follow a link from.
            web.OnDecidePolicy += (_, e) =>
                MainWindow.DecidePolicy(e.Decision, e.DecisionType);
            // Returning null refuses every new web view the page asks for.
            web.OnCreate += (_, _) => null;
            // Returning true suppresses the context menu.
            web.OnContextMenu += (_, _) => true;
            // Failed stays true from here, so every later CallAsync fails at once instead of
            // waiting.
            web.OnWebProcessTerminated += (_, _) =>
            {
                Failed = true;
                _calls.FailAll("The page stopped working.");
                _ready.TrySetResult(false);
            };

            var content = web.GetUserContentManager();
            // The name must match the "window.webkit.messageHandlers.allelin" used when running tool
            // scripts.
            content.RegisterScriptMessageHandler("allelin", null);
            content.OnScriptMessageReceived += (_, e) =>
                OnMessage(e.Value.ToJson(0));

            A11y.Label(web, "AI assistants' page",
                "Never shown; reads set files for assistants");
            web.SetFocusable(false);
            web.SetCanTarget(false);

            // An unmapped WebKit view does not run its page at all, so it
            // lives in a window that is built but never presented: talking to
            // an assistant must never put up a window.
            var window = Window.New();
            window.SetTitle("Allelin PDF assistants' page");
            window.SetDecorated(false);
            window.SetDeletable(false);
            window.SetResizable(false);
            window.SetDefaultSize(1280, 900);
            window.SetFocusable(false);
            window.SetCanTarget(false);
            window.SetChild(web);
            A11y.Label(window, "AI assistants' page",
                "Never shown; reads set files for assistants");
            _web = web;
            _window = window;
            web.LoadUri("allelin-res://app/viewer.html?mcp=1");
            window.Realize();
            web.Realize();
        }
        catch (Exception exception) when (
            exception is GLib.GException or InvalidOperationException
            or DllNotFoundException or EntryPointNotFoundException)
        {
            // Without WebKit the assistants' page is not available.
            System.Console.Error.WriteLine("[mcp] hidden page failed: " + exception.Message);
            Failed = true;
            _ready.TrySetResult(false);
        }
    }

    private void OnMessage(string? json)
    {
        // Messages that arrive after Dispose are dropped.
        if (json == null || _disposed)
        {
            return;
        }
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            // A message that is not valid JSON is ignored.
            return;
        }

        using (document)
        {
            var element = document.RootElement;
            switch (PageMessage.Type(element))
            {
                case "ready":
                    // Same identity as the viewer, so Author() stamps read
                    // the people's as it does anywhere else.
                    RunAsync("if (window.allelin && window.allelin.setAuthor) " +
                        $"window.allelin.setAuthor({Js.Arg(AppSettings.Author)}); 0");
                    // A "ready" that comes after the 30-second timeout changes nothing: the result
                    // is already false and Failed is already true.
                    _ready.TrySetResult(true);
                    return;
                case "shellAsync":
                    // Tool work the page asked for and is now answering.
                    _calls.Complete(element);
                    return;
                case "mcpProgress":
                case "mcpLog":
                    McpApp.Host?.PageMessage(PageMessage.Type(element), element);
                    return;
                case "log":
                    if (Program.Debug) { System.Console.Error.WriteLine("[mcp page] " + PageMessage.Str(element, "text")); }
                    return;
                default:
                    return;
            }
        }
    }

    private async Task RunAsync(string js)
    {
        var web = _web;
        if (web == null || _disposed)
        {
            return;
        }
        try
        {
            await web.EvaluateJavascriptAsync(js);
        }
        catch (GLib.GException error)
        {
            if (Program.Debug) { System.Console.Error.WriteLine("[mcp js] " + error.Message); }
        }
    }

    /// <summary>
    /// A disposed or failed page answers false without waiting.
    /// </summary>
    public async Task<bool> WhenReadyAsync() =>
        !_disposed && !Failed && await _ready.Task;

    /// <summary>
    /// Paths are made full and keyed with SetPaths.Comparer, so the same file always gets the same
    /// URL. The lock is there because host threads call this.
    /// </summary>
    public string RegisterFile(string path)
    {
        var full = Path.GetFullPath(path);
        lock (_gate)
        {
            if (!_urls.TryGetValue(full, out var url))
            {
                _urls[full] = url = DocumentScheme.RegisterReadOnly(full);
            }
            return url;
        }
    }

    public string RegisterExport(string path) =>
        DocumentScheme.RegisterExport(path);

    public void UnregisterExport(string url) =>
        DocumentScheme.Unregister(url);

    /// <summary>
    /// Only files from RegisterFile are changed; export URLs are not kept in _urls.
    /// </summary>
    public void SetWritable(bool on)
    {
        lock (_gate)
        {
            foreach (var url in _urls.Values)
            {
                DocumentScheme.SetWritable(url, on);
            }
        }
    }

    public async Task<PageCallResult> CallAsync(
        string body, JsonObject args, TimeSpan timeout)
    {
        if (_disposed || Failed || _web == null)
        {
            return PageCallResult.Failed("The page isn't available.");
        }
        // The call is registered before its script runs, so an answer that arrives quickly finds
        // its id.
        var (id, answer) = _calls.Begin();
        // The script is built and run on the GTK thread only: WebKit
        // objects are not for other threads, and the host's caller is one.
        var started = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        OnUi(async () =>
        {
            try
            {
                if (_web == null || _disposed)
                {
                    started.TrySetResult("The page isn't available.");
                    return;
                }
                await _web.EvaluateJavascriptAsync(SyncScripts.Async(
                    id, body, args, "window.webkit.messageHandlers.allelin.postMessage"));
                started.TrySetResult(null);
            }
            catch (GLib.GException error)
            {
                started.TrySetResult(error.Message);
            }
        });
        // The timeout below starts only once the script is running.
        var failure = await started.Task;
        if (failure != null)
        {
            // A call whose script failed to start is already settled, so the wait below returns at
            // once.
            _calls.Fail(id, failure);
        }
        if (await Task.WhenAny(answer, Task.Delay(timeout)) != answer)
        {
            // A page that never answers must not keep the caller waiting
            // on it.
            _calls.Fail(id, "The page didn't answer.");
        }
        // Settled by the page's answer, by the timeout above, or by FailAll.
        return await answer;
    }

    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        // Waiters are released first, then the URLs are unregistered; the widgets go last, on the
        // GTK thread.
        _calls.FailAll("The page was closed.");
        _ready.TrySetResult(false);
        lock (_gate)
        {
            foreach (var url in _urls.Values)
            {
                DocumentScheme.Unregister(url);
            }
            _urls.Clear();
        }
        OnUi(() =>
        {
            _window?.SetChild(null);
            _window?.Destroy();
            _window = null;
            _web = null;
        });
    }
}
