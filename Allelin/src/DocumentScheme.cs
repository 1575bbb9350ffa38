using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WebKit;

namespace Allelin;

/// <summary>
/// The virtual filesystem for documents that have somewhere to save.
///
/// Assistant tabs and recovered documents do not serve a path. They serve an id,
/// and the URI carrying it is the address they load and the address they save to.
/// </summary>
internal static partial class DocumentScheme
{
    /// <summary>
    /// The URI scheme name; every served URI starts with Base, which uses this scheme.
    /// </summary>
    public const string Scheme = "allelin-doc";
    private const string Base = "allelin-doc://doc/";

    private static readonly DocumentStore Store = new DocumentStore();

    // Keyed by document id.
    private static readonly Dictionary<string, string> LastErrors = new(StringComparer.Ordinal);

    /// <summary>
    /// Its lock also guards WritableNow, so the two sets always change together.
    /// </summary>
    private static readonly HashSet<string> ReadOnlyIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Holds only ids that are also in ReadOnlyIds. SetWritable adds nothing else, and Unregister
    /// removes an id from both.
    /// </summary>
    private static readonly HashSet<string> WritableNow = new(StringComparer.Ordinal);

    // Second-pane documents, in add order.
    private static readonly List<SplitDocuments> SecondPanes = new();

    /// <summary>
    /// Keyed by document id. Unregister does not touch this map; only SetSigner adds or removes
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, Func<byte[], byte[]>> Signers = new(StringComparer.Ordinal);

    public static event Action<string, PutKind, string>? CopyWritten;

    public static event Action<string, string>? DocumentWritten;

    /// <summary>Serve a file under a new id; the URI to load it from.</summary>
    public static string Register(string path) => Base + Store.Register(path);

    /// <summary>Serve a file that the page may read but not save.</summary>
    public static string RegisterReadOnly(string path)
    {
        var url = Register(path);
        var id = IdOf(url);
        if (id != null)
        {
            lock (ReadOnlyIds)
            {
                ReadOnlyIds.Add(id);
            }
        }

        return url;
    }

