using System.Globalization;

using System.Net;

using System.Net.Sockets;

using System.Text;

namespace Allelin;

/// <summary>A local listener that catches the browser round trip: the

/// provider sends the signed-in user to <c>http://127.0.0.1:PORT/allelin/oauth</c> with

/// the code, or an error, in the address.
///
/// A second copy of Allelin that finds a port taken does not fail on it: it

/// tries the next port in the list, and the browser comes back to that copy

/// instead. The listener reads the request itself, so the browser sees a page

/// with the outcome; no other program is asked to handle the address, and

/// nothing is installed for it.</summary>

internal sealed class LoopbackReceiver : IDisposable
{
    /// <summary>How long the browser has before the attempt is dropped.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>How long a connection has to send its answer. The browser

    /// writes the whole request the moment it connects, so nothing legitimate

    /// waits a second.</summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cap on the request head. Once this many bytes have arrived with no blank line, the
    /// connection is dropped without a page. Reads come in 4096-byte pieces, so up to 69,631 bytes
    /// can be gathered before the check stops the loop.
    /// </summary>
    private const int MaxRequest = 65_536;

    private readonly TcpListener _listener;
    private readonly string _path;
    /// <summary>
    /// This is 0 until an answer is taken and 1 after. It is set with CompareExchange so two
    /// connections racing on the address can't both deliver an answer.
    /// </summary>
    private int _taken;

    /// <summary>The port the loopback address names.</summary>
    public int Port { get; }

    /// <summary>
    /// When set, this replaces the provider's default wording on the success page.
    /// </summary>
    public string? SignedInText { get; set; }

    /// <summary>The address the browser comes back to, which is the one sent

    /// to the provider, which demands that they are the same.</summary>
    public string RedirectUri => _path == "/allelin/oauth"
        ? CloudConfig.RedirectUri(Port)
        : $"http://127.0.0.1:{Port.ToString(CultureInfo.InvariantCulture)}{_path}";

    private LoopbackReceiver(TcpListener listener, int port, string path)
    {
        _listener = listener;
        Port = port;
        _path = path;
    }

    /// <summary>Takes the first port in the list that nothing else holds.

    /// <c>ExclusiveAddressUse</c> is what makes a port that holds a program

    /// look taken: Windows will otherwise let two listeners bind the same one,

    /// and then the browser comes back to whichever happens to answer.</summary>

    /// <param name="ports">Defaults to <see cref="CloudConfig.RedirectPorts"/>.</param>
    /// <param name="path">Defaults to <c>/allelin/oauth</c>. A provider whose

    /// console insists on one loopback address of its own passes that path;

    /// the ports are always the same few, because every provider's console

    /// will take them all.</param>
    public static LoopbackReceiver Start(IEnumerable<int>? ports = null, string? path = null)
    {
        // The list is tried in order and the first port that starts wins. When every port fails,
        // the refusal is PortsInUse.
        foreach (int port in ports ?? CloudConfig.RedirectPorts)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            if (OperatingSystem.IsWindows())
            {
                // This has to be set before Start, because the option cannot change once the
                // socket is bound.
                listener.ExclusiveAddressUse = true;
            }

            try
            {
                listener.Start();
                return new LoopbackReceiver(listener, port, path ?? "/allelin/oauth");
            }
            catch (Exception e) when (e is SocketException or InvalidOperationException)
            {
                // This frees the failed attempt's socket before the next port is tried.
                listener.Stop();
            }
        }

