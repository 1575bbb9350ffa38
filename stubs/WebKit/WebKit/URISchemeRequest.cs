// Replaces WebKit.URISchemeRequest of GirCore's WebKit-6.0 binding (WebKitURISchemeRequest): one
// request to a custom scheme, answered once with a URISchemeResponse.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

/// <summary>
/// GetScheme, GetPath and GetWebView are not bound here, and FinishWithResponse is the only way to
/// finish, while GirCore's class also binds Finish with a stream and FinishError.
/// </summary>
public class URISchemeRequest : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal URISchemeRequest(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_uri_scheme_request_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new URISchemeRequest(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public string GetUri() => Native.Borrowed(webkit_uri_scheme_request_get_uri(Ptr))!;

    public string? GetHttpMethod() => Native.Borrowed(webkit_uri_scheme_request_get_http_method(Ptr));

    public Soup.MessageHeaders? GetHttpHeaders() => Soup.MessageHeaders.Borrow(webkit_uri_scheme_request_get_http_headers(Ptr));

    /// <summary>The request's body, or null when it has none.</summary>
    public Gio.InputStream? GetHttpBody() =>
        (Gio.InputStream?)GObject.Internal.InstanceWrapper.WrapNullableHandle<Gio.InputStream>(
            webkit_uri_scheme_request_get_http_body(Ptr), true);

    public void FinishWithResponse(URISchemeResponse response) =>
        webkit_uri_scheme_request_finish_with_response(Ptr, response.Handle.DangerousGetHandle());

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_uri_scheme_request_get_type();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_scheme_request_get_uri(IntPtr request);
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_scheme_request_get_http_method(IntPtr request);
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_scheme_request_get_http_headers(IntPtr request);
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_scheme_request_get_http_body(IntPtr request);
    [DllImport(Native.WebKit)]
    private static extern void webkit_uri_scheme_request_finish_with_response(IntPtr request, IntPtr response);
}
