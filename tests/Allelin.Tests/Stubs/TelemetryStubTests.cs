/*
 * Starts the program's telemetry against a local events server, with telemetry switched on and
 * settings in a temporary folder, then captures one event and finishes. The test then polls the
 * server's events for up to five seconds. Finally it checks the event's properties, that a launch
 * event was also sent, and that the server wrote the event to events.jsonl.
 */
using Allelin;
using Stubs;
using Xunit;

namespace Allelin.Tests.Stubs;

// The telemetry stand-in (stubs/Telemetry), fed by the program's telemetry through the PostHog client.
[Collection(StandIns.Name)]
public class TelemetryStubTests
{
    [Fact]
    public async Task Events_sent_are_kept_by_the_stand_in()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var server = new TelemetryServer(folder);
        await using var app = server.App;
        using var telemetryhost = StandIns.Env("ALLELIN_TELEMETRY_HOST", server.Url);
        using var telemetry = StandIns.Env("ALLELIN_TELEMETRY", "on");
        AppSettings.UseFolderForTests(folder);

        Telemetry.Start(new TelemetryApp("linux", "Debian", "13", "1.0", "test", () => "free", () => null, true, () => null));
        Telemetry.Capture("stub_check", new Dictionary<string, object?> { ["where"] = "test" });
        Telemetry.Finish();
        // Up to 50 tries 100 ms apart, about five seconds; the loop stops as soon as the event
        // arrives.
        for (var wait = 0; wait < 50 && !server.Events.Any(e => e["event"]?.ToString() == "stub_check"); wait++) await Task.Delay(100);

        var sent = Assert.Single(server.Events, e => e["event"]?.ToString() == "stub_check");
        Assert.Equal("test", sent["properties"]?["where"]?.ToString());
        // platform is not among the captured event's own properties; it comes from the
        // TelemetryApp given to Start.
        Assert.Equal("linux", sent["properties"]?["platform"]?.ToString());
        Assert.Contains(server.Events, e => e["event"]?.ToString() == "app_launched");
        Assert.Contains("stub_check", File.ReadAllText(Path.Combine(folder, "events.jsonl")));
    }
}
