using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PostHog;
using PostHog.Api;
using PostHog.Features;
using PostHog.Library;

namespace Allelin;

// What a report needs to know about the machine it runs on, handed over by main() rather than the
// other way round: the app must not reach up into Program's private helpers, nor Program need to
// know what a report is.
internal sealed record TelemetryApp(string Platform, string Os, string OsVersion, string Version, string Build, Func<string> Edition, Func<int?> TrialDaysLeft, bool TestRun, Func<bool?> Policy);

// Anonymous product telemetry through PostHog. Plain, testable logic lives in TelemetryModel; this
// class is the lifecycle (opt-in, batching, quit flush) around it.
internal static class Telemetry {
    // Everything a report needs to know, handed over once at startup. Set before anything calls a
    // method, so nothing has to reach back into the app or Program.
    static TelemetryApp? _app;

    static PostHogClient? _client;
    static readonly object Gate = new();
    static State _state = new();
    static HashSet<string> _seen = new(StringComparer.Ordinal);
    static readonly Dictionary<string, int> Counts = new();
    // A session is what a user sat down to do, not what a process lived: it is delimited by use,
    // and by its own clock.
    static readonly TelemetrySession Session = new();
    static readonly string TimeZone = TelemetrySession.TimeZone(TimeZoneInfo.Local);
    static int _documents;
    static DateTimeOffset _sessionStart;
    static TelemetryModel.Mode _mode = TelemetryModel.Mode.Off;
    static Timer? _summaryTimer;
    static int _exceptionsSent;
    // Who started the action being counted, where the command itself cannot say (open recent, the
    // drop target): the ribbon, the accelerator, the column menu, the document it came through.
    // Thread-static so a gesture on this thread does not bleed into a render on another.
    [ThreadStatic] static string? _via;
    // The last command's moment, so a gate that turns the user away can say what it was. Bounded,
    // or it names whatever was clicked at the end of the run.
    static string? _lastCommand;
    static long _lastCommandAt;
    static bool _trialEndedShown;

    internal static bool PolicyOff => _app?.Policy() == false;

    // Called at launch. Nothing is read or sent when telemetry is off.
    internal static void Start(TelemetryApp app) => Begin(app, launch: true);

    static void Begin(TelemetryApp app, bool launch) {
        lock (Gate) {
            _app = app;
            _sessionStart = DateTimeOffset.UtcNow;
            _mode = TelemetryModel.Decide(Env, TelemetryConfig.ProjectKey, AppSettings.ShareUsageStatistics, app.Policy(), app.TestRun);
            if (_mode == TelemetryModel.Mode.Off) return;
            Load();
            if (_client == null) _client = MakeClient(_mode);
            // CrashLog.Log is reached by Program, Window and every background worker, so the hook
            // is one assignment rather than a call site on each of them.
            CrashLog.Reported = ReportException;
            // An empty id means no state file, or one that could not be read. A fresh id is minted
            // and app_installed sent once, and Save keeps the next launch from counting again.
            var installed = _state.InstallId.Length == 0;
            if (installed) _state.InstallId = Guid.NewGuid().ToString();
            if (installed) Send("app_installed");
            if (launch) Send("app_launched");
            Save();
            // Begin runs again when telemetry is turned back on, so the old timer is disposed
            // first and two summary timers never run side by side.
            _summaryTimer?.Dispose();
            // QueueSummary expects Gate held, so the timer takes it too. The first summary fires
            // one SummaryEvery after start, then again every SummaryEvery.
            _summaryTimer = new Timer(_ => { lock (Gate) QueueSummary(); }, null, TelemetryConfig.SummaryEvery, TelemetryConfig.SummaryEvery);
        }
    }

    static PostHogClient MakeClient(TelemetryModel.Mode mode) {
        var options = new PostHogOptions {
            ProjectToken = TelemetryConfig.ProjectKey.Length > 0 ? TelemetryConfig.ProjectKey : "phc_print",
            HostUrl = new Uri(Host),
            IsServer = false,
            FlushInterval = TelemetryConfig.SendEvery,
            MaxQueueSize = 500
        };
        // In print mode BeforeSend returns null, so each event is written to standard error and
        // dropped, never sent.
        var printing = mode == TelemetryModel.Mode.Print;
        options.BeforeSend = (e) => {
            // The traces are the one property that can carry user input: every other event is a
            // name and a count. Scrubbed at the last point before anything is sent or printed, so
            // the printed echo and the network obey one rule.
            if (e.EventName == "$exception") TelemetryModel.ScrubException((Dictionary<string, object?>)e.Properties);
            if (printing) {
                Console.Error.WriteLine($"[telemetry] {e.EventName} {JsonSerializer.Serialize((Dictionary<string, object?>)e.Properties)}");
                return null;
            }
            return e;
        };
        return new PostHogClient(Options.Create(options), null, null, null, null, null);
    }

