// Stand-in for the PostHog .NET client (NuGet package "PostHog", not served here). It keeps the
// members Telemetry.cs uses: options, BeforeSend, Capture, CaptureException and FlushAsync, and
// posts queued events as one JSON batch to {HostUrl}/batch/, as the real client does.
using System.Diagnostics;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

// The real client's other namespaces, which Telemetry.cs imports and takes nothing from.
namespace PostHog.Features { static class Imported { } }
namespace PostHog.Library { static class Imported { } }

namespace PostHog.Api
{
    public sealed class CapturedEvent(string eventName, string distinctId, Dictionary<string, object> properties)
    {
        public string EventName { get; } = eventName;
        public string DistinctId { get; } = distinctId;
        public Dictionary<string, object> Properties { get; } = properties;
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.UtcNow;
    }
}

namespace PostHog
{
    using PostHog.Api;

    public sealed class PostHogOptions
    {
        public string? ProjectToken { get; set; }
        public Uri HostUrl { get; set; } = new("https://us.i.posthog.com");
        public bool IsServer { get; set; } = true;
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromSeconds(30);
        public int MaxQueueSize { get; set; } = 1000;
        /// <summary>Sees each event before it is queued; null drops it.</summary>
        public Func<CapturedEvent, CapturedEvent?>? BeforeSend { get; set; }
    }

    public sealed class PostHogClient : IDisposable
    {
        readonly PostHogOptions _options;
        readonly HttpClient _http;
        readonly List<CapturedEvent> _queue = new();
        readonly Timer _timer;

        public PostHogClient(IOptions<PostHogOptions> options, object? featureFlagCache = null, IHttpClientFactory? httpClientFactory = null,
            object? taskScheduler = null, TimeProvider? timeProvider = null, ILogger<PostHogClient>? logger = null)
        {
            _options = options.Value;
            _http = httpClientFactory?.CreateClient(nameof(PostHogClient)) ?? new HttpClient();
            _timer = new Timer(_ => _ = FlushAsync(), null, _options.FlushInterval, _options.FlushInterval);
        }

        public bool Capture(string distinctId, string eventName, Dictionary<string, object?>? properties = null)
        {
            var e = new CapturedEvent(eventName, distinctId, new Dictionary<string, object>((properties ?? new())!, StringComparer.Ordinal));
            // Only a null from BeforeSend counts here: the event it returns is not queued, the
            // original e is, so only changes made to e itself, such as to its Properties, are
            // kept, whereas the real client sends the event BeforeSend returns.
            if (_options.BeforeSend is { } before && before(e) is not { } kept) return false;
            lock (_queue)
            {
                if (_queue.Count >= _options.MaxQueueSize) _queue.RemoveAt(0);
                _queue.Add(e);
            }
            return true;
        }

        /// <summary>Sends the exception as a "$exception" event with PostHog's exception list.</summary>
        public bool CaptureException(Exception exception, string distinctId, Dictionary<string, object?>? properties = null)
        {
            var p = new Dictionary<string, object?>(properties ?? new());
            var frames = new StackTrace(exception, true).GetFrames()
                .Select(f => new Dictionary<string, object>
                {
                    ["function"] = f.GetMethod() is { } m ? $"{m.DeclaringType?.FullName}.{m.Name}" : "?",
                    ["abs_path"] = f.GetFileName() ?? "",
                    ["lineno"] = f.GetFileLineNumber(),
                    ["platform"] = "dotnet",
                }).ToList();
            p["$exception_type"] = exception.GetType().FullName;
            p["$exception_message"] = exception.Message;
            p["$exception_list"] = new List<Dictionary<string, object>> { new() {
                ["type"] = exception.GetType().FullName ?? "Exception",
                ["value"] = exception.Message,
                ["mechanism"] = new Dictionary<string, object> { ["handled"] = true, ["type"] = "generic" },
                ["stacktrace"] = new Dictionary<string, object> { ["type"] = "raw", ["frames"] = frames },
            } };
            return Capture(distinctId, "$exception", p);
        }

        public async Task FlushAsync()
        {
            List<CapturedEvent> batch;
            lock (_queue) { batch = new(_queue); _queue.Clear(); }
            if (batch.Count == 0) return;
            var body = new
            {
                api_key = _options.ProjectToken,
                batch = batch.Select(e => new { @event = e.EventName, distinct_id = e.DistinctId, properties = e.Properties, timestamp = e.Timestamp }),
            };
            try { using var _ = await _http.PostAsJsonAsync(new Uri(_options.HostUrl, "/batch/"), body); }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
        }

        public void Dispose() { _timer.Dispose(); _http.Dispose(); }
    }
}
