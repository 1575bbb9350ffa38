using System.Text.Json;

namespace Allelin;

/// One collaboration session, folded from the same messages that drive the
/// footer. A session starts when the state turns live and ends when it turns idle.
internal sealed class SyncSessionStats
{
    private DateTime? _started;
    private string _state = "";
    private int? _pending; // outbox length reported by the poller
    private long? _baseHead; // first head observed, not when the session began
    private long _head;
    private int _sent;
    private int _peak;
    private int _reconnects;

    private static readonly HashSet<string> ConflictCodes = new(StringComparer.Ordinal)
        { "sheets_superseded", "meta_superseded", "sheets_refused", "op_refused" };

    /// Allelin's own server and the operator's white-label deployments share this
    /// client, which carries no signal of which deployment a person is on. The
    /// host is the one signal that exists.
    public static bool IsHosted(string server)
        => Uri.TryCreate(SyncServers.Normalize(server), UriKind.Absolute, out var u)
            && (u.Host.Equals("sync-host.example", StringComparison.OrdinalIgnoreCase)
                || u.Host.EndsWith(".sync-host.example", StringComparison.OrdinalIgnoreCase));

    public void Status(SyncStatus s, string server)
    {
        // This is observed before End runs, so the closing event counts the last head and outbox.
        Observe(s.Head, s.Pending);
        if (s.State == "idle") { End(); return; }
        // Only a transition into live counts. A session's first live starts it; later returns to
        // live, after a non-idle state, count as reconnects.
        if (s.State == "live" && _state != "live")
        {
            if (_started is null)
            {
                _started = DateTime.UtcNow;
                SyncUsage.Capture?.Invoke("sync_session_started",
                    new Dictionary<string, object> { ["hosted"] = IsHosted(server) });
            }
            else { _reconnects++; SyncUsage.Count?.Invoke("sync", "reconnect"); }
        }
        _state = s.State;
    }

    public void Persist(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object || !m.TryGetProperty("queue", out var q)
            || q.ValueKind != JsonValueKind.Array) return;
        // A persist message without an array queue is ignored; a missing head still records the
        // outbox length.
        Observe(SyncMessages.OptionalLong(m, "head"), q.GetArrayLength());
    }

    /// <summary>
    /// The peak only rises until End resets it.
    /// </summary>
    public void Presence(int others) => _peak = Math.Max(_peak, others);

    public static void Notice(SyncNotice? notice)
    {
        // Codes outside the set, such as undo_skipped, aren't counted as conflicts.
        if (notice is not null && ConflictCodes.Contains(notice.Code))
            SyncUsage.Count?.Invoke("sync", "conflict");
    }

    private void Observe(long? head, int pending)
    {
        // The first head seen becomes the base, and later heads only raise _head.
        if (head is { } h) { if (_baseHead is null) { _baseHead = h; _head = h; } else if (h > _head) _head = h; }
        // The outbox only ever shrinks by leaving, and heads only move forward.
        if (_pending is { } before && pending < before) _sent += before - pending;
        _pending = pending;
    }

    /// Emits the one event per session. `received` is what the server kept on
    /// top of what this machine sent, so it is zero for anyone working alone.
    public void End()
    {
        if (_started is { } t)
        {
            // Example: base 100, head 130, sent 12 gives 18 received. This is floored at 0 when
            // sends exceed the head's gain.
            var received = Math.Max(0L, _head - (_baseHead ?? _head) - _sent);
            SyncUsage.Capture?.Invoke("sync_session_ended", new Dictionary<string, object>
            {
                ["duration_minutes"] = (int)Math.Round((DateTime.UtcNow - t).TotalMinutes),
                ["peak_collaborators"] = _peak,
                ["changes_sent"] = _sent,
                ["changes_received"] = (int)Math.Min(received, int.MaxValue),
                ["reconnects"] = _reconnects,
            });
        }
        // State resets even when no session started, so the next live starts fresh.
        _started = null; _state = ""; _pending = null; _baseHead = null; _head = 0; _sent = _peak = _reconnects = 0;
    }
}