    // Every exception that already reached the local log (see CrashLog.Log), as an anonymous report.
    // Same gate as everything else here: off sends nothing. At most twenty per process.
    internal static void ReportException(Exception e, bool fatal) {
        // The client is taken under the lock and flushed after it is released, so other threads
        // never wait on a fatal flush.
        PostHogClient? fatalClient = null;
        // Never hold up the caller: drop the report rather than wait long for the lock.
        if (!Monitor.TryEnter(Gate, TimeSpan.FromMilliseconds(500))) return;
        try {
            // The slot is used before Capture runs, so a capture that throws still counts toward
            // the twenty.
            if (_mode == TelemetryModel.Mode.Off || _client == null || _exceptionsSent >= 20) return;
            _exceptionsSent++;
            var properties = Common();
            properties["fatal"] = fatal;
            _client.CaptureException(e, DistinctId, properties);
            if (fatal) fatalClient = _client;
        } catch (Exception) {
            // Reporting never escapes the catch it serves.
        } finally {
            Monitor.Exit(Gate);
        }
        // A fatal report is flushed right away, bounded the same way Finish() bounds its flush,
        // so a dead network cannot hold the process up.
        if (fatalClient != null) {
            // Wait gives up after QuitLimit. The flush task keeps running in the background if it
            // is still pending.
            try { Task.Run(fatalClient.FlushAsync).Wait(TelemetryConfig.QuitLimit); }
            catch (Exception) { }
        }
    }

    // Queues the last summary and flushes what is queued before the app quits. Bounded: a dead
    // network must not be able to hold the process up.
    internal static void Finish() {
        PostHogClient? client;
        lock (Gate) {
            if (_mode == TelemetryModel.Mode.Off) return;
            _summaryTimer?.Dispose();
            QueueSummary();
            Save();
            client = _client;
        }
        if (client == null) return;
        try { Task.Run(client.FlushAsync).Wait(TelemetryConfig.QuitLimit); }
        catch (Exception) { }
    }

    internal static void SettingChanged(bool on) {
        TelemetryApp? app = _app;
        if (app == null) return;
        if (!on) {
            // Last thing sent: so the count of opt-outs still arrives even though everything else
            // here goes silent.
            PostHogClient? client;
            // Send runs before the mode flips to Off, since Send does not check the mode. Clearing
            // Counts discards what the next summary would have carried.
            lock (Gate) {
                if (_mode == TelemetryModel.Mode.Off) return;
                Send("usage_statistics_turned_off");
                _summaryTimer?.Dispose();
                Counts.Clear();
                _mode = TelemetryModel.Mode.Off;
                client = _client;
            }
            // Not waited on: turning the setting off does not block on the network.
            if (client != null) Task.Run(client.FlushAsync);
        } else if (_mode == TelemetryModel.Mode.Off) {
            // A restart with launch false sends no app_launched, but sends app_installed if there
            // is still no install id.
            Begin(app, false);
        }
    }

    internal static void Count(string kind, string? name, int amount = 1, bool firstUse = true) {
        var key = TelemetryModel.Key(name);
        if (key.Length == 0) return;
        var counter = kind + "_" + key;
        lock (Gate) {
            if (_mode == TelemetryModel.Mode.Off) return;
            // An amount of zero or less still counts as one.
            Counts[counter] = Counts.GetValueOrDefault(counter) + Math.Max(1, amount);
            // _seen is loaded from the state file, so feature_first_used fires once per install,
            // not once per process. Save runs only when something new was seen.
            if (firstUse && _seen.Add(counter)) {
                _state.Seen.Add(counter);
                Send("feature_first_used", new Dictionary<string, object?> { ["feature"] = counter });
                Save();
            }
        }
    }

    // The current command's place, "menu" unless a scope says otherwise.
    internal static string CurrentVia => _via ?? "menu";
    internal static ViaScope Via(string via) => new(via);
    internal readonly struct ViaScope : IDisposable {
        readonly string? was;
        /// <summary>
        /// Dispose restores the previous place, so nested scopes unwind in order when used in a
        /// using block, even on an exception.
        /// </summary>
        public ViaScope(string via) { was = _via; _via = via; }
        public void Dispose() => _via = was;
    }

    // One command, however it was chosen: counted by its id, or by `other` when it has none, and
    // always with the place it was started from.
    internal static void Command(string? id, string? other, string? via = null) {
        if (id != null && id.Length > 0) {
            Count("command", id);
            lock (Gate) { _lastCommand = id; _lastCommandAt = Environment.TickCount64; }
        } else if (TelemetryModel.Key(other).Length > 0) {
            Count("command_other", other);
        } else return;
        // Places never raise feature_first_used. This is reached only when the id or `other` was
        // counted.
        Count("command_via", via ?? CurrentVia, firstUse: false);
    }

