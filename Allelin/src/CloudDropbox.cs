/*
 * Connects the app's cloud client interface to Dropbox's HTTP API. Metadata calls go as
 * JSON-bodied RPC posts to the API host. File bytes go to the content host, with their arguments
 * in the Dropbox-API-Arg header. RpcAsync and ContentAsync accept a 409 reply and pass the body
 * through Checked, which turns any error_summary into a CloudException through Error. Listing
 * pages through cursors, and downloads pick up the revision from the reply header. Uploads either
 * send the file at once or open a session, append chunks and finish with the commit, while a
 * small-file set reads, writes and deletes short files by path.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Revisions ride along: `rev` in the result header, `update` to overwrite.
internal sealed class CloudDropbox : ICloudClient
{
    /// <summary>
    /// Read on every access, so the environment is consulted on each call; when ALLELIN_CLOUD_HOST
    /// is set, it replaces both this base and the content base with the same value.
    /// </summary>
    static string Api => (CloudConfig.Env("ALLELIN_CLOUD_HOST") ?? "https://api.dropboxapi.com") + "/2/";
    static string Content => (CloudConfig.Env("ALLELIN_CLOUD_HOST") ?? "https://content.dropboxapi.com") + "/2/";

    /// <summary>
    /// Sends every request this client makes; most calls pass their own retry and accepted-status
    /// options along with it.
    /// </summary>
    readonly CloudTransport _t;

    public CloudDropbox(CloudTransport transport) { _t = transport; }

    public CloudProvider Provider { get { return CloudProvider.Dropbox; } }

    /// <summary>
    /// Dropbox has a single root, so the list always holds just the Root item.
    /// </summary>
    public Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<CloudItem>>([Root]);

    /// <summary>
    /// Builds a fresh item on each access; its empty Id is the path the API uses for the top of the
    /// Dropbox, and SmallPath gives no path for it.
    /// </summary>
    public static CloudItem Root => new()
    {
        Id = "",
        Name = "Dropbox",
        IsFolder = true,
        Kind = CloudRootKind.Folder,
    };

    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        var items = new List<CloudItem>();
        // Asks for up to 2000 entries per page without recursion, then follows the cursor through
        // list_folder/continue until has_more is false; each page's document is disposed once its
        // entries are copied out.
        using (var first = await RpcAsync("files/list_folder", new JsonObject
        {
            ["path"] = folder.Id, ["recursive"] = false, ["limit"] = 2000,
        }, ct))
        {
            var page = ParseList(first.RootElement);
            items.AddRange(page.Items);
            while (page.More)
            {
                using var next = await RpcAsync(
                    "files/list_folder/continue",
                    new JsonObject { ["cursor"] = page.Cursor }, ct);
                page = ParseList(next.RootElement);
                items.AddRange(page.Items);
            }
        }
        return CloudClients.Children(folder, items);
    }

    /// <summary>
    /// Entries that Item rejects come back as null and are dropped by OfType, so a page can hold
    /// fewer items than the entries array.
    /// </summary>
    public static (List<CloudItem> Items, string Cursor, bool More) ParseList(JsonElement r)
        => (CloudJson.Arr(r, "entries").Select(Item).OfType<CloudItem>().ToList(),
            CloudJson.Str(r, "cursor"),
            CloudJson.Bool(r, "has_more"));

    /// <summary>
    /// Folders are keyed by their lower-cased path and files by their id; an untagged entry is read
    /// as a file, while a file without an id or any other tag gives null.
    /// </summary>
    public static CloudItem? Item(JsonElement e)
    {
        var kind = CloudJson.Str(e, ".tag");
        var name = CloudJson.Str(e, "name");
        if (kind == "folder")
            return new CloudItem
            {
                Id = CloudJson.Str(e, "path_lower"),
                Name = name,
                IsFolder = true,
                Kind = CloudRootKind.Folder,
                PathLower = CloudJson.Str(e, "path_lower"),
            };
        if (kind == "file" || kind == "")
        {
            if (CloudJson.Str(e, "id").Length == 0) return null;
            return new CloudItem
            {
                Id = CloudJson.Str(e, "id"),
                Name = name,
                Size = CloudJson.Long(e, "size"),
                Modified = CloudFormat.ParseTime(CloudJson.Str(e, "server_modified")),
                VersionId = CloudJson.Str(e, "rev"),
                PathLower = CloudJson.Str(e, "path_lower"),
            };
        }
        return null;
    }

    /// <summary>
    /// Options for RPC calls that take a 409 as an answer instead of a failure, so Checked can read
    /// the error_summary in its body.
    /// </summary>
    private static readonly CloudSend Send409 = new() { Accept = s => s == HttpStatusCode.Conflict };

    public async Task<CloudItem> DownloadAsync(CloudItem item, string destination, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // The answer to the download request carries the revision with the
        // data, so the version and the bytes agree without a second call.
        string? rev = null;
        try
        {
            await _t.DownloadAsync(
                () => Request(Content + "files/download", new JsonObject { ["path"] = item.Id }),
                destination, item.Size, progress, ct, retry: true,
                r =>
                {
                    // Runs on the reply; a missing or unparsable Dropbox-API-Result header leaves
                    // rev null, so the item keeps its old VersionId, while a non-empty rev
                    // replaces it.
                    if (r.Headers.TryGetValues("Dropbox-API-Result", out var values))
                        try
                        {
                            using var doc = JsonDocument.Parse(values.First());
                            rev = CloudJson.Str(doc.RootElement, "rev");
                        }
                        catch (JsonException) { }
                });
        }
        catch (CloudException ex) when (ex.Status == 409 && ex.Kind == CloudErrorKind.Conflict)
        {
            // Removed meanwhile, moved, or turned into a folder.
            throw Error(ex.Detail);
        }
        return item with { VersionId = rev is { Length: > 0 } ? rev : item.VersionId };
    }

    // What both upload shapes commit the file with.
    public static JsonObject Commit(CloudItem folder, string name, CloudItem? replacing)
        => new()
        {
            ["path"] = replacing?.Id is { Length: > 0 } p
                ? p
                : folder.Id.TrimEnd('/') + "/" + name,
            ["mode"] = replacing?.VersionId is { Length: > 0 } rev
                ? new JsonObject { [".tag"] = "update", ["update"] = rev }
                : "add",
            ["autorename"] = false,
            ["mute"] = true,
        };

    /// <summary>
    /// Sizes the file once, builds the commit and lets CloudUploadRules.Plan choose between one
    /// request and a session; the single upload and the finishing call go with retry off, while the
    /// session start may be retried.
    /// </summary>
    public async Task<CloudItem> UploadAsync(string file, CloudItem folder, string name, CloudItem? replacing, IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        long size = new FileInfo(file).Length;
        var commit = Commit(folder, name, replacing);
        var plan = CloudUploadRules.Plan(Provider, size);

        JsonDocument response;
        if (plan.Mode == CloudUploadMode.Simple)
        {
            response = await ContentAsync("files/upload", commit,
                () => FileSliceContent.Whole(file, CloudClients.Sent(progress, 0, size),
                                             "application/octet-stream"),
                ct, retry: false);
        }
        else
        {
            // Everything before the last chunk is appended to a session,
            // and the last chunk finishes it.
            long chunk = plan.ChunkSize;
            // A file no larger than one chunk is sent whole by start, which leaves nothing to
            // append and an empty finish.
            long first = Math.Min(chunk, size);
            string session;
            using (var opened = await ContentAsync(
                "files/upload_session/start",
                new JsonObject { ["close"] = false },
                () => new FileSliceContent(file, 0, first, CloudClients.Sent(progress, 0, size),
                                           "application/octet-stream"),
                ct, retry: true))
            {
                session = CloudJson.Str(opened.RootElement, "session_id");
            }

            long at = first;
            // Consecutive requests that moved nothing. Three is already far more than
            // a transient dip needs, far fewer than spinning forever costs.
            int stalled = 0;
            // Runs only while more than a chunk is left, so finish always carries the remainder.
            // Example with a 4 MB chunk and a 10 MB file: start sends 0–4, one append sends 4–8,
            // the loop stops with 2 left, and finish sends 8–10.
            while (size - at > chunk)
            {
                long reached = await AppendAsync(file, session, at, chunk, size, progress, ct);
                // A server offset that isn't ahead of the current one, including one that moves
                // back, counts as a stall; any forward move resets the count.
                stalled = reached > at ? 0 : stalled + 1;
                if (stalled >= 3)
                    throw new CloudException(CloudErrorKind.Http,
                        "Dropbox didn't take the upload's next part");
                // Taking the server's offset means a part it reported at a wrong offset is resent
                // from where the server actually stands.
                at = reached;
            }

            // What's left is no more than one chunk.
            long done = at, rest = size - at;
            response = await ContentAsync("files/upload_session/finish", new JsonObject
            {
                ["cursor"] = new JsonObject { ["session_id"] = session, ["offset"] = done },
                ["commit"] = commit,
            }, () => new FileSliceContent(file, done, rest, CloudClients.Sent(progress, done, size),
                                          "application/octet-stream"),
            ct, retry: false);
        }

        using (response)
        {
            // A reply that Item can't read becomes an Unknown error; the new item's Path is the
            // folder's path with the folder appended.
            return (Item(response.RootElement)
                    ?? throw new CloudException(CloudErrorKind.Unknown, ""))
                   with { Path = [.. folder.Path, folder] };
        }
    }

    // Returns where the server's count says the upload now stands.
    async Task<long> AppendAsync(
        string file, string session, long offset, long length, long size,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // Not wrapped in Checked: the 409 body is inspected here so an incorrect offset can be
        // recovered instead of thrown.
        using var body = await _t.JsonAsync(() =>
        {
            var request = Request(Content + "files/upload_session/append_v2", new JsonObject
            {
                ["cursor"] = new JsonObject { ["session_id"] = session, ["offset"] = offset },
                ["close"] = false,
            });
            // The delegate builds a fresh request and body each time it's called, as a sent
            // HttpRequestMessage can't be sent again.
            request.Content = new FileSliceContent(file, offset, length,
                                                   CloudClients.Sent(progress, offset, size),
                                                   "application/octet-stream");
            return request;
        }, ct, CloudSend.Transfer with
        {
            Accept = s => s == HttpStatusCode.Conflict,  // "offset" below
        });
        string error = CloudJson.Str(body.RootElement, "error_summary");
        // With no error the whole slice counts as taken, e.g. offset 4 MB plus length 4 MB returns
        // 8 MB.
        if (error.Length == 0) return offset + length;
        // A part that didn't take but told us what the offset is has to be
        // resent; anything else is the failure it says.
        long? correct = CorrectOffset(body.RootElement);
        // A correct offset below zero or past the file's size isn't used, and the error is thrown
        // as Error maps it.
        if (correct is >= 0 and { } onto && onto <= size) return onto;
        throw Error(error);
    }

    /// <summary>
    /// Null for any error tag other than incorrect_offset, so callers can tell a recoverable offset
    /// from every other failure.
    /// </summary>
    public static long? CorrectOffset(JsonElement body)
    {
        var error = CloudJson.Obj(body, "error");
        return CloudJson.Str(error, ".tag") == "incorrect_offset"
            ? CloudJson.Long(error, "correct_offset")
            : null;
    }

    /// <summary>
    /// Returns the entry's current rev, or null when the rev is empty or the entry no longer
    /// exists.
    /// </summary>
    public async Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct)
    {
        try
        {
            using var doc = await RpcAsync("files/get_metadata",
                new JsonObject { ["path"] = item.Id }, ct);
            return CloudJson.Str(doc.RootElement, "rev") is { Length: > 0 } rev ? rev : null;
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound)
        {
            return null;
        }
    }

    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        // Sent with no body and without Send409 or Checked, so an error reply is left to the
        // transport's own handling.
        using var doc = await _t.JsonAsync(() =>
            new HttpRequestMessage(HttpMethod.Post, Api + "users/get_current_account"), ct);
        return ParseAccount(doc.RootElement);
    }

    public static CloudIdentity ParseAccount(JsonElement r)
        => new(CloudJson.Str(r, "account_id"),
               CloudJson.Str(CloudJson.Obj(r, "name"), "display_name"),
               CloudJson.Str(r, "email"));

    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        using var doc = await RpcAsync("files/create_folder_v2", new JsonObject
        {
            ["path"] = parent.Id.TrimEnd('/') + "/" + name,
            ["autorename"] = false,
        }, ct);
        // The new folder's Id is its lower-cased path, matching how Item keys folders, so later
        // calls address it by path.
        var meta = CloudJson.Obj(doc.RootElement, "metadata");
        var path = CloudJson.Str(meta, "path_lower");
        return new CloudItem
        {
            Id = path,
            Name = CloudJson.Str(meta, "name"),
            IsFolder = true,
            Kind = CloudRootKind.Folder,
            PathLower = path,
            Path = [.. parent.Path, parent],
        };
    }

    // Dropbox answers 409 for most failures, with the detail in
    // `error_summary`, so a 409 is taken and its body checked.
    Task<JsonDocument> RpcAsync(string endpoint, JsonObject args, CancellationToken ct)
        => Checked(_t.SendJsonAsync(HttpMethod.Post, Api + endpoint,
                                    args, ct, send: Send409));

    /// <summary>
    /// Arguments travel in the header while body() supplies the bytes; body is called inside the
    /// delegate so each attempt gets fresh content.
    /// </summary>
    Task<JsonDocument> ContentAsync(string endpoint, JsonObject args, Func<HttpContent> body, CancellationToken ct, bool retry = true)
        => Checked(_t.JsonAsync(() =>
        {
            var request = Request(Content + endpoint, args);
            request.Content = body();
            return request;
        }, ct, CloudSend.Transfer with
        {
            Retry = retry,
            Accept = s => s == HttpStatusCode.Conflict,
        }));

    static HttpRequestMessage Request(string url, JsonObject args)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url);
        // Added without validation so the JSON text goes into the header as it is.
        request.Headers.TryAddWithoutValidation("Dropbox-API-Arg", args.ToJsonString());
        return request;
    }

    static async Task<JsonDocument> Checked(Task<JsonDocument> call)
    {
        var doc = await call.ConfigureAwait(false);
        string summary = CloudJson.Str(doc.RootElement, "error_summary");
        if (summary.Length == 0) return doc;
        // Disposed before throwing, since the caller never receives the document.
        doc.Dispose();
        throw Error(summary);
    }

    public static CloudException Error(string summary)
    {
        // Trailing dots and slashes are trimmed first, e.g. "path/not_found/..." becomes
        // "path/not_found". The checks run in order, so a summary holding both not_found and
        // conflict is NotFound. Every result carries status 409, and insufficient space gets a
        // readable message in place of the tag.
        var tag = summary.TrimEnd('.', '/');
        if (tag.Contains("not_found", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.NotFound, tag, 409);
        if (tag.Contains("conflict", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.Conflict, tag, 409);
        if (tag.Contains("too_large", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.TooLarge, tag, 409, 375809638400L);
        if (tag.Contains("insufficient_space", StringComparison.Ordinal))
            return new CloudException(CloudErrorKind.Http, "Your Dropbox is full", 409);
        return new CloudException(CloudErrorKind.Http, tag, 409);
    }

    public bool SupportsSmallFiles => true;

    // The file's path is the folder's with the name on the end. A folder
    // named by an "id:" handle, or the root, gives none.
    public static string? SmallPath(CloudItem folder, string name)
        => folder.Id.Length != 0 && !folder.Id.StartsWith("id:", StringComparison.Ordinal)
            ? folder.Id.TrimEnd('/') + "/" + name
            : null;

    public async Task<byte[]?> ReadSmallFileAsync(CloudItem folder, string name, CancellationToken ct)
    {
        // Returns null when there's no path, when the file is missing, or when it is over 65536
        // bytes.
        if (SmallPath(folder, name) is not { } path) return null;
        using var response = await _t.SendAsync(() => Request(Content + "files/download",
            new JsonObject { ["path"] = path }), ct, Send409).ConfigureAwait(false);
        // The body is read before the status check so a 409's error_summary can be parsed from it.
        var body = await CloudSmallFiles.BytesAsync(response, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            // Dropbox answers a missing file, and a path pointing at a folder,
            // with 409 and the detail in the body.
            var summary = "";
            // An unparsable body leaves the summary empty, which Error maps to a plain Http error
            // that is then thrown.
            try
            {
                using var doc = JsonDocument.Parse(body);
                summary = CloudJson.Str(doc.RootElement, "error_summary");
            }
            catch (JsonException) { }
            var missing = Error(summary);
            if (missing.Kind == CloudErrorKind.NotFound) return null;
            throw missing;
        }
        // Anything larger isn't a small file.
        return body.Length <= 65536 ? body : null;
    }

    public async Task WriteSmallFileAsync(CloudItem folder, string name, byte[] data, string mediaType, CancellationToken ct)
    {
        // Unlike Commit, this overwrites with no revision check; a folder without a usable path is
        // reported as NotFound.
        string path = SmallPath(folder, name)
            ?? throw new CloudException(CloudErrorKind.NotFound, "");
        var args = new JsonObject
        {
            ["path"] = path,
            ["mode"] = "overwrite",
            ["autorename"] = false,
            ["mute"] = true,
        };
        // The empty block only disposes the reply; Checked has already thrown on any
        // error_summary.
        using (var doc = await ContentAsync("files/upload", args,
            () => CloudSmallFiles.Content(data, "application/octet-stream"), ct,
            retry: false).ConfigureAwait(false)) { }
    }

    public async Task DeleteSmallFileAsync(CloudItem folder, string name, CancellationToken ct)
    {
        // A folder with no usable path has nothing to delete, so this returns without a call.
        if (SmallPath(folder, name) is not { } path) return;
        // A file that's already gone is what was asked for.
        try
        {
            using var doc = await RpcAsync("files/delete_v2",
                new JsonObject { ["path"] = path }, ct).ConfigureAwait(false);
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound) { }
    }
}
