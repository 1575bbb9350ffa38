// Replaces WebKit.WebContext of GirCore's WebKit-6.0 binding (WebKitWebContext): the default
// context and the custom URI schemes registered on it.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>Answers one request of a registered scheme.</summary>
public delegate void URISchemeRequestCallback(URISchemeRequest request);

public class WebContext : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    // A registered scheme lives as long as its context, the default one for the program's life.
    private static readonly List<NativeCallback> Callbacks = [];

    protected internal WebContext(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_web_context_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new WebContext(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static WebContext GetDefault() => Native.Borrow<WebContext>(webkit_web_context_get_default());

    public SecurityManager GetSecurityManager() =>
        Native.Borrow<SecurityManager>(webkit_web_context_get_security_manager(Ptr));

    public void RegisterUriScheme(string scheme, URISchemeRequestCallback callback)
    {
        NativeCallback call = (request, _) =>
        {
            try
            {
                callback(Native.Borrow<URISchemeRequest>(request));
            }
            catch (Exception e)
            {
                GLib.UnhandledException.Raise(e);
            }
        };
        lock (Callbacks)
            Callbacks.Add(call);
        webkit_web_context_register_uri_scheme(Ptr, scheme, call, IntPtr.Zero, IntPtr.Zero);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeCallback(IntPtr request, IntPtr userData);

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_web_context_get_type();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_web_context_get_default();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_web_context_get_security_manager(IntPtr context);
    [DllImport(Native.WebKit)]
    private static extern void webkit_web_context_register_uri_scheme(IntPtr context,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string scheme, NativeCallback callback, IntPtr userData, IntPtr destroy);
}