    // What the user was doing when a gate turned them away: the command run within the last three
    // seconds, if any.
    internal static string? RecentCommand {
        get {
            // The window is 3000 ms of TickCount64, which ignores wall-clock changes. A command at
            // tick 10000 is reported until tick 12999.
            lock (Gate) return _lastCommand != null && Environment.TickCount64 - _lastCommandAt < 3000 ? _lastCommand : null;
        }
    }

    internal static void UpgradePromptShown(string where, string? command = null) {
        var properties = new Dictionary<string, object?> { ["where"] = where };
        // An explicit command wins. The recent one is looked up only for gated_command.
        var cause = command ?? (where == "gated_command" ? RecentCommand : null);
        if (cause != null && cause.Length > 0) properties["command"] = cause;
        Capture("upgrade_prompt_shown", properties);
        if (where == "trial_ended") TrialEndedShown();
    }

    internal static void BuyClicked(string where) => Capture("buy_clicked", new Dictionary<string, object?> { ["where"] = where });

    // Once per process: the prompt can show more than once, the moment the trial ended cannot.
    internal static void TrialEndedShown() {
        lock (Gate) {
            if (_trialEndedShown) return;
            _trialEndedShown = true;
        }
        Capture("trial_ended_shown");
    }

    // Opening this window is counted, together with the subset that is plainly "has a key,
    // wants to paste it".
    internal static void LicenseWindowOpened(bool entering) {
        Capture("license_window_opened");
        if (entering) Capture("license_key_entry_opened");
    }

    // Every activation that fails, mapped so a network error and a refused key are never counted
    // together.
    internal static void ActivationFailed(LicenseResult result) {
        var reason = result switch {
            LicenseResult.Invalid i => TelemetryModel.ActivationFailure(i.Reason, false),
            LicenseResult.Unavailable u => TelemetryModel.ActivationFailure(u.Reason, true),
            _ => null
        };
        if (reason != null) Capture("license_activation_failed", new Dictionary<string, object?> { ["reason"] = reason });
    }

    // Off the calling thread on purpose: a document's size is read from disk, which can stall on a
    // network share.
    internal static void DocumentOpened(int pages, string path) {
        // An unlocked early exit; the mode is checked again under the lock before anything is
        // counted.
        if (_mode == TelemetryModel.Mode.Off) return;
        _ = Task.Run(() => DocumentOpenedNow(pages, path));
    }

    static void DocumentOpenedNow(int pages, string path) {
        long? size = null;
        // A missing or unreadable file leaves size null, and then size_band is left out.
        try { if (path != null && File.Exists(path)) size = new FileInfo(path).Length; } catch (Exception) { }
        lock (Gate) {
            if (_mode == TelemetryModel.Mode.Off) return; // turned off while this was queued to run
            _documents++;
            var properties = new Dictionary<string, object?> { ["pages_band"] = TelemetryModel.PagesBand(pages) };
            var band = TelemetryModel.SizeBand(size);
            if (band != null) properties["size_band"] = band;
            Send("document_opened", properties);
        }
    }

    internal static void Capture(string name, IReadOnlyDictionary<string, object?>? properties = null) {
        lock (Gate) { if (_mode != TelemetryModel.Mode.Off) Send(name, properties); }
    }

    // Who this install is, once the host reports a license. The email tag is the person, and the
    // firm tag is what turns individuals into a firm.
    internal static void Identify(string? email, string? licensee, bool activated, int? limit = null, int? usage = null) {
        lock (Gate) {
            if (_mode == TelemetryModel.Mode.Off || _client is not { } client) return;
            var tag = TelemetryModel.Email(email);
            var firm = TelemetryModel.Firm(email, licensee);
            // $identify is sent only when the tag differs from the stored one, so identifying
            // again at every launch sends nothing.
            if (tag != null && tag != _state.Email) {
                // The person's name rides their own record; a blank one is left out rather than
                // sent empty.
                var person = new Dictionary<string, object?> { ["email"] = tag };
                var name = (licensee ?? "").Trim();
                if (name != null && name.Length > 0) person["name"] = name;
                if (firm != null) person["firm"] = firm.Value.name;
                var captured = Common();
                // The previous id, an earlier email or the install id, so PostHog joins the
                // earlier events to this person.
                captured["$anon_distinct_id"] = _state.Email ?? _state.InstallId;
                captured["$set"] = person;
                client.Capture(tag, "$identify", captured);
                // Set after the capture, so from here on DistinctId, including the group event
                // below, is the email tag.
                _state.Email = tag;
            }
            // The firm is sent again when either its key or its name changes.
            if (firm != null && (firm.Value.key != _state.FirmKey || firm.Value.name != _state.FirmName)) {
                _state.FirmKey = firm.Value.key;
                _state.FirmName = firm.Value.name;
                var set = new Dictionary<string, object?> { ["name"] = firm.Value.name };
                if (firm.Value.key.Contains('.')) set["domain"] = firm.Value.key; // absent, not blank, for a firm known only by name
                var captured = Common();
                captured["$group_type"] = "firm";
                captured["$group_key"] = firm.Value.key;
                captured["$group_set"] = set;
                client.Capture(DistinctId, "$groupidentify", captured);
            }
            // Sent on every call with activated true; it is not deduplicated like the identity.
            if (activated) Send("license_activated", TelemetryModel.SeatsProperties(limit, usage));
            Save();
        }
    }

