using System.Threading.Channels;
using Allelin;
using WebKit;

namespace Allelin.Tests.WebKitTests;

/// <summary>
/// One GTK thread for the WebKit tests: GTK and WebKit start on it, its GLib main loop runs, and
/// work handed to it runs there, its awaits coming back to it. The program's schemes are
/// registered on it as App does: the embedded viewer page and the documents.
/// </summary>
internal static class Gui
{
    private static readonly Lazy<SynchronizationContext> Context = new(Start);

    private static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            WebKit.Module.Initialize();
            ResourceScheme.Register();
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
