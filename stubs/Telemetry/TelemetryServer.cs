// Stand-in for the telemetry service Telemetry.cs sends to (PostHog's /batch/ endpoint, as the
// client in stubs/PostHog posts it: {"api_key", "batch": [{"event", "distinct_id", "properties",
// "timestamp"}]}). It keeps every event it receives, in memory and one JSON line each in
// events.jsonl in its folder, and GET /events answers them, so a run can read what was sent.
// Start: dotnet run --project stubs/Telemetry -- [port] [folder]; ALLELIN_TELEMETRY_HOST=http://127.0.0.1:PORT
using System.Text.Json.Nodes;

namespace Stubs;

public sealed class TelemetryServer
{
    readonly List<JsonObject> _events = new();
    readonly string _log;

    public WebApplication App { get; }
    public string Url => Loopback.Urls(App)[0];

    /// <summary>The events received so far, oldest first.</summary>
    public IReadOnlyList<JsonObject> Events { get { lock (_events) return [.. _events.Select(e => (JsonObject)e.DeepClone())]; } }

    public TelemetryServer(string folder, int port = 0)
    {
        _log = Path.Combine(folder, "events.jsonl");
        App = Loopback.Start(port, app =>
        {
            app.MapPost("/batch/", async (HttpRequest r) =>
            {
                if (await JsonNode.ParseAsync(r.Body) is not JsonObject body || body["batch"] is not JsonArray batch)
                    return Results.BadRequest(new { type = "validation_error", detail = "no batch" });
                if (body["api_key"]?.ToString() is not { Length: > 0 } key)
                    return Results.Json(new { type = "authentication_error", detail = "no api_key" }, statusCode: 401);
                lock (_events)
                    foreach (var e in batch.OfType<JsonObject>())
                    {
                        var kept = (JsonObject)e.DeepClone();
                        kept["api_key"] = key;
                        _events.Add(kept);
                        File.AppendAllText(_log, kept.ToJsonString() + "\n");
                    }
                return Results.Json(new { status = 1 });
            });
            app.MapGet("/events", () => Results.Json(Events));
        });
    }

    public static Task Main(string[] args)
    {
        var folder = Loopback.Folder(args, "telemetry");
        return Loopback.RunAsync("Telemetry stand-in", new TelemetryServer(folder, Loopback.Port(args)).App, "events: " + Path.Combine(folder, "events.jsonl"));
    }
}
