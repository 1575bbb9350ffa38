// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core types). The Edge WebView2
// runtime can't run under Mono, so this is a plain WinForms control holding only the members the
// Windows program calls: the environment and the core come up at once, navigation and scripts
// are accepted and do nothing (no page loads, so the page never answers), and no event fires.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(environment ?? new CoreWebView2Environment(null, null));
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// Nothing here throws this, while the real EnsureCoreWebView2Async throws it when no WebView2
    /// runtime is installed, so handlers for it never run against this stub.
    /// </summary>
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2WebResourceContext { All }

    [Flags]
    public enum CoreWebView2WebResourceRequestSourceKinds { All = -1 }

    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive,
    }

    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string? browserExecutableFolder, string? userDataFolder)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
        }

        public string? BrowserExecutableFolder { get; }
        public string? UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, object? options = null) =>
            Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder));

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
            string reasonPhrase, string headers) =>
            new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content;
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Headers = headers;
        }

        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        /// <summary>
        /// True here, while the real setting starts out false.
        /// </summary>
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2Profile
    {
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }
    }

    public class CoreWebView2HttpRequestHeaders
    {
        readonly Dictionary<string, string> _headers = new(StringComparer.OrdinalIgnoreCase);
        public bool Contains(string name) => _headers.ContainsKey(name);
        /// <summary>
        /// The dictionary is never filled, so Contains is always false and GetHeader throws
        /// KeyNotFoundException, where the real headers carry the request's own.
        /// </summary>
        public string GetHeader(string name) => _headers[name];
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; } = "";
        public string Method { get; set; } = "GET";
        public Stream? Content { get; set; }
        public CoreWebView2HttpRequestHeaders Headers { get; } = new();
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; } = "";
        public string WebMessageAsJson { get; } = "null";
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; } = "";
        public bool Handled { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
    }

    public class CoreWebView2
    {
        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public CoreWebView2Profile Profile { get; } = new();
        public string Source { get; private set; } = "about:blank";

#pragma warning disable CS0067 // no page runs, so nothing raises these
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning restore CS0067

        public void Navigate(string uri) => Source = uri;
        public void Reload() { }
        public void Stop() { }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context,
            CoreWebView2WebResourceRequestSourceKinds sourceKinds) { }
        /// <summary>
        /// Every script gets the same id "1", where the real call returns a distinct id for each
        /// script added.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) => Task.FromResult("1");
        /// <summary>No page runs a script: the JSON answer is always "null".</summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult("null");
    }
}