    /// <summary>Serve a file for export; anything but a .pdf is converted.</summary>
    public static string RegisterExport(string path) =>
        Base + Store.RegisterExport(path,
            !string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase));

    /// <summary>Let a read-only document take batch saves, or stop it.</summary>
    public static void SetWritable(string url, bool on)
    {
        var id = IdOf(url);
        if (id == null) return;

        lock (ReadOnlyIds)
        {
            if (on)
            {
                // Only a read-only document can be made writable. Turning this on for any other id
                // does nothing.
                if (ReadOnlyIds.Contains(id)) WritableNow.Add(id);
            }
            else
            {
                WritableNow.Remove(id);
            }
        }
    }

    /// <summary>Stop serving a document.</summary>
    public static void Unregister(string url)
    {
        var id = IdOf(url);
        if (id == null) return;

        // Clears the per-id save state as well. A later LastError for this URI then returns null.
        Store.Unregister(id);
        LastErrors.Remove(id);
        lock (ReadOnlyIds)
        {
            ReadOnlyIds.Remove(id);
            WritableNow.Remove(id);
        }
    }

    /// <summary>Follow files that were renamed or moved.</summary>
    public static void Rebase(IEnumerable<RenameMove> moves) => Store.Rebase(moves);

    /// <summary>The path a scheme URI serves, or null.</summary>
    public static string? PathOf(string url)
    {
        var id = IdOf(url);
        if (id == null) return null;

        return Store.PathOf(id);
    }

    public static string RegisterRecovered(string path, string copy) =>
        Base + Store.RegisterRecovered(path, copy);

    public static string RegisterPicture(string path, string picture) =>
        Base + Store.RegisterPicture(path, picture);

    public static void ReleaseSource(string url)
    {
        var id = IdOf(url);
        if (id != null) Store.ReleaseSource(id);
    }

    public static void SetSaveTarget(string url, string target)
    {
        var id = IdOf(url);
        if (id != null) Store.SetTarget(id, target);
    }

    /// <summary>The last save failure for a document, or null.</summary>
    public static string? LastError(string url)
    {
        var id = IdOf(url);
        if (id == null) return null;

        return LastErrors.GetValueOrDefault(id);
    }

    public static void SetExportTarget(string url, string target, bool raw = false)
    {
        var id = IdOf(url);
        if (id != null) Store.SetExportTarget(id, target, raw);
    }

    /// <summary>The id a scheme URI carries, or nil.</summary>
    private static string? IdOf(string? uri)
    {
        var cut = Base.Length;
        if (uri == null || !uri.StartsWith(Base, StringComparison.Ordinal)) return null;

        var rest = uri[cut..];
        var end = rest.IndexOfAny(new[] { '?', '#', '/' });
        return end < 0 ? rest : rest[..end];
    }

    // MARK: - Split View

    /// <summary>Start serving a second-pane document.</summary>
    public static void AddSecondPane(SplitDocuments docs)
    {
        // Order matters: Serve hands an id to the first pane whose Owns claims it, so a pane added
        // twice is kept once.
        if (!SecondPanes.Contains(docs)) SecondPanes.Add(docs);
    }

    /// <summary>Stop serving one.</summary>
    public static void RemoveSecondPane(SplitDocuments docs) => SecondPanes.Remove(docs);

    /// <summary>The URL that pane shows.</summary>
    public static string SecondPaneUrl(string id) => Base + id;

    /// <summary>Serve a request for a second-pane document.</summary>
    private static void ServeSecondPane(URISchemeRequest request, SplitDocuments docs, string id)
    {
        // Only 204 and 403 are answered here. Any other status falls through and the document is
        // served.
        switch (SplitDocuments.StatusFor(request.GetHttpMethod()))
        {
            case 204: // CORS preflight
                SchemeResponse.Send(request, 204, "No Content", Array.Empty<byte>(), "text/plain");
                return;
            case 403:
                SchemeResponse.Send(request, 403, "Forbidden",
                    "The second pane of Split View never writes the file; save from the first pane."u8.ToArray(),
                    "text/plain");
                return;
        }

        var resolved = docs.Resolve(id);
        // A null resolution means this pane no longer holds the id.
        if (resolved is not var (path, pdf))
        {
            SchemeResponse.Send(request, 404, "Not Found", Array.Empty<byte>(), "text/plain");
            return;
        }

        // A file path takes precedence over in-memory bytes; when the path is null, the bytes are
        // taken to be non-null.
        if (path != null)
        {
            ServeFile(request, path);
            return;
        }

        var data = pdf!;
        var hasRange = ByteRange.TryParse(request.GetHttpHeaders()?.GetOne("Range"), data.Length, out var first,
            out var last, out var satisfiable);

        if (!satisfiable)
        {
            SchemeResponse.Send(request, 416, "Range Not Satisfiable", Array.Empty<byte>(), "text/plain",
                [("Content-Range", $"bytes */{data.Length}")]);
            return;
        }

        if (!hasRange)
        {
            SchemeResponse.Send(request, 200, "OK", data, "application/pdf", [("Accept-Ranges", "bytes")]);
            return;
        }

        // first and last are inclusive. Example: bytes 0-1023 of 5000 sends 1024 bytes with
        // Content-Range "bytes 0-1023/5000". Invariant culture keeps group separators out of the
        // numbers.
        SchemeResponse.Send(request, 206, "Partial Content",
            data.AsSpan((int)first, (int)(last - first + 1)).ToArray(), "application/pdf",
            [
                ("Accept-Ranges", "bytes"),
                ("Content-Range", string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"bytes {first}-{last}/{data.Length}")),
            ]);
    }

    /// <summary>Serve one request; the window's context entry point.</summary>
    public static void Serve(URISchemeRequest request)
    {
        var id = IdOf(request.GetUri());

        // A URI for a second pane is served from its own document source.
        if (id != null)
        {
            // Second panes are checked before the store, so a pane's id is never served from the
            // store, even if the store also knows it.
            var secondPane = SecondPanes.FirstOrDefault(d => d.Owns(id));
            if (secondPane != null)
            {
                ServeSecondPane(request, secondPane, id);
                return;
            }
        }

        if (id == null || Store.SourceOf(id) is not { } source)
        {
            SchemeResponse.Send(request, 404, "Not Found", Array.Empty<byte>(), "text/plain");
            return;
        }

        // A request with no method is treated as GET.
        var method = (request.GetHttpMethod() ?? "GET").ToUpperInvariant();
        if (method == "OPTIONS")
        {
            // The preflight every cross-origin PUT from the page needs.
            SchemeResponse.Send(request, 204, "No Content", Array.Empty<byte>(), "text/plain");
            return;
        }

        // PUT is the only write path. Everything below this point handles a save.
        if (method != "PUT")
        {
            if (method is "GET" or "HEAD")
                ServeFile(request, source);
            else
                SchemeResponse.Send(request, 405, "Method Not Allowed", Array.Empty<byte>(), "text/plain", [("Allow", "GET, HEAD, PUT, OPTIONS")]);
            return;
        }

        // A read-only document takes only a batch save, and only while it is
        // writable.
        if (IsReadOnly(id) && (!IsWritableNow(id) || Exports.KindOf(Exports.QueryOf(request.GetUri())) != PutKind.Batch))
        {
            SchemeResponse.Send(request, 403, "Forbidden",
                "Assistants read documents only."u8.ToArray(), "text/plain");
            return;
        }

        // A signing save is answered by the signer and writes nothing.
        if (DigitalSign.IsSignRequest(request.GetUri()))
            _ = SignAsync(request, id);
        else
            _ = SaveAsync(request, id, Exports.KindOf(Exports.QueryOf(request.GetUri())));
    }

    /// <summary>
    /// Uses the same lock as SetWritable and Unregister.
    /// </summary>
    private static bool IsReadOnly(string id)
    {
        lock (ReadOnlyIds)
        {
            return ReadOnlyIds.Contains(id);
        }
    }

    private static bool IsWritableNow(string id)
    {
        lock (ReadOnlyIds)
        {
            return WritableNow.Contains(id);
        }
    }

    /// <summary>
    /// Serve bytes the way a file URI does: streamed, answering ranges.
    /// pdf.js reads past the end first for a cross-reference, and a whole-file
    /// answer is both wasteful and sendable only once per request.
    /// </summary>
    private static void ServeFile(URISchemeRequest request, string path)
    {
        long length;
        try
        {
            // A missing file makes FileInfo.Length throw FileNotFoundException, which is an
            // IOException. That case and an unreadable file both end in 404.
            length = new System.IO.FileInfo(path).Length;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            length = -1;
        }

        if (length < 0 || !File.Exists(path))
        {
            SchemeResponse.Send(request, 404, "Not Found", Array.Empty<byte>(), "text/plain");
            return;
        }

        var hasRange = ByteRange.TryParse(request.GetHttpHeaders()?.GetOne("Range"), length, out var offset,
            out var end, out var satisfiable);

        try
        {
            if (!satisfiable)
            {
                SchemeResponse.Send(request, 416, "Range Not Satisfiable", Array.Empty<byte>(), "text/plain",
                    [("Content-Range", $"bytes */{length}")]);
                return;
            }

            if (!hasRange)
            {
                // Without a Range header the file is streamed through GIO with its known length,
                // not loaded into memory.
                var whole = Gio.FileHelper.NewForPath(path).Read(null);
                SchemeResponse.Send(request, 200, "OK", whole, length, "application/pdf",
                    [("Accept-Ranges", "bytes")]);
                return;
            }

            // end is inclusive, hence the +1.
            var slice = new byte[end - offset + 1];
            // ReadWrite and Delete sharing keep this read from blocking a save or rename of the
            // same file while it is open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                stream.Position = offset;
                // If the file shrank after its length was taken, ReadExactly throws
                // EndOfStreamException, an IOException, which is answered with 500.
                stream.ReadExactly(slice);
            }

            SchemeResponse.Send(request, 206, "Partial Content", slice, "application/pdf",
                [
                    ("Accept-Ranges", "bytes"),
                    ("Content-Range", string.Create(System.Globalization.CultureInfo.InvariantCulture,
                        $"bytes {offset}-{end}/{length}")),
                ]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or GLib.GException)
        {
            SchemeResponse.Send(request, 500, "Internal Server Error",
                System.Text.Encoding.UTF8.GetBytes(e.Message), "text/plain");
        }
    }

    /// <summary>
    /// "unknown", and any word UsageStats does not accept, go out as an empty header value.
    /// </summary>
    private static (string Name, string Value) ReasonHeader(string category) =>
        ("X-Allelin-Reason",
            category != "unknown" && UsageStats.IsReasonWord(category) ? category
                : "");

    /// <summary>
    /// A code UsageStats does not accept goes out as an empty header value.
    /// </summary>
    private static (string Name, string Value) CodeHeader(string code) => ("X-Allelin-Code",
        UsageStats.IsCodeWord(code) ? code : "");

    /// <summary>Read a request body to its end and close it.</summary>
    private static byte[] ReadAll(Gio.InputStream body)
    {
        using var buffer = new MemoryStream();
        // Reads in 1 MiB chunks; a read of zero or less marks the end of the body.
        var chunk = new byte[1024 * 1024];
        while (true)
        {
            var read = body.Read(chunk, null);
            if (read <= 0) break;
            buffer.Write(chunk, 0, (int)read);
        }

        body.Close(null);
        return buffer.ToArray();
    }

    /// <summary>
    /// A save: the body is written where this kind of PUT goes (the document, its crash draft,
    /// a print or export copy) through SafeWriter, and the window is told. A failure writes
    /// nothing, keeps its message for LastError, and answers why.
    /// </summary>
    private static async Task SaveAsync(URISchemeRequest request, string id, PutKind kind)
    {
        var url = Base + id;
        if (Store.TargetOf(id, kind) is not var (target, raw))
        {
            SchemeResponse.Send(request, 404, "Not Found", Array.Empty<byte>(), "text/plain");
            return;
        }

        try
        {
            var stream = request.GetHttpBody();
            var body = stream == null ? Array.Empty<byte>() : ReadAll(stream);
            if (kind == PutKind.Autosave) Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Off the main loop: the write verifies by reading back and may wait for a lock.
            await Task.Run(() => SafeWriter.Write(target, new MemoryStream(body), backUp: kind is PutKind.Save or PutKind.Batch,
                requirePdf: !raw));
            LastErrors.Remove(id);
            switch (kind)
            {
                case PutKind.Save or PutKind.Batch:
                    // Reads now come from the file just written.
                    Store.ReleaseSource(id);
                    DocumentWritten?.Invoke(url, target);
                    break;
                case PutKind.Autosave:
                    if (Store.PathOf(id) is { } document) AutosaveStore.Shared.Written(document);
                    break;
                default:
                    CopyWritten?.Invoke(url, kind, target);
                    break;
            }

            SchemeResponse.Send(request, 204, "No Content", Array.Empty<byte>(), "text/plain");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or GLib.GException)
        {
            // A body that isn't a whole PDF is refused in words of its own (as the Windows program shows them).
            var message = e is InvalidDataException ? e.Message : SafeWriter.Describe(e, target);
            LastErrors[id] = message;
            SchemeResponse.Send(request, 500, "Internal Server Error", System.Text.Encoding.UTF8.GetBytes(message),
                "text/plain; charset=utf-8", ReasonHeader(UsageStats.Reason(e)), CodeHeader(UsageStats.Code(e) ?? ""));
        }
    }

    // MARK: - Signing

    /// <summary>Set or clear who writes this document's signature.</summary>
    public static void SetSigner(string? url, Func<byte[], byte[]>? signer)
    {
        var id = IdOf(url);
        if (id == null) return;

        // A null signer clears the entry, leaving this id with no signer.
        if (signer == null) Signers.Remove(id);
        else Signers[id] = signer;
    }

    /// <summary>
    /// A signing save. Answers with a signed copy that keeps the fields, or
    /// writes nothing and says why.
    /// </summary>
    private static async Task SignAsync(URISchemeRequest request, string id)
    {
        byte[]? body = null;
        try
        {
            // If the body cannot be read, it stays null and is passed on as null. A request with
            // no body is passed on the same way.
            var stream = request.GetHttpBody();
            if (stream != null) body = ReadAll(stream);
        }
        catch (GLib.GException)
        {
        }

        // Null when no signer is set for this id. The null is passed to the answer unchanged.
        var signer = Signers.GetValueOrDefault(id);

        // Off the main loop, because that is exactly what hangs when a call does.
        var answer = await Task.Run(() => DigitalSign.Answer(body, signer));
        // Only sizes are logged, never the document or signature bytes.
        Console.Error.WriteLine(answer.Ok
            ? $"[sign] signed {body?.Length ?? 0} bytes: CMS of {answer.Body.Length} bytes"
            : "[sign] failed: " + answer.Text);
        SchemeResponse.Send(request, (uint)answer.Status, answer.Reason, answer.Body, answer.ContentType);
    }
}
