using Adw;
using Gio;
using Gtk;
using System.Text.Json;
using System.Linq;
using WebKit;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>The AdwApplication: the one process that owns every document window.</summary>
/// <remarks>
/// The lifecycle is the point of the class. GApplication counts its held
/// references and quits the moment that count reaches zero, so every hold is
/// explicit and paired. The pro edition holds for its whole life —
/// `g_application_quit`, not the count, is what ends it — and an MCP background
/// launch holds until its first window arrives.
/// </remarks>
internal sealed class App
{
    /// <summary>
    /// GApplication finds an already running copy by this id; a second launch with the same id is
    /// handed to that copy instead of starting its own.
    /// </summary>
    private const string ApplicationId = "com.eldenor.Allelin";

    public static App Current { get; private set; } = null!;

    private readonly Adw.Application _app;
    private readonly List<MainWindow> _windows = [];
    private bool _quitting;
    private bool _held;
    /// One MCP background launch, until the first real open arrives. Only a GTK
    /// activation can clear it,
    /// because another process's request is remote and must default to background.
    private bool _backgroundPending = Program.McpBackground;
    private bool _backgroundHold;
    private bool _opened;
    private Updater _updater = null!;
    private readonly UiTimer _trialTimer;
    private bool _licensed = Edition.IsLicensed;

    public App()
    {
        Current = this;
        // A tour run is NonUnique, so it never relays into a running copy and always gets its own
        // process and its own first activation.
        _app = Adw.Application.New(ApplicationId, Program.Tour
            ? ApplicationFlags.HandlesOpen | ApplicationFlags.NonUnique
            // MCP follows the app's own single-instance rule; the background
            // flag starts the server when no copy owns the application id.
            : ApplicationFlags.HandlesOpen);
        _app.OnStartup += (_, _) => Startup();
        // Quit runs `shutdown`, which runs after the last window has closed and
        // while the process is still alive.
        _app.OnShutdown += (_, _) => { McpApp.Stop(); Telemetry.Finish(); SheetClipboard.Clear(null); };

        _app.OnActivate += (_, _) => Activate();
        // Only files that have a local path and exist are opened, and their paths are made
        // absolute first; a non-local URI or a missing file is dropped without a message.
        _app.OnOpen += (_, e) =>
        {
            foreach (var file in e.Files)
            {
                var path = file.GetPath();
                if (path != null && System.IO.File.Exists(path))
                    OpenWindow(System.IO.Path.GetFullPath(path));
            }
        };
        // Trial time lost to suspend must not reset on wake: refresh on a
        // ten-minute timer.
        _trialTimer = new UiTimer(TimeSpan.FromMinutes(10), CheckTrial, true);
    }

    /// <summary>
    /// The edition label and the trial days are passed as functions, not values, so they can be
    /// read after a license or trial change instead of being frozen at startup. A developer build
    /// outranks licensed, and licensed outranks trial.
    /// </summary>
    private static TelemetryApp TelemetryShell() => new(
        "linux", "Linux", System.Runtime.InteropServices.RuntimeInformation
            .OSDescription.Trim(),
        Updater.CurrentVersion.ToString(), Updater.CurrentVersion.ToString(),
        () => Edition.DeveloperBuild ? "developer" : Edition.IsLicensed ? "licensed"
              : Edition.InTrial ? "trial" : "view_only",
        () => Edition.InTrial ? Edition.Trial.DaysLeft : (int?)null,
        Edition.DeveloperBuild || Program.Debug || Program.WelcomeAtLaunch
            || Program.AxDump || Program.DevelopmentRun || AppSettings.UsingTestFolder,
        TelemetryPolicy);

