// Stand-in for the sync server the viewer page's sync client calls (Allelin/viewer/src/sync.js
// and share.js, asked by SyncScripts, MainWindow.Sync.cs, MainWindow.SyncFolders.cs, Sync-Folders.cs and
// MainForm.SyncConnection.cs) at the address a user joins with Sync > Join Server…. At its first start it makes
// a project and an invite code, and it prints the code at every start. Redeeming the code (with a
// name and an email) makes a member and answers its token; with the token as a bearer a member
// lists its projects and their documents, uploads a document (each upload is a new version, the
// latest read at /api/v1/version, where a member also takes back its own newest issue), downloads
// one, and in a document sends markup changes and reads everyone else's (SyncRooms.cs), shares
// tools with the whole project and removes them (Tool Chest ▸ Project Tools), and makes,
// lists and turns off share links, whose address serves the document until it is turned off or
// expires. Everything is kept in its folder: sync.json and the uploaded PDFs under files/. Every
// answer allows any origin (CORS): the page calls it from its own scheme.
// Start: dotnet run --project stubs/Sync -- [port] [folder]; join http://127.0.0.1:PORT with the printed code.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Stubs;

public sealed partial class SyncServer
{
    public WebApplication App { get; }
    public string Url => Loopback.Urls(App)[0];
    /// <summary>The folder everything is kept in.</summary>
    public string Folder { get; }
    /// <summary>The invite code of the first project.</summary>
    public string InviteCode { get; }
    public string ProjectName => _store.Projects[0].Name;

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    static readonly string[] Palette = ["#e8590c", "#1c7ed6", "#2f9e44", "#ae3ec9", "#f08c00", "#0c8599", "#d6336c", "#5c940d"];

    readonly object _gate = new();
    readonly Store _store;

