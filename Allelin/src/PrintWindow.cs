using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

/// <summary>
/// A window showing a PDF in the web view's own PDF viewer, whose print dialog prints it (and
/// can save it as a PDF). It is where a copy goes when the printer can't be driven directly, and
/// where a saved file prints from. A print copy it is handed (in the temporary folder) is its own:
/// it is deleted when the window closes; a document is never touched.
/// </summary>
internal sealed class PrintWindow : Form
{
    private readonly string _path;
    private readonly WebView2 _view = new() { Dock = DockStyle.Fill };

    private PrintWindow(string path, string dataFolder)
    {
        _path = path;
        Text = "Print — " + Path.GetFileNameWithoutExtension(path);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 1000);
        var print = new Button { Text = "Print…", AutoSize = true, Dock = DockStyle.Right };
        var bar = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(6) };
        bar.Controls.Add(print);
        Controls.Add(_view);
        Controls.Add(bar);
        print.Click += async (_, _) => { if (_view.CoreWebView2 is { } core) await core.ExecuteScriptAsync("window.print();"); };
        Load += async (_, _) =>
        {
            try
            {
                var environment = await CoreWebView2Environment.CreateAsync(null, dataFolder);
                await _view.EnsureCoreWebView2Async(environment);
                if (!IsDisposed) _view.CoreWebView2!.Navigate(new Uri(_path).AbsoluteUri);
            }
            catch (WebView2RuntimeNotFoundException ex)
            {
                MessageBox.Show(this, ex.Message, "Couldn't open the print window", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
        };
        FormClosed += (_, _) => { if (IsPrintCopy(_path)) PrintComposer.TryDelete(_path); };
    }

    /// <summary>A composed print copy, moved aside into the temporary folder, rather than a document.</summary>
    private static bool IsPrintCopy(string path) =>
        Path.GetFileName(path).StartsWith("allelin-print-", StringComparison.Ordinal)
        && AppSettings.SamePath(Path.GetDirectoryName(Path.GetFullPath(path)) ?? "", Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\', '/'));

    public static PrintWindow Open(Form owner, string path, string dataFolder)
    {
        var window = new PrintWindow(path, dataFolder);
        window.Show(owner);
        return window;
    }

    /// <summary>Opens the window and completes when it has closed.</summary>
    public static Task OpenAndWaitAsync(Form owner, string path, string dataFolder)
    {
        var closed = new TaskCompletionSource<bool>();
        Open(owner, path, dataFolder).FormClosed += (_, _) => closed.TrySetResult(true);
        return closed.Task;
    }
}