        throw new CloudException(CloudErrorKind.PortsInUse);
    }

    /// <summary>Waits for the answer to land on the address.</summary>
    /// <param name="state">The sign-in's state value, which an answer must

    /// carry back.</param>
    /// <param name="providerName">Used in the words the page says.</param>
    /// <param name="timeout">Defaults to <see cref="Timeout"/>.</param>
    public async Task<LoopbackAnswer> WaitAsync(
        string state, string providerName, CancellationToken ct, TimeSpan? timeout = null)
    {
        // The caller resuming after the answer must not run inline inside the accept loop or the
        // cancellation callback that completed it.
        var answer = new TaskCompletionSource<LoopbackAnswer>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout ?? Timeout);
        // The caller cancelling and the deadline passing end the same way. Both fail the answer as
        // Cancelled and stop the listener, and stopping makes the pending accept throw.
        using var stop = deadline.Token.Register(() =>
        {
            answer.TrySetException(new CloudException(CloudErrorKind.Cancelled));
            try { _listener.Stop(); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });

        // This is not awaited. Its outcome reaches the caller only through the answer.
        _ = AcceptAsync(state, providerName, answer, deadline.Token);
        try
        {
            return await answer.Task.ConfigureAwait(false);
        }
        finally
        {
            // The listener also stops after a success, so later connections are refused. Dispose
            // stopping it again is harmless.
            try { _listener.Stop(); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        }
    }

    private async Task AcceptAsync(
        string state, string providerName, TaskCompletionSource<LoopbackAnswer> answer, CancellationToken ct)
    {
        // The loop ends once an answer is set. A connection already accepted is still handled.
        while (!ct.IsCancellationRequested && !answer.Task.IsCompleted)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException
                                          or InvalidOperationException)
            {
                // Stopping the listener is how a wait that runs out ends,
                // so it counts as that rather than as a failure.
                answer.TrySetException(new CloudException(CloudErrorKind.Cancelled, inner: e));
                break;
            }

            // Answering a browser is not worth ending the wait for: a bad
            // request gets its page and the wait goes on.
            _ = HandleAsync(client, state, providerName, answer, ct);
        }
    }

    private async Task HandleAsync(
        TcpClient client, string state, string providerName,
        TaskCompletionSource<LoopbackAnswer> answer, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                // Each connection has its own 15-second limit on top of the overall deadline. One
                // slow connection is cut without touching the others.
                using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
                limit.CancelAfter(RequestTimeout);
                NetworkStream stream = client.GetStream();

                string? target = await ReadTargetAsync(stream, limit.Token).ConfigureAwait(false);
                    // The target is also null for a non-GET head, or for one over the cap. The
                    // connection is then closed without any reply.
                    if (target == null)
                    {
                        return; // not a request at all; another connect may follow
                    }

                    // The target is joined to the loopback origin so Uri can split path and query.
                    // For example, "/allelin/oauth?code=a&state=b" gives AbsolutePath
                    // "/allelin/oauth".
                    var url = Uri.TryCreate(
                        $"http://127.0.0.1:{Port.ToString(CultureInfo.InvariantCulture)}{target}",
                        UriKind.Absolute, out Uri? uri)
                        ? uri : null;
                    LoopbackAnswer? read = url == null
                        ? null : Read(url, state, _path);

                    // An address that is not ours, or an answer after one has
                    // already been taken, gets an empty 404 and nothing else.
                    if (read == null || Interlocked.CompareExchange(ref _taken, 1, 0) != 0)
                    {
                        await RespondAsync(stream, 404, "Not Found", "", limit.Token)
                            .ConfigureAwait(false);
                        return;
                    }

                    // A provider error or a wrong state also takes the answer. It ends the wait
                    // with a 400 page, not a 404.
                    bool signedIn = read.Code != null;
                    string body = signedIn
                        ? SignedInText ?? CloudWords.BrowserSignedIn(providerName)
                        : CloudWords.BrowserFailed(read.Description is { Length: > 0 }
                            ? read.Description! : read.Error ?? "");
                    string html = Page(body);
                    try
                    {
                        await RespondAsync(stream, signedIn ? 200 : 400,
                            signedIn ? "OK" : "Bad Request", html, limit.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // This is in finally so the wait ends even when writing the page fails,
                        // for example after the tab was closed.
                        answer.TrySetResult(read);
                    }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException
                                          or OperationCanceledException or InvalidOperationException)
            {
                // A browser hanging up mid-answer is not worth ending the wait.
            }
        }
    }

    /// <summary>The request's path and query, from the first line of its head.</summary>
    private static async Task<string?> ReadTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[4096];
            var head = new List<byte>(1024);
            while (head.Count < MaxRequest)
            {
                int read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (read == 0) return null;
                head.AddRange(buffer.AsSpan(0, read).ToArray());
                // ASCII decoding turns non-ASCII bytes into '?'. That does not affect finding the
                // blank line or the shape of the first line.
                string text = Encoding.ASCII.GetString(head.ToArray());
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                // Only the head is used; any body after the blank line is ignored.
                if (end >= 0) return Target(text[..end]);
            }
            return null;
    }

    /// <summary>The target of a GET request's first line; <c>null</c> for

    /// anything else.</summary>
    public static string? Target(string head)
    {
        // For example, "GET /allelin/oauth?code=x HTTP/1.1" gives "/allelin/oauth?code=x". A target
        // that does not start with '/' is refused.
        string[] line = head.Split("\r\n", 2)[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return line is [{ } method, { } target, { } version]
               && method == "GET" && target.StartsWith('/') && version.StartsWith("HTTP/", StringComparison.Ordinal)
            ? target
            : null;
    }

    private static async Task RespondAsync(
        NetworkStream stream, int status, string reason, string html, CancellationToken ct)
    {
        // Content-Length counts UTF-8 bytes, not characters, so a non-ASCII description is sized
        // right.
        byte[] body = Encoding.UTF8.GetBytes(html);
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status.ToString(CultureInfo.InvariantCulture)} {reason}\r\n"
            + "Content-Type: text/html; charset=utf-8\r\nContent-Length: "
            + $"{body.Length.ToString(CultureInfo.InvariantCulture)}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        // Closing the sending side marks the end of the reply before the client is disposed.
        try { stream.Socket.Shutdown(SocketShutdown.Send); }
        catch (SocketException) { /* the browser had already gone: nothing to tell it */ }
    }

    /// <summary>Reads an answer out of an address. <c>null</c> when it is not

    /// one.</summary>
    public static LoopbackAnswer? Read(Uri url, string state, string? path = null)
    {
        // A trailing slash is accepted, so "/allelin/oauth/" matches, and the comparison is
        // case-sensitive. An error is checked before the state, so the provider's own reason is
        // shown even without a matching state.
        if (url == null || url.AbsolutePath.TrimEnd('/') != (path ?? "/allelin/oauth")) return null;
        Dictionary<string, string> query = ParseQuery(url.Query);
        string? error = query.GetValueOrDefault("error");
        if (!string.IsNullOrEmpty(error))
        {
            return new LoopbackAnswer(null, error, query.GetValueOrDefault("error_description") ?? "");
        }
        // A missing state fails this check as well.
        if (query.GetValueOrDefault("state") != state)
        {
            return new LoopbackAnswer(null, "state", "the answer did not match this sign-in");
        }
        string? code = query.GetValueOrDefault("code");
        return string.IsNullOrEmpty(code)
            ? new LoopbackAnswer(null, "no_code", "")
            : new LoopbackAnswer(code, null, null) { PickedIds = PickedIds(query.GetValueOrDefault("picked_file_ids")) };
    }

    /// <summary>The picker's answer: file identifiers, comma-separated.</summary>
    public static IReadOnlyList<string> PickedIds(string? value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>An address's query, decoded to what was typed.</summary>
    public static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string part in query.TrimStart('?')
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int equals = part.IndexOf('=');
            // '+' becomes a space before unescaping, so "a+b" reads "a b" while "%2B" stays "+". A
            // repeated key keeps its last value, and a part with no '=' maps to "".
            string key = Uri.UnescapeDataString((equals < 0 ? part : part[..equals]).Replace('+', ' '));
            string value = equals < 0 ? "" : Uri.UnescapeDataString(part[(equals + 1)..].Replace('+', ' '));
            result[key] = value;
        }
        return result;
    }

    /// <summary>
    /// The text is HTML-encoded, so a description carried in the address shows as text, not markup.
    /// </summary>
    public static string Page(string text) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><title>"
        + WebUtility.HtmlEncode("Allelin PDF") + "</title><style>body{font:15px system-ui,sans-serif;"
        + "margin:15vh auto;max-width:28em;padding:0 16px;color:#222}@media (prefers-color-scheme:dark)"
        + "{body{background:#1e1e1e;color:#eee}}</style></head><body><p>"
        + WebUtility.HtmlEncode(text) + "</p></body></html>";

    public void Dispose()
    {
        try { _listener.Stop(); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }
}