    public SyncServer(string folder, int port = 0)
    {
        Folder = Directory.CreateDirectory(folder).FullName;
        Directory.CreateDirectory(Path.Combine(Folder, "files"));
        var kept = Path.Combine(Folder, "sync.json");
        _store = File.Exists(kept) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(kept), Json)! : new Store();
        if (_store.Projects.Count == 0) _store.Projects.Add(new Project { Id = NewSecret(9), Name = "Project 1" });
        var first = _store.Projects[0].Id;
        if (_store.Invites.FirstOrDefault(i => i.Project == first) is not { } invite)
            _store.Invites.Add(invite = new Invite { Code = NewCode(), Project = first });
        InviteCode = invite.Code;
        Save();
        App = Loopback.Start(port, app =>
        {
            app.Use(Cors);
            MapMembers(app);
            MapDocuments(app);
            MapRooms(app);
            MapTools(app);
            MapLinks(app);
        });
    }

    // The page's fetches come from its own scheme: any origin, and the preflight its bearer header asks for.
    static async Task Cors(HttpContext context, Func<Task> next)
    {
        var headers = context.Response.Headers;
        headers.AccessControlAllowOrigin = "*";
        if (HttpMethods.IsOptions(context.Request.Method))
        {
            headers.AccessControlAllowMethods = "GET, POST, DELETE";
            headers.AccessControlAllowHeaders = "Authorization, Content-Type";
            headers.AccessControlMaxAge = "600";
            context.Response.StatusCode = 204;
            return;
        }
        await next();
    }

    // Members: an invite code redeemed for a token, and the projects a token may reach.
    void MapMembers(WebApplication app)
    {
        app.MapPost("/api/v1/invites/redeem", async (HttpRequest r) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                var invite = _store.Invites.FirstOrDefault(i => i.Code == Str(body, "code").Trim().ToUpperInvariant());
                if (invite == null) return Error(404, "That invite code isn't one this server gave.");
                var project = _store.Projects.First(p => p.Id == invite.Project);
                // A member who already holds a token joins the project with it and gets no new one.
                var existing = _store.Members.FirstOrDefault(m => m.Token == Str(body, "existing"));
                var member = existing ?? new Member
                {
                    Id = NewSecret(9), Token = NewSecret(24), Email = Str(body, "email").Trim(),
                    Name = new[] { Str(body, "name").Trim(), Str(body, "email").Trim(), "Member " + (_store.Members.Count + 1) }.First(n => n.Length > 0),
                    Colour = Palette[_store.Members.Count % Palette.Length],
                };
                if (existing == null) _store.Members.Add(member);
                if (!member.Projects.Contains(project.Id)) member.Projects.Add(project.Id);
                Save();
                var answer = new JsonObject { ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name } };
                if (existing == null) answer["token"] = member.Token;
                return Results.Json(answer);
            }
        });
        app.MapGet("/api/v1/projects", (HttpRequest r) =>
        {
            lock (_gate)
                return Caller(r) is { } member
                    ? Results.Json(new JsonArray(_store.Projects.Where(p => member.Projects.Contains(p.Id))
                        .Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name }).ToArray()))
                    : Error(401, "Not a member of this server: join it with an invite code.");
        });
    }

    // Documents: their list, uploads as versions, downloads, and the latest version.
    void MapDocuments(WebApplication app)
    {
        app.MapGet("/api/v1/projects/{id}/documents", (HttpRequest r, string id) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                return Results.Json(new JsonArray(project.Documents.Where(d => d.Versions.Count > 0).Select(d =>
                {
                    var item = VersionJson(d.Versions[^1]);
                    item["path"] = d.Path;
                    return (JsonNode)item;
                }).ToArray()));
            }
        });
        app.MapPost("/api/v1/projects/{id}/documents", async (HttpRequest r, string id) =>
        {
            using var bytes = new MemoryStream();
            await r.Body.CopyToAsync(bytes);
            var path = r.Query["path"].ToString().Trim();
            if (path.Length == 0) return Error(400, "The document's path in the project is missing.");
            if (bytes.Length < 5 || System.Text.Encoding.ASCII.GetString(bytes.GetBuffer(), 0, 5) != "%PDF-")
                return Error(400, "That upload isn't a PDF.");
            lock (_gate)
            {
                if (Access(r, id, out var member, out var project) is { } refused) return refused;
                var doc = Find(project, path);
                if (doc == null) project.Documents.Add(doc = new Doc { Path = path });
                var version = new Version
                {
                    DocRev = doc.Versions.Count == 0 ? 1 : doc.Versions[^1].DocRev + 1, By = member.Name,
                    Member = member.Id, Client = r.Query["client"].ToString(), At = DateTime.UtcNow, File = NewSecret(12) + ".pdf",
                };
                File.WriteAllBytes(Path.Combine(Folder, "files", version.File), bytes.ToArray());
                doc.Versions.Add(version);
                Save();
                doc.Room.Bump();
                var answer = VersionJson(version);
                answer["path"] = doc.Path;
                return Results.Json(answer, statusCode: 201);
            }
        });
        app.MapGet("/api/v1/projects/{id}/documents/file", (HttpRequest r, string id) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                var versions = Find(project, r.Query["path"].ToString())?.Versions ?? [];
                var version = long.TryParse(r.Query["docRev"], out var rev) ? versions.FirstOrDefault(v => v.DocRev == rev) : versions.LastOrDefault();
                return version == null ? Error(404, "No such document or version in this project.")
                    : Results.File(Path.Combine(Folder, "files", version.File), "application/pdf");
            }
        });
        app.MapGet("/api/v1/version", (HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Access(r, r.Query["project"].ToString(), out _, out var project) is { } refused) return refused;
                return Find(project, r.Query["path"].ToString()) is { Versions.Count: > 0 } doc
                    ? Results.Json(VersionJson(doc.Versions[^1])) : Error(404, "No such document in this project.");
            }
        });
        // Undo New Issue: the newest version goes when this member uploaded it from this client
        // and it isn't the document's first.
        app.MapDelete("/api/v1/version", (HttpRequest r) =>
        {
            lock (_gate)
            {
                if (Access(r, r.Query["project"].ToString(), out var member, out var project) is { } refused) return refused;
                if (Find(project, r.Query["path"].ToString()) is not { Versions.Count: > 0 } doc) return Error(404, "No such document in this project.");
                var last = doc.Versions[^1];
                if (doc.Versions.Count < 2 || last.Member != member.Id || last.Client != r.Query["client"].ToString())
                    return Results.Json(new JsonObject
                    {
                        ["undone"] = false, ["docRev"] = last.DocRev,
                        ["notice"] = new JsonObject
                        {
                            ["level"] = "info", ["code"] = "undo_skipped",
                            ["message"] = doc.Versions.Count < 2 ? "The document's first version can't be taken back."
                                : $"Version {last.DocRev} was uploaded by {last.By} from another computer; only its uploader can take it back.",
                        },
                    });
                doc.Versions.RemoveAt(doc.Versions.Count - 1);
                File.Delete(Path.Combine(Folder, "files", last.File));
                Save();
                doc.Room.Bump();
                return Results.Json(new JsonObject { ["undone"] = true, ["docRev"] = doc.Versions[^1].DocRev });
            }
        });
    }

    // Project Tools: Tool Chest entries shared with every member of a project. A shared tool
    // replaces the one of the same name and set; Remove All names the count its menu showed and is
    // refused when tools were shared meanwhile. Each answer is the project's tools.
    void MapTools(WebApplication app)
    {
        const string tools = "/api/v1/projects/{id}/tools";
        static string Key(JsonNode? tool) => (Str(tool, "name").Trim() + "|" + Str(tool, "set").Trim()).ToLowerInvariant();
        app.MapGet(tools, (HttpRequest r, string id) =>
        {
            lock (_gate)
                return Access(r, id, out _, out var project) is { } refused ? refused : Results.Json(ToolsJson(project));
        });
        app.MapPost(tools, async (HttpRequest r, string id) =>
        {
            var shared = (await Body(r))["tools"] as JsonArray ?? [];
            if (shared.Count == 0 || shared.Any(t => t is not JsonObject || Str(t, "type").Length == 0))
                return Error(400, "Each shared tool needs its type.");
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                foreach (var tool in shared.OfType<JsonObject>())
                {
                    var at = project.Tools.FindIndex(t => Key(t) == Key(tool));
                    if (at >= 0) project.Tools[at] = (JsonObject)tool.DeepClone();
                    else project.Tools.Add((JsonObject)tool.DeepClone());
                }
                Save();
                return Results.Json(ToolsJson(project));
            }
        });
        app.MapDelete(tools, (HttpRequest r, string id) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                if (r.Query["all"] == "true")
                {
                    if (!int.TryParse(r.Query["count"], out var count) || count != project.Tools.Count)
                        return Error(409, "Tools were shared or removed meanwhile: look at the project's tools again before removing them all.");
                    project.Tools.Clear();
                }
                else if (project.Tools.RemoveAll(t => Key(t) == Key(new JsonObject { ["name"] = r.Query["name"].ToString(), ["set"] = r.Query["set"].ToString() })) == 0)
                    return Error(404, "The project shares no such tool.");
                Save();
                return Results.Json(ToolsJson(project));
            }
        });
    }

    static JsonArray ToolsJson(Project project) => new(project.Tools.Select(t => (JsonNode)t.DeepClone()).ToArray());

    static JsonObject VersionJson(Version v) => new() { ["docRev"] = v.DocRev, ["by"] = v.By, ["at"] = Time(v.At) };

    // Share links of a document, and the address each one gives.
    void MapLinks(WebApplication app)
    {
        app.MapPost("/api/v1/projects/{id}/links", async (HttpRequest r, string id) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Access(r, id, out var member, out var project) is { } refused) return refused;
                if (Find(project, Str(body, "path")) is not { Versions.Count: > 0 } doc) return Error(404, "No such document in this project.");
                var days = Num(body, "expires");
                var link = new Link
                {
                    Id = NewSecret(12), Scope = Str(body, "scope") == "sheet" ? "sheet" : "document",
                    Sheet = body["sheet"] is JsonObject sheet ? (JsonObject)sheet.DeepClone() : null,
                    Comments = body["comments"]?.GetValueKind() == JsonValueKind.True,
                    RequireEmail = body["requireEmail"]?.GetValueKind() == JsonValueKind.True,
                    Expires = days > 0 ? DateTime.UtcNow.AddDays(days) : null, Created = DateTime.UtcNow, By = member.Name,
                };
                doc.Links.Add(link);
                Save();
                return Results.Json(LinkJson(r, doc, link), statusCode: 201);
            }
        });
        app.MapGet("/api/v1/projects/{id}/links", (HttpRequest r, string id) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                var doc = Find(project, r.Query["path"].ToString());
                return Results.Json(new JsonArray((doc?.Links ?? []).Select(l => (JsonNode)LinkJson(r, doc!, l)).ToArray()));
            }
        });
        app.MapDelete("/api/v1/projects/{id}/links/{link}", (HttpRequest r, string id, string link) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                foreach (var doc in project.Documents)
                    if (doc.Links.FirstOrDefault(l => l.Id == link) is { } found)
                    {
                        found.Revoked ??= DateTime.UtcNow;
                        Save();
                        return Results.Json(LinkJson(r, doc, found));
                    }
                return Error(404, "No such link in this project.");
            }
        });
        // The link's address: the document's latest version while the link is live.
        app.MapGet("/s/{link}", (HttpRequest r, string link) =>
        {
            lock (_gate)
            {
                var (doc, found) = _store.Projects.SelectMany(p => p.Documents)
                    .SelectMany(d => d.Links.Select(l => (d, l))).FirstOrDefault(x => x.l.Id == link);
                if (found == null) return Error(404, "No such link.");
                if (State(found) != "live") return Error(410, found.Revoked != null ? "This link was turned off." : "This link has expired.");
                if (found.RequireEmail && !r.Query["email"].ToString().Contains('@')) return Error(403, "This link asks for your email: add ?email=you@example.com to it.");
                found.Opened++;
                Save();
                return Results.File(Path.Combine(Folder, "files", doc.Versions[^1].File), "application/pdf");
            }
        });
    }

    static string State(Link link) => link.Revoked != null ? "revoked" : link.Expires < DateTime.UtcNow ? "expired" : "live";

    static JsonObject LinkJson(HttpRequest r, Doc doc, Link link) => new()
    {
        ["id"] = link.Id, ["url"] = $"{r.Scheme}://{r.Host}/s/{link.Id}", ["path"] = doc.Path, ["state"] = State(link),
        ["scope"] = link.Scope, ["sheet"] = link.Sheet?.DeepClone(), ["comments"] = link.Comments, ["requireEmail"] = link.RequireEmail,
        ["expires"] = link.Expires is { } e ? Time(e) : null, ["created"] = Time(link.Created), ["by"] = link.By,
        ["revoked"] = link.Revoked is { } t ? Time(t) : null, ["opened"] = link.Opened,
    };

    // Helpers: the caller, its project, a document by its path, the store kept on disk.

    Member? Caller(HttpRequest r)
    {
        var bearer = r.Headers.Authorization.ToString();
        return bearer.StartsWith("Bearer ") ? _store.Members.FirstOrDefault(m => m.Token == bearer[7..]) : null;
    }

    /// <summary>Null when the caller is a member of the project; else the refusal.</summary>
    IResult? Access(HttpRequest r, string id, out Member member, out Project project)
    {
        member = Caller(r)!;
        project = _store.Projects.FirstOrDefault(p => p.Id == id)!;
        if (member == null) return Error(401, "Not a member of this server: join it with an invite code.");
        if (project == null) return Error(404, "No such project.");
        return member.Projects.Contains(id) ? null : Error(403, "Not a member of this project.");
    }

    static Doc? Find(Project project, string path) =>
        project.Documents.FirstOrDefault(d => string.Equals(d.Path, path.Trim(), StringComparison.OrdinalIgnoreCase));

    void Save()
    {
        var kept = Path.Combine(Folder, "sync.json");
        File.WriteAllText(kept + ".tmp", JsonSerializer.Serialize(_store, Json));
        File.Move(kept + ".tmp", kept, overwrite: true);
    }

    static async Task<JsonObject> Body(HttpRequest r)
    {
        try { return await JsonNode.ParseAsync(r.Body) as JsonObject ?? new(); }
        catch (JsonException) { return new(); }
    }

    static IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = message }, statusCode: status);

    static string Str(JsonNode? node, string key) => node?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    static long Num(JsonNode? node, string key) =>
        node?[key] is JsonValue v && v.TryGetValue(out double d) && double.IsFinite(d) ? (long)d : 0;

    static string Time(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    static string NewSecret(int bytes) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>An invite code as admins hand them out: three groups of four, no look-alike letters.</summary>
    static string NewCode()
    {
        const string letters = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var code = new string(Enumerable.Range(0, 12).Select(_ => letters[RandomNumberGenerator.GetInt32(letters.Length)]).ToArray());
        return $"{code[..4]}-{code[4..8]}-{code[8..]}";
    }

    sealed class Store
    {
        public List<Member> Members { get; set; } = [];
        public List<Project> Projects { get; set; } = [];
        public List<Invite> Invites { get; set; } = [];
    }

    sealed class Member
    {
        public string Id { get; set; } = "";
        public string Token { get; set; } = "";
        public string Name { get; set; } = "";
        public string Email { get; set; } = "";
        public string Colour { get; set; } = "";
        public List<string> Projects { get; set; } = [];
    }

    sealed class Invite
    {
        public string Code { get; set; } = "";
        public string Project { get; set; } = "";
    }

    sealed class Project
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public List<Doc> Documents { get; set; } = [];
        public List<JsonObject> Tools { get; set; } = [];
    }

    sealed class Version
    {
        public long DocRev { get; set; }
        public string By { get; set; } = "";
        public string Member { get; set; } = "";
        public string Client { get; set; } = "";
        public DateTime At { get; set; }
        public string File { get; set; } = "";
    }

    sealed class Link
    {
        public string Id { get; set; } = "";
        public string Scope { get; set; } = "";
        public JsonObject? Sheet { get; set; }
        public bool Comments { get; set; }
        public bool RequireEmail { get; set; }
        public DateTime? Expires { get; set; }
        public DateTime Created { get; set; }
        public string By { get; set; } = "";
        public DateTime? Revoked { get; set; }
        public int Opened { get; set; }
    }

    public static Task Main(string[] args)
    {
        var server = new SyncServer(Loopback.Folder(args, "sync"), Loopback.Port(args));
        return Loopback.RunAsync("Sync server stand-in", server.App,
            $"kept in {server.Folder}; invite code {server.InviteCode} joins \"{server.ProjectName}\" (Sync > Join Server…)");
    }
}
