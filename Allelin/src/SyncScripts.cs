using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Every script the shell injects into the drawing page for sync, and nothing it runs:
/// message constants plus the builders that produce scripts, and the parameter objects
/// those scripts take. See PageCalls for the pending-call registry.
/// </summary>
static class SyncScripts
{
    // The bridge's post functions: WebView2's native channel, and WebKit's.
    public const string WebView2Post = "window.chrome.webview.postMessage";
    public const string WebKitPost = "window.webkit.messageHandlers.allelin.postMessage";

    /// <summary>
    /// Does nothing when the sync module isn't on the page. The trailing 0 gives the evaluated
    /// script a plain number as its value, whatever disconnect returns.
    /// </summary>
    public const string Disconnect = "if (window.allelin && window.allelin.sync) window.allelin.sync.disconnect(); 0";

    // The join and the project list, as shell calls rather than page scripts: both need
    // a success and an error alike delivered back.
    public const string RedeemBody = "return await window.allelin.sync.redeem(server, code, name, email, existing);";

    /// <summary>
    /// The projects endpoint, returning the server's answer. The token travels as a
    /// bearer header.
    /// </summary>
    public const string ProjectsBody = "const r = await fetch(server + '/api/v1/projects', { headers: { Authorization: 'Bearer ' + token } });"
        + " if (!r.ok) throw new Error('projects failed: ' + r.status);"
        + " return await r.json();";

    /// <summary>
    /// Makes sure the project lists a document at the path, uploading it when it doesn't;
    /// answers <c>uploaded</c> or <c>exists</c>.
    /// </summary>
    public const string EnsureDocumentBody = "const docs = await window.allelin.sync.documents(server, token, project);"
        + " if (!docs.some(function (d) { return String(d.path).toLowerCase() === path.toLowerCase(); }))"
        + " { await window.allelin.sync.upload(server, token, project, path); return 'uploaded'; }"
        + " return 'exists';";

    /// <summary>
    /// pullVersion answers with a JSON string. Parsing it here sends an object back, which Async
    /// then stringifies once for the trip.
    /// </summary>
    public const string PullVersionBody = "return JSON.parse(await window.allelin.sync.pullVersion(server, token, project, path));";

    /// <summary>
    /// The same upload as EnsureDocumentBody's branch, but unconditional: it uploads even when the
    /// project already lists the path.
    /// </summary>
    public const string UploadBody = "return await window.allelin.sync.upload(server, token, project, path);";

    /// <summary>The connect call, optionally handing the page the slip plan the shell computed
    /// for folding a pulled revision into the open file. Null inserts - the common case - are
    /// omitted outright rather than sent as null. The registration protocol
    /// (<c>docRev</c>, <c>protocol</c>) is optional likewise. <paramref name="projectTools"/> hands
    /// the page the project's custom toolbar; omitted, the page keeps the tools it had.</summary>
    public static JsonObject ConnectOptions(SyncLink link, string token, string client,
        JsonObject inserts = null, JsonObject projectTools = null)
    {
        // A JsonNode can belong to only one parent. Cloning the queue, and below the inserts and
        // tools, leaves the caller's nodes where they are and able to be added again.
        var options = new JsonObject
        {
            ["server"] = link.Server, ["token"] = token, ["project"] = link.Project,
            ["path"] = link.Path, ["client"] = client, ["head"] = link.Head, ["queue"] = link.Queue.DeepClone(),
        };

        // Absent values are left out rather than sent as null, so the page sees a missing key,
        // never a null one.
        if (link.DocRev is { } rev) options["docRev"] = rev;
        if (link.Protocol is { } protocol) options["protocol"] = protocol;
        // An empty inserts object is treated the same as none.
        if (inserts is { Count: > 0 }) options["inserts"] = inserts.DeepClone();
        if (projectTools != null) options["projectTools"] = projectTools.DeepClone();

        return options;
    }

    /// <summary>
    /// ToJsonString yields an object literal JavaScript reads as data, so the link's strings can't
    /// break out of the call.
    /// </summary>
    public static string Connect(SyncLink link, string token, string client,
        JsonObject inserts = null, JsonObject projectTools = null)
        => "window.allelin.sync.connect(" + ConnectOptions(link, token, client, inserts, projectTools)
            .ToJsonString() + "); 0";

    /// <summary>
    /// The options object every connection-primitive script is called with. An object
    /// rather than positional arguments, for the reason <see cref="Async"/> makes: the
    /// string travels as a JSON value, so nothing about the path or the account can
    /// escape out of it.
    /// </summary>
    public static JsonObject LinkArgs(SyncLink link, string token) => new()
    {
        ["server"] = link.Server,
        ["token"] = token,
        ["project"] = link.Project,
        ["path"] = link.Path,
    };

    /// <summary>
    /// Each key becomes a const of that name inside Async's wrapper. The keys must therefore match
    /// the names RedeemBody uses: server, code, name, email, existing.
    /// </summary>
    public static JsonObject RedeemArgs(string server, string code, string name, string email, string existing) => new()
    {
        ["server"] = server, ["code"] = code, ["name"] = name, ["email"] = email, ["existing"] = existing,
    };

    public static JsonObject ProjectsArgs(string server, string token) => new()
    {
        ["server"] = server, ["token"] = token,
    };

    /// <summary>The registration a connect is made to depend on (see
    /// <see cref="SyncScripts.EnsureDocumentBody"/>).</summary>
    public static JsonObject EnsureDocumentArgs(string server, string token, string project, string path) => new()
    {
        ["server"] = server, ["token"] = token, ["project"] = project, ["path"] = path,
    };

    /// <summary>
    /// Wraps a sync call so its outcome comes back asynchronously and alone: the wrapper
    /// runs the call and posts one message with the id and either the value or the
    /// error. This is what makes a rejection deliverable at all, and it cannot be
    /// confused with anything the page sends on its own.
    ///
    /// The arguments travel as one JSON object and the wrapper binds only the named keys
    /// it is given them under (<paramref name="args"/>): a path and an account are
    /// user-chosen strings, and splicing them into the script text is how a name with a
    /// quote in it becomes a different program.
    /// </summary>
    public static string Async(int id, string body, JsonObject args, string post)
    {
        var binds = new StringBuilder();

        // Each key is bound as a local. For example, LinkArgs binds server, token, project and
        // path, which is exactly what the body scripts refer to.
        foreach ((string name, _) in args)
        {
            // The names are ours and only keys of the wrapper's own argument objects -
            // this is not a way to splice a variable name out of user data.
            if (name.Length == 0 ||
                !(char.IsLetter(name[0]) || name[0] == '_') ||
                !name.All(c => char.IsLetterOrDigit(c) || c == '_'))
            {
                throw new ArgumentException("Not an argument name: " + name, nameof(args));
            }

            binds.Append("const ").Append(name).Append(" = a.").Append(name).Append("; ");
        }

        // Invariant culture keeps the id as plain digits in the script whatever the user's locale.
        string number = id.ToString(CultureInfo.InvariantCulture);

        // The value is stringified, with undefined turned into null, so PageCalls.Complete always
        // has JSON text to parse. An error is reduced to its message, or its string form.
        return "(async function (a) { " + binds + body + " })("
            + args.ToJsonString()
            + ").then(function (v) { " + post + "({ type: 'shellAsync', id: " + number + ", ok: true, value: JSON.stringify(v === undefined ? null : v) }); },"
            + " function (e) { " + post + "({ type: 'shellAsync', id: " + number + ", ok: false, error: String(e && e.message || e) }); }); 0";
    }
}
