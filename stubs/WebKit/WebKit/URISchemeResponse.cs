// Replaces WebKit.URISchemeResponse of GirCore's WebKit-6.0 binding (WebKitURISchemeResponse): a
// status, a content type, headers and a body stream for a URISchemeRequest.
using System;
using System.Runtime.InteropServices;
using WebKit.Internal;

namespace WebKit;

public class URISchemeResponse : GObject.Object, GObject.GTypeProvider, GObject.InstanceFactory
{
    protected internal URISchemeResponse(GObject.Internal.ObjectHandle handle) : base(handle)
    {
    }

    public static new GObject.Type GetGType() => webkit_uri_scheme_response_get_type();

    static object GObject.InstanceFactory.Create(IntPtr ptr, bool _) =>
        Native.Cached(new URISchemeResponse(new GObject.Internal.ObjectHandle(ptr)));

    private IntPtr Ptr => Handle.DangerousGetHandle();

    public static URISchemeResponse New(Gio.InputStream inputStream, long streamLength) =>
        Native.Own<URISchemeResponse>(webkit_uri_scheme_response_new(inputStream.Handle.DangerousGetHandle(), streamLength));

    public void SetStatus(uint statusCode, string? reasonPhrase) =>
        webkit_uri_scheme_response_set_status(Ptr, statusCode, reasonPhrase);

    public void SetContentType(string contentType) => webkit_uri_scheme_response_set_content_type(Ptr, contentType);

    /// <summary>The response takes a reference of its own to the headers.</summary>
    public void SetHttpHeaders(Soup.MessageHeaders headers) =>
        webkit_uri_scheme_response_set_http_headers(Ptr, headers.Ref());

    [DllImport(Native.WebKit)]
    private static extern nuint webkit_uri_scheme_response_get_type();
    [DllImport(Native.WebKit)]
    private static extern IntPtr webkit_uri_scheme_response_new(IntPtr inputStream, long streamLength);
    [DllImport(Native.WebKit)]
    private static extern void webkit_uri_scheme_response_set_status(IntPtr response, uint statusCode,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? reasonPhrase);
    [DllImport(Native.WebKit)]
    private static extern void webkit_uri_scheme_response_set_content_type(IntPtr response,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string contentType);
    [DllImport(Native.WebKit)]
    private static extern void webkit_uri_scheme_response_set_http_headers(IntPtr response, IntPtr headers);
}
