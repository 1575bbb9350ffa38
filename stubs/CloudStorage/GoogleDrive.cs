// Google Drive's REST v3 as CloudGoogleDrive.cs and CloudGooglePicker.cs call it, over the
// stand-in's folder (CloudStorageServer.cs): files listed by a "'id' in parents" query, read
// with alt=media, uploaded as multipart/related, as media, or through a resumable session
// (308 until the last slice), folders made, files trashed. Shared drives: none.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Stubs;

public sealed partial class CloudStorageServer
{
    const string FolderMime = "application/vnd.google-apps.folder";
    readonly Dictionary<string, (string Rel, long Size)> _resumable = new();

    static IResult Missing(string id) =>
        Results.Json(new { error = new { code = 404, message = "File not found: " + id + "." } }, statusCode: 404);

    static string Mime(string rel) => Path.GetExtension(rel).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".json" => "application/json", ".txt" => "text/plain", _ => "application/octet-stream",
    };

    JsonObject Resource(string rel)
    {
        var folder = IsFolder(rel);
        var item = new JsonObject
        {
            ["kind"] = "drive#file", ["id"] = IdOf(rel), ["name"] = rel.Length == 0 ? "My Drive" : Name(rel),
            ["mimeType"] = folder ? FolderMime : Mime(rel), ["trashed"] = false,
            ["modifiedTime"] = Time(folder ? Directory.GetLastWriteTimeUtc(Full(rel)) : File.GetLastWriteTimeUtc(Full(rel))),
            ["capabilities"] = new JsonObject { ["canAddChildren"] = folder },
        };
        if (rel.Length > 0) item["parents"] = new JsonArray(IdOf(Parent(rel)));
        if (folder) return item;
        item["size"] = new FileInfo(Full(rel)).Length.ToString();
        item["headRevisionId"] = Rev(rel);
        using var stream = File.OpenRead(Full(rel));
        item["md5Checksum"] = Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(stream));
        return item;
    }

    /// <summary>Where a new file named in the metadata goes: its first parent, by id.</summary>
    string? NewPlace(JsonObject meta) =>
        Find((meta["parents"] as JsonArray)?.FirstOrDefault()?.ToString() ?? "root") is { } parent && IsFolder(parent)
        && meta["name"]?.ToString() is { Length: > 0 } name && Path.GetFileName(name) == name ? Join(parent, name) : null;

    void MapGoogleDrive(WebApplication app)
    {
        app.MapGet("/drive/v3/about", () => Results.Json(new JsonObject
        {
            ["user"] = new JsonObject { ["kind"] = "drive#user", ["displayName"] = DisplayName, ["emailAddress"] = Email, ["permissionId"] = "stand-in" },
        }));
        app.MapGet("/drive/v3/drives", () => Results.Json(new JsonObject { ["drives"] = new JsonArray() }));

        app.MapGet("/drive/v3/files", (HttpRequest r) =>
        {
            var q = r.Query["q"].ToString();
            static string Unquote(string s) => Regex.Replace(s, @"\\(.)", "$1");
            var items = new List<string>();
            // Only the "'id' in parents" and "name = '...'" clauses are read, and other clauses
            // such as trashed or mimeType tests are ignored; a query without a parents clause
            // lists nothing, where Drive would search every file the user can see.
            if (Regex.Match(q, @"'((?:[^'\\]|\\.)*)' in parents") is { Success: true } parents)
            {
                var folder = Find(Unquote(parents.Groups[1].Value));
                if (folder == null || !IsFolder(folder)) return Missing(Unquote(parents.Groups[1].Value));
                items.AddRange(Children(folder));
            }
            if (Regex.Match(q, @"name = '((?:[^'\\]|\\.)*)'") is { Success: true } named)
                items.RemoveAll(i => Name(i) != Unquote(named.Groups[1].Value));
            var size = int.TryParse(r.Query["pageSize"], out var n) ? n : 100;
            var from = int.TryParse(r.Query["pageToken"], out var t) ? t : 0;
            var answer = new JsonObject { ["files"] = new JsonArray([.. items.Skip(from).Take(size).Select(i => (JsonNode)Resource(i))]) };
            if (from + size < items.Count) answer["nextPageToken"] = (from + size).ToString();
            return Results.Json(answer);
        });
        // The fields parameter is ignored, so every answer carries the whole resource from
        // Resource, where Drive returns only the fields asked for.
        app.MapGet("/drive/v3/files/{id}", (string id, HttpRequest r) =>
            Find(id) is not { } rel ? Missing(id)
            : r.Query["alt"] == "media" ? IsFolder(rel) ? Results.Json(new { error = new { code = 403, message = "Only files with binary content can be downloaded." } }, statusCode: 403)
                : Results.File(File.ReadAllBytes(Full(rel)), Mime(rel))
            : Results.Json(Resource(rel)));
        app.MapPost("/drive/v3/files", (JsonObject meta) =>
        {
            // Only folders are made here; Drive would also make an empty file from metadata of
            // another type.
            if (meta["mimeType"]?.ToString() != FolderMime || NewPlace(meta) is not { } rel)
                return Results.Json(new { error = new { code = 400, message = "Only folders are made here, in a folder that exists." } }, statusCode: 400);
            Directory.CreateDirectory(Full(rel));
            return Results.Json(Resource(rel));
        });
        app.MapMethods("/drive/v3/files/{id}", ["PATCH"], (string id, JsonObject change) =>
        {
            if (Find(id) is not { Length: > 0 } rel) return Missing(id);
            var answer = Resource(rel);
            // Trashing deletes the item outright, where Drive moves it to the trash, from which it
            // can be restored.
            if (change["trashed"]?.GetValue<bool>() == true)
            {
                if (IsFolder(rel)) Directory.Delete(Full(rel), true); else File.Delete(Full(rel));
                answer["trashed"] = true;
            }
            return Results.Json(answer);
        });

        // Uploads: a new file (POST, metadata names it) or a new version of one (PATCH /{id}).
        async Task<IResult> Upload(HttpRequest r, string? id)
        {
            var existing = id == null ? null : Find(id);
            if (id != null && existing == null) return Missing(id);
            var type = r.Query["uploadType"].ToString();
            if (type == "resumable")
            {
                var meta = await JsonNode.ParseAsync(r.Body) as JsonObject ?? new();
                if ((existing ?? NewPlace(meta)) is not { } target) return Missing("parent");
                var session = NewSecret();
                lock (_resumable) _resumable[session] = (target, long.Parse(r.Headers["X-Upload-Content-Length"].ToString() is { Length: > 0 } l ? l : "-1"));
                File.WriteAllBytes(Path.Combine(_sessions, session), []);
                r.HttpContext.Response.Headers.Location = Url + "/upload/drive/v3/files?uploadType=resumable&upload_id=" + session;
                return Results.Ok();
            }
            string? rel = existing;
            string scratch;
            if (type == "multipart")
            {
                var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).Value!;
                var reader = new MultipartReader(boundary, r.Body);
                var first = await reader.ReadNextSectionAsync();
                var meta = await JsonNode.ParseAsync(first!.Body) as JsonObject ?? new();
                rel ??= NewPlace(meta);
                if (rel == null) return Missing("parent");
                scratch = await Receive((await reader.ReadNextSectionAsync())!.Body);
            }
            else if (type == "media" && rel != null) scratch = await Receive(r.Body);
            else return Results.Json(new { error = new { code = 400, message = "Unsupported uploadType" } }, statusCode: 400);
            Write(rel, scratch);
            return Results.Json(Resource(rel));
        }
        app.MapPost("/upload/drive/v3/files", (HttpRequest r) => Upload(r, null));
        app.MapMethods("/upload/drive/v3/files/{id}", ["PATCH"], (string id, HttpRequest r) => Upload(r, id));
        // A slice of a resumable session, at the offset its Content-Range names.
        app.MapPut("/upload/drive/v3/files", async (HttpRequest r) =>
        {
            var session = r.Query["upload_id"].ToString();
            (string Rel, long Size) upload;
            lock (_resumable) if (!_resumable.TryGetValue(session, out upload)) return Missing(session);
            var scratch = Path.Combine(_sessions, session);
            var have = new FileInfo(scratch).Length;
            var range = Regex.Match(r.Headers.ContentRange.ToString(), @"bytes (\d+)-(\d+)/(\d+)");
            if (range.Success && long.Parse(range.Groups[1].Value) == have)
                await using (var file = new FileStream(scratch, FileMode.Append)) await r.Body.CopyToAsync(file);
            have = new FileInfo(scratch).Length;
            var total = range.Success ? long.Parse(range.Groups[3].Value) : upload.Size;
            if (have < total)
            {
                if (have > 0) r.HttpContext.Response.Headers["Range"] = "bytes=0-" + (have - 1);
                return Results.StatusCode(308);
            }
            lock (_resumable) _resumable.Remove(session);
            Write(upload.Rel, scratch);
            return Results.Json(Resource(upload.Rel));
        });
    }
}
