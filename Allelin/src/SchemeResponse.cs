/*
 * Builds WebKit scheme replies. One overload wraps a byte array in a memory stream; the other
 * sends any stream with a given length. Both finish the request with the status, content type, the
 * shared CORS headers and any extra headers.
 */
using Gio;
using WebKit;

namespace Allelin;

/// <summary>Answers one request of one of our WebKit scheme handlers.</summary>
internal static class SchemeResponse
{
    /// <summary>The headers that read our files from any of the viewer's origins.</summary>
    public static readonly (string Name, string Value)[] Cors =
    [
        ("Access-Control-Allow-Origin", "*"),
        ("Access-Control-Allow-Methods", "GET, HEAD, PUT, OPTIONS"),
        ("Access-Control-Allow-Headers", "Range, Content-Type"),
        ("Access-Control-Expose-Headers",
            "Content-Range, Content-Length, Accept-Ranges, X-Allelin-Reason, X-Allelin-Code"),
    ];

    public static void Send(URISchemeRequest request, uint status, string reason, byte[] body,
        string contentType, params (string Name, string Value)[] headers)
    {
        // An empty body gets an empty stream instead of wrapped zero bytes.
        var stream = body.Length == 0
            ? MemoryInputStream.New()
            : MemoryInputStream.NewFromBytes(GLib.Bytes.New(body));
        Send(request, status, reason, stream, body.Length, contentType, headers);
    }

    public static void Send(URISchemeRequest request, uint status, string reason, InputStream body,
        long length, string contentType, params (string Name, string Value)[] headers)
    {
        var response = URISchemeResponse.New(body, length);
        response.SetStatus(status, reason);
        response.SetContentType(contentType);
        var messageHeaders = Soup.MessageHeaders.New(Soup.MessageHeadersType.Response);
        // The CORS headers go first and the caller's follow; Append adds headers and does not
        // replace them.
        foreach (var (name, value) in Cors.Concat(headers))
            messageHeaders.Append(name, value);
        response.SetHttpHeaders(messageHeaders);
        request.FinishWithResponse(response);
    }
}
