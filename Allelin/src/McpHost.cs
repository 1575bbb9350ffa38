/*
 * Runs a local Unix-domain socket server that answers MCP requests from AI assistants. Start binds
 * the socket, or retries every five seconds while another instance answers it. AcceptAsync hands
 * each connection to ServeAsync, which reads lines and runs each request on its own task through
 * HandleAsync. Tool calls go through CallAsync to the list, read, picture and add paths, which
 * reach a document through PageFor: its open window, or one shared hidden page. The session list,
 * the sessions' names and tokens, the hidden page and activity-file appends are all guarded by
 * _gate, and Dispose cancels _stop to end every loop and pending approval.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The AI assistants' host: listens on the local socket the bridge (<c>--mcp</c>) connects to and
/// answers MCP (JSON-RPC 2.0, a line each way) for every connected assistant. It reads documents
/// open in windows, or PDFs in the allowed folders through a hidden page, and, in "write" mode, adds
/// markups once the person allows them. Licence and the settings' mode are checked on every request.
/// </summary>
internal sealed class McpHost : IDisposable
{
    /// <summary>
    /// Read on every request, so a change of licence, mode, pictures or folders applies to the next
    /// call without restarting the host.
    /// </summary>
    readonly IMcpSettings _settings;
    readonly IMcpShell _shell;
    readonly McpPaths _paths;
    readonly SynchronizationContext? _ui;
    /// <summary>
    /// Cancels the retry delay, the accept loop, every session's read loop and any approval still
    /// waiting for the person.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Guards _sessions, each session's Client and Progress, the _hidden page, and appends to the
    /// activity file.
    /// </summary>
    readonly object _gate = new();
    readonly List<Session> _sessions = new();
    Socket? _listener;
    IMcpHiddenPage? _hidden;
    /// <summary>
    /// Incremented with Interlocked, so sessions get the ids "1", "2", … even when connections
    /// arrive at once.
    /// </summary>
    int _nextSession;
    bool _disposed;

    public McpHost(IMcpSettings settings, IMcpShell shell, McpPaths paths, SynchronizationContext? ui)
    {
        _settings = settings;
        _shell = shell;
        _paths = paths;
        _ui = ui;
        // Wraps the same file that Record appends to.
        Activity = new McpActivityLog(paths.ActivityFile);
    }

    /// <summary>Shows the first-connection notice for a client; false when none could be shown.</summary>
    public Func<string, bool>? ShowNotice { get; init; }
    /// <summary>
    /// Optional hooks: Initialize and CallAsync invoke them with names such as "mcp_connected",
    /// "mcp_client" and "mcp_tool"; when null they are skipped.
    /// </summary>
    public Action<string, IReadOnlyDictionary<string, object?>?>? UsageEvent { get; init; }
    public Action<string, string>? UsageCount { get; init; }

    /// <summary>Raised (on any thread) when assistants connect or go.</summary>
    public event Action? BandChanged;

    /// <summary>Another Allelin holds the socket; this host tries again until it is free.</summary>
    public bool Retrying { get; private set; }

    public McpActivityLog Activity { get; }

    public string? BandText
    {
        get
        {
            var clients = Clients();
            // For example, no initialized session gives null, one named "Editor" gives "AI:
            // Editor", and two distinct names give "AI: 2 assistants".
            return clients.Count switch { 0 => null, 1 => "AI: " + clients[0], _ => $"AI: {clients.Count} assistants" };
        }
    }

    public string? BandTooltip => Clients() is { Count: > 0 } clients
        ? "Connected assistants: " + string.Join(", ", clients) + ". Settings ▸ AI Assistants." : null;

    List<string> Clients()
    {
        // Only sessions that finished initialize have a name, and two connections with the same
        // name count once; the copy is taken under the lock so callers can use it freely.
        lock (_gate) return _sessions.Where(s => s.Client != null).Select(s => s.Client!).Distinct().ToList();
    }

    /// <summary>
    /// A blank or whitespace name falls back to the generic wording.
    /// </summary>
    public static string NoticeTitle(string client) => $"{(client.Trim().Length > 0 ? client.Trim() : "An AI assistant")} is connected";

    public static string NoticeBody() =>
        "An AI assistant can now read the documents open in Allelin PDF and the PDFs in the folders you chose. "
        + "It changes nothing without asking you first. Turn assistants off, or see what they asked, under Settings ▸ AI Assistants.";

    /// <summary>The non-empty parts joined for the status band.</summary>
    public static string Join(IEnumerable<string?> parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>Binds the socket and starts accepting. False with the reason when it can't.</summary>
    public bool Start(out string disabled)
    {
        disabled = "";
        try
        {
            Directory.CreateDirectory(_paths.Folder);
            // Binding fails while the socket file exists, so an existing file is probed first: if
            // something answers, another instance is live; otherwise the file is deleted.
            if (File.Exists(_paths.Socket))
            {
                if (Answers(_paths.Socket))
                {
                    disabled = "another Allelin PDF is answering assistants";
                    // Set before RetryAsync starts, because its loop runs only while Retrying is
                    // true.
                    Retrying = true;
                    _ = RetryAsync();
                    return false;
                }
                File.Delete(_paths.Socket);
            }
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Bind(new UnixDomainSocketEndPoint(_paths.Socket));
            // A backlog of eight pending connections.
            socket.Listen(8);
            _listener = socket;
            Retrying = false;
            // Not awaited: the accept loop runs on its own until _stop is cancelled or the
            // listener is disposed.
            _ = AcceptAsync(socket);
            return true;
        }
        catch (Exception e) when (e is SocketException or IOException or UnauthorizedAccessException)
        {
            disabled = e.Message;
            return false;
        }
    }

    static bool Answers(string path)
    {
        // The probe socket is disposed on return either way, so a successful probe connection is
        // closed at once.
        using var probe = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { probe.Connect(new UnixDomainSocketEndPoint(path)); return true; }
        catch (SocketException) { return false; }
    }

    async Task RetryAsync()
    {
        // Ends on dispose, on cancellation during the delay, or when Start binds; a Start that
        // fails with an exception leaves Retrying true, so the loop tries again.
        while (!_disposed && Retrying)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(5), _stop.Token); }
            catch (OperationCanceledException) { return; }
            if (Start(out _)) return;
        }
    }

    async Task AcceptAsync(Socket listener)
    {
        while (!_stop.IsCancellationRequested)
        {
            Socket client;
            try { client = await listener.AcceptAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            // The stream owns the socket, so disposing the stream closes the connection; not
            // awaited, so each assistant is served side by side.
            _ = ServeAsync(new NetworkStream(client, ownsSocket: true));
        }
    }

    /// <summary>One assistant's conversation, until it closes the stream.</summary>
    internal async Task ServeAsync(Stream stream)
    {
        var session = new Session(stream, Interlocked.Increment(ref _nextSession).ToString(System.Globalization.CultureInfo.InvariantCulture));
        lock (_gate) _sessions.Add(session);
        var reader = new McpRpc.Reader(stream);
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Eof ends the conversation; TooLong means a line over McpRpc.MaxLine was
                // discarded whole and reading goes on with the next line.
                var (kind, line) = await reader.ReadAsync(_stop.Token);
                if (kind == McpReadKind.Eof) break;
                // The request could not be read, so its id is unknown and the error carries a null
                // id.
                if (kind == McpReadKind.TooLong) { await session.SendAsync(McpRpc.Error(null, McpRpc.InvalidRequest, "The message is too long.")); continue; }
                if (string.IsNullOrWhiteSpace(line)) continue;
                var message = McpRpc.Parse(line!);
                // Requests run side by side: an approval that waits must not hold up a ping.
                _ = Task.Run(async () =>
                {
                    // A line that is not a JSON object is answered with ParseError; notifications
                    // give a null answer and nothing is sent.
                    var answer = message == null ? McpRpc.Error(null, McpRpc.ParseError, "Not a JSON object.") : await HandleAsync(session, message);
                    if (answer != null) await session.SendAsync(answer);
                });
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            bool had;
            // Only a session that had finished initialize appeared in the band, so only then is
            // BandChanged raised.
            lock (_gate) { _sessions.Remove(session); had = session.Client != null; }
            stream.Dispose();
            if (had) BandChanged?.Invoke();
        }
    }

    /// <summary>Answers one message; null for a notification.</summary>
    internal async Task<JsonObject?> HandleAsync(Session session, JsonObject message)
    {
        var id = message["id"];
        var method = message["method"] is JsonValue m && m.TryGetValue(out string? name) ? name : null;
        var parameters = message["params"] as JsonObject;
        // A message with no method and no id is dropped; with an id it gets InvalidRequest.
        if (method == null) return id == null ? null : McpRpc.Error(id, McpRpc.InvalidRequest, "No method.");
        if (id == null) return null; // notifications/initialized, cancelled…: nothing to answer
        // Only initialize and the tool methods are refused: ping and unknown methods are answered
        // even when assistants are off or unlicensed.
        if (Refusal() is { } refused && method is "initialize" or "tools/list" or "tools/call")
            return McpRpc.Error(id, McpRpc.InvalidRequest, refused);
        switch (method)
        {
            case "initialize":
                return McpRpc.Result(id, Initialize(session, parameters));
            case "ping":
                return McpRpc.Result(id, new JsonObject());
            case "tools/list":
                return McpRpc.Result(id, new JsonObject { ["tools"] = Tools() });
            case "tools/call":
                return McpRpc.Result(id, await CallAsync(session, parameters));
            default:
                return McpRpc.Error(id, McpRpc.MethodNotFound, "Unknown method: " + method);
        }
    }

    /// <summary>Why no assistant may be answered now, or null.</summary>
    string? Refusal() =>
        !_settings.Licensed ? "AI assistants work with a licence or during the trial of Allelin PDF."
        : _settings.Mode == "off" ? "AI assistants are off in Allelin PDF: turn them on in Settings ▸ AI Assistants."
        : null;

    JsonObject Initialize(Session session, JsonObject? parameters)
    {
        // The clientInfo name, trimmed; a missing, non-string or blank name becomes "AI
        // assistant".
        var client = parameters?["clientInfo"]?["name"] is JsonValue v && v.TryGetValue(out string? n) && n.Trim().Length > 0 ? n.Trim() : "AI assistant";
        // Set under the lock because Clients and the band read it from other threads.
        lock (_gate) session.Client = client;
        UsageCount?.Invoke("mcp_client", client);
        UsageEvent?.Invoke("mcp_connected", new Dictionary<string, object?> { ["client"] = client, ["mode"] = _settings.Mode });
        BandChanged?.Invoke();
        // The notice is shown on the UI thread, and NoticeShown is set only when ShowNotice
        // reports it was shown, so a failed attempt is repeated on the next initialize.
        if (!_settings.NoticeShown && ShowNotice != null)
            OnUi(() => { if (ShowNotice(client)) _settings.NoticeShown = true; });
        return McpRpc.Initialize(parameters,
            "Allelin PDF marks up PDF drawings. list_documents names what you may read; read_markups gives a document's sheets and markups"
            + (_settings.Mode == "write" ? "; add_markups proposes markups, which the person allows or denies." : "."));
    }

    JsonArray Tools()
    {
        // Builds a JSON Schema object with the given properties and required names.
        static JsonObject Schema(JsonObject properties, params string[] required) => new()
        {
            ["type"] = "object", ["properties"] = properties, ["required"] = new JsonArray(required.Select(r => (JsonNode)r).ToArray()),
        };
        static JsonObject Str(string description) => new() { ["type"] = "string", ["description"] = description };
        // Cloned at each use, because a JsonNode can have only one parent and adding it to a
        // second object would throw.
        var document = Str("The document's path, as list_documents gives it");
        var tools = new JsonArray
        {
            new JsonObject { ["name"] = "list_documents", ["description"] = "The documents open in Allelin PDF and the PDFs in the folders assistants may read.", ["inputSchema"] = Schema(new JsonObject()) },
            new JsonObject { ["name"] = "read_markups", ["description"] = "A document's sheets and markups.", ["inputSchema"] = Schema(new JsonObject { ["document"] = document.DeepClone() }, "document") },
        };
        // The tool list follows the settings; SettingsMayHaveChanged tells initialized clients to
        // fetch it again.
        if (_settings.Pictures)
            tools.Add(new JsonObject { ["name"] = "sheet_picture", ["description"] = "A picture of one sheet (PNG).", ["inputSchema"] = Schema(new JsonObject { ["document"] = document.DeepClone(), ["sheet"] = new JsonObject { ["type"] = "integer", ["description"] = "The sheet's number, from 1" } }, "document", "sheet") });
        if (_settings.Mode == "write")
            tools.Add(new JsonObject { ["name"] = "add_markups", ["description"] = "Proposes markups for an open document; the person allows or denies them. Each markup: { sheet (from 1), type, text, x, y, width, height } in points.", ["inputSchema"] = Schema(new JsonObject { ["document"] = document.DeepClone(), ["markups"] = new JsonObject { ["type"] = "array", ["items"] = new JsonObject { ["type"] = "object" } } }, "document", "markups") });
        return tools;
    }

    async Task<JsonObject> CallAsync(Session session, JsonObject? parameters)
    {
        // A missing or non-string name becomes "" and ends in "Unknown tool: ".
        var tool = parameters?["name"] is JsonValue v && v.TryGetValue(out string? n) ? n : "";
        var args = parameters?["arguments"] as JsonObject ?? new JsonObject();
        // Kept as raw JSON text so PageMessage can parse it back whether the client sent a string
        // or a number; each call replaces the session's previous token.
        var token = parameters?["_meta"]?["progressToken"]?.ToJsonString();
        if (token != null) lock (_gate) session.Progress = token;
        var watch = Stopwatch.StartNew();
        var touched = new List<string>();
        JsonObject result;
        try
        {
            // The when guards mean a tool hidden by the settings answers "Unknown tool" even if a
            // client calls it by name.
            result = tool switch
            {
                "list_documents" => McpRpc.ToolText(ListDocuments().ToJsonString()),
                "read_markups" => await ReadAsync(args, touched, "return await window.allelin.mcp.markups(url);", new JsonObject()),
                "sheet_picture" when _settings.Pictures => await PictureAsync(args, touched),
                "add_markups" when _settings.Mode == "write" => await AddAsync(session, args, touched),
                _ => McpRpc.ToolText("Unknown tool: " + tool, error: true),
            };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or IOException or ArgumentException)
        {
            // These exceptions become a tool result marked isError, not a JSON-RPC error, so the
            // client still receives a result.
            result = McpRpc.ToolText(e.Message, error: true);
        }
        var failed = result["isError"] is JsonValue f && f.TryGetValue(out bool b) && b;
        // Every call, failed or not, is written to the activity file with its duration, the files
        // it touched and, on failure, the first content text.
        Record(session, tool, touched, (int)watch.ElapsedMilliseconds, !failed,
            failed ? result["content"]?[0]?["text"]?.GetValue<string>() : null);
        UsageCount?.Invoke("mcp_tool", tool);
        return result;
    }

    /// <summary>The documents open in windows, then the PDFs in the allowed folders.</summary>
    internal JsonObject ListDocuments()
    {
        var open = new JsonArray();
        foreach (var window in _shell.Windows)
        {
            // Windows without a file path are left out.
            if (string.IsNullOrEmpty(window.FilePath)) continue;
            open.Add(new JsonObject
            {
                ["document"] = window.FilePath, ["set"] = window.SetFolder, ["sheets"] = window.Sheets,
                ["markups"] = window.Markups, ["ready"] = window.IsReady,
            });
        }
        var files = new JsonArray();
        foreach (var folder in _settings.Folders)
        {
            IEnumerable<string> found;
            // Recursive, case-insensitive "*.pdf", at most 500 files per folder; a folder that
            // cannot be listed is skipped.
            try { found = Directory.EnumerateFiles(folder, "*.pdf", new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }).Take(500).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { continue; }
            foreach (var file in found) files.Add(file);
        }
        return new JsonObject { ["open"] = open, ["folders"] = files };
    }

    /// <summary>The page that holds a document: its window, or the hidden page for a file in the folders.</summary>
    async Task<(IMcpPage? Page, IMcpWindow? Window, string? Error)> PageFor(string document)
    {
        // An open window wins even when its file lies outside the allowed folders; paths are
        // compared in full form with SetPaths.Comparer.
        var window = _shell.Windows.FirstOrDefault(w => w.FilePath is { } p && SetPaths.Comparer.Equals(Path.GetFullPath(p), Path.GetFullPath(document)));
        if (window != null) return await window.WhenReadyAsync() ? (window, window, null) : (null, null, "The document's window isn't ready.");
        if (!McpScope.Within(_settings.Folders, document)) return (null, null, "That document isn't open and isn't in a folder assistants may read.");
        if (!File.Exists(document)) return (null, null, "No such file.");
        IMcpHiddenPage hidden;
        lock (_gate)
        {
            // A hidden page that failed is disposed and replaced; creating it under the lock means
            // concurrent calls share one page.
            if (_hidden is { Failed: true } gone) { gone.Dispose(); _hidden = null; }
            hidden = _hidden ??= _shell.CreateHiddenPage();
        }
        // The window slot stays null here, which is how AddAsync tells a folder file from an open
        // document.
        return await hidden.WhenReadyAsync() ? (hidden, null, null) : (null, null, "The assistants' page isn't available.");
    }

    async Task<JsonObject> ReadAsync(JsonObject args, List<string> touched, string body, JsonObject extra)
    {
        var document = Text(args, "document");
        if (document == null) return McpRpc.ToolText("Name a document.", error: true);
        var (page, _, error) = await PageFor(document);
        if (page == null) return McpRpc.ToolText(error!, error: true);
        // Only the file name goes to the activity record.
        touched.Add(Path.GetFileName(document));
        // The script sees its arguments by name, so the registered URL is passed as "url" next to
        // any extra values.
        extra["url"] = page.RegisterFile(document);
        var answer = await page.CallAsync(body, extra, TimeSpan.FromSeconds(60));
        // A string answer is passed as it is; any other JSON kind is passed as its raw text.
        return answer.Ok ? McpRpc.ToolText(answer.Value.ValueKind == JsonValueKind.String ? answer.Value.GetString()! : answer.Value.GetRawText())
            : McpRpc.ToolText(answer.Error, error: true);
    }

    async Task<JsonObject> PictureAsync(JsonObject args, List<string> touched)
    {
        // A missing or non-integer sheet becomes 1.
        var sheet = args["sheet"] is JsonValue s && s.TryGetValue(out int n) ? n : 1;
        var text = await ReadAsync(args, touched, "return await window.allelin.mcp.picture(url, sheet);", new JsonObject { ["sheet"] = sheet });
        if (text["isError"]!.GetValue<bool>()) return text;
        // The text answer, with surrounding quotes trimmed, becomes PNG image content.
        var data = text["content"]![0]!["text"]!.GetValue<string>().Trim('"');
        return new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "image", ["data"] = data, ["mimeType"] = "image/png" }), ["isError"] = false };
    }

    async Task<JsonObject> AddAsync(Session session, JsonObject args, List<string> touched)
    {
        var document = Text(args, "document");
        if (document == null || args["markups"] is not JsonArray { Count: > 0 } markups)
            return McpRpc.ToolText("Name a document and at least one markup.", error: true);
        var (page, window, error) = await PageFor(document);
        // Changes go only to open windows, so a file reached through the hidden page is refused
        // here.
        if (window == null) return McpRpc.ToolText(error ?? "Open the document in Allelin PDF first: assistants change only open documents.", error: true);
        touched.Add(Path.GetFileName(document));
        // One approval row per object markup: for example { sheet: 2, type: "cloud", text: "check"
        // } becomes ("Sheet 2", "cloud: check"), and a markup with no sheet becomes "Sheet ?" and
        // "markup".
        var changes = markups.OfType<JsonObject>().Select(m =>
            ((m["sheet"] is JsonValue sv && sv.TryGetValue(out int sn) ? "Sheet " + sn : "Sheet ?"),
             (Text(m, "type") ?? "markup") + (Text(m, "text") is { Length: > 0 } t ? ": " + t : ""), false)).ToList();
        var request = new McpApprovalRequest(session.Client ?? "", window, changes, CanDraft: true, DraftDefault: _settings.ChangesToDraft);
        // Continuations run asynchronously so that the UI callback completing the task does not
        // run the rest of this method on the UI thread.
        var asked = new TaskCompletionSource<(bool Allowed, bool Draft)>(TaskCreationOptions.RunContinuationsAsynchronously);
        IMcpApproval? prompt = null;
        // TrySetResult keeps only the first outcome, whether from the person or from shutdown.
        OnUi(() => prompt = _shell.ShowApproval(request, (allowed, draft) => asked.TrySetResult((allowed, draft))));
        // On shutdown the request counts as denied and the prompt is dismissed; disposing the
        // registration afterwards stops a later shutdown from touching this call.
        using (_stop.Token.Register(() => { asked.TrySetResult((false, false)); OnUi(() => prompt?.Dismiss()); }))
        {
            // May wait as long as the person takes; it runs on its own task, so the session's
            // other requests go on.
            var (allowed, draft) = await asked.Task;
            if (!allowed) return McpRpc.ToolText("The person didn't allow these changes.", error: true);
            var call = new JsonObject
            {
                ["markups"] = markups.DeepClone(), ["draft"] = draft, ["author"] = _settings.AuthorName,
                ["styles"] = _settings.ToolStyles(), ["presets"] = _settings.ToolPresets(),
            };
            // page is the window here, since window is non-null; the markups, draft choice,
            // author, styles and presets are passed to the script by name.
            var answer = await page!.CallAsync("return await window.allelin.mcp.addMarkups(markups, draft, author, styles, presets);", call, TimeSpan.FromSeconds(60));
            return answer.Ok ? McpRpc.ToolText(draft ? $"Added {changes.Count} markups as drafts." : $"Added {changes.Count} markups.")
                : McpRpc.ToolText(answer.Error, error: true);
        }
    }

    /// <summary>Progress and log lines the hidden page sends while a tool runs, passed on to the assistants.</summary>
    public void PageMessage(string type, JsonElement element)
    {
        List<Session> sessions;
        // A copy is taken under the lock so sends happen outside it.
        lock (_gate) sessions = _sessions.ToList();
        foreach (var session in sessions)
        {
            // Progress goes only to sessions whose last call carried a token, with progress, total
            // and message copied when the page sent them.
            if (type == "mcpProgress" && session.Progress is { } token)
            {
                var note = new JsonObject { ["progressToken"] = JsonNode.Parse(token) };
                foreach (var key in new[] { "progress", "total", "message" })
                    if (element.TryGetProperty(key, out var value)) note[key] = JsonNode.Parse(value.GetRawText());
                _ = session.SendAsync(McpRpc.Notification("notifications/progress", note));
            }
            else if (type == "mcpLog")
                _ = session.SendAsync(McpRpc.Notification("notifications/message", new JsonObject
                {
                    ["level"] = element.TryGetProperty("level", out var l) ? l.GetString() : "info",
                    ["data"] = element.TryGetProperty("text", out var t) ? t.GetString() : "",
                }));
        }
    }

    /// <summary>A change of mode or licence that turns assistants away closes their connections.</summary>
    public void SettingsMayHaveChanged()
    {
        List<Session> sessions;
        lock (_gate) sessions = _sessions.ToList();
        // When assistants are refused, each stream is disposed, which ends its read loop in
        // ServeAsync so the session is removed; otherwise initialized clients are told the tool
        // list may differ.
        if (Refusal() != null)
            foreach (var session in sessions) session.Close();
        else
            foreach (var session in sessions.Where(s => s.Client != null))
                _ = session.SendAsync(McpRpc.Notification("notifications/tools/list_changed", new JsonObject()));
        BandChanged?.Invoke();
    }

    void Record(Session session, string tool, List<string> touched, int ms, bool ok, string? error)
    {
        // One JSON line per call; the "o" format gives an ISO 8601 UTC timestamp.
        var line = new JsonObject
        {
            ["at"] = DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["session"] = session.Id, ["client"] = session.Client ?? "", ["tool"] = tool,
            ["touched"] = new JsonArray(touched.Select(t => (JsonNode)t).ToArray()), ["ms"] = ms, ["ok"] = ok,
        };
        if (error != null) line["error"] = error;
        // Under the lock so lines from concurrent calls never interleave; the folder is recreated
        // in case it was removed, and a write that fails is dropped.
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_paths.Folder);
                File.AppendAllText(_paths.ActivityFile, line.ToJsonString() + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    void OnUi(Action work)
    {
        // Runs inline when there is no UI context or when already on it; otherwise it is posted
        // and not awaited, so in AddAsync the prompt may be assigned later.
        if (_ui == null || SynchronizationContext.Current == _ui) work();
        else _ui.Post(_ => work(), null);
    }

    /// <summary>
    /// Null for a missing, non-string or empty value.
    /// </summary>
    static string? Text(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;

    public void Dispose()
    {
        // Safe to call twice; cancelling first stops the loops before sessions and the page are
        // torn down.
        if (_disposed) return;
        _disposed = true;
        Retrying = false;
        _stop.Cancel();
        List<Session> sessions;
        lock (_gate) { sessions = _sessions.ToList(); _hidden?.Dispose(); _hidden = null; }
        foreach (var session in sessions) session.Close();
        // The socket file is deleted only when this host bound it, so a host that was still
        // retrying leaves the other instance's socket alone.
        if (_listener != null)
        {
            _listener.Dispose();
            try { File.Delete(_paths.Socket); } catch (IOException) { }
        }
        Activity.Dispose();
    }

    /// <summary>One connected assistant: its stream, the name it gave, the progress token of its last call.</summary>
    internal sealed class Session(Stream stream, string id)
    {
        /// <summary>
        /// Answers from parallel request tasks and page notifications share one stream, so writes
        /// are made one at a time.
        /// </summary>
        readonly SemaphoreSlim _write = new(1, 1);
        public string Id { get; } = id;
        public string? Client { get; set; }
        public string? Progress { get; set; }

        public async Task SendAsync(JsonNode message)
        {
            await _write.WaitAsync();
            // A write to a closed stream is ignored; the read loop ends the session.
            try { await stream.WriteAsync(McpRpc.Line(message)); await stream.FlushAsync(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or NotSupportedException) { }
            finally { _write.Release(); }
        }

        /// <summary>
        /// Disposing the stream closes the socket it owns.
        /// </summary>
        public void Close() => stream.Dispose();
    }
}
