using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal static class SyncServers
{
    public static string Normalize(string server)
    {
        var url = (server ?? "").Trim();
        if (url.Length == 0) return "";
        if (!url.Contains("://", StringComparison.Ordinal)) url = "https://" + url;
        return url.TrimEnd('/');
    }

    /// Front of the reconnect rotation, deduplicated. A pasted token favours
    /// its own server without discarding the others.
    public static List<string> Remember(IEnumerable<string> servers, string server)
    {
        var url = Normalize(server);
        // Entries are normalised before Distinct so spelling variants of one server merge. Blank
        // entries and the favoured server are removed here, so the favoured server appears exactly
        // once.
        var kept = servers.Select(Normalize).Where(x => x.Length > 0 && x != url).Distinct().ToList();
        // A blank server leaves the list deduplicated but in its existing order.
        if (url.Length > 0) kept.Insert(0, url);
        return kept;
    }

    /// Drops a server the peer let fall over, so the offline window doesn't
    /// rotate through an address it already knows has nothing to say.
    public static List<string> Forget(IEnumerable<string> servers, string server)
    {
        var url = Normalize(server);
        return servers.Select(Normalize).Where(x => x.Length > 0 && x != url).Distinct().ToList();
    }

    /// Affixed id: <platform>-<random>.
    public static string NewClientId(string platform)
        => platform + "-" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
}

internal sealed record SyncStatus(string State, long Head, int Pending, string Error,
    bool PageOps = false, long? DocRev = null, int? Protocol = null);

/// A server informational notice: rendered once, attached to the active tab.
internal sealed record SyncNotice(string Level, string Code, string Message)
{
    /// License notices dedupe once per window per app session: a window
    /// already showing one, or whose user dismissed one, doesn't stack
    /// another. Operator notices always show.
    public bool OncePerWindow => Code.StartsWith("license_", StringComparison.Ordinal);

    /// <summary>
    /// Known codes win over the level, so a readOnly notice with a known code still gets that
    /// code's title.
    /// </summary>
    public string Title => Code switch
    {
        "sheets_superseded" => "Your sheet change was replaced",
        "meta_superseded" => "Your change was replaced",
        "sheets_refused" => "Your sheet change wasn't sent",
        "insert_retrying" => "A new sheet is still downloading",
        "undo_skipped" => "That change can't be undone",
        _ when Level == "readOnly" => "This sync server is read-only",
        _ => "Sync",
    };
}

/// The latest save on a sync server, as read by /v1/version — the "Last saved by"
/// line on a Allelin sheet's information panel.
internal sealed record SyncVersion(long DocRev, string By, string At, string? Failed = null);

internal sealed record SyncProject(string Id, string Name)
{
    /// <summary>
    /// A blank or whitespace-only name falls back to the id.
    /// </summary>
    public string Title => Name.Trim().Length == 0 ? Id : Name.Trim();
}

/// Reads the embedded web client's "sync" messages: the subset that drives the
/// footer indicator and the snapshot's save queue.
internal static class SyncMessages
{
    /// <summary>
    /// Missing fields read as "" or 0. A negative pending count is floored at 0.
    /// </summary>
    public static SyncStatus Status(JsonElement m) => new(
        State: PageMessage.Str(m, "state"),
        Head: Long(m, "head"),
        Pending: Math.Max(0, PageMessage.Int(m, "pending")),
        Error: PageMessage.Str(m, "error"),
        PageOps: m.ValueKind == JsonValueKind.Object && m.TryGetProperty("pageOps", out var p)
            && p.ValueKind == JsonValueKind.True,
        DocRev: OptionalLong(m, "docRev"),
        Protocol: OptionalLong(m, "protocol") is { } protocol ? (int)protocol : null);

    public static SyncNotice? Notice(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("notice", out var n)
            || n.ValueKind != JsonValueKind.Object) return null;
        var text = PageMessage.Str(n, "message");
        // A notice with no message text is dropped, whatever its level or code.
        return text.Length == 0 ? null : new SyncNotice(
            PageMessage.Str(n, "level"), PageMessage.Str(n, "code"), text);
    }

    /// Mirrors a "sync" persist message onto the snapshot's link, in place.
    public static void ApplyPersist(SyncLink link, JsonElement m)
    {
        // The queue is always replaced, and a missing or null queue clears it. Head, docRev and
        // protocol change only when the message carries them as numbers.
        var (queue, head) = Persist(m);
        link.Queue = queue;
        if (head is { } h) link.Head = h;
        if (OptionalLong(m, "docRev") is { } rev) link.DocRev = rev;
        if (OptionalLong(m, "protocol") is { } protocol) link.Protocol = (int)protocol;
    }

    /// <summary>
    /// Unlike Long, this tells an absent or non-numeric field (null) apart from a real 0.
    /// </summary>
    public static long? OptionalLong(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number ? Long(e, name) : null;

    /// head:null / queue:null mean "no change": the old head and a fresh queue.
    public static (JsonArray Queue, long? Head) Persist(JsonElement m)
        => (Array(m, "queue"),
            m.ValueKind == JsonValueKind.Object && m.TryGetProperty("head", out var h) && h.ValueKind == JsonValueKind.Number
                ? Long(m, "head")
                : null);

    public static SyncVersion Version(JsonElement m) => new(
        Long(m, "docRev"),
        PageMessage.Str(m, "by"),
        PageMessage.Str(m, "at"),
        Failed(m));

    /// Server metadata only, usually `{ "message": "..." }`.
    private static string? Failed(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("failed", out var f)) return null;
        // A blank string, true, or an object with no message all still mean a failure and read as
        // "failed". False, null and other kinds mean no failure.
        return f.ValueKind switch
        {
            JsonValueKind.String => f.GetString() is { Length: > 0 } s ? s : "failed",
            JsonValueKind.True => "failed",
            JsonValueKind.Object => PageMessage.Str(f, "message") is { Length: > 0 } s ? s : "failed",
            _ => null,
        };
    }

    /// Parses the projects route's JSON array, dropping entries without an id.
    public static IReadOnlyList<SyncProject> Projects(JsonElement value)
    {
        // Anything other than an array reads as no projects.
        if (value.ValueKind != JsonValueKind.Array) return System.Array.Empty<SyncProject>();
        var projects = new List<SyncProject>();
        foreach (var item in value.EnumerateArray())
        {
            var id = PageMessage.Str(item, "id");
            if (id.Length > 0) projects.Add(new SyncProject(id, PageMessage.Str(item, "name")));
        }
        return projects;
    }

    public static (string? Token, string ProjectName) Redeemed(JsonElement value)
    {
        var token = PageMessage.Str(value, "token");
        var name = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("project", out var project)
            ? PageMessage.Str(project, "name") : "";
        // A blank token reads as null. The name is "" when the project object is absent.
        return (token.Length > 0 ? token : null, name);
    }

    public static long Long(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Number) return 0;
        // Values that don't fit Int64 exactly, such as 2.5, are rounded to even: 2.5 gives 2 and
        // 3.5 gives 4.
        return p.TryGetInt64(out var n) ? n : (long)Math.Clamp(Math.Round(p.GetDouble()), long.MinValue, long.MaxValue);
    }

    public static JsonArray Array(JsonElement e, string name)
    {
        // A fresh array is returned each time, so callers may keep or mutate it.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array) return new JsonArray();
        // Deep-copy into a node tree: the JsonDocument is disposed right after the handler returns.
        return JsonNode.Parse(p.GetRawText()) as JsonArray ?? new JsonArray();
    }
}
