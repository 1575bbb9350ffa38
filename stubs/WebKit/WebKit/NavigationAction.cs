// Replaces WebKit.NavigationAction of GirCore's WebKit-6.0 binding (the boxed
// WebKitNavigationAction): what started a navigation.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public sealed class NavigationAction
{
    private readonly IntPtr _ptr;
    // The action is owned by the decision it came from, which this keeps alive.
    private readonly GObject.Object _owner;

    internal NavigationAction(IntPtr ptr, GObject.Object owner)
    {
        _ptr = ptr;
        _owner = owner;
    }

    public URIRequest GetRequest()
    {
        var request = Native.Borrow<URIRequest>(webkit_navigation_action_get_request(_ptr));
        GC.KeepAlive(_owner);
        return request;
    }

    public bool IsUserGesture()
    {
        var gesture = webkit_navigation_action_is_user_gesture(_ptr);
        GC.KeepAlive(_owner);
        return gesture;
    }

    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_navigation_action_get_request(IntPtr action);
    [DllImport(Native.WebKit)]
    private static extern bool webkit_navigation_action_is_user_gesture(IntPtr action);
}
