// Replaces WebKit.URIRequest of GirCore's WebKit-6.0 binding (WebKitURIRequest).
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// Only GetUri is bound here, while GirCore's class also binds New, SetUri, GetHttpMethod and
/// GetHttpHeaders.
/// </summary>
public class URIRequest : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal URIRequest(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_uri_request_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new URIRequest(new GObject.Internal.ObjectHandle(ptr)));

    public string? GetUri() => Native.Borrowed(webkit_uri_request_get_uri(Handle.DangerousGetHandle()));

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_uri_request_get_type();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_request_get_uri(IntPtr request);
}
