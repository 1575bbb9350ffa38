// The sync stand-in's documents as rooms (SyncServer.cs): the markups as each client's changes left
// them, numbered by the document's head, which moves on by one with each change taken; the
// changes since a head, read by a long poll that answers as soon as anything in the room moves
// (a change, someone coming or going or selecting, a save, a new version); who is in the room
// (seen in the last minute), and who writes the file (the one there longest). A change to a markup
// someone else changed after the head the sender based it on is refused, and the sender gets the
// server's copy and a notice; a change sent twice (a lost answer) is taken once.
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Stubs;

public sealed partial class SyncServer
{
    /// <summary>How long someone stays in a room without asking it anything.</summary>
    static readonly TimeSpan Gone = TimeSpan.FromSeconds(60);

    void MapRooms(WebApplication app)
    {
        const string room = "/api/v1/projects/{id}/";
        app.MapGet(room + "changes", async (HttpRequest r, string id) =>
        {
            long.TryParse(r.Query["since"], out var since);
            var seen = long.TryParse(r.Query["seen"], out var s) ? s : -1;
            var client = r.Query["client"].ToString();
            var until = DateTime.UtcNow.AddSeconds(int.TryParse(r.Query["wait"], out var wait) ? Math.Clamp(wait, 0, 25) : 0);
            while (true)
            {
                Task bumped;
                lock (_gate)
                {
                    if (Access(r, id, out var member, out var project) is { } refused) return refused;
                    if (Find(project, r.Query["path"].ToString()) is not { } doc) return Error(404, "No such document in this project.");
                    if (client.Length > 0) Attend(doc, client, member);
                    if (doc.Head > since || doc.Room.Stamp != seen || DateTime.UtcNow >= until) return Results.Json(Changes(doc, since, client));
                    bumped = doc.Room.Bumped.Task;
                }
                try { await Task.WhenAny(bumped, Task.Delay(until - DateTime.UtcNow, r.HttpContext.RequestAborted)); }
                catch (ArgumentOutOfRangeException) { }
                if (r.HttpContext.RequestAborted.IsCancellationRequested) return Results.Empty;
            }
        });
        app.MapPost(room + "changes", async (HttpRequest r, string id) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Access(r, id, out var member, out var project) is { } refused) return refused;
                if (Find(project, r.Query["path"].ToString()) is not { } doc) return Error(404, "No such document in this project.");
                var client = Str(body, "client");
                var ops = (body["ops"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                if (ops.Any(op => Str(op, "opId").Length == 0 || Str(op, "id").Length == 0 || Str(op, "op") == "put" && op["markup"] is not JsonObject))
                    return Error(400, "Each change needs its opId and the markup's id, and a put the markup.");
                var results = new JsonArray();
                var kept = new List<string>();
                foreach (var op in ops)
                {
                    string opId = Str(op, "opId"), markup = Str(op, "id");
                    if (doc.Ops.TryGetValue(opId, out var taken))
                    {
                        results.Add(new JsonObject { ["opId"] = opId, ["seq"] = taken });
                        continue;
                    }
                    if (doc.Markups.TryGetValue(markup, out var now) && now.Seq > Num(op, "base") && now.Client != client)
                    {
                        results.Add(new JsonObject { ["opId"] = opId, ["refused"] = true, ["seq"] = now.Seq, ["current"] = now.Markup?.DeepClone() });
                        kept.Add(now.Name);
                        continue;
                    }
                    var written = Str(op, "op") == "put" ? (JsonObject)op["markup"]!.DeepClone() : null;
                    if (written != null) written["id"] = markup;
                    doc.Markups[markup] = new Entry { Seq = ++doc.Head, Client = client, Name = member.Name, Op = opId, Markup = written };
                    doc.Ops[opId] = doc.Head;
                    results.Add(new JsonObject { ["opId"] = opId, ["seq"] = doc.Head });
                }
                Save();
                doc.Room.Bump();
                var answer = new JsonObject { ["head"] = doc.Head, ["results"] = results, ["notices"] = new JsonArray() };
                if (kept.Count > 0)
                    answer["notices"]!.AsArray().Add(new JsonObject
                    {
                        ["level"] = "info", ["code"] = "meta_superseded",
                        ["message"] = $"{string.Join(", ", kept.Distinct())} changed {(kept.Count == 1 ? "a markup" : kept.Count + " markups")} you changed before your change reached the server; theirs was kept.",
                    });
                return Results.Json(answer);
            }
        });
        app.MapPost(room + "presence", async (HttpRequest r, string id) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Access(r, id, out var member, out var project) is { } refused) return refused;
                if (Find(project, r.Query["path"].ToString()) is not { } doc) return Error(404, "No such document in this project.");
                var person = Attend(doc, Str(body, "client"), member);
                person.Page = body["page"] is JsonValue p && p.TryGetValue(out int page) ? page : null;
                person.Selection = body["selection"] as JsonArray is { } ids ? (JsonArray)ids.DeepClone() : [];
                person.Idle = body["idle"]?.GetValueKind() == System.Text.Json.JsonValueKind.True;
                doc.Room.Bump();
                return Results.NoContent();
            }
        });
        app.MapDelete(room + "presence", (HttpRequest r, string id) =>
        {
            lock (_gate)
            {
                if (Access(r, id, out _, out var project) is { } refused) return refused;
                if (Find(project, r.Query["path"].ToString()) is { } doc && doc.Room.People.Remove(r.Query["client"].ToString())) doc.Room.Bump();
                return Results.NoContent();
            }
        });
        // A client wrote the document's file, holding the room's changes up to the head it names.
        app.MapPost(room + "saved", async (HttpRequest r, string id) =>
        {
            var body = await Body(r);
            lock (_gate)
            {
                if (Access(r, id, out var member, out var project) is { } refused) return refused;
                if (Find(project, r.Query["path"].ToString()) is not { } doc) return Error(404, "No such document in this project.");
                doc.Saved = new Saved { Client = Str(body, "client"), Name = member.Name, Head = Num(body, "head"), At = DateTime.UtcNow };
                Save();
                doc.Room.Bump();
                return Results.NoContent();
            }
        });
    }

    /// <summary>Someone asking the room is in it: seen now; the ones not seen for a minute have left.</summary>
    static Person Attend(Doc doc, string client, Member member)
    {
        var people = doc.Room.People;
        foreach (var gone in people.Values.Where(p => DateTime.UtcNow - p.Seen > Gone).ToList())
        {
            people.Remove(gone.Client);
            doc.Room.Bump();
        }
        if (!people.TryGetValue(client, out var person))
        {
            people[client] = person = new Person { Client = client, Name = member.Name, Colour = member.Colour, Joined = ++doc.Room.Joins };
            doc.Room.Bump();
        }
        person.Seen = DateTime.UtcNow;
        return person;
    }

    /// <summary>What a client reads: the changes after its head, and the room as it is now.</summary>
    static JsonObject Changes(Doc doc, long since, string client)
    {
        var later = doc.Markups.Where(m => m.Value.Seq > since).OrderBy(m => m.Value.Seq).ToList();
        var people = doc.Room.People.Values.OrderBy(p => p.Joined).ToList();
        return new JsonObject
        {
            ["head"] = doc.Head, ["stamp"] = doc.Room.Stamp, ["docRev"] = doc.Versions.Count > 0 ? doc.Versions[^1].DocRev : 0,
            ["changed"] = new JsonArray(later.Where(m => m.Value.Markup != null).Select(m => (JsonNode)new JsonObject
            {
                ["seq"] = m.Value.Seq, ["client"] = m.Value.Client, ["name"] = m.Value.Name, ["op"] = m.Value.Op, ["markup"] = m.Value.Markup!.DeepClone(),
            }).ToArray()),
            ["removed"] = new JsonArray(later.Where(m => m.Value.Markup == null).Select(m => (JsonNode)new JsonObject
            {
                ["seq"] = m.Value.Seq, ["client"] = m.Value.Client, ["name"] = m.Value.Name, ["op"] = m.Value.Op, ["id"] = m.Key,
            }).ToArray()),
            ["presence"] = new JsonArray(people.Where(p => p.Client != client).Select(p =>
            {
                var person = new JsonObject { ["client"] = p.Client, ["name"] = p.Name, ["colour"] = p.Colour, ["idle"] = p.Idle, ["selection"] = p.Selection.DeepClone() };
                // A sheet not yet told is left out, not null.
                if (p.Page is { } page) person["page"] = page;
                return (JsonNode)person;
            }).ToArray()),
            ["writer"] = people.Count > 0 ? new JsonObject { ["client"] = people[0].Client, ["name"] = people[0].Name } : null,
            ["saved"] = doc.Saved is { } saved
                ? new JsonObject { ["client"] = saved.Client, ["name"] = saved.Name, ["head"] = saved.Head, ["at"] = Time(saved.At) }
                : null,
        };
    }

    sealed class Doc
    {
        public string Path { get; set; } = "";
        public long Head { get; set; }
        /// <summary>Each markup's last change by its id; a removed one keeps its entry, without the markup.</summary>
        public Dictionary<string, Entry> Markups { get; set; } = [];
        /// <summary>The head each change took, by its opId.</summary>
        public Dictionary<string, long> Ops { get; set; } = [];
        public List<Version> Versions { get; set; } = [];
        public Saved? Saved { get; set; }
        public List<Link> Links { get; set; } = [];
        [JsonIgnore] public Room Room { get; } = new();
    }

    sealed class Entry
    {
        public long Seq { get; set; }
        public string Client { get; set; } = "";
        public string Name { get; set; } = "";
        public string Op { get; set; } = "";
        public JsonObject? Markup { get; set; }
    }

    sealed class Saved
    {
        public string Client { get; set; } = "";
        public string Name { get; set; } = "";
        public long Head { get; set; }
        public DateTime At { get; set; }
    }

    /// <summary>Who is in a document now, and the wake-up of its long polls.</summary>
    sealed class Room
    {
        public long Stamp;
        public long Joins;
        public readonly Dictionary<string, Person> People = [];
        public TaskCompletionSource Bumped = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Bump()
        {
            Stamp++;
            var woken = Bumped;
            Bumped = new(TaskCreationOptions.RunContinuationsAsynchronously);
            woken.TrySetResult();
        }
    }

    sealed class Person
    {
        public string Client = "", Name = "", Colour = "";
        public int? Page;
        public JsonArray Selection = [];
        public bool Idle;
        public long Joined;
        public DateTime Seen;
    }
}
