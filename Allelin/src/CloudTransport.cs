/*
 * Sends a cloud client's requests with a bearer token from the token delegate, retrying transient
 * failures with growing waits and turning refused or failed answers into CloudExceptions.
 * SendAsync is the core loop; JsonAsync and its two helpers parse its answer as JSON, and
 * DownloadAsync streams it to a file. The token delegate is asked with false first and with true
 * after a 401, at most once per call, and the signedOut callback runs when even the renewed token
 * is refused. Because each try needs a fresh message, callers pass a factory that builds the
 * request anew.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Every request a cloud client sends: the account's bearer token (renewed once when the service
/// refuses it), retries of transient failures, and statuses turned into <see cref="CloudException"/>s.
/// Requests come from a factory, since a message can't be sent twice.
/// </summary>
internal sealed class CloudTransport(HttpClient http, Func<bool, CancellationToken, Task<string>> token, Action? signedOut)
{
    /// <summary>
    /// Tries per request for transient failures; the extra try after a token renewal doesn't count
    /// toward them.
    /// </summary>
    const int Attempts = 3;

    public static HttpContent JsonBody(JsonObject body, string mediaType) =>
        new StringContent(body.ToJsonString(), Encoding.UTF8, mediaType);

    public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct, CloudSend? send = null)
    {
        send ??= CloudSend.Default;
        // Passed to the token delegate, so the first try asks for the current token and only a try
        // after a 401 asks for a renewed one.
        var renewed = false;
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage response;
            // Each try gets its own timeout linked to the caller's token; when only the timeout
            // fires, the cancellation isn't the caller's and is handled as a network failure
            // below, so it may be retried.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(send.Timeout);
            try
            {
                using var request = make();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await token(renewed, ct).ConfigureAwait(false));
                response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new CloudException(CloudErrorKind.Cancelled); }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException or IOException)
            {
                // With Retry set, a failed send waits and tries again; the third failure, or the
                // first when Retry is off, becomes a Network error.
                if (send.Retry && attempt < Attempts) { await Backoff(attempt, ct).ConfigureAwait(false); continue; }
                throw new CloudException(CloudErrorKind.Network, e.Message, inner: e);
            }

            var status = response.StatusCode;
            // Accept returning true hands a non-success response back to the caller undisposed; a
            // null Accept compares as not true.
            if (response.IsSuccessStatusCode || send.Accept?.Invoke(status) == true) return response;
            // The service's reason is read before the response is disposed.
            var detail = await Detail(response, ct).ConfigureAwait(false);
            response.Dispose();
            // Stepping attempt back means the try with the renewed token doesn't use up a retry,
            // so a call can reach four sends in all.
            if (status == HttpStatusCode.Unauthorized)
            {
                // One renewal; a token refused twice is a signed-out account.
                if (!renewed) { renewed = true; attempt--; continue; }
                signedOut?.Invoke();
                throw new CloudException(CloudErrorKind.SignedOut, detail, 401);
            }
            // A transient status on the last try, or any other status, maps to an error kind
            // through Failure.
            if (send.Retry && attempt < Attempts && Transient(status)) { await Backoff(attempt, ct).ConfigureAwait(false); continue; }
            throw Failure(status, detail);
        }
    }

    public async Task<JsonDocument> JsonAsync(Func<HttpRequestMessage> make, CancellationToken ct, CloudSend? send = null)
    {
        using var response = await SendAsync(make, ct, send).ConfigureAwait(false);
        var body = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // An empty body parses as an empty object, so CloudJson reads of it come back empty rather
        // than failing; the caller owns the returned document.
        return JsonDocument.Parse(body.Length == 0 ? "{}"u8.ToArray() : body);
    }

    public Task<JsonDocument> GetJsonAsync(string url, CancellationToken ct) =>
        JsonAsync(() => new HttpRequestMessage(HttpMethod.Get, url), ct);

    /// <summary>
    /// The factory builds new content each try, since sent content can't be reused.
    /// </summary>
    public Task<JsonDocument> SendJsonAsync(HttpMethod method, string url, JsonObject body, CancellationToken ct, CloudSend? send = null) =>
        JsonAsync(() => new HttpRequestMessage(method, url) { Content = JsonBody(body, "application/json") }, ct, send);

    /// <summary>The response body written to destination (through a scratch file, so a failed
    /// download leaves no half file), reporting bytes as they arrive.</summary>
    public async Task DownloadAsync(Func<HttpRequestMessage> make, string destination, long? size, IProgress<CloudProgress>? progress,
        CancellationToken ct, bool retry = true, Action<HttpResponseMessage>? answered = null)
    {
        // Downloads use the longer transfer timeout, and the caller may turn retries off.
        using var response = await SendAsync(make, ct, CloudSend.Transfer with { Retry = retry }).ConfigureAwait(false);
        // answered sees the response, such as its headers, before any bytes are written.
        answered?.Invoke(response);
        // The total prefers the response's Content-Length, then the caller's size, and is null
        // when neither is known.
        var total = response.Content.Headers.ContentLength ?? size;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // Bytes go to destination plus ".part"; only a full read moves it over destination,
        // replacing any file there.
        var scratch = destination + ".part";
        try
        {
            using (var target = new FileStream(scratch, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    // Progress is reported after each read of up to 81920 bytes, with the running
                    // count.
                    progress?.Report(new CloudProgress(done, total));
                }
            }
            // After the move the scratch file is gone, so the delete in finally only removes a
            // partial file left by a failure or cancel.
            File.Move(scratch, destination, overwrite: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new CloudException(CloudErrorKind.Cancelled); }
        catch (Exception e) when (e is HttpRequestException or IOException) { throw new CloudException(CloudErrorKind.Network, e.Message, inner: e); }
        finally { try { File.Delete(scratch); } catch (IOException) { } }
    }

    /// <summary>
    /// 408, 429 and every status from 500 up count as transient.
    /// </summary>
    static bool Transient(HttpStatusCode s) => (int)s >= 500 || (int)s == 429 || s == HttpStatusCode.RequestTimeout;

    /// <summary>
    /// Waits 500 ms times 2^(attempt-1): 500 ms after the first try, 1000 ms after the second.
    /// </summary>
    static Task Backoff(int attempt, CancellationToken ct) => Task.Delay(TimeSpan.FromMilliseconds(500 * (1 << (attempt - 1))), ct);

    /// <summary>
    /// 404 and 410 read as not found, 409 and 412 as conflict, 413 as too large, and any other
    /// status as a plain Http error, each keeping the status.
    /// </summary>
    static CloudException Failure(HttpStatusCode status, string detail) => (int)status switch
    {
        404 or 410 => new CloudException(CloudErrorKind.NotFound, detail, (int)status),
        409 or 412 => new CloudException(CloudErrorKind.Conflict, detail, (int)status),
        413 => new CloudException(CloudErrorKind.TooLarge, detail, 413),
        _ => new CloudException(CloudErrorKind.Http, detail, (int)status),
    };

    /// <summary>The service's own words for a failure: error_summary, error.message, error_description or message.</summary>
    static async Task<string> Detail(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(text);
            var r = doc.RootElement;
            // The first non-empty of these keys, in the order listed, wins; a root that isn't an
            // object reads every key as empty.
            foreach (var d in new[] { CloudJson.Str(r, "error_summary"), CloudJson.Str(CloudJson.Obj(r, "error"), "message"),
                         CloudJson.Str(r, "error_description"), CloudJson.Str(r, "message"), CloudJson.Str(r, "error") })
                if (d.Length > 0) return d;
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException or OperationCanceledException) { }
        // A body that isn't JSON, or can't be read, gives an empty detail so the status still
        // decides the error.
        return "";
    }
}
