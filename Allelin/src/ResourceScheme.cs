using System.Reflection;
using Gio;
using WebKit;

namespace Allelin;

/// <summary>
/// Serves the viewer's own files — viewer.html, the runtime, marks.js and the pdf.js
/// distribution — out of the program, on a scheme of its own, so the viewer never
/// loads from the internet.
/// </summary>
internal static class ResourceScheme
{
    public const string Scheme = "allelin-res";
    public const string Base = Scheme + "://app/";
    public const string ViewerUrl = Base + "viewer.html";

    private const string DocumentSchemeName = "allelin-doc";

    /// <summary>The embedded resources, keyed by their path under the scheme.</summary>
    private static readonly Dictionary<string, string> Names =
        Assembly.GetExecutingAssembly().GetManifestResourceNames().ToDictionary(
            n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);

    /// <summary>
    /// This is read and written only under its own lock.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Cache = [];

    public static void Register()
    {
        var context = WebContext.GetDefault();
        context.RegisterUriScheme(Scheme, Serve);
        context.RegisterUriScheme(DocumentSchemeName, DocumentScheme.Serve);
        var security = context.GetSecurityManager();
        // Both schemes are made secure and CORS-enabled, so the viewer's pages can fetch across
        // the two.
        foreach (var scheme in new[] { Scheme, DocumentSchemeName })
        {
            security.RegisterUriSchemeAsSecure(scheme);
            security.RegisterUriSchemeAsCorsEnabled(scheme);
        }
    }

    private static void Serve(URISchemeRequest request)
    {
        var path = PathOf(request.GetUri());
        if (path is null || Bytes(path) is not { } bytes)
        {
            SchemeResponse.Send(request, 404, "Not Found", [], "text/plain");
            return;
        }
        SchemeResponse.Send(request, 200, "OK", bytes, ContentType(path));
    }

    /// <summary>The path a request names, or null when it names nothing of ours.</summary>
    public static string? PathOf(string? uri)
    {
        // Only the exact base prefix is served. Any other host or scheme gets null and so a 404.
        if (uri is null || !uri.StartsWith(Base, StringComparison.Ordinal))
            return null;
        var path = uri[Base.Length..];
        // A trailing ?query or #fragment is the page's own doing and names nothing here.
        var cut = path.IndexOfAny(['?', '#']);
        if (cut >= 0)
            path = path[..cut];
        try
        {
            // Unescaping comes after the query is cut, so an escaped "?" stays part of the name.
            // It comes before IsSafe, so "%2e%2e" is checked as "..".
            path = Uri.UnescapeDataString(path);
        }
        catch (UriFormatException)
        {
            return null;
        }
        return IsSafe(path) ? path : null;
    }

    /// <summary>Refuses anything that could climb out of the embedded tree.</summary>
    public static bool IsSafe(string path) =>
        path.Length > 0 && !path.StartsWith('/') && !path.Contains('\\') && !path.Contains('\0')
        && path.Split('/').All(part => part.Length > 0 && part != "." && part != "..");

    public static byte[]? Bytes(string path)
    {
        // The check is repeated because this method is public and may get a path that never went
        // through PathOf.
        if (!IsSafe(path))
            return null;
        lock (Cache)
        {
            // Every caller gets the same cached array.
            if (Cache.TryGetValue(path, out var cached))
                return cached;
            if (!Names.TryGetValue(path, out var name))
                return null;
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream is null)
                return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bytes = buffer.ToArray();
            // The tables are the only large parts and each is asked for at most once
            // per document, so they are read from the executable when they are asked for.
            if (!path.StartsWith("vendor/pdfjs/cmaps/", StringComparison.Ordinal)
                && !path.StartsWith("vendor/pdfjs/standard_fonts/", StringComparison.Ordinal))
                Cache[path] = bytes;
            return bytes;
        }
    }

    /// <summary>
    /// Extensions are matched case-insensitively. Anything unlisted goes out as
    /// application/octet-stream.
    /// </summary>
    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".wasm" => "application/wasm",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".woff2" => "font/woff2",
        ".txt" or ".md" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };
}
