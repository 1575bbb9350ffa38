// Replaces WebKit.UserContentManager of GirCore's WebKit-6.0 binding (WebKitUserContentManager):
// the script message handlers a page posts to (window.webkit.messageHandlers.NAME).
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// Only named handler registration and the script-message-received signal are bound here, while
/// GirCore's class also binds user scripts, style sheets, filters and handlers that reply.
/// </summary>
public class UserContentManager : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    public static readonly GObject.Signal<UserContentManager, ScriptMessageReceivedSignalArgs> ScriptMessageReceivedSignal =
        new("script-message-received", "OnScriptMessageReceived");

    protected internal UserContentManager(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_user_content_manager_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new UserContentManager(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public bool RegisterScriptMessageHandler(string name, string? worldName) =>
        webkit_user_content_manager_register_script_message_handler(Ptr, name, worldName);

    public void UnregisterScriptMessageHandler(string name, string? worldName) =>
        webkit_user_content_manager_unregister_script_message_handler(Ptr, name, worldName);

    /// <summary>A message posted to any registered handler.</summary>
    public event GObject.SignalHandler<UserContentManager, ScriptMessageReceivedSignalArgs> OnScriptMessageReceived
    {
        add => ScriptMessageReceivedSignal.Connect(this, value);
        remove => ScriptMessageReceivedSignal.Disconnect(this, value);
    }

    public sealed class ScriptMessageReceivedSignalArgs : GObject.SignalArgs
    {
        public JavaScriptCore.Value Value => (JavaScriptCore.Value)Args[1].GetObject()!;
    }

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_user_content_manager_get_type();
    [DllImport(Native.WebKit)]
    private static extern bool webkit_user_content_manager_register_script_message_handler(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);
    [DllImport(Native.WebKit)]
    private static extern void webkit_user_content_manager_unregister_script_message_handler(IntPtr manager,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string? worldName);
}
