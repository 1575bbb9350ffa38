/*
 * Lists, downloads, uploads and keeps small files in Google Drive through its v3 REST endpoints,
 * sending every request through the shared CloudTransport. Item ids are either a bare file id or a
 * drive id joined to a file id inside a shared drive; FileId and DriveId split them, and the drive
 * part is carried through listing, parsing and uploads so results keep it. Listings page through
 * nextPageToken until none comes back and keep only folders and PDFs. Uploads use either one
 * multipart request or a resumable session sent in slices, as CloudUploadRules.Plan decides. The
 * "sharedWithMe" pseudo-folder can be listed, but new files, folders and small files are refused
 * there.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Google Drive files via the REST API. Only folders and PDFs are listed; larger saves go
/// to the resumable upload endpoint slice by slice.</summary>
sealed class CloudGoogleDrive : ICloudClient
{
    /// <summary>
    /// The host comes from ALLELIN_CLOUD_HOST when CloudConfig.Env returns one, else the public
    /// Google host; both properties read it again on every access.
    /// </summary>
    static string Api => (CloudConfig.Env("ALLELIN_CLOUD_HOST") ?? "https://www.googleapis.com") + "/drive/v3/";
    static string UploadApi => (CloudConfig.Env("ALLELIN_CLOUD_HOST") ?? "https://www.googleapis.com") + "/upload/drive/v3/files";
    public const string FolderMime = "application/vnd.google-apps.folder";
    public const string SharedId = "sharedWithMe";
    /// <summary>
    /// Field mask for file entries; Item reads exactly these fields, and
    /// capabilities/canAddChildren feeds CanAdd, so a field dropped here reads as missing there.
    /// </summary>
    const string FileFields = "id,name,mimeType,size,modifiedTime,headRevisionId,md5Checksum,driveId,capabilities/canAddChildren";
    readonly CloudTransport _t;
    public CloudGoogleDrive(CloudTransport transport) { _t = transport; }
    public CloudProvider Provider => CloudProvider.GoogleDrive;

    public async Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct)
    {
        // Two fixed roots come before any shared drives: "root" is Drive's alias for My Drive, and
        // the shared view is marked as not accepting uploads.
        var roots = new List<CloudItem> {
            new() { Id = "root", Name = "My Drive", IsFolder = true, Kind = CloudRootKind.Drive },
            new() { Id = SharedId, Name = "Shared with Me", IsFolder = true,
                    Kind = CloudRootKind.Folder, CanUpload = false },
        };
        // page starts as "" rather than null so the loop runs at least once; DrivesUrl leaves out
        // pageToken for "", and the loop ends when nextPageToken is missing or empty.
        for (var page = ""; page != null;)
            using (var doc = await _t.GetJsonAsync(DrivesUrl(page), ct))
            {
                roots.AddRange(ParseDrives(doc.RootElement));
                var next = CloudJson.Str(doc.RootElement, "nextPageToken");
                page = next is { Length: > 0 } ? next : null;
            }
        return roots;
    }

    public static string DrivesUrl(string page) =>
        Api + "drives?pageSize=100&fields=" + Uri.EscapeDataString("nextPageToken,drives(id,name,capabilities/canAddChildren)")
        + (page.Length > 0 ? "&pageToken=" + Uri.EscapeDataString(page) : "");

    /// <summary>
    /// A shared drive's root folder is given the drive id joined with itself, so DriveId and FileId
    /// both recover the drive id from it.
    /// </summary>
    public static IEnumerable<CloudItem> ParseDrives(JsonElement r) =>
        CloudJson.Arr(r, "drives").Select(d => new CloudItem {
            Id = CloudIds.Join(CloudJson.Str(d, "id"), CloudJson.Str(d, "id")), Name = CloudJson.Str(d, "name"),
            IsFolder = true, Kind = CloudRootKind.Drive, CanUpload = CanAdd(d),
        }).ToList();

    /// <summary>
    /// Returns false only when capabilities.canAddChildren is present and literally JSON false; a
    /// non-object element, a missing capabilities object or flag, or a true value all give true.
    /// </summary>
    public static bool CanAdd(JsonElement e) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("capabilities", out var c)
        || c.ValueKind != JsonValueKind.Object || !c.TryGetProperty("canAddChildren", out var v)
        || v.ValueKind != JsonValueKind.False;  // missing counts as allowed

    /// <summary>A <see cref="CloudItem.Id"/> is "drive|file" inside a shared drive.</summary>
    public static string FileId(string id)
    {
        // Takes the text after the last bar: "d1|f9" gives "f9", and an id with no bar is returned
        // whole.
        var split = id.LastIndexOf('|');
        return split < 0 ? id : id[(split + 1)..];
    }

    public static string? DriveId(string id)
    {
        // Takes the text before the first bar; a missing bar or a bar at position 0 ("|f9") gives
        // null, so such an id is treated as outside any shared drive.
        var split = id.IndexOf('|');
        return split <= 0 ? null : id[..split];
    }

    static string Id(string? drive, string file) => drive == null ? file : CloudIds.Join(drive, file);

    public static string ListUrl(string folderId, string? pageToken, bool viaSharedWithMe = false)
    {
        // The shared view has no parent folder to query, so it lists by the sharedWithMe flag
        // instead.
        var shared = folderId == SharedId;
        var drive = shared ? null : DriveId(folderId);
        var file = FileId(folderId);
        // Backslashes are doubled before quotes are escaped; the other order would double the
        // backslash just added before each quote.
        var q = shared ? "sharedWithMe=true and trashed=false"
            : "'" + file.Replace("\\", "\\\\").Replace("'", "\\'") + "' in parents and trashed=false";
        // No drive id searches the user's own files; a shared-drive folder reached through the
        // shared view searches all drives instead of naming the one drive.
        var where = drive == null ? "&corpora=user"
            : viaSharedWithMe ? "&corpora=allDrives"
            : "&corpora=drive&driveId=" + Uri.EscapeDataString(drive);
        var url = Api + "files?q=" + Uri.EscapeDataString(q)
            + "&fields=" + Uri.EscapeDataString("nextPageToken,files(" + FileFields + ")") + "&pageSize=1000" + where
            + "&supportsAllDrives=true&includeItemsFromAllDrives=true"
            + (shared ? "" : "&orderBy=folder,name_natural");
        // A null or empty token gives the first page.
        return pageToken is { Length: > 0 } ? url + "&pageToken=" + Uri.EscapeDataString(pageToken) : url;
    }

    public async Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct)
    {
        var items = new List<CloudItem>();
        // The first request sends no page token; the loop stops when ParseList reports no next
        // page.
        for (string? page = null; ;)
        {
            using var doc = await _t.GetJsonAsync(ListUrl(folder.Id, page, ViaSharedWithMe(folder)), ct);
            // Children of the shared view get no inherited drive, since that listing spans drives;
            // Item still takes each file's own driveId when the response has one.
            var (batch, next) = ParseList(doc.RootElement, folder.Id == SharedId ? null : DriveId(folder.Id));
            items.AddRange(batch);
            if (next == null) break;
            page = next;
        }
        // Every page is gathered before the combined list is handed to CloudClients.Children with
        // the folder.
        return CloudClients.Children(folder, items);
    }

    /// <summary>
    /// True when the first entry of the folder's path is the shared view; an empty path gives
    /// false.
    /// </summary>
    public static bool ViaSharedWithMe(CloudItem folder) => folder.Path.Count > 0 && folder.Path[0].Id == SharedId;

    public static (List<CloudItem> Items, string? NextPage) ParseList(JsonElement r, string? drive = null)
    {
        // Item returns null for entries that are neither folders nor PDFs, and OfType drops those
        // nulls.
        var items = CloudJson.Arr(r, "files").Select(e => Item(e, drive)).OfType<CloudItem>().ToList();
        var next = CloudJson.Str(r, "nextPageToken");
        return (items, next is { Length: > 0 } ? next : null);
    }

    public static CloudItem? Item(JsonElement e, string? drive = null)
    {
        // Any other type, such as a native Google document, makes Item return null.
        var mime = CloudJson.Str(e, "mimeType");
        var folder = mime == FolderMime;
        // Only folders and PDFs are listed.
        if (!folder && mime != "application/pdf") return null;
        // A driveId in the response wins over the one passed in from the parent listing.
        if (CloudJson.Str(e, "driveId") is { Length: > 0 } own) drive = own;
        // Folders get no size or version; files always allow upload, folders only as CanAdd reads
        // their capabilities; an empty headRevisionId becomes null.
        return new CloudItem {
            Id = Id(drive, CloudJson.Str(e, "id")), Name = CloudJson.Str(e, "name"), IsFolder = folder,
            Kind = folder ? CloudRootKind.Folder : default,
            Mime = mime,
            Size = folder ? null : CloudJson.Long(e, "size"),
            Modified = CloudFormat.ParseTime(CloudJson.Str(e, "modifiedTime")),
            VersionId = folder ? null : CloudJson.Str(e, "headRevisionId") is { Length: > 0 } v ? v : null,
            CanUpload = !folder || CanAdd(e),
        };
    }

    public async Task<CloudItem> DownloadAsync(CloudItem item, string destination,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // The version is read before the bytes are fetched, and the returned copy of the item
        // carries that version.
        var version = await CloudClients.CurrentVersionAsync(this, item, ct);
        // The request is built by a factory because an HttpRequestMessage can be sent only once,
        // so each send by the transport needs a new one.
        await _t.DownloadAsync(() => new HttpRequestMessage(HttpMethod.Get, Api + "files/" + Uri.EscapeDataString(FileId(item.Id)) + "?alt=media&supportsAllDrives=true"),
            destination, item.Size, progress, ct);
        return item with { VersionId = version };
    }

    /// <summary>The metadata of an upload. A replacement sends none; a new file names its folder.</summary>
    public static JsonObject Metadata(CloudItem folder, string name, CloudItem? replacing)
    {
        // An empty object on a PATCH leaves the replaced file's name, parents and type as they
        // are.
        if (replacing != null) return new JsonObject();
        return new JsonObject {
            ["name"] = name,
            ["parents"] = new JsonArray(FileId(folder.Id)),
            ["mimeType"] = "application/pdf",
        };
    }

    public async Task<CloudItem> UploadAsync(string file, CloudItem folder, string name, CloudItem? replacing,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        // Dropping a new file into the shared view is refused before any bytes move.
        if (folder.Id == SharedId && replacing == null) throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to", 0);
        var size = new FileInfo(file).Length;
        var method = replacing != null ? HttpMethod.Patch : HttpMethod.Post;
        // The result's drive comes from the replaced file's id, else from the target folder; the
        // shared view gives none.
        var drive = replacing != null ? DriveId(replacing.Id) : folder.Id == SharedId ? null : DriveId(folder.Id);
        // A replacement PATCHes the file's own upload URL and a new file POSTs to the collection;
        // both ask for FileFields so Item can parse the reply.
        var url = (replacing != null ? UploadApi + "/" + Uri.EscapeDataString(FileId(replacing.Id)) : UploadApi)
            + "?supportsAllDrives=true"
            + "&fields=" + Uri.EscapeDataString(FileFields);
        var meta = Metadata(folder, name, replacing);
        var plan = CloudUploadRules.Plan(Provider, size);
        JsonDocument? doc = null;
        if (plan.Mode == CloudUploadMode.Simple)
        {
            // Sends metadata and the whole file as one multipart/related body, with retries turned
            // off.
            doc = await _t.JsonAsync(() => {
                var body = new MultipartContent("related") {
                    new StringContent(meta.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
                    FileSliceContent.Whole(file, CloudClients.Sent(progress, 0, size), "application/pdf"),
                };
                return new HttpRequestMessage(method, url + "&uploadType=multipart") { Content = body };
            }, ct, CloudSend.Transfer with { Retry = false });
        }
        else
        {
            // Larger files go slice by slice; `308 Resume Incomplete` on a slice means that slice
            // landed.
            string session;
            // Opens a resumable session: the metadata goes in the body, the final type and length
            // in the X-Upload headers, and the session URL comes back in Location.
            using (var start = await _t.SendAsync(() => {
                var request = new HttpRequestMessage(method, url + "&uploadType=resumable")
                    { Content = CloudTransport.JsonBody(meta, "application/json") };
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Type", "application/pdf");
                request.Headers.TryAddWithoutValidation("X-Upload-Content-Length",
                    size.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return request;
            }, ct))
                session = start.Headers.Location?.ToString()
                    ?? throw new CloudException(CloudErrorKind.Http, "Google Drive didn't start the upload", 0);
            // Each part is an (offset, length) pair; for a 10-byte file with a 4-byte first slice
            // the header reads "bytes 0-3/10".
            var parts = CloudUploadRules.Chunks(size, plan.ChunkSize);
            for (var i = 0; i < parts.Count; i++)
            {
                var (offset, length) = parts[i];
                var last = i == parts.Count - 1;
                // Only the last slice is sent without retry; earlier slices accept 308 as success
                // alongside the transport's usual statuses.
                using var response = await _t.SendAsync(() => {
                    var content = new FileSliceContent(file, offset, length, CloudClients.Sent(progress, offset, size), "application/pdf") {
                        Headers = { ContentRange = new(offset, offset + length - 1, size) },
                    };
                    return new HttpRequestMessage(HttpMethod.Put, session) { Content = content };
                }, ct, CloudSend.Transfer with { Retry = !last,
                    Accept = s => s == HttpStatusCode.PermanentRedirect /* 308 Resume Incomplete */ });
                // Only the final slice's reply carries the created or updated file's metadata, so
                // only that body is parsed.
                if (last)
                {
                    var body = await response.Content.ReadAsStringAsync(ct);
                    doc = JsonDocument.Parse(body);
                }
            }
        }
        // Disposes the document whichever branch produced it.
        using var final = doc!;
        // The result's path is the folder's own path with the folder appended.
        return (Item(final.RootElement, drive)
            ?? throw new CloudException(CloudErrorKind.Unknown, ""))
            with { Path = folder.Path.Append(folder).ToList() };
    }

    /// <summary>An open file that has since been trashed answers its metadata with `trashed` true
    /// rather than with an error, so that is checked first.</summary>
    public async Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct)
    {
        // A trashed file, a missing file and an empty headRevisionId all give null.
        try
        {
            using var doc = await _t.GetJsonAsync(Api + "files/" + Uri.EscapeDataString(FileId(item.Id))
                + "?fields=headRevisionId,trashed&supportsAllDrives=true", ct);
            return CloudJson.Bool(doc.RootElement, "trashed") ? null
                : CloudJson.Str(doc.RootElement, "headRevisionId") is { Length: > 0 } v ? v : null;
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound) { return null; }
    }

    /// <summary>Who the access is for.</summary>
    public async Task<CloudIdentity> AccountAsync(CancellationToken ct)
    {
        using var doc = await _t.GetJsonAsync(Api + "about?fields=user", ct);
        return ParseAccount(doc.RootElement);
    }

    public static CloudIdentity ParseAccount(JsonElement r)
    {
        // The permissionId becomes the identity's first value, next to the display name and email
        // address.
        var user = CloudJson.Obj(r, "user");
        return new CloudIdentity(CloudJson.Str(user, "permissionId"), CloudJson.Str(user, "displayName"),
            CloudJson.Str(user, "emailAddress"));
    }

    /// <summary>A single file with its parents, for a Picker selection.</summary>
    public static string PickedUrl(string id) =>
        Api + "files/" + Uri.EscapeDataString(FileId(id)) + "?supportsAllDrives=true&fields="
        + Uri.EscapeDataString(FileFields + ",parents");

    /// <summary>The file and its first parent.</summary>
    public static (CloudItem? Item, string? Parent) ParsePicked(JsonElement e) =>
        (Item(e, null), CloudJson.Arr(e, "parents").Select(p => p.ValueKind == JsonValueKind.String ? p.GetString() : null).FirstOrDefault(p => p is { Length: > 0 }));

    /// <summary>A selection that can no longer be found is skipped rather than failing the rest.</summary>
    public async Task<IReadOnlyList<CloudItem>> PickedAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        var items = new List<CloudItem>();
        // Caches parent folders by id with ordinal matching, so picks that share a folder fetch it
        // once.
        var parents = new Dictionary<string, CloudItem>(StringComparer.Ordinal);
        foreach (var id in ids)
        {
            try
            {
                using var doc = await _t.GetJsonAsync(PickedUrl(id), ct);
                var (item, parent) = ParsePicked(doc.RootElement);
                // Picks that are neither folders nor PDFs are dropped.
                if (item == null) continue;
                if (parent != null)
                {
                    // The parent lookup uses the drive taken from the picked item's own id.
                    if (!parents.TryGetValue(parent, out var folder)) parents[parent] = folder = await ParentAsync(parent, DriveId(item.Id), ct);
                    // The path holds only the immediate parent, not the chain up to a root.
                    item = item with { Path = [folder] };
                }
                items.Add(item);
            }
            catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound) { }
        }
        return items;
    }

    async Task<CloudItem> ParentAsync(string parent, string? drive, CancellationToken ct)
    {
        try
        {
            // The drive and parent ids are joined so the id carries the drive part; PickedUrl
            // strips it again with FileId.
            using var doc = await _t.GetJsonAsync(PickedUrl(Id(drive, parent)), ct);
            var folder = Item(doc.RootElement, drive);
            // A reply that is not a folder falls through to the bare stub below.
            if (folder is { IsFolder: true }) return folder;
        }
        // A parent that can't be read is given by its id alone.
        catch (CloudException ex) when (ex.Kind is CloudErrorKind.Http or CloudErrorKind.NotFound) { }
        // The stub has no name; only its id and folder flags are set.
        return new CloudItem { Id = Id(drive, parent), IsFolder = true, Kind = CloudRootKind.Folder };
    }

    public async Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct)
    {
        // The shared view is refused before any request is made.
        if (parent.Id == SharedId) throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to", 0);
        var body = new JsonObject {
            ["name"] = name,
            ["mimeType"] = FolderMime,
            ["parents"] = new JsonArray(FileId(parent.Id)),
        };
        using var doc = await _t.SendJsonAsync(HttpMethod.Post,
            Api + "files?supportsAllDrives=true&fields=" + Uri.EscapeDataString(FileFields), body, ct);
        // The new folder inherits the parent's drive, and its path is the parent's path plus the
        // parent.
        return (Item(doc.RootElement, DriveId(parent.Id))
            ?? throw new CloudException(CloudErrorKind.Unknown, ""))
            with { Path = parent.Path.Append(parent).ToList() };
    }

    public bool SupportsSmallFiles => true;

    public static string SmallFileUrl(CloudItem folder, string name)
    {
        // Same escaping as ListUrl: backslashes doubled first, then quotes escaped.
        string Quote(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
        // The shared view is not special-cased here; its callers check for it first.
        var drive = DriveId(folder.Id);
        var q = $"'{Quote(FileId(folder.Id))}' in parents and name = '{Quote(name)}' and trashed=false";
        var where = drive == null ? "&corpora=user"
            : ViaSharedWithMe(folder) ? "&corpora=allDrives"
            : "&corpora=drive&driveId=" + Uri.EscapeDataString(drive);
        // Only id and size are requested, and at most ten matches.
        return Api + "files?q=" + Uri.EscapeDataString(q) + "&fields=" + Uri.EscapeDataString("files(id,size)")
            + "&pageSize=10" + where + "&supportsAllDrives=true&includeItemsFromAllDrives=true";
    }

    async Task<(string Id, long? Size)?> SmallFileAsync(CloudItem folder, string name, CancellationToken ct)
    {
        using var doc = await _t.GetJsonAsync(SmallFileUrl(folder, name), ct).ConfigureAwait(false);
        // Two files can share a name; the first would then shadow the other quietly.
        var file = CloudJson.Arr(doc.RootElement, "files").FirstOrDefault();
        // An empty array yields a default element whose ValueKind is Undefined, which gives null
        // here; an entry without an id also gives null.
        return file.ValueKind == JsonValueKind.Object && CloudJson.Str(file, "id") is { Length: > 0 } id
            ? (id, CloudJson.Long(file, "size")) : null;
    }

    public async Task<byte[]?> ReadSmallFileAsync(CloudItem folder, string name, CancellationToken ct)
    {
        // The shared view and a missing file both give null without a download.
        if (folder.Id == SharedId || await SmallFileAsync(folder, name, ct).ConfigureAwait(false) is not { } file) return null;
        // A reported size above 65536 bytes gives null without fetching the content; an unknown
        // size still downloads.
        if (file.Size is > 65536) return null;
        try
        {
            using var response = await _t.SendAsync(() => new HttpRequestMessage(HttpMethod.Get,
                Api + "files/" + Uri.EscapeDataString(file.Id) + "?alt=media&supportsAllDrives=true"), ct).ConfigureAwait(false);
            return await CloudSmallFiles.BytesAsync(response, ct).ConfigureAwait(false);
        }
        catch (CloudException ex) when (ex.Kind == CloudErrorKind.NotFound) { return null; }
    }

    public async Task WriteSmallFileAsync(CloudItem folder, string name, byte[] data, string mediaType, CancellationToken ct)
    {
        if (folder.Id == SharedId) throw new CloudException(CloudErrorKind.Http, "This folder can't be saved to", 0);
        // An existing file of that name is overwritten in place.
        if (await SmallFileAsync(folder, name, ct).ConfigureAwait(false) is { } file)
        {
            // A media upload by PATCH replaces only the content, keeping the file's id, name and
            // parents; it is not retried.
            using var doc = await _t.JsonAsync(() => new HttpRequestMessage(HttpMethod.Patch,
                UploadApi + "/" + Uri.EscapeDataString(file.Id) + "?uploadType=media&supportsAllDrives=true")
                { Content = CloudSmallFiles.Content(data, mediaType) }, ct, CloudSend.Default with { Retry = false }).ConfigureAwait(false);
            return;
        }
        // With no match, a new file is created in the folder with the given media type.
        var meta = new JsonObject { ["name"] = name, ["parents"] = new JsonArray(FileId(folder.Id)), ["mimeType"] = mediaType };
        // The empty block only disposes the reply.
        using (await _t.JsonAsync(() => new HttpRequestMessage(HttpMethod.Post,
            UploadApi + "?uploadType=multipart&supportsAllDrives=true")
        {
            Content = new MultipartContent("related") {
                new StringContent(meta.ToJsonString(), System.Text.Encoding.UTF8, "application/json"),
                CloudSmallFiles.Content(data, mediaType),
            },
        }, ct, CloudSend.Default with { Retry = false }).ConfigureAwait(false)) { }
    }

    /// <summary>Trashes the file rather than deleting it.</summary>
    public async Task DeleteSmallFileAsync(CloudItem folder, string name, CancellationToken ct)
    {
        // Nothing found, or the shared view, returns quietly; otherwise the file is trashed by
        // setting trashed to true.
        if (folder.Id == SharedId || await SmallFileAsync(folder, name, ct).ConfigureAwait(false) is not { } file) return;
        using (await _t.SendJsonAsync(HttpMethod.Patch, Api + "files/" + Uri.EscapeDataString(file.Id)
            + "?supportsAllDrives=true", new JsonObject { ["trashed"] = true }, ct).ConfigureAwait(false)) { }
    }
}
