// Dropbox's API v2 as CloudDropbox.cs calls it, over the stand-in's folder (CloudStorageServer.cs):
// RPC calls post JSON to /2/..., transfers carry their arguments in the Dropbox-API-Arg header and
// answer downloads with Dropbox-API-Result; failures are 409 with error_summary, as Dropbox's are.
using System.Text.Json.Nodes;

namespace Stubs;

public sealed partial class CloudStorageServer
{
    readonly Dictionary<string, string> _uploads = new();

    static IResult Failed(string summary, JsonObject? error = null) =>
        Results.Json(new JsonObject { ["error_summary"] = summary + "/..", ["error"] = error ?? new JsonObject { [".tag"] = summary.Split('/')[0] } }, statusCode: 409);

    /// <summary>The item a Dropbox path names, matched without case as Dropbox does; "id:" names it by id.</summary>
    string? Resolve(string path)
    {
        if (path.StartsWith("id:")) return Find(path[3..]);
        var rel = "";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!IsFolder(rel)) return null;
            var found = Directory.EnumerateFileSystemEntries(Full(rel)).Select(Path.GetFileName)
                .FirstOrDefault(n => string.Equals(n, part, StringComparison.OrdinalIgnoreCase));
            if (found == null) return null;
            rel = Join(rel, found);
        }
        return rel;
    }

    /// <summary>Where a new item at path goes: its existing folder's spelling, and its own name.</summary>
    string Place(string path)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var parent = Resolve("/" + string.Join('/', parts[..^1])) ?? string.Join('/', parts[..^1]);
        return Join(parent, parts[^1]);
    }

    JsonObject Metadata(string rel, bool tagged = true)
    {
        var item = new JsonObject
        {
            ["name"] = Name(rel), ["id"] = "id:" + IdOf(rel),
            ["path_lower"] = "/" + rel.ToLowerInvariant(), ["path_display"] = "/" + rel,
        };
        if (IsFolder(rel)) { item[".tag"] = "folder"; return item; }
        if (tagged) item[".tag"] = "file";
        var info = new FileInfo(Full(rel));
        item["size"] = info.Length;
        item["server_modified"] = Time(info.LastWriteTimeUtc);
        item["client_modified"] = Time(info.LastWriteTimeUtc);
        item["rev"] = Rev(rel);
        return item;
    }

    static JsonObject Arg(HttpRequest r) => JsonNode.Parse(r.Headers["Dropbox-API-Arg"].ToString()) as JsonObject ?? new();

    /// <summary>An upload's commit: add refuses a taken name, update refuses another version, overwrite wins.</summary>
    IResult Commit(JsonObject commit, string scratch)
    {
        var path = commit["path"]?.ToString() ?? "";
        var rel = Resolve(path);
        var mode = commit["mode"];
        var tag = mode is JsonObject o ? o[".tag"]?.ToString() : mode?.ToString() ?? "add";
        IResult Refuse(string summary) { File.Delete(scratch); return Failed(summary); }
        // autorename is never read, so every conflict below is refused, where Dropbox with
        // autorename true stores the upload under a new name instead.
        if (rel != null && IsFolder(rel)) return Refuse("path/conflict/folder");
        if (rel != null && tag == "add") return Refuse("path/conflict/file");
        if (rel != null && tag == "update" && mode!["update"]?.ToString() != Rev(rel)) return Refuse("path/conflict/file");
        if (path.StartsWith("id:") && rel == null) return Refuse("path/not_found");
        rel ??= Place(path);
        Write(rel, scratch);
        return Results.Json(Metadata(rel, tagged: false));
    }

    void MapDropbox(WebApplication app)
    {
        // Answers the same fixed account whatever token is sent, unlike Dropbox, which describes
        // the account the token belongs to.
        app.MapPost("/2/users/get_current_account", () => Results.Json(new JsonObject
        {
            ["account_id"] = "dbid:stand-in", ["email"] = Email,
            ["name"] = new JsonObject { ["display_name"] = DisplayName, ["given_name"] = "Stand-in", ["surname"] = "User" },
        }));

        IResult List(string? rel, int offset, int limit)
        {
            if (rel == null) return Failed("path/not_found");
            if (!IsFolder(rel)) return Failed("path/not_folder");
            var all = Children(rel).ToList();
            var page = all.Skip(offset).Take(limit).ToList();
            var cursor = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(offset + page.Count + "\n" + rel));
            return Results.Json(new JsonObject
            {
                ["entries"] = new JsonArray([.. page.Select(c => (JsonNode)Metadata(c))]),
                ["cursor"] = cursor, ["has_more"] = offset + page.Count < all.Count,
            });
        }
        // Only path and limit are read; recursive is ignored, so just the folder's own children
        // are listed, where Dropbox with recursive true lists every item below it.
        app.MapPost("/2/files/list_folder", (JsonObject a) =>
            List(Resolve(a["path"]?.ToString() ?? ""), 0, a["limit"]?.GetValue<int>() ?? 2000));
        app.MapPost("/2/files/list_folder/continue", (JsonObject a) =>
        {
            var cursor = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(a["cursor"]?.ToString() ?? "")).Split('\n', 2);
            return List(cursor[1], int.Parse(cursor[0]), 2000);
        });
        app.MapPost("/2/files/get_metadata", (JsonObject a) =>
            Resolve(a["path"]?.ToString() ?? "") is { } rel ? Results.Json(Metadata(rel)) : Failed("path/not_found"));
        // autorename is ignored here too, so a taken path is refused rather than renamed as
        // Dropbox would.
        app.MapPost("/2/files/create_folder_v2", (JsonObject a) =>
        {
            var path = a["path"]?.ToString() ?? "";
            if (Resolve(path) is { } taken) return Failed(IsFolder(taken) ? "path/conflict/folder" : "path/conflict/file");
            var rel = Place(path);
            Directory.CreateDirectory(Full(rel));
            return Results.Json(new JsonObject { ["metadata"] = Metadata(rel) });
        });
        app.MapPost("/2/files/delete_v2", (JsonObject a) =>
        {
            if (Resolve(a["path"]?.ToString() ?? "") is not { Length: > 0 } rel) return Failed("path_lookup/not_found");
            var metadata = Metadata(rel);
            if (IsFolder(rel)) Directory.Delete(Full(rel), true); else File.Delete(Full(rel));
            return Results.Json(new JsonObject { ["metadata"] = metadata });
        });

        app.MapPost("/2/files/download", (HttpRequest r, HttpResponse response) =>
        {
            var rel = Resolve(Arg(r)["path"]?.ToString() ?? "");
            if (rel == null) return Failed("path/not_found");
            if (IsFolder(rel)) return Failed("path/not_file");
            response.Headers["Dropbox-API-Result"] = Metadata(rel).ToJsonString();
            return Results.File(File.ReadAllBytes(Full(rel)), "application/octet-stream");
        });
        app.MapPost("/2/files/upload", async (HttpRequest r) => Commit(Arg(r), await Receive(r.Body)));
        app.MapPost("/2/files/upload_session/start", async (HttpRequest r) =>
        {
            var session = NewSecret();
            lock (_uploads) _uploads[session] = "";
            var scratch = await Receive(r.Body);
            lock (_uploads) _uploads[session] = scratch;
            return Results.Json(new { session_id = session });
        });
        // Appends the body at the cursor's offset; another offset is refused with the right one.
        async Task<IResult?> Append(JsonObject cursor, HttpRequest r)
        {
            string? scratch;
            lock (_uploads) _uploads.TryGetValue(cursor["session_id"]?.ToString() ?? "", out scratch);
            if (scratch is not { Length: > 0 }) return Failed("lookup_failed/not_found");
            var length = new FileInfo(scratch).Length;
            if (cursor["offset"]?.GetValue<long>() != length)
                return Failed("lookup_failed/incorrect_offset", new JsonObject { [".tag"] = "incorrect_offset", ["correct_offset"] = length });
            await using var file = new FileStream(scratch, FileMode.Append);
            await r.Body.CopyToAsync(file);
            return null;
        }
        app.MapPost("/2/files/upload_session/append_v2", async (HttpRequest r) =>
            await Append(Arg(r)["cursor"] as JsonObject ?? new(), r) ?? Results.Content("null", "application/json"));
        app.MapPost("/2/files/upload_session/finish", async (HttpRequest r) =>
        {
            var arg = Arg(r);
            var cursor = arg["cursor"] as JsonObject ?? new();
            if (await Append(cursor, r) is { } refused) return refused;
            string scratch;
            lock (_uploads) _uploads.Remove(cursor["session_id"]!.ToString(), out scratch!);
            return Commit(arg["commit"] as JsonObject ?? new(), scratch);
        });
    }
}