    // One install is one person on the funnel even before they give us an address; staying one
    // after they do is PostHog's own $identify.
    static string DistinctId => _state.Email ?? _state.InstallId;

    static Dictionary<string, object?> Common() {
        // Non-null here, because every caller runs after Begin has stored the app.
        TelemetryApp app = _app!;
        var properties = new Dictionary<string, object?> {
            ["$os"] = app.Os,
            ["$os_version"] = app.OsVersion,
            ["$app_version"] = app.Version,
            ["$app_build"] = app.Build,
            ["platform"] = app.Platform,
            ["edition"] = app.Edition(),
            ["$geoip_disable"] = false,
            // The session this event belongs to, derived here so every caller gets it and the ones
            // added next do not have to remember to pass it.
            ["$session_id"] = Session.Id(DateTimeOffset.UtcNow)
        };
        // The zone the person is in, derived from the machine instead of asked.
        if (TimeZone != null) properties["$timezone"] = TimeZone;
        if (app.TrialDaysLeft() is { } days) properties["trial_days_left"] = days;
        // Once a firm is known, every event is attached to it.
        if (_state.FirmKey is { } firm) properties["$groups"] = new Dictionary<string, object?> { ["firm"] = firm };
        return properties;
    }

    static void Send(string name, IReadOnlyDictionary<string, object?>? extra = null) {
        PostHogClient? client = _client;
        if (client == null) return;
        var properties = Common();
        // Null extras are skipped, so a property is absent rather than null. An extra overrides a
        // common property with the same key.
        if (extra != null) { foreach (var (k, v) in extra) if (v != null) properties[k] = v; }
        client.Capture(DistinctId, name, properties);
    }

    // Nothing counted, no document opened and under a minute: no summary worth sending. Called
    // with the lock held.
    static void QueueSummary() {
        if (_mode == TelemetryModel.Mode.Off) return;
        var now = DateTimeOffset.UtcNow;
        if (Counts.Count == 0 && _documents == 0 && now - _sessionStart < TimeSpan.FromMinutes(1)) return;
        // Duration is rounded: 89.6 minutes sends 90. Counts are sorted ordinally so the keys come
        // out in a stable order.
        var properties = new Dictionary<string, object?> { ["duration_minutes"] = (int)Math.Round((now - _sessionStart).TotalMinutes), ["documents_opened"] = _documents };
        foreach (var (key, amount) in Counts.OrderBy(c => c.Key, StringComparer.Ordinal)) properties[key] = amount;
        Send("session_summary", properties);
        Counts.Clear();
        _documents = 0;
        // Each summary covers only the time and counts since the previous one.
        _sessionStart = now;
    }

    static void Load() {
        // Any read or parse failure starts from an empty state, which means a new install id.
        try { if (File.Exists(StatePath)) _state = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State(); }
        catch (Exception) { _state = new State(); }
        // First-use tracking is rebuilt from the loaded list, ordinal like the counters.
        _seen = new HashSet<string>(_state.Seen, StringComparer.Ordinal);
    }

    static void Save() {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            // Written aside and moved into place: a torn write would force a fresh install id,
            // which counts as a new user.
            var tmp = StatePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state));
            // The move overwrites any existing file.
            File.Move(tmp, StatePath, true);
        } catch (Exception) { }
    }

    static string StatePath => Path.Combine(AppSettings.AppDataFolder, "telemetry.json");
    /// <summary>
    /// An unset variable reads as empty.
    /// </summary>
    static string Env => Environment.GetEnvironmentVariable("ALLELIN_TELEMETRY") ?? "";
    /// <summary>
    /// An empty override falls back to the configured host.
    /// </summary>
    static string Host => Environment.GetEnvironmentVariable("ALLELIN_TELEMETRY_HOST") is { Length: > 0 } u ? u : TelemetryConfig.Host;

    sealed class State {
        public string InstallId { get; set; } = "";
        public List<string> Seen { get; set; } = new();
        public string? Email { get; set; }
        public string? FirmKey { get; set; }
        public string? FirmName { get; set; }
    }
}