    /// The organization policy file Allelin reads. The file the administrator maintains:
    /// `{ "shareUsageStatistics": false }`. Absent or unreadable is "no policy" —
    /// never an error.
    private static bool? TelemetryPolicy()
    {
        try
        {
            if (!System.IO.File.Exists("/etc/allelin/policy.json")) return null;
            using var doc = JsonDocument.Parse(System.IO.File.ReadAllText("/etc/allelin/policy.json"));
            // Only a JSON true or false counts, so `{ "shareUsageStatistics": "false" }` is no
            // policy. A root that is not an object makes TryGetProperty throw, and malformed JSON
            // makes Parse throw; both land in the catch as null.
            return doc.RootElement.TryGetProperty("shareUsageStatistics", out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? value.GetBoolean()
                : null;
        }
        catch (Exception) { return null; }
    }

    public int Run(string[] args)
    {
        // A background launch whose application id another process already owns
        // is relayed to that process; leave before GTK or any UI starts, since a
        // relaying process has no local command to execute.
        if (Program.McpBackground)
        {
            try
            {
                // When registration throws, the launch goes on and runs locally instead of
                // leaving.
                if (_app.Register(null) && _app.GetIsRemote()) return 0;
            }
            catch (GLib.GException) { }
        }
        // GApplication reads the first argument as the program name, so "allelin" is prepended and
        // the real arguments start at the second element.
        return _app.RunWithSynchronizationContext(new[] { "allelin" }.Concat(args).ToArray());
    }

    public Gtk.Application GtkApp => _app;

    private void Startup()
    {
        Xdg.PrepareFolders();
        Chrome.Apply();
        AppSettings.Changed += Chrome.Apply;
        ResourceScheme.Register();
        if (Edition.IsPro) ProfileLaunch.Run();
        _updater = new Updater();
        _trialTimer.Start();
        // Once the main loop runs: the assistants' host takes its context for the UI thread, which
        // a background launch's early Register (Run) starts up without.
        GLib.Functions.IdleAdd(0, () => { McpApp.Start(); return false; });
        MainWindow.StartCloud();
        // A background supervisor stays silent: no event, no maintenance sync —
        // what it publishes would count the launch as a launch.
        if (!Program.McpBackground)
            Telemetry.Start(TelemetryShell());
        if (Edition.TrialStartedThisLaunch) Telemetry.Capture("trial_started");
        // The remote telemetry toggle stops capture while disabled — but it must be
        // wired before any window exists. AppSettings.UsageSink is the toggle's
        // enforcement point; SyncUsage's hooks reach the sync use counters.
        AppSettings.UsageSink = Telemetry.Capture;
        SyncUsage.Capture = Telemetry.Capture;
        SyncUsage.Count = (kind, name) => Telemetry.Count(kind, name);
        // An autosave whose document is not open opens it ahead of the user: the
        // changes exist on disk and belong in front of whoever holds the file.
        GLib.Functions.IdleAdd(200, () => { OpenPendingAutosaves(); return false; });

        Edition.Changed += UpdateHold;
        Edition.Changed += ToolPalette.EditionChanged;
        RecentsStore.Shared.Changed += RecentsChanged;
        // Called once here so a pro edition takes its hold from startup; after that, only
        // Edition.Changed moves it.
        UpdateHold();
    }

    /// <summary>
    /// The shared recents store changed. Queued, so a burst of opens pays the
    /// menu rebuild once; the flag resets <em>before</em> the work runs, so a
    /// change landing mid-rebuild queues a refresh of its own.
    /// </summary>
    private bool _recentsRefreshQueued;

    private void RecentsChanged()
    {
        if (_recentsRefreshQueued) return;
        _recentsRefreshQueued = true;
        // Returning false removes the idle source, so each queued refresh runs once.
        GLib.Functions.IdleAdd(200, () =>
        {
            _recentsRefreshQueued = false;
            RefreshMenus();
            return false;
        });
    }

    private void UpdateHold()
    {
        // `_held` mirrors whether a Hold is outstanding. Every Hold is therefore paired with
        // exactly one Release, and a Changed event that leaves the edition as it was does nothing.
        if (Edition.IsPro == _held) return;
        _held = Edition.IsPro;
        if (_held) _app.Hold(); else _app.Release();
    }

    private void Activate()
    {
        // Writes the shortcut list to standard output and exits the process from here, so no
        // window is tracked and nothing after this branch runs.
        if (Program.ShortcutsMarkdown)
        {
            var doc = new MainWindow(this, null);
            Console.Out.Write(doc.ShortcutsMarkdown(Console.Error));
            Console.Out.Flush();
            Environment.Exit(0);
        }
        // Only the first activation starts the tour; `_opened` sends any later one down the normal
        // paths.
        if (Program.Tour && !_opened)
        {
            _opened = true;
            StartTourForDevelopment(Program.TourFile);
            return;
        }
        if (!_opened && !Program.McpBackground) OfferTourSoon();
        // The first activation of a background launch opens no window and takes a hold, so the
        // process stays up without one. Track releases that hold when the first window arrives.
        if (_backgroundPending && !_opened && _windows.Count == 0)
        {
            _backgroundPending = false;
            _backgroundHold = true;
            _app.Hold();
            return;
        }
        if (_windows.Count > 0) { _windows[^1].Present(); return; }
        // This reads as `IsVisible || (WelcomeAtLaunch && !_opened)`: a welcome surface already up
        // always wins, and the launch flag applies only to the first activation.
        if (WelcomeWindow.IsVisible || Program.WelcomeAtLaunch && !_opened)
        {
            _opened = true;
            WelcomeWindow.Show();
            return;
        }
        // Restore the last session once, on a relaunch with nothing to open. `_opened`
        // guards the restore: with `_windows.Count == 0` the branch is always taken on a
        // fresh launch, and without the guard a window the user closed would come back.
        var session = (AppSettings.ReopenDocuments && !_opened)
            ? AppSettings.SessionFiles.Where(System.IO.File.Exists).ToList()
            : new List<string>();
        if (session.Count > 0)
            MainWindow.PendingSessionSplits = AppSettings.SessionSplitsAtQuit.ToList();
        // With no session to restore, the welcome surface when the user's stored
        // preference asks for it; otherwise an empty window.
        if (session.Count == 0
            && WelcomeText.ShowWelcomeAtLaunch(false, AppSettings.ShowWelcomeAtLaunch))
        {
            _opened = true;
            WelcomeWindow.Show();
            return;
        }
        if (session.Count == 0) OpenWindow(null);
        foreach (var path in session) OpenWindow(path);
        // Bring the tab focused at quit back to the front; without this the
        // window added last holds the front.
        if (session.Count <= 1) return;
        if (AppSettings.SessionFront is not { } front) return;
        // A front path whose file was filtered out as missing matches no window, and the front
        // stays as it is.
        var target = _windows.Find(w => w.SessionPath is { } path
                                     && AppSettings.SamePath(path, front));
        target?.Present();
    }

    /// <summary>
    /// Opens every pending autosave whose document is not open. Only the pro
    /// edition, and skipped for the shortcut export and the MCP server, which run
    /// without the user and must not open windows in their name.
    /// </summary>
    private void OpenPendingAutosaves()
    {
        if (!Edition.IsPro || Program.ShortcutsMarkdown || Program.McpBackground) return;
        foreach (var pending in AutosaveStore.Shared.Pending())
        {
            var open = _windows.Any(
                w => w.DocumentPath is { } path
                     && AppSettings.SamePath(path, pending.Document));
            if (!open) OpenWindow(pending.Document);
        }
    }

    public IReadOnlyList<MainWindow> Windows => _windows;

    /// <summary>
    /// A new empty window, bypassing the reuse of an existing empty window —
    /// File▸New means a blank document, not the one in front.
    /// </summary>
    public MainWindow NewEmptyWindow()
    {
        var window = new MainWindow(this, null);
        Track(window);
        RefreshMenus();
        return window;
    }

    public MainWindow NewEmptyTab(TabHost host)
    {
        var window = new MainWindow(this, null, host);
        Track(window);
        RefreshMenus();
        return window;
    }

    /// <summary>
    /// Opens a document. An empty window is reused when one exists; else, with tabs
    /// on, the document lands in a tab of the front window; with tabs off, a new
    /// window per document. A document already open anywhere focuses that open copy.
    /// </summary>
    public void OpenWindow(string? path)
    {
        if (path != null)
        {
            // Order matters: a document already open is focused first, so neither a reused empty
            // window nor a new tab ever gets a second copy of it.
            var existing = _windows.Find(w => w.DocumentPath is { } open
                                           && AppSettings.SamePath(open, path));
            if (existing != null)
            {
                existing.Present();
                WelcomeWindow.DismissSoon();
                return;
            }
        }

        if (path != null)
        {
            var reusable = _windows.Find(w => w.IsEmpty);
            if (reusable != null)
            {
                reusable.OpenDocument(path, false, false, true);
                reusable.Present();
                return;
            }
            if (AppSettings.OpenInTabs)
            {
                // The focused window hosts the tab, else the one tracked last; with no window at
                // all, a new window follows.
                var host = ActiveWindow ?? _windows.LastOrDefault();
                if (host != null) { OpenTab(path, host.Host); return; }
            }
        }

        // A null path always lands here, so an empty-window request never reuses an empty window
        // and never opens as a tab.
        Track(new MainWindow(this, path));
        RefreshMenus();
    }

    /// <summary>Opens a document as a tab on <paramref name="host"/>.</summary>
    public void OpenTab(string path, TabHost host)
    {
        // The duplicate check is repeated because callers reach this directly, not only through
        // OpenWindow.
        var existing = _windows.Find(w => w.DocumentPath is { } open
                                       && AppSettings.SamePath(open, path));
        if (existing != null) { existing.Present(); return; }
        Track(new MainWindow(this, path, host));
        RefreshMenus();
    }

    /// <summary>
    /// Focuses a document already open, or opens it beside <paramref name="from"/> —
    /// as a tab on its host when tabs are on.
    /// </summary>
    public MainWindow OpenLinked(string path, MainWindow from)
    {
        var existing = _windows.Find(w => w.DocumentPath is { } open
                                       && AppSettings.SamePath(open, path));
        if (existing != null) { existing.Present(); return existing; }
        // With tabs off the host is null, so the document gets a window of its own.
        var window = new MainWindow(this, path, AppSettings.OpenInTabs ? from.Host : null);
        Track(window);
        RefreshMenus();
        return window;
    }

    /// <summary>
    /// Starts the guided tour on the sample sheet — opening it when it isn't open, so
    /// the last step can print and save copies of it. <paramref name="from"/> is the
    /// window the Help menu was used in; with none given, the front window.
    /// </summary>
    public void StartTour(MainWindow? from)
    {
        if (TourSample.Path() is { } sample)
        {
            var window = _windows.Find(w => w.DocumentPath is { } open
                                             && AppSettings.SamePath(open, sample));
            if (window == null) { window = new MainWindow(this, sample); Track(window); RefreshMenus(); }
            window.Present();
            WelcomeWindow.DismissSoon();
            window.BeginTourWhenReady();
            return;
        }

        // Without the sample, the tour can run on the front document once the user confirms; with
        // no document there, only a message is shown.
        var front = from ?? ActiveWindow ?? _windows.LastOrDefault();
        if (front?.DocumentPath is { } own)
            _ = AskOwnDocumentAsync(front, own);
        else
            _ = Dialogs.InfoAsync(front?.Window ?? WelcomeWindow.Shown,
                "The sample sheet isn't in this copy of Allelin PDF. Open a drawing, then "
                + "choose Help ▸ Take the Tour.");
    }

    private static async Task AskOwnDocumentAsync(MainWindow front, string path)
    {
        if (await Dialogs.ConfirmAsync(front.Window, "The sample sheet isn't here",
                TourText.AskOwnDocument(System.IO.Path.GetFileName(path)),
                "Take the Tour", false))
            front.BeginTourWhenReady();
    }

    private void StartTourForDevelopment(string? file)
    {
        // A screenshot run must finish or fail: a page that never quiesces would
        // otherwise block the process on its own.
        GLib.Functions.TimeoutAdd(0, 90_000, () =>
        {
            Console.Error.WriteLine("[tour] timed out");
            Environment.Exit(2);
            return false;
        });
        // A file that is given but not found falls back to the sample sheet without a message.
        var path = file != null && System.IO.File.Exists(file) ? System.IO.Path.GetFullPath(file) : TourSample.Path();
        if (path == null) { Console.Error.WriteLine("[tour] no sample and no file"); Environment.Exit(1); return; }

        var window = new MainWindow(this, path);
        Track(window);
        window.BeginTourWhenReady(debug: true);
    }

    /// <summary>Offers the tour to a first run, after the welcome screen has settled.</summary>
    /// <remarks>
    /// Deferred, on purpose: at first launch the welcome surface goes on top
    /// of whatever window is up, and a dialog modal to that window would sit
    /// *behind* it — modal but invisible.
    ///
    /// Once, ever, on purpose: the answer is recorded whichever it is, so the
    /// offer does not come back.
    /// </remarks>
    private void OfferTourSoon()
    {
        if (_offerQueued || AppSettings.TourDone || !TourLaunch.Clear(Environment.GetCommandLineArgs().Skip(1))
            || Program.DevelopmentRun || TourGuide.Shared.Steps(pro: false).Count == 0)
            return;
        // `_offerQueued` is never reset, so one process offers the tour at most once.
        _offerQueued = true;
        GLib.Functions.TimeoutAdd(0, 1000, () => { OfferTourAsync(); return false; });
    }

    private bool _offerQueued;
    private int _offerTries;

    private async Task OfferTourAsync()
    {
        try
        {
            // The welcome surface when it is up: it alone leaves the front
            // window visible, so it is the place a dialog over that window is
            // seen. Failing that, the
            // active document window, then whatever window is open. Retried
            // briefly rather than skipped: the activation can arrive while no
            // window is up yet, and the offer must not then die silently.
            var onto = (Gtk.Widget?)WelcomeWindow.Shown
                       ?? ActiveWindow?.Window ?? _windows.LastOrDefault()?.Window;
            if (onto == null)
            {
                // At most five attempts are made: the first at one second, then retries 1.5 s
                // apart, the last about seven seconds after activation. After that the offer is
                // dropped for this run.
                if (++_offerTries < 5)
                    GLib.Functions.TimeoutAdd(0, 1500, () => { OfferTourAsync(); return false; });
                return;
            }
            // Checked again after the delay, since the tour may have been taken or declined in the
            // meantime.
            if (AppSettings.TourDone) return;
            var (title, body, take, skip) = TourGuide.Shared.Offer;
            if (body.Length == 0) return;
            var choice = await Dialogs.ChooseAsync(onto, title, body,
                [("no", skip), ("yes", take)], "yes");
            // Recorded before acting on the answer, so anything other than "yes" also marks the
            // offer as done.
            AppSettings.TourDone = true;
            if (choice == "yes") StartTour(ActiveWindow);
        }
        catch (Exception e) when (e is InvalidOperationException or GLib.GException)
        {
            if (Program.Debug) Console.Error.WriteLine($"[tour] offer: {e.Message}");
        }
    }

    private void Track(MainWindow window)
    {
        _windows.Add(window);
        // From here on, an activation treats the launch as opened and no longer restores the
        // session or shows the launch welcome.
        _opened = true;
        // Releases the background hold taken in Activate exactly once; clearing the flag makes
        // later windows skip it.
        if (_backgroundHold) { _backgroundHold = false; _app.Release(); }
        window.Closed += () =>
        {
            _windows.Remove(window);
            ToolPalette.WindowClosed(window);
            DetachedPanels.WindowClosed(window);
        };
        window.Present();
        // Once on the way in: a license or trial that changed while no window
        // was up must show in the new window.
        GLib.Functions.IdleAdd(200, () => { CheckTrial(); ToolPalette.Restore(window); return false; });
    }

    /// <summary>
    /// Asks every window to rebuild its dynamic menus, for a change that
    /// originated outside it.
    /// </summary>
    public void RefreshMenus()
    {
        foreach (var w in _windows) w.RefreshDynamicMenus();
    }

    /// <summary>
    /// Rechecks the license and the trial, every ten minutes and as each window comes up.
    /// </summary>
    private async void CheckTrial()
    {
        RecheckLicense();
        bool changed = Edition.RefreshTrial();
        bool licensed = Edition.IsLicensed;
        if (licensed != _licensed) { _licensed = licensed; changed = true; }
        // The one-time notice for a trial that has just ended. Shown only once
        // a window is open.
        if (Edition.TrialEnded && !AppSettings.TrialEndNoticeShown && _windows.Count > 0)
        {
            AppSettings.TrialEndNoticeShown = true;
            var front = ActiveWindow ?? _windows[^1];
            await UpgradePrompt.ShowTrialEndedAsync(front);
        }
        // One notification covers both trial and license changes. Its subscribers include
        // UpdateHold, which takes or drops the pro hold.
        if (changed) Edition.NotifyChanged();
    }

    /// <summary>
    /// A paid edition withdrew its right: the license check came back invalid.
    /// </summary>
    private async void RecheckLicense()
    {
        if (await Edition.RecheckAsync() is not LicenseResult.Invalid invalid) return;
        _licensed = Edition.IsLicensed;
        if (_windows.Count > 0)
        {
            var front = ActiveWindow ?? _windows[^1];
            await UpgradePrompt.ShowLicenseRevokedAsync(front, invalid.Reason);
        }
    }

    /// <summary>The window that currently has focus, or <c>null</c>.</summary>
    public MainWindow? ActiveWindow => _windows.Find(w => w.IsActive);

    /// <summary>
    /// A window is closing. When it is the last one and no quit is under way, the
    /// session is recorded — or cleared when the welcome surface comes next.
    /// </summary>
    public void WindowClosing(bool welcomeNext = false)
    {
        // Quitting records its own session first, in `QuitAll`, before the
        // windows tear themselves out — recording here, on the way down, would see
        // a window list that is already emptying itself.
        if (_quitting || _windows.Count > 1) return;
        // The welcome surface comes next, so both lists are cleared and the next launch restores
        // nothing.
        if (welcomeNext)
        {
            AppSettings.SetSession([], null);
            AppSettings.SetSessionSplits([]);
            return;
        }
        RecordSession();
    }

    /// <summary>Whether a quit is in progress — the reason a closing window must not drop its matching autosave.</summary>
    public bool Quitting => _quitting;

    /// <summary>A test-driven invocation, run without the user.</summary>
    public static bool AutomatedRun => Program.Tour || Program.AxDump || Program.ShortcutsMarkdown;

    /// <summary>Quits Allelin from any window, confirming before discarding unsaved changes.</summary>
    public async void QuitAll()
    {
        if (!await MainWindow.ConfirmCloudQuitAsync(_windows.ToList())) return;
        // Recorded before `_quitting` is set and before any window closes, while the window list
        // is still whole.
        RecordSession();
        // Set before the closes so that WindowClosing skips recording and closing windows keep
        // their autosaves.
        _quitting = true;
        foreach (var w in _windows.ToList())
        {
            if (!await w.CloseAsync())
            {
                // A cancelled close clears the flag so later closes record the session again; the
                // session recorded above stays.
                _quitting = false;
                MainWindow.CloudQuitCancelled();
                return;
            }
        }
        // Quit ends the run even while the pro hold is outstanding.
        _app.Quit();
    }

    /// <summary>
    /// `_updater` is only set in Startup; before that, the check finishes at once.
    /// </summary>
    public Task CheckForUpdatesAsync(Gtk.Window owner) => _updater?.CheckAsync(owner) ?? Task.CompletedTask;

    /// <summary>
    /// Records the current tabs and their focused tab so the next launch with
    /// nothing to open reopens them. A window still on its blank welcome document
    /// carries no path and is skipped. Only the last window reaches a real close;
    /// quitting counts the same way.
    /// </summary>
    private void RecordSession()
    {
        if (_windows.Count == 0) return;
        // Tab order, not window order: window z-order is a window-manager fact
        // the application never sees, and a queue built from it would reopen
        // tabs at the wrong indexes.
        var files = SessionOrder.Tabs(_windows, w => w.Host.Tabs)
            .Select(w => w.SessionPath).OfType<string>();
        // With no window focused, the first window's current tab is recorded as the front.
        var front = ActiveWindow ?? _windows.FirstOrDefault();
        AppSettings.SetSession(files, front?.Host.Current?.SessionPath);
        AppSettings.SetSessionSplits(_windows.Select(w => w.SessionSplit).OfType<AppSettings.SessionSplit>());
    }
}
