using System.Text;
using System.Threading.Channels;
using Allelin;
using WebKit;

namespace Allelin.Tests.WebKitTests;

/// <summary>
/// One GTK thread for the WebKit tests: GTK and WebKit start on it, its GLib main loop runs, and
/// work handed to it runs there, its awaits coming back to it.
/// </summary>
internal static class Gui
{
    public const string Viewer = "allelin-res://app/viewer.html";

    /// <summary>The pages the test scheme serves, by their path under allelin-res://app/.</summary>
    private static readonly Dictionary<string, string> Pages = new()
    {
        ["viewer.html"] = """
            <!doctype html><meta charset="utf-8"><title>viewer</title><script>
            window.webkit.messageHandlers.allelin.postMessage({ type: "ready", text: "Grüße", n: [1, 2.5] });
            </script>
            """,
    };

    /// <summary>Every path the test scheme was asked for.</summary>
    public static readonly List<string> Requested = [];

    private static readonly Lazy<SynchronizationContext> Context = new(Start);

    private static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            WebKit.Module.Initialize();
            Register();
            var loop = GLib.MainLoop.New(null, false);
            GLib.Functions.IdleAdd(0, () =>
            {
                ready.SetResult(SynchronizationContext.Current!);
                return false;
            });
            loop.RunWithSynchronizationContext();
        }) { IsBackground = true, Name = "gtk" };
        thread.Start();
        return ready.Task.Result;
    }

    /// <summary>The viewer's scheme, registered as ResourceScheme.Register does, answered as
    /// ResourceScheme.Serve does: a known path gets its page, any other a 404.</summary>
    private static void Register()
    {
        var context = WebContext.GetDefault();
        context.RegisterUriScheme("allelin-res", Serve);
        var security = context.GetSecurityManager();
        security.RegisterUriSchemeAsSecure("allelin-res");
        security.RegisterUriSchemeAsCorsEnabled("allelin-res");
    }

    private static void Serve(URISchemeRequest request)
    {
        var path = request.GetUri()["allelin-res://app/".Length..];
        lock (Requested)
            Requested.Add(path);
        if (!Pages.TryGetValue(path, out var page))
        {
            SchemeResponse.Send(request, 404, "Not Found", [], "text/plain");
            return;
        }
        SchemeResponse.Send(request, 200, "OK", Encoding.UTF8.GetBytes(page), "text/html; charset=utf-8");
    }

    /// <summary>Runs work on the GTK thread.</summary>
    public static Task<T> Run<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Context.Value.Post(async _ =>
        {
            try
            {
                done.SetResult(await work());
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        }, null);
        return done.Task;
    }

    public static Task Run(Func<Task> work) => Run(async () =>
    {
        await work();
        return true;
    });
}

/// <summary>A web view in a shown window, set up as MainWindow.MakeWebView does, with the page's
/// messages to "allelin" as JSON.</summary>
internal sealed class Page : IDisposable
{
    public readonly WebView Web;
    private readonly Gtk.Window _window;
    private readonly Channel<string> _messages = Channel.CreateUnbounded<string>();

    public Page(Action<WebView>? setUp = null)
    {
        Web = WebView.New();
        setUp?.Invoke(Web);
        var content = Web.GetUserContentManager();
        content.RegisterScriptMessageHandler("allelin", null);
        content.OnScriptMessageReceived += (_, e) => _messages.Writer.TryWrite(e.Value.ToJson(0)!);
        _window = Gtk.Window.New();
        _window.SetDefaultSize(400, 300);
        _window.SetChild(Web);
        _window.Present();
    }

    /// <summary>The next message the page posts, as JSON.</summary>
    public async Task<string> NextAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await _messages.Reader.ReadAsync(timeout.Token);
    }

    public void Dispose()
    {
        Web.TerminateWebProcess();
        _window.Destroy();
    }
}
