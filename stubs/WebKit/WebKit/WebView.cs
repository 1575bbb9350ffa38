// Replaces WebKit.WebView of GirCore's WebKit-6.0 binding (WebKitWebView of the real
// libwebkitgtk-6.0): a real Gtk.Widget, with the members the Linux program calls.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WebKit.Internal;

namespace WebKit
{
    public class WebView : Gtk.Widget, GObject.GTypeProvider, GObject.InstanceFactory
    {
        public static readonly GObject.ReturningSignal<WebView, DecidePolicySignalArgs, bool> DecidePolicySignal =
            new("decide-policy", "OnDecidePolicy");
        public static readonly GObject.ReturningSignal<WebView, CreateSignalArgs, Gtk.Widget?> CreateSignal =
            new("create", "OnCreate");
        public static readonly GObject.ReturningSignal<WebView, ContextMenuSignalArgs, bool> ContextMenuSignal =
            new("context-menu", "OnContextMenu");
        public static readonly GObject.Signal<WebView, WebProcessTerminatedSignalArgs> WebProcessTerminatedSignal =
            new("web-process-terminated", "OnWebProcessTerminated");

        protected internal WebView(WebViewHandle handle) : base(handle)
        {
        }

        public static new GObject.Type GetGType() => webkit_web_view_get_type();

        static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
            Native.Cached(new WebView(new WebViewHandle(ptr)));

        public static WebView New()
        {
            var ptr = webkit_web_view_new();
            var view = Native.Cached(new WebView(new WebViewHandle(ptr)));
            GObject.Internal.Object.RefSink(ptr);
            GObject.Internal.Object.Unref(ptr);
            return view;
        }

        private IntPtr Ptr => Handle.DangerousGetHandle();

        public new Settings GetSettings() => Native.Borrow<Settings>(webkit_web_view_get_settings(Ptr));

        public UserContentManager GetUserContentManager() =>
            Native.Borrow<UserContentManager>(webkit_web_view_get_user_content_manager(Ptr));

        public void LoadUri(string uri) => webkit_web_view_load_uri(Ptr, uri);

        public void TerminateWebProcess() => webkit_web_view_terminate_web_process(Ptr);

        public void ExecuteEditingCommand(string command) => webkit_web_view_execute_editing_command(Ptr, command);

        /// <summary>Runs a script in the page; its value, or a GLib.GException when it throws.</summary>
        public Task<JavaScriptCore.Value> EvaluateJavascriptAsync(string script)
        {
            var tcs = new TaskCompletionSource<JavaScriptCore.Value>();
            var callbackHandler = new Gio.Internal.AsyncReadyCallbackAsyncHandler((sourceObject, res, _) =>
            {
                if (sourceObject is null)
                {
                    tcs.SetException(new Exception("Missing source object"));
                    return;
                }
                var value = webkit_web_view_evaluate_javascript_finish(
                    sourceObject.Handle.DangerousGetHandle(), ((GObject.Object)res).Handle.DangerousGetHandle(), out var error);
                if (error != IntPtr.Zero)
                    tcs.SetException(new GLib.GException(new GLib.Internal.ErrorOwnedHandle(error)));
                else
                    tcs.SetResult(Native.Own<JavaScriptCore.Value>(value));
            });
            webkit_web_view_evaluate_javascript(Ptr, script, -1, null, null, IntPtr.Zero,
                callbackHandler.NativeCallback, IntPtr.Zero);
            return tcs.Task;
        }

        public event GObject.ReturningSignalHandler<WebView, DecidePolicySignalArgs, bool> OnDecidePolicy
        {
            add => DecidePolicySignal.Connect(this, value);
            remove => DecidePolicySignal.Disconnect(this, value);
        }

        public event GObject.ReturningSignalHandler<WebView, CreateSignalArgs, Gtk.Widget?> OnCreate
        {
            add => CreateSignal.Connect(this, value);
            remove => CreateSignal.Disconnect(this, value);
        }

        public event GObject.ReturningSignalHandler<WebView, ContextMenuSignalArgs, bool> OnContextMenu
        {
            add => ContextMenuSignal.Connect(this, value);
            remove => ContextMenuSignal.Disconnect(this, value);
        }

        public event GObject.SignalHandler<WebView, WebProcessTerminatedSignalArgs> OnWebProcessTerminated
        {
            add => WebProcessTerminatedSignal.Connect(this, value);
            remove => WebProcessTerminatedSignal.Disconnect(this, value);
        }

        public sealed class DecidePolicySignalArgs : GObject.SignalArgs
        {
            public PolicyDecision Decision => (PolicyDecision)Args[1].GetObject()!;
            public PolicyDecisionType DecisionType => (PolicyDecisionType)Args[2].GetEnum();
        }

        /// <summary>The page asks for a new view; the program only ever refuses it.</summary>
        public sealed class CreateSignalArgs : GObject.SignalArgs
        {
        }

        /// <summary>The page asks for its context menu; the program only ever suppresses it.</summary>
        public sealed class ContextMenuSignalArgs : GObject.SignalArgs
        {
        }

        public sealed class WebProcessTerminatedSignalArgs : GObject.SignalArgs
        {
            public WebProcessTerminationReason Reason => (WebProcessTerminationReason)Args[1].GetEnum();
        }

        [DllImport(Native.WebKit)]
        private static extern nuint webkit_web_view_get_type();
        [DllImport(Native.WebKit)]
        private static extern IntPtr webkit_web_view_new();
        [DllImport(Native.WebKit)]
        private static extern IntPtr webkit_web_view_get_settings(IntPtr view);
        [DllImport(Native.WebKit)]
        private static extern IntPtr webkit_web_view_get_user_content_manager(IntPtr view);
        [DllImport(Native.WebKit)]
        private static extern void webkit_web_view_load_uri(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string uri);
        [DllImport(Native.WebKit)]
        private static extern void webkit_web_view_terminate_web_process(IntPtr view);
        [DllImport(Native.WebKit)]
        private static extern void webkit_web_view_execute_editing_command(IntPtr view, [MarshalAs(UnmanagedType.LPUTF8Str)] string command);
        [DllImport(Native.WebKit)]
        private static extern void webkit_web_view_evaluate_javascript(IntPtr view,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string script, nint length,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? sourceUri,
            IntPtr cancellable, Gio.Internal.AsyncReadyCallback callback, IntPtr userData);
        [DllImport(Native.WebKit)]
        private static extern IntPtr webkit_web_view_evaluate_javascript_finish(IntPtr view, IntPtr result, out IntPtr error);
    }
}

namespace WebKit.Internal
{
    public class WebViewHandle : Gtk.Internal.WidgetHandle
    {
        public WebViewHandle(IntPtr handle) : base(handle)
        {
        }
    }
}
