using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow
{
    private bool _hasPresenceVisible, _hasPrintCopy, _hasApplyEdits, _hasDefaultScale,
        _hasDefaultDepth, _hasTotals, _hasModelDelta, _pushedDeltas, _wasLoading;
    /// <summary>Bumped by every model read and accepted push; an answer carrying an older one is stale.</summary>
    private int _modelToken;
    /// <summary>The token of the last whole read, whose answer is parsed whole, never as a delta.</summary>
    private int _wholeToken = -1;
    private ModelDelta _pendingPush;
    /// <summary>The crash offer is made once a run, by the first window.</summary>
    private static bool _crashChecked;
    private string _clientCopyTarget;
    /// <summary>How long after launch the cloud cache is pruned.</summary>
    private const uint CloudPruneDelayMs = 10_000;

    // -- Feature detection ---------------------------------------------------
    /// <summary>
    /// Reads the loaded page's API surface. A build without one of these commands
    /// surfaces nothing for it and enables nothing for it.
    /// </summary>
    private async Task DetectFeaturesAsync()
    {
        // Collects the names of every function on window.allelin, plus the functions of compare,
        // overlayPages, placed, clientCopy, presentation, photos, siteItem, siteReport, siteVisit
        // and rfi, each prefixed with its object's name (for example "compare.open"). Keys that
        // are not functions are left out. A page with no window.allelin yields "[]".
        string raw = await ScriptStringAsync("JSON.stringify(Object.keys(window.allelin || {}).filter(function (k) { return typeof window.allelin[k] === 'function'; }).concat((window.allelin && window.allelin.compare ? Object.keys(window.allelin.compare).filter(function (k) { return typeof window.allelin.compare[k] === 'function'; }).map(function (k) { return 'compare.' + k; }) : [])).concat((window.allelin && window.allelin.overlayPages ? Object.keys(window.allelin.overlayPages).filter(function (k) { return typeof window.allelin.overlayPages[k] === 'function'; }).map(function (k) { return 'overlayPages.' + k; }) : [])).concat((window.allelin && window.allelin.placed ? Object.keys(window.allelin.placed).filter(function (k) { return typeof window.allelin.placed[k] === 'function'; }).map(function (k) { return 'placed.' + k; }) : [])).concat(['clientCopy', 'presentation'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, [])).concat(['photos', 'siteItem', 'siteReport', 'siteVisit'].reduce(function (out, o) { return out.concat(window.allelin && window.allelin[o] ? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; }).map(function (k) { return o + '.' + k; }) : []); }, [])).concat((window.allelin && window.allelin.rfi ? Object.keys(window.allelin.rfi).filter(function (k) { return typeof window.allelin.rfi[k] === 'function'; }).map(function (k) { return 'rfi.' + k; }) : [])))");
        HashSet<string> names;
        // An empty answer or malformed JSON gives an empty set, so every flag below turns off
        // rather than throwing.
        try { names = new HashSet<string>(JsonSerializer.Deserialize<string[]>(raw.Length > 0 ? raw : "[]") ?? Array.Empty<string>()); }
        catch (JsonException) { names = new HashSet<string>(); }

        _hasSearch = names.Contains("search");
        _hasGoToHit = names.Contains("goToHit");
        _hasClearSearch = names.Contains("clearSearch");
        _hasSearchSet = names.Contains("searchSet");
        _hasReplace = names.Contains("replaceInMarkups");
        _hasFlatten = names.Contains("flatten");
        _hasUnflatten = names.Contains("unflatten");
        // Layers need both calls. A page with only one of them gets no layer support at all.
        _hasLayers = names.Contains("getLayers") && names.Contains("setLayerVisible");
        _hasThumbnails = names.Contains("requestThumbnails");
        _hasSlipSheet = names.Contains("matchSheets") && names.Contains("slipSheet");
        _hasCompare = names.Contains("compare.open");
        DetectCompareFeatures(names);
        DetectOverlayFeatures(names);
        DetectFormFeatures(names);
        _hasSnap = names.Contains("setSnap");
        _hasPresenceVisible = names.Contains("setPresenceVisible");
        _hasPresetFrom = names.Contains("presetFrom");
        _hasImportToolSet = names.Contains("importToolSet");
        _hasImportRevuProfile = names.Contains("importRevuProfile");
        _hasExports = names.Contains("exportFlattened") && names.Contains("exportSummary");
        _hasClientCopy = names.Contains("clientCopy.export");
        DetectSitePhotoFeatures(names);
        DetectRfiFeatures(names);
        _hasPresentation = names.Contains("presentation.start");
        _hasPrintCopy = names.Contains("exportForPrint");
        _hasViewports = names.Contains("addViewport") && names.Contains("removeViewports");
        _hasAutoLink = names.Contains("autoLink");
        _hasSetColumns = names.Contains("setColumns");
        _hasApplyEdits = names.Contains("applyEdits");
        _hasViewSync = names.Contains("setViewSync");
        _hasDefaultScale = names.Contains("setDefaultScale");
        _hasDefaultDepth = names.Contains("setDefaultDepth");
        _hasFillGap = names.Contains("setFillGap");
        _hasTotals = names.Contains("totals");
        _hasModelDelta = names.Contains("getModelDelta");
        // Shell capabilities are offered only to a page that answers delta reads. Its reply
        // decides whether it will push deltas and whether it loads in chunks.
        string capabilities = _hasModelDelta
            ? await ScriptStringAsync("(window.allelin && typeof window.allelin.setShellCapabilities === 'function') ? window.allelin.setShellCapabilities({ modelDeltas: true, chunkedLoad: true }) : ''") : null;
        _pushedDeltas = ModelPush.Took(capabilities);
        // Chunked loading is never on unless pushed deltas are on too.
        _chunkedLoad = _pushedDeltas && ModelPush.TookChunks(capabilities);
        // Drops a batch collected before this detection. An idle callback already queued then
        // finds nothing to apply.
        _pendingPush = null;
        _hasPrioritizeThumbnails = names.Contains("prioritizeThumbnails");
        DetectExcelFeatures(names);
        DetectExchangeFeatures(names);
        DetectEditOpsFeatures(names);
        DetectColumnFeatures(names);
        DetectRevisionFeatures(names);
        await DetectSetCheckFeaturesAsync();
        await DetectAreaProgramFeaturesAsync();
        await DetectIssueFeaturesAsync();
        _hasSetPageLabel = names.Contains("setPageLabel");
        _hasDetectSheetNumbers = names.Contains("detectSheetNumbers");
        DetectPageOpFeatures(names);
        _hasOutline = names.Contains("outline");
        _hasGoToOutline = names.Contains("goToOutline");
        DetectBookmarkFeatures(names);
        _hasMarkupText = names.Contains("markupTextSelection");
        DetectStampFeatures(names);

        // These run only after every flag above is set for this page.
        ApplySnap();
        ApplyFillGap();
        ApplyPen();
        PushEditingOptions();
        PushWheelMode();
        PushTouchPlacing();
        PushOcrAuto();
        ApplyPresenceVisibility();
        ApplyInvertDrawing();
        ApplyDefaultScale();
        ApplyDefaultDepth();
        RequestThumbnailsOnce();
        LoadOutlineAsync();
        UpdateSearchAvailability();
        RebuildLayersMenu();
        SyncActionStates();
    }

    /// <summary>
    /// Coalesces refreshes: 60 ms when the read can travel as a delta, 300 ms when it must be whole.
    /// </summary>
    private void ScheduleModelRefresh(bool immediately = false)
    {
        if (immediately) { RequestModel(); return; }
        // The 60 ms wait applies only when a delta read is possible, meaning a known revision and
        // a page with getModelDelta. Otherwise the wait is 300 ms.
        _modelTimer.SetInterval(TimeSpan.FromMilliseconds(CanAskForDelta ? 60 : 300));
        _modelTimer.Start();
    }

    /// <summary>
    /// Resolves once the model has finished loading, or at once when it is not loading.
    /// </summary>
    private Task WhenModelLoadedAsync()
    {
        // A null Loading means not loading, so callers continue at once.
        if (!_model.Loading.HasValue)
        {
            return Task.CompletedTask;
        }
        var completion = new TaskCompletionSource();
        // Released in AfterModelChanged on the first change that shows loading finished after a
        // change that showed it still running.
        _modelLoadedWaiters.Add(completion);
        return completion.Task;
    }

    /// <summary>
    /// Folds a page's pushed change straight into the model, or declines. An accepted push supersedes
    /// any read in flight, and the pushes that arrive before the idle callback runs reach the lists as
    /// one batch.
    /// </summary>
    private bool TryApplyPushedDelta(MarkupsChanged change)
    {
        // Declines when pushes were not agreed at detection or the delta is empty. Before the
        // document is loaded, only the "load" push is taken. A declined push leaves the model
        // untouched.
        if (!_pushedDeltas || change.Delta.Length == 0 || (!_loaded && change.Reason != "load"))
        {
            return false;
        }
        ModelDelta delta;
        try
        {
            // Updates _model in place. A null result or a format or state error means the push
            // cannot be folded in.
            delta = DocumentModel.Push(ref _model, change.Delta);
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException)
        {
            return false;
        }
        if (delta is null)
        {
            return false;
        }
        // The model is already current, so a pending timed read is cancelled.
        _modelTimer.Stop();
        _modelToken++;      // a read already in flight is answered by state this beats
        bool leader = _pendingPush is null;
        // Later pushes are chained onto the batch that is still pending, so one callback applies
        // them all in order.
        _pendingPush = _pendingPush?.Then(delta) ?? delta;
        if (leader)
        {
            // The callback takes every push that arrived before it runs as one batch; a push
            // that arrives after it has taken the batch leads the next one.
            GLib.Functions.IdleAdd(0, () =>
            {
                ModelDelta batch = _pendingPush;
                // The batch is taken and cleared before it is applied, so a push arriving during
                // AfterModelChanged queues a fresh callback.
                _pendingPush = null;
                if (batch is not null && !_closed)
                {
                    AfterModelChanged(batch);
                }
                // Returning false removes the idle source, so it runs once.
                return false;
            });
        }
        return true;
    }

    /// <summary>Whether the shown state is provably the asked one, so a read can travel as a delta.</summary>
    private bool CanAskForDelta => _model.Rev.HasValue && _hasModelDelta;

    /// <summary>
    /// Asks the page for the model, whole or as a delta. An answer to an older request is discarded.
    /// </summary>
    private void RequestModel(bool whole = false)
    {
        if (!_loaded) return;
        // Every new request, like every accepted push, makes all earlier answers stale.
        int token = ++_modelToken;
        if (whole) _wholeToken = token;
        string call = "window.allelin." + ModelPush.ReadCall(_model.Rev, whole, _hasModelDelta, _pushedDeltas);
        // The script's own value is 0. The model comes back through the allelin message handler
        // as a 'shellModel' message carrying this token.
        RunScriptAsync($"window.webkit.messageHandlers.allelin.postMessage({{ type: 'shellModel', token: {token}, json: {call} }}); 0");
    }

    private void OnModelSnapshot(int token, string json)
    {
        // Stale answers are dropped. This includes the answer to a read that was in flight when a
        // push was accepted.
        if (token != _modelToken)
        {
            return;
        }
        ModelDelta delta = null;
        try
        {
            // With a known revision the answer is read as a delta against it. Without one, or
            // for a whole read, it is parsed as the whole model.
            if (_model.Rev.HasValue && token != _wholeToken)
            {
                delta = _model.ApplyDelta(json);
                if (delta is null)
                {
                    // The page cannot say what moved; a whole read recovers.
                    RequestModel(whole: true);
                    return;
                }
            }
            else
            {
                _model = DocumentModel.Parse(json);
            }
        }
        catch (FormatException)
        {
            // A malformed answer changes nothing and triggers no refresh.
            return;
        }
        // After a whole parse the delta is null, which forces a full rebuild of the rows below.
        AfterModelChanged(delta);
    }

    private void AfterModelChanged(ModelDelta change)
    {
        // A change is patched into the list only when the delta says it is in place and the patch
        // succeeds. Otherwise the rows and columns are rebuilt and the whole list is refreshed.
        bool inPlace = change?.InPlace == true && PatchMarkupsList(change);
        if (!inPlace)
        {
            _rows = MarkupTable.Rows(_model);
            _columns = MarkupTable.Columns(_rows, _model.Columns, includeHidden: false);
        }

        bool nowLoading = _model.Loading.HasValue;
        // Recents are updated only once loading has finished, so counts from a partial load are
        // never recorded. Markups of type "unknown" are not counted.
        if (_path is not null && !nowLoading)
        {
            RecentsStore.Shared.NoteModel(_path, _model.PageCount, _model.Markups.Count(m => Markup.Type(m) != "unknown"),
                SheetIndexText.FirstSheet(_model.RawLabelFor(0), _model.TitleFor(0)));
        }

        RefreshSheets();
        SyncFilmstrip();
        RequestThumbnailsOnce();
        if (!inPlace)
        {
            RefreshMarkupsList();
        }
        UpdateStatusBar();
        SyncActionStates();
        if (_positionGroup.GetVisible())
        {
            RefreshPositionAsync();
        }

        if (nowLoading)
        {
            // While loading, the totals, the waiters and RunAfterOpen are all held back.
            _wasLoading = true;
            return;
        }
        if (_wasLoading)
        {
            _wasLoading = false;
            RefreshListTotalsAsync();
            // The list is copied and cleared before release because TrySetResult may run
            // continuations inline. A waiter added by one of them then waits for the next load
            // instead of being dropped.
            var waiters = _modelLoadedWaiters.ToList();
            _modelLoadedWaiters.Clear();
            foreach (TaskCompletionSource waiter in waiters)
            {
                waiter.TrySetResult();
            }
        }
        RunAfterOpen();
    }

    // -- Bug reports ---------------------------------------------------------

    /// <summary>Where crash files are kept: $XDG_STATE_HOME/allelin/crash, or ~/.local/state/allelin/crash.</summary>
    internal static string CrashFolder
    {
        get
        {
            string stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            // XDG_STATE_HOME is used only when it is set, non-empty and absolute, as the XDG base
            // directory rules require. Otherwise the path is ~/.local/state/allelin/crash.
            return Path.Combine(!string.IsNullOrEmpty(stateHome) && Path.IsPathRooted(stateHome) ? stateHome : Path.Combine(Xdg.Home, ".local", "state"), "allelin", "crash");
        }
    }

    /// <summary>The window-level report actions and the once-per-run offer of a report for a crash since the last one.</summary>
    private void BuildBugReportActions()
    {
        Action("report-bug", () => _ = ReportBugAsync(null), "<Control><Alt>b");
        Action("previous-reports", () =>
        {
            string folder = BugReportBundle.ReportsFolder();
            try { Directory.CreateDirectory(folder); } catch (IOException) { }
            Xdg.Open(folder);
        });
        if (!_crashChecked)
        {
            _crashChecked = true;
            // The crash offer comes 2 s after the actions are built, not at once.
            new UiTimer(TimeSpan.FromSeconds(2), () => _ = OfferCrashReportAsync()).Start();
        }
    }

    private static string BugStateFolder => AppSettings.AppDataFolder;

    /// <summary>What the report says about this build and the system it runs on.</summary>
    private static BugAppFacts AppFacts()
    {
        Version version = typeof(MainWindow).Assembly.GetName().Version;
        string caption = version is null ? "?" : $"{version.Major}.{version.Minor}.{version.Build}";
        return new BugAppFacts(Edition.DisplayName, version is null ? "?" : $"{version.Major}.{version.Minor}", caption,
            Edition.IsPro, "linux", RuntimeInformation.OSDescription.Trim() + " · " + RuntimeInformation.OSArchitecture);
    }

    /// <summary>
    /// The window as it sits right now, rendered to PNG bytes, or null where nothing is rendered.
    /// </summary>
    private byte[] CaptureWindowPng()
    {
        try
        {
            int width = Window.GetWidth();
            int height = Window.GetHeight();
            if (width <= 0 || height <= 0)
            {
                return null;
            }
            Gsk.Renderer renderer = Window.GetRenderer();
            if (renderer is null)
            {
                // A realized window has a renderer. The snapshot below needs one to turn its node
                // into a texture.
                return null;          // not realized: there is nothing rendered to capture
            }
            var paintable = Gtk.WidgetPaintable.New(Window);
            var snap = Gtk.Snapshot.New();
            paintable.Snapshot(snap, width, height);
            Gsk.RenderNode node = snap.ToNode();
            if (node is null)
            {
                return null;
            }
            // With a null viewport, the texture covers the node's own bounds.
            GLib.Bytes bytes = renderer.RenderTexture(node, null).SaveToPngBytes();
            int size = (int)bytes.GetSize();
            if (size == 0)
            {
                return null;
            }
            var buffer = new byte[size];
            // Reads the region as byte-sized elements from offset 0 and copies it into managed
            // memory.
            System.Runtime.InteropServices.Marshal.Copy(bytes.GetRegion(1, 0, (nuint)size), buffer, 0, size);
            return buffer;
        }
        catch (Exception ex) when (ex is GLib.GException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            // A failed capture means the report has no screenshot. It does not abort the report.
            return null;
        }
    }

    private async Task ReportBugAsync(BugCrash crash)
    {
        BugReportState state = BugReportState.Load(BugStateFolder);
        // A crash passed in is always used. Otherwise the latest crash file is attached only if
        // the saved state says it should be included now.
        crash ??= CrashFiles.Latest(CrashFolder) is { } fresh && state.ShouldInclude(fresh.When, DateTime.UtcNow) ? fresh : null;
        // Taken before the sheet opens, so the sheet is not in it. The sheet gets CaptureWindowPng
        // to retake it.
        byte[] screenshot = CaptureWindowPng();
        bool hasDocument = _path is not null || _pageCount > 0;
        BugReportDraft draft = await BugReportSheet.AskAsync(Window, screenshot, CaptureWindowPng, _path, hasDocument, crash, state.Email);
        if (draft is null)
        {
            return;
        }
        state.Email = draft.Email;
        // The e-mail is saved even if writing the report fails below.
        state.Save(BugStateFolder);

        BugAppFacts app = AppFacts();
        // The same id names the diagnostics text and the written bundle.
        string id = BugReportBundle.NewId(DateTime.Now);
        // A non-null Diagnostics means the sheet asked for them. It is replaced by the text built
        // from the facts gathered here.
        if (draft.Diagnostics is not null)
        {
            BugDiagnosticsFacts diagnostics = await DiagnosticsFactsAsync(app, crash);
            draft.Diagnostics = BugReportDiagnostics.Build(id, diagnostics);
        }

        WrittenReport written;
        try
        {
            written = BugReportBundle.Write(draft, app, BugReportBundle.ReportsFolder(), id, DateTime.Now);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't write the report", ex.Message);
            return;
        }
        await DeliverAsync(written, app);
    }

    /// <summary>
    /// What the diagnostics section prints, read off the window as it is now: the document's shape, the
    /// installed settings file, this document's log, the app's own log.
    /// </summary>
    private async Task<BugDiagnosticsFacts> DiagnosticsFactsAsync(BugAppFacts app, BugCrash crash)
    {
        BugDocumentFacts document = null;
        if (_path is not null || _pageCount > 0)
        {
            // Page sizes at scale 1, rounded to two decimals (for example 612 × 792), for at most
            // 2000 pages within 20 s. A failed call leaves the list empty.
            PageCallResult sizes = await PageAsync(
                "return await (async () => { const d = window.allelin && window.allelin.state && window.allelin.state.doc; if (!d) return []; const out = []; for (let i = 1; i <= Math.min(d.numPages, 2000); i++) { const v = (await d.getPage(i)).getViewport({ scale: 1 }); out.push([Math.round(v.width * 100) / 100, Math.round(v.height * 100) / 100]); } return out; })();",
                new JsonObject(), TimeSpan.FromSeconds(20));
            // The size is recorded only while the file exists on disk. An untitled document has
            // none.
            long? sizeBytes = _path is not null && File.Exists(_path) ? new FileInfo(_path).Length : null;
            document = new BugDocumentFacts(
                _path is not null ? Path.GetFileName(_path) : "Untitled", sizeBytes, _pageCount,
                sizes.Ok ? BugReportDiagnostics.ParsePageSizes(sizes.Value) : (IReadOnlyList<(double Width, double Height)>)Array.Empty<(double, double)>(),
                _dirty, _path);
        }
        JsonObject settingsFile = null;
        // A missing, unreadable or non-object settings file leaves this null.
        try { settingsFile = JsonNode.Parse(File.ReadAllText(Path.Combine(AppSettings.AppDataFolder, "settings.json"))) as JsonObject; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        long? freeBytes = null;
        try { freeBytes = new DriveInfo(Xdg.Home).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        var displays = new List<string>();
        Gdk.Display display = Gdk.Display.GetDefault();
        if (display is not null)
        {
            Gio.ListModel monitors = display.GetMonitors();
            for (uint index = 0; index < monitors.GetNItems(); index++)
            {
                if (monitors.GetObject(index) is Gdk.Monitor monitor)
                {
                    monitor.GetGeometry(out Gdk.Rectangle geometry);
                    // For example "2560 × 1440 @2x".
                    displays.Add($"{geometry.Width} × {geometry.Height} @{monitor.GetScaleFactor()}x");
                }
            }
        }
        string desktop = Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "?";
        string session = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE") ?? "?";
        // Whole gigabytes, rounded down. For example, 15.6 GB gives 15.
        long gigabytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024 * 1024);
        return new BugDiagnosticsFacts
        {
            AppName = app.AppName, Version = app.Version, Build = app.Build, Pro = Edition.IsPro, Platform = "linux",
            License = BugReportDiagnostics.LicenseState(Edition.DeveloperBuild, Edition.IsLicensed, Edition.License?.CheckedAt, Edition.NeedsCheck, Edition.Trial, DateTimeOffset.UtcNow),
            Os = $"{RuntimeInformation.OSDescription.Trim()} · {desktop} on {session} · GTK {Gtk.Functions.GetMajorVersion()}.{Gtk.Functions.GetMinorVersion()}",
            Hardware = $"{RuntimeInformation.OSArchitecture} · {Environment.ProcessorCount} cores · {gigabytes} GB",
            Displays = displays,
            Language = System.Globalization.CultureInfo.CurrentUICulture.Name + " (LANG " + (Environment.GetEnvironmentVariable("LANG") ?? "unset") + ")",
            FreeDisk = freeBytes,
            Document = document, Settings = BugReportDiagnostics.SettingLines(settingsFile),
            DocumentLog = _path is not null ? BugReportDiagnostics.Tail(BugReportDiagnostics.LogPath(_path), 300, 2000) : null,
            AppLog = CrashLog.AppLogLines(CrashFolder), Crash = crash, Generated = DateTime.UtcNow,
        };
    }

    private async Task DeliverAsync(WrittenReport w, BugAppFacts app)
    {
        BugReportState state = BugReportState.Load(BugStateFolder);

        if (BugReportConfig.Enabled)
        {
            // The temporary zip is deleted in finally, whether the upload succeeds or not.
            string uploadZip = Path.Combine(Path.GetTempPath(), "allelin-report-" + w.Id + ".zip");
            try
            {
                BugReportBundle.Zip(w, uploadZip);
                string refId = await BugReportBundle.UploadAsync(w, uploadZip,
                    $"Allelin/{app.Version} ({app.Os}; {app.AppName})");
                // A null reference means the upload did not deliver, and the mailto path follows.
                // An empty reference means the report was sent with no reference to show.
                if (refId is not null)
                {
                    NoteDelivery("online", refId.Length > 0 ? refId : null, w, app, state);
                    await Dialogs.InfoAsync(Window, "Report sent", BugReportText.SentDetail(refId, w.Draft.Email));
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Fall through to the mailto path: the bundle on disk is still good.
            }
            finally
            {
                try { File.Delete(uploadZip); } catch (IOException) { }
            }
        }

        string desktop = Path.Combine(Xdg.Home, "Desktop");
        // The zip goes to ~/Desktop when that folder exists, otherwise into the report's own
        // folder.
        string zipPath = Path.Combine(Directory.Exists(desktop) ? desktop : w.Folder, "Allelin PDF report " + w.Id + ".zip");
        string zipped = null;
        try
        {
            BugReportBundle.Zip(w, zipPath);
            zipped = zipPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The bundle stays where it was written; the note still goes out naming it.
        }
        string report = File.ReadAllText(Path.Combine(w.Folder, "report.txt"));
        Xdg.Open(BugReportBundle.Mailto(BugReportBundle.Subject(w.Draft),
            BugReportBundle.MailBody(report, zipped is not null ? Path.GetFileName(zipped) : null)));
        // The delivery is recorded before the user answers the attach dialog.
        NoteDelivery(zipped is not null ? "mailto+zip" : "mailto", null, w, app, state);
        if (await Dialogs.ChooseAsync(Window, "Attach the report to the email",
                zipped is not null ? BugReportText.AttachDetail(zipped) : "Attach the files in “" + w.Folder + "” to the message.",
                [("reveal", "Reveal"), ("ok", "OK")], "ok") == "reveal")
        {
            Xdg.Open(zipped is not null ? Path.GetDirectoryName(zipped) : w.Folder);
        }
    }

    /// <summary>Remembers that a report went out (so its crash isn't offered again), and how, for the usage statistics.</summary>
    private static void NoteDelivery(string how, string refId, WrittenReport w, BugAppFacts app, BugReportState state)
    {
        state.LastSent = DateTime.UtcNow;
        state.Save(BugStateFolder);
        Telemetry.Capture("bug_report_sent", new Dictionary<string, object?> { ["how"] = how, ["kind"] = w.Draft.Kind, ["crash"] = w.Draft.Crash is not null });
    }

    /// <summary>
    /// Offers a report for the latest crash unless asked never to, or the crash is not one to offer;
    /// the offer is recorded before it is asked.
    /// </summary>
    private async Task OfferCrashReportAsync()
    {
        BugReportState state = BugReportState.Load(BugStateFolder);
        if (state.NeverAskCrash || CrashFiles.Latest(CrashFolder) is not { } crash || !state.ShouldOffer(crash.When, DateTime.UtcNow))
        {
            return;
        }
        // Recorded before asking, so this crash counts as offered even if the dialog is never
        // answered.
        state.CrashOffered = crash.When;
        state.Save(BugStateFolder);
        string answer = await Dialogs.ChooseAsync(Window, "Allelin PDF crashed last time. Send the report?",
            BugReportText.CrashDetail(crash.When.ToLocalTime(), "Allelin PDF"),
            [("send", "Send…"), ("cancel", "Not Now"), ("never", "Never Ask")], "send");
        // "Not Now" leaves only the record written above.
        if (answer == "send")
        {
            await ReportBugAsync(crash);
        }
        else if (answer == "never")
        {
            state.NeverAskCrash = true;
            state.Save(BugStateFolder);
        }
    }

    // -- Callout -------------------------------------------------------------

    /// <summary>The context menu's actions for a callout's leaders and for adding to a Count.</summary>
    private void BuildCalloutActions()
    {
        DocAction("add-leader", () => AddLeader(_contextCallout?.Id));
        DocAction("delete-leader", () =>
        {
            if (_contextCallout is { CanDelete: true } c)
            {
                Call(CalloutLeaders.DeleteCall(c.Id, c.Leader));
            }
        });
        DocAction("add-to-count", () =>
        {
            if (_contextCount is { CanAdd: true } c)
            {
                Call(Counts.ResumeCall(c.Id));
            }
        });
    }

    private static Gio.Menu LabelSection(bool pro, LabelContext label)
    {
        // A section appears only for pro, with a label context, and when a "reset-label" command
        // exists.
        if (!pro || label is null || EditOps.Find("reset-label") is not { } reset)
        {
            return null;
        }
        var submenu = Gio.Menu.New();
        submenu.AppendItem(EditItem(reset));
        return submenu;
    }

    /// <summary>
    /// The picture-scale command for a placed picture, or null where there is no picture or no such command.
    /// </summary>
    private static Gio.Menu PictureScaleSection(bool pro, bool picture)
    {
        if (!pro || !picture || EditOps.Find("set-picture-scale") is not { } command)
        {
            return null;
        }
        var submenu = Gio.Menu.New();
        submenu.AppendItem(EditItem(command));
        return submenu;
    }

    /// <summary>"Add to Count" for a Count already made, or null where the item is not a Count to grow.</summary>
    private static Gio.Menu CountSection(bool pro, CountContext count)
    {
        if (!pro || count is null)
        {
            return null;
        }
        var submenu = Gio.Menu.New();
        submenu.AppendItem(Item("Add to Count", "add-to-count"));
        return submenu;
    }

    private void AddLeader(string id)
    {
        Call(CalloutLeaders.AddCall(id));
    }

    /// <summary>The command palette's leader command: adds a leader without naming a callout.</summary>
    internal void PaletteAddLeader() => AddLeader(null);

    private void SyncCalloutActions()
    {
        if (_actions.TryGetValue("add-leader", out Gio.SimpleAction add))
        {
            // Each action needs both the context's permission and a pro edition.
            add.SetEnabled((_contextCallout?.CanAdd ?? false) && Edition.IsPro);
        }
        if (_actions.TryGetValue("delete-leader", out Gio.SimpleAction delete))
        {
            delete.SetEnabled((_contextCallout?.CanDelete ?? false) && Edition.IsPro);
        }
        if (_actions.TryGetValue("add-to-count", out Gio.SimpleAction toCount))
        {
            toCount.SetEnabled((_contextCount?.CanAdd ?? false) && Edition.IsPro);
        }
    }

    private static Gio.Menu CalloutSection(bool pro, CalloutContext callout)
    {
        if (!pro || callout is null)
        {
            return null;
        }
        var submenu = Gio.Menu.New();
        submenu.AppendItem(Item("Add Leader", "add-leader"));
        submenu.AppendItem(Item("Delete Leader", "delete-leader"));
        return submenu;
    }

    // -- Client copies -------------------------------------------------------

    /// <summary>
    /// Asks what to keep and where to write it, then has the page export the copy. The target is kept
    /// in <see cref="_clientCopyTarget"/> for the page's report once the copy is written.
    /// </summary>
    private async Task SendToClientAsync()
    {
        // Needs a loaded, saved document whose page offers clientCopy.export, and permission for
        // the command.
        if (!_loaded || _docUrl is null || _path is not { } path || !_hasClientCopy || !Allowed(Command.SendToClient))
        {
            return;
        }

        PageCallResult summaryCall = await PageAsync("return window.allelin.clientCopy ? JSON.parse(window.allelin.clientCopy.summary()) : null;", new JsonObject(), null);
        // The window can close during each await below, and the document can change. Each step
        // rechecks before going on.
        if (_closed)
        {
            return;
        }
        ClientCopySummary summary = summaryCall.Ok ? ClientCopySummary.Parse(summaryCall.Value) : ClientCopySummary.Empty;
        ClientCopyOptions options = await ClientCopySheet.AskAsync(Window, summary, DocToolsSettings.Shared.ClientCopy);
        if (options is null || _closed || _path != path || _docUrl is null)
        {
            return;
        }
        DocToolsSettings.Shared.ClientCopy = options;

        string start = Path.GetDirectoryName(path);
        string suggested = ClientCopyText.FileName(path);
        string target = await Dialogs.SaveFileAsync(Window, "Send to Client", start, suggested, new[] { Dialogs.PdfFilter() });
        if (target is null || _closed || _path != path || _docUrl is null)
        {
            return;
        }
        // ".pdf" is appended only when the name lacks it and no file by that name exists. For
        // example, "plans" becomes "plans.pdf", but an existing "plans" is kept as chosen.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _path != path || _docUrl is null)
            {
                return;
            }
        }
        // The copy must not overwrite the source or a document open in another window.
        if (AppSettings.SamePath(target, path) || _app.Windows.Any(w => w.DocumentPath is { } other && AppSettings.SamePath(other, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't make the client copy", "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the copy.");
            return;
        }

        // The target is registered with the document scheme before the export starts.
        DocumentScheme.SetExportTarget(_docUrl, target, false);
        // Set before the export call, so the page's report finds it even if it arrives while the
        // call is still pending.
        _clientCopyTarget = target;
        PageCallResult made = await PageAsync("return await window.allelin.clientCopy.export(options);", ClientCopyPage.ExportArgs(options), ClientCopyPage.Timeout);
        if (_closed)
        {
            return;
        }
        if (!made.Ok)
        {
            // Cleared on failure, so a late report for a failed export is ignored.
            _clientCopyTarget = null;
            ReportFailureMessage("export", made.Error);
            await Dialogs.InfoAsync(Window, "Couldn't make the client copy", made.Error);
        }
    }

    /// <summary>
    /// Heard once the page has written a client copy. Consumes the target <see cref="SendToClientAsync"/>
    /// queued, so a report with no target queued is ignored.
    /// </summary>
    private void OnClientCopyExported(JsonElement message)
    {
        string target = _clientCopyTarget;
        // Consumed, so any further report for the same copy is ignored.
        _clientCopyTarget = null;
        if (target is null || _closed)
        {
            return;
        }
        var (kept, dropped, changes) = ClientCopyPage.Report(message);
        if (Program.Debug)
        {
            Console.Error.WriteLine($"[client-copy] {Path.GetFileName(target)}: {kept} kept, {dropped} left out");
        }
        Dialogs.InfoAsync(Window, "Saved for the client", ClientCopyText.DoneBody(Path.GetFileName(target), kept, dropped, changes));
    }

    // -- Cloud ---------------------------------------------------------------

    /// <summary>
    /// Configures the cloud accounts and cache, then prunes the cache in the background after a delay,
    /// sparing documents open in a window.
    /// </summary>
    public static void StartCloud()
    {
        CloudAccounts.Configure(new LinuxCloudTokenStore());
        CloudSigningAccounts.Configure(new LinuxCloudTokenStore());
        CloudCache.Configure(LinuxCloudTokenStore.CacheRoot);
        // Runs once at GLib's default idle priority (200), after CloudPruneDelayMs.
        GLib.Functions.TimeoutAdd(IdlePriority, CloudPruneDelayMs, () =>
        {
            // The open paths are read on the main thread before pruning moves to a worker thread.
            // A document opened afterwards is not spared.
            Func<string, bool> open = OpenCloudDocuments();
            Task.Run(() =>
            {
                try
                {
                    CloudCache.Shared?.Prune(open);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            });
            // Returning false removes the timeout, so the prune is scheduled only once.
            return false;
        });
    }

    /// <summary>Whether a path is a document open in one of the app's windows.</summary>
    public static Func<string, bool> OpenCloudDocuments()
    {
        // A snapshot of full paths, compared with CloudOrigins.PathComparer. With no current app
        // the set is empty and nothing is spared.
        HashSet<string> paths = ((IEnumerable<MainWindow>)App.Current?.Windows ?? Array.Empty<MainWindow>())
            .Select(w => w.DocumentPath)
            .OfType<string>()
            .Select(p => Path.GetFullPath(p))
            .ToHashSet(CloudOrigins.PathComparer);
        return p => paths.Contains(Path.GetFullPath(p));
    }

    private static bool CloudReady(out CloudAccounts accounts, out CloudCache cache)
    {
        accounts = CloudAccounts.Shared;
        cache = CloudCache.Shared;
        // True only when both the accounts and the cache have been configured.
        return accounts is not null && cache is not null;
    }
}
