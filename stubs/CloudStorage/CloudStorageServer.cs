// Stand-in for the cloud storage services CloudDropbox.cs, CloudGoogleDrive.cs and
// CloudGooglePicker.cs call (Dropbox's API v2, Google Drive's REST v3), and for their OAuth
// sign-in (CloudProvider.cs, CloudOAuth.cs, CloudSignIn.cs, LoopbackReceiver.cs). Folders and
// files are kept in a folder on disk, which both services show: Dropbox.cs and GoogleDrive.cs
// answer list, download, upload (with upload sessions), new folder, versions and the small sync
// files from it. The sign-in is a plain stand-in: the consent page at once sends the browser back
// to the loopback receiver with a code, and the token endpoint trades that code (checking its
// PKCE verifier) for an access token; requests are taken only with a token it issued.
// Start: dotnet run --project stubs/CloudStorage -- [port] [folder]; ALLELIN_CLOUD_HOST=http://127.0.0.1:PORT
using System.Security.Cryptography;
using System.Text;

namespace Stubs;

public sealed partial class CloudStorageServer
{
    public WebApplication App { get; }
    public string Url => Loopback.Urls(App)[0];
    /// <summary>The folder the files are kept in.</summary>
    public string Root { get; }
    /// <summary>A token issued at start, for a run that doesn't sign in.</summary>
    public string Token { get; } = NewSecret();

    readonly HashSet<string> _tokens = new(), _refresh = new();
    readonly Dictionary<string, (string Challenge, string Redirect)> _codes = new();
    readonly string _sessions = Directory.CreateTempSubdirectory("allelin-stub-uploads").FullName;

    public const string DisplayName = "Stand-in User", Email = "user@stubs.invalid";

    public CloudStorageServer(string root, int port = 0)
    {
        Root = Directory.CreateDirectory(root).FullName;
        _tokens.Add(Token);
        App = Loopback.Start(port, app =>
        {
            app.Use(async (context, next) =>
            {
                var path = context.Request.Path.Value ?? "";
                var api = path.StartsWith("/2/") || path.StartsWith("/drive/") || path.StartsWith("/upload/");
                var bearer = context.Request.Headers.Authorization.ToString();
                bool known;
                lock (_tokens) known = bearer.StartsWith("Bearer ") && _tokens.Contains(bearer[7..]);
                if (api && !known)
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(path.StartsWith("/2/")
                        ? new { error_summary = "invalid_access_token/..", error = new Dictionary<string, string> { [".tag"] = "invalid_access_token" } }
                        : (object)new { error = new { code = 401, message = "Invalid Credentials" } });
                    return;
                }
                await next();
            });
            MapSignIn(app);
            MapDropbox(app);
            MapGoogleDrive(app);
        });
    }

    static string NewSecret() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // The sign-in: Dropbox's and Google's consent pages and token and revoke endpoints.
    void MapSignIn(WebApplication app)
    {
        IResult Consent(HttpRequest r)
        {
            var redirect = r.Query["redirect_uri"].ToString();
            if (!redirect.StartsWith("http://127.0.0.1:") || r.Query["client_id"].ToString().Length == 0)
                return Results.BadRequest("redirect_uri must be the app's loopback address, and client_id is needed");
            var code = NewSecret();
            lock (_tokens) _codes[code] = (r.Query["code_challenge"].ToString(), redirect);
            return Results.Redirect(redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(r.Query["state"].ToString()));
        }
        async Task<IResult> Exchange(HttpRequest r)
        {
            var form = await r.ReadFormAsync();
            var refresh = form["refresh_token"].ToString();
            lock (_tokens)
            {
                if (form["grant_type"] == "authorization_code")
                {
                    if (!_codes.Remove(form["code"].ToString(), out var asked) || asked.Redirect != form["redirect_uri"]
                        || asked.Challenge.Length > 0 && asked.Challenge != Challenge(form["code_verifier"].ToString()))
                        return Results.Json(new { error = "invalid_grant", error_description = "code doesn't exist or has expired" }, statusCode: 400);
                    _refresh.Add(refresh = NewSecret());
                }
                else if (form["grant_type"] != "refresh_token" || !_refresh.Contains(refresh))
                    return Results.Json(new { error = "invalid_grant", error_description = "refresh token is invalid" }, statusCode: 400);
                var access = NewSecret();
                _tokens.Add(access);
                return Results.Json(new { access_token = access, token_type = "bearer", expires_in = 14400, refresh_token = refresh, scope = form["scope"].ToString() });
            }
        }
        IResult Revoke(string token) { lock (_tokens) { _tokens.Remove(token); _refresh.Remove(token); } return Results.Json(new { }); }

        app.MapGet("/oauth2/authorize", Consent);
        app.MapGet("/o/oauth2/v2/auth", Consent);
        app.MapPost("/oauth2/token", Exchange);
        app.MapPost("/token", Exchange);
        app.MapPost("/2/auth/token/revoke", (HttpRequest r) => Revoke(r.Headers.Authorization.ToString()[7..]));
        app.MapPost("/revoke", async (HttpRequest r) => Revoke((await r.ReadFormAsync())["token"].ToString()));
    }

    static string Challenge(string verifier) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // The store: items by their path under Root ("" is the root, "/" separates), ids and versions.

    string Full(string rel) => rel.Length == 0 ? Root : Path.Combine(Root, rel);

    static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    static string Parent(string rel) => rel.Contains('/') ? rel[..rel.LastIndexOf('/')] : "";

    static string Name(string rel) => rel[(rel.LastIndexOf('/') + 1)..];

    /// <summary>An item's id, steady while it keeps its path.</summary>
    static string IdOf(string rel) => rel.Length == 0 ? "root"
        : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(rel.ToLowerInvariant())))[..20];

    /// <summary>The content version: a new one at every write.</summary>
    string Rev(string rel) => File.GetLastWriteTimeUtc(Full(rel)).Ticks.ToString("x");

    bool IsFolder(string rel) => Directory.Exists(Full(rel));

    IEnumerable<string> Children(string rel) => Directory.EnumerateFileSystemEntries(Full(rel))
        .Select(e => Join(rel, Path.GetFileName(e))).OrderBy(c => IsFolder(c) ? 0 : 1).ThenBy(c => c, StringComparer.OrdinalIgnoreCase);

    /// <summary>The item an id names, or null.</summary>
    string? Find(string id) => id == "root" ? ""
        : Directory.EnumerateFileSystemEntries(Root, "*", SearchOption.AllDirectories)
            .Select(e => Path.GetRelativePath(Root, e).Replace('\\', '/')).FirstOrDefault(rel => IdOf(rel) == id);

    /// <summary>Writes the item atomically: a new version, whatever wrote it.</summary>
    void Write(string rel, string source)
    {
        Directory.CreateDirectory(Full(Parent(rel)));
        File.Move(source, Full(rel), overwrite: true);
        File.SetLastWriteTimeUtc(Full(rel), DateTime.UtcNow);
    }

    async Task<string> Receive(Stream body)
    {
        var scratch = Path.Combine(_sessions, NewSecret());
        await using (var file = File.Create(scratch)) await body.CopyToAsync(file);
        return scratch;
    }

    static string Time(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    public static Task Main(string[] args)
    {
        var server = new CloudStorageServer(Loopback.Folder(args, "cloud"), Loopback.Port(args));
        return Loopback.RunAsync("Cloud storage stand-in (Dropbox and Google Drive)", server.App, $"files: {server.Root}, token {server.Token}");
    }
}
