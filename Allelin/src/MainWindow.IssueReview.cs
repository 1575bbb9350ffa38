/*
 * Drives the window's issue features, its layers menu and panel, the moon glyph and the stage's
 * panel layout, and carries no state of its own beyond a few flags. Feature probes set the flags
 * that SyncIssueActions reads, so the bulletin and review actions stay off until the loaded page
 * answers them. A bulletin is read from the page, or from every file of a set, then saved through
 * a dialog and written by the page to a target attached to a document URL. The review window gets
 * delegates that call back into the page and, in set mode, store each answer in the set folder.
 * Layers flow from RefreshLayersAsync through OnLayers into both the menu and the panel.
 */
using System.Text.Json.Nodes;
using Gdk;
using Gio;
using Gtk;
using GLib;
using GObject;
using Adw;
using Cairo;
using WebKit;
using Application = Gtk.Application;
using Window = Gtk.Window;
using Action = System.Action;
using Task = System.Threading.Tasks.Task;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Probe results: _hasBulletinSet means the page also offers both batch bulletin functions, and
    /// _hasLayersPanel is re-read on every layers refresh.
    /// </summary>
    private bool _hasBulletin, _hasBulletinSet, _hasIssueReview, _hasLayersPanel;
    /// <summary>
    /// The live review window, cleared only by its own Closed handler, so a second request reuses
    /// it instead of opening another.
    /// </summary>
    private IssueReviewWindow? _issueReview;
    /// <summary>
    /// Gates RefreshLayersAsync and the enabled state of each per-layer visibility action.
    /// </summary>
    private bool _hasLayers;

    /// <summary>
    /// Draws one closed path from the two crescent arcs, in the bar foreground colour of the
    /// current theme, or white when Theme.Rgb gives null; it is filled under Invert Drawing and
    /// outlined 1.2 wide otherwise.
    /// </summary>
    private void DrawMoon(Context cr, int width, int height)
    {
        var (r, g, b) = Theme.Rgb(Theme.For(Chrome.IsDark).BarForeground) ?? (255, 255, 255);
        // The centre sits half a pixel left of the middle: a 24 by 24 area gives (11.5, 12).
        var (left, right) = MoonShape.Crescent(width / 2.0 - 0.5, height / 2.0, 5.5);
        cr.NewPath();
        Arc(cr, left);
        Arc(cr, right);
        cr.ClosePath();
        // Theme components run 0 to 255 and Cairo wants 0 to 1, so 255 becomes 1.0.
        cr.SetSourceRgb(r / 255.0, g / 255.0, b / 255.0);
        if (AppSettings.InvertDrawing) { cr.Fill(); }
        else { cr.LineWidth = 1.2; cr.LineJoin = LineJoin.Round; cr.Stroke(); }
    }

    /// <summary>
    /// Cairo's Arc only runs toward larger angles, so a negative sweep needs ArcNegative; Start 1
    /// with Sweep -2 runs from 1 down to -1.
    /// </summary>
    private static void Arc(Context cr, MoonArc a)
    {
        if (a.Sweep >= 0) { cr.Arc(a.Cx, a.Cy, a.R, a.Start, a.Start + a.Sweep); }
        else { cr.ArcNegative(a.Cx, a.Cy, a.R, a.Start, a.Start + a.Sweep); }
    }

    /// Applies the Invert Drawing setting everywhere it is shown: the thumbnails, the viewer
    /// and the sheets.
    private void ApplyInvertDrawing()
    {
        // The thumbnail glyphs are redrawn even before the page is ready.
        QueueBandGlyphs();
        if (_pageReady)
        {
            // The typeof guard makes a page without setInvertDrawing skip the call instead of
            // throwing.
            RunScriptAsync("if (typeof window.allelin.setInvertDrawing === 'function') "
                + InvertDrawingText.Script(AppSettings.InvertDrawing));
        }
        ApplyInvertToSheets(AppSettings.InvertDrawing);
    }
    /// <summary>
    /// Reads revision-cloud candidates, asks for the bulletin details, picks a save path, then has
    /// the page write the PDF; every await is followed by a recheck of _closed and, where needed,
    /// _docUrl.
    /// </summary>
    private async Task IssueBulletinAsync()
    {
        if (_closed || !Allowed(Command.IssueBulletin) || !_hasBulletin || !_loaded || _docUrl == null) { return; }
        // Set mode needs both a set and the page's batch functions; otherwise only the open
        // document is read.
        bool set = SetCheckIsSet && _hasBulletinSet;
        string? folder = set ? _setFolder : null;
        BulletinCandidates candidates;
        if (set)
        {
            // No scan starts while another set operation is busy or showing progress.
            if (_setBusy || _setProgress != null) { return; }
            SetRun? run = await RunSetOpAsync(SetOp.BulletinScan, "return await window.allelin.batch.bulletinChanges(files, args);",
                _setFiles.Select(FileArg).ToList(), IssueBulletin.SetChangesArgs(SetCheck.SetIssue(folder)));
            // A null run returns without a message.
            if (run == null || _closed) { return; }
            string? failure = run.Error;
            if (failure != null) { await ShowSetReportAsync("Couldn't read the revision clouds", failure); return; }
            candidates = IssueBulletin.ParseCandidates(run.Extra);
            // A cancelled scan stops here, before any dialog asks for details.
            if (candidates.Cancelled) { await ShowSetReportAsync("Bulletin stopped", "The files after the one in hand were not read. Nothing was written."); return; }
        }
        else
        {
            var found = await PageAsync("return await window.allelin.bulletin.candidates(o);", IssueBulletin.CandidatesArgs(), IssueBulletin.Timeout);
            if (_closed) { return; }
            if (!found.Ok) { await Dialogs.InfoAsync(Window, "Couldn't read the revision clouds", found.Error); return; }
            candidates = IssueBulletin.ParseCandidates(found.Value);
        }
        // An empty change list ends the command with a hint on drawing clouds.
        if (candidates.Changes.Count == 0)
        {
            await Dialogs.InfoAsync(Window, "Issue Bulletin", "There are no revision clouds to put in a bulletin. Draw them with Markups ▸ Revisions ▸ Revision Cloud first.");
            return;
        }
        // The dialog is primed with a project name from the set folder or file path, the author
        // setting and today's date; null means it was dismissed.
        BulletinRequest? request = await IssueBulletinWindow.AskAsync(Window, candidates, set,
            IssueBulletin.ProjectName(folder, _path), AppSettings.Author, IssueBulletin.Today(DateTimeOffset.Now));
        if (request == null || _closed || _docUrl == null) { return; }
        // The firm is always overwritten from the profile setting, whatever the dialog returned.
        request = request with { Firm = AppSettings.ProfileFirm };

        // The bulletin is written to a path of its own - a document has to differ, to load.
        string? starting = folder != null ? IssuedFolder.StartFolder(folder)
            : (_path != null ? Path.GetDirectoryName(_path) : null);
        string? chosen = await Dialogs.SaveFileAsync(Window, "Save the bulletin", starting,
            IssueBulletin.FileName(request.Kind, request.Number), new[] { Dialogs.PdfFilter() });
        string? target = chosen;
        // IssuedFolder is told of the choice before the null check, so it hears of a cancelled
        // dialog too.
        if (folder != null) { IssuedFolder.AfterSave(folder, target); }
        if (target == null || _closed || _docUrl == null) { return; }
        // Only a name with no .pdf and no existing file gets the extension: "B-03" becomes
        // "B-03.pdf".
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) { target += ".pdf"; }
        // && binds tighter than ||: the added-extension name must pass ReplaceAddedAsync, and a
        // closed window or unloaded document also ends the command.
        if (target != chosen && !await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _docUrl == null) { return; }
        // The target is compared with this window's file, every other window's document and each
        // set file, since any of them may be open when the bulletin is written.
        bool writingTheOpenDocument = (_path != null && AppSettings.SamePath(target, _path))
            || _app.Windows.Any(w => w.DocumentPath is { } here && AppSettings.SamePath(here, target))
            || _setFiles.Any(f => AppSettings.SamePath(f.Path, target));
        if (writingTheOpenDocument)
        {
            await Dialogs.InfoAsync(Window, "Couldn't write the bulletin",
                "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the bulletin.");
            return;
        }
        BulletinResult? written;
        bool tagged;
        if (set)
        {
            // Rechecked because the dialogs were awaited and a set operation may have started
            // meanwhile.
            if (_setBusy || _setProgress != null) { return; }
            // The target gets a URL of its own for the batch to write to; it is unregistered
            // straight after the run, whatever the outcome.
            string url = DocumentScheme.Register(target);
            DocumentScheme.SetExportTarget(url, target);
            JsonObject issue = IssueBulletin.IssueOptions(request, SetDefinition.StoredIndex(folder), SetCheck.SetIssue(folder), url);
            SetRun? run = await RunSetOpAsync(SetOp.Bulletin, "return await window.allelin.batch.issueBulletin(files, args.url, args);",
                _setFiles.Select(FileArg).ToList(), issue);
            DocumentScheme.Unregister(url);
            if (run == null || _closed) { return; }
            string? failure = run.Error;
            // Even on failure the run's cleanup in AfterSetRunAsync still happens after the
            // report.
            if (failure != null) { await ShowSetReportAsync("Couldn't write the bulletin", failure); await AfterSetRunAsync(run); return; }
            written = IssueBulletin.ParseResult(run.Extra);
            // The set issue is kept only when the result parsed and was not cancelled; a null
            // result keeps nothing.
            if (written?.Cancelled == false) { SetCheck.KeepSetIssue(folder, run.Extra); }
            await AfterSetRunAsync(run);
            if (written?.Cancelled == true) { await ShowSetReportAsync("Bulletin stopped", "The files after the one in hand were not read. Nothing was written."); return; }
            // In set mode tagging follows the user's choice, while a single document reports
            // whether the page added it, false if unsaid.
            tagged = request.Tag;
        }
        else
        {
            // A single document writes through its own URL, redirected to the chosen target.
            DocumentScheme.SetExportTarget(_docUrl, target);
            var a = await PageAsync("return await window.allelin.bulletin.issue(o);", IssueBulletin.IssueArgs(request, SetDefinition.StoredIndex(_setFolder)), IssueBulletin.Timeout);
            if (_closed) { return; }
            if (!a.Ok) { await Dialogs.InfoAsync(Window, "Couldn't write the bulletin", a.Error); return; }
            written = IssueBulletin.ParseResult(a.Value);
            tagged = written?.Added ?? false;
        }
        if (written == null || _closed) { return; }
        // An empty name from the page falls back to the file's base name: "/x/B-03.pdf" shows
        // "B-03".
        string shown = written.Name.Length > 0 ? written.Name : Path.GetFileNameWithoutExtension(target);
        string answer = await Dialogs.ChooseAsync(Window, IssueBulletin.DoneTitle(shown),
            IssueBulletin.DoneBody(written, tagged), new[] { ("ok", "OK"), ("show", "Show in Files") }, "ok");
        // Show in Files runs only if the file is there after the dialog.
        if (answer == "show" && !_closed && File.Exists(target)) { await RevealAsync(target); }
    }
    /// <summary>
    /// Probes the page's issue API; each flag is true only when the named functions exist, and the
    /// set flag needs both batch functions.
    /// </summary>
    private async Task DetectIssueFeaturesAsync()
    {
        // The review tool is part of the loaded fork - none of this exists on a stock PDF.js.
        _hasIssueReview = IssueReview.ParseDetect(await ScriptStringAsync(
            "JSON.stringify(!!(window.allelin && window.allelin.issue && typeof window.allelin.issue.review === 'function'))"));
        (bool bulletin, bool bulletinSet) = IssueBulletin.ParseDetect(await ScriptStringAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.bulletin && typeof window.allelin.bulletin.candidates === 'function'),"
            + " !!(window.allelin && window.allelin.batch && typeof window.allelin.batch.bulletinChanges === 'function' && typeof window.allelin.batch.issueBulletin === 'function')])"));
        _hasBulletin = bulletin;
        _hasBulletinSet = bulletinSet;
    }
    private void BuildIssueActions()
    {
        // Gated wraps each command so it runs only when Allowed for that command.
        DocAction("issue-review", Gated(Command.IssueReview, () => IssueReviewAsync()));
        DocAction("issue-bulletin", Gated(Command.IssueBulletin, () => IssueBulletinAsync()));
    }
    /// <summary>
    /// The bulletin action needs only the single-document probe; set support only picks which path
    /// IssueBulletinAsync takes.
    /// </summary>
    private void SyncIssueActions(Action<string, bool> enable)
    {
        enable("issue-review", _loaded && _hasIssueReview && Allowed(Command.IssueReview));
        enable("issue-bulletin", _loaded && _hasBulletin && Allowed(Command.IssueBulletin));
    }
    /// <summary>
    /// The set's issue store in set mode, null otherwise, passed into every issue call to the page.
    /// </summary>
    private JsonObject? IssueStoreArg => SetCheckIsSet ? SetCheck.SetIssue(_setFolder) : null;
    private async Task IssueReviewAsync()
    {
        if (_closed || !Allowed(Command.IssueReview) || !_hasIssueReview || !_loaded) { return; }
        // An open review window is brought forward and reloaded rather than duplicated.
        if (_issueReview is { IsClosed: false } open) { open.Activate(); await open.ReloadAsync(); return; }
        var window = new IssueReviewWindow(SetCheckIsSet)
        {
            LoadReview = () => LoadIssueReviewAsync(),
            RunCheck = () => RunCheckForReviewAsync(),
            GoTo = row => ShowIssueRowAsync(row),
            SignOff = (rows, on) => SignOffSheetsAsync(rows, on),
            Record = (name, date) => RecordIssueAsync(name, date),
            ExportPdf = () => ExportIssueReviewAsync(),
        };
        // ReferenceEquals stops an older window's close from clearing a newer window's handle.
        window.Closed += () => { if (ReferenceEquals(_issueReview, window)) { _issueReview = null; } };
        _issueReview = window;
        window.Present(Window);
    }
    private async Task<(IssueReviewData data, string? error)> LoadIssueReviewAsync()
    {
        // With no page to ask, it returns empty data and no error.
        if (_closed || !_loaded) { return (IssueReviewData.Empty, null); }
        var answer = await PageAsync("return window.allelin.issue.review(o);", IssueReview.ReviewArgs(IssueStoreArg));
        return answer.Ok ? (IssueReview.Parse(answer.Value), null) : (IssueReviewData.Empty, answer.Error);
    }
    /// <summary>
    /// Runs the set check, then reloads the review whether or not the check failed; a check
    /// failure, wrapped by SetCheck.Failed, outranks a load error.
    /// </summary>
    private async Task<(IssueReviewData data, string? error)> RunCheckForReviewAsync()
    {
        string? failure = (await RunSetCheckAsync()).Item2;
        if (_closed) { return (IssueReviewData.Empty, null); }   // the window closed - nothing to report to
        var (data, error) = await LoadIssueReviewAsync();
        return (data, failure != null ? SetCheck.Failed(failure) : error);
    }
    /// Goes to a finding's sheet, opening its file first when it belongs to another file of the set.
    private async Task ShowIssueRowAsync(IssueRow row)
    {
        if (_closed || !_loaded) { return; }
        JsonObject args = row.ShowArgs();
        // The finding is shown in the current page when there is no set, no file key, or the key
        // is the open file.
        if (!SetCheckIsSet || row.FileKey.Length == 0 || (_path != null && AppSettings.SamePath(row.FileKey, _path)))
        { await PageAsync("return await window.allelin.setCheck.show(f);", args); return; }
        // A key matching no set file does nothing.
        string? target = _setFiles.FirstOrDefault(s => AppSettings.SamePath(s.Path, row.FileKey))?.Path;
        if (target == null) { return; }
        // The show call waits in _afterOpen and is dropped when OpenSetFileAsync returns false.
        _afterOpen = (target, () => PageAsync("return await window.allelin.setCheck.show(f);", args));
        if (!await OpenSetFileAsync(target)) { _afterOpen = null; }
    }
    /// <summary>
    /// Writes the returned issue into the set folder when both exist and returns the data
    /// unchanged.
    /// </summary>
    private static IssueReviewData KeepIssueAnswer(IssueReviewData data, string? folder)
    {
        if (folder != null && data.Issue != null) { SetCheck.WriteSetIssue(folder, data.Issue); }
        return data;
    }
    private async Task<(IssueReviewData? data, string? error)> SignOffSheetsAsync(IReadOnlyList<IssueRow> rows, bool on)
    {
        // An empty selection returns (null, null) without asking the page.
        if (_closed || !_loaded || rows.Count == 0) { return (null, null); }
        // The folder is captured before the await, so the answer is kept where the request began.
        string? folder = SetCheckIsSet ? _setFolder : null;
        var answer = await PageAsync("return window.allelin.issue.signOff(o);",
            IssueReview.SignOffArgs(rows.Select(x => x.Key), on, AppSettings.Author, IssueStoreArg));
        return answer.Ok ? (KeepIssueAnswer(IssueReview.Parse(answer.Value), folder), null) : (null, answer.Error);
    }
    private async Task<(IssueReviewData? data, string? error)> RecordIssueAsync(string name, string date)
    {
        if (_closed || !_loaded) { return (null, null); }
        string? folder = SetCheckIsSet ? _setFolder : null;
        var answer = await PageAsync("return window.allelin.issue.record(o);", IssueReview.RecordArgs(name, date, IssueStoreArg));
        return answer.Ok ? (KeepIssueAnswer(IssueReview.Parse(answer.Value), folder), null) : (null, answer.Error);
    }
    /// <summary>
    /// Saves the review as a PDF with the same naming and open-document checks as the bulletin,
    /// owned by the review window when it is open.
    /// </summary>
    private async Task ExportIssueReviewAsync()
    {
        if (_closed || !_loaded || _docUrl == null) { return; }
        bool set = SetCheckIsSet;
        string? starting = set && _setFolder != null ? IssuedFolder.StartFolder(_setFolder)
            : (_path != null ? Path.GetDirectoryName(_path) : null);
        Window owner = _issueReview is { IsClosed: false } open ? open.Window : Window;   // over the review when it is open
        string? chosen = await Dialogs.SaveFileAsync(owner, "Export the issue review", starting,
            IssueReview.ExportFileName(set ? _setFolder : null, _path), new[] { Dialogs.PdfFilter() });
        string? target = chosen;
        if (set && _setFolder != null) { IssuedFolder.AfterSave(_setFolder, target); }
        if (target == null || _closed || _docUrl == null) { return; }
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) { target += ".pdf"; }
        if (target != chosen && !await Dialogs.ReplaceAddedAsync(owner, target) || _closed || _docUrl == null) { return; }
        // Only this window's file and other windows' documents are checked here, not the set
        // files.
        if ((_path != null && AppSettings.SamePath(target, _path))
            || _app.Windows.Any(x => x.DocumentPath is { } here && AppSettings.SamePath(here, target)))
        {
            await Dialogs.InfoAsync(owner, "Couldn't write the review",
                "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the export.");
            return;
        }
        // The page writes through the document's URL, redirected to the chosen target.
        DocumentScheme.SetExportTarget(_docUrl, target);
        var (project, documentName) = IssueReview.ExportTitles(set ? _setFolder : null, _path);
        var result = await PageAsync("return await window.allelin.issue.export(o);",
            IssueReview.ExportArgs(project, documentName, DateTimeOffset.Now, IssueStoreArg), SetCheck.Timeout);
        if (_closed) { return; }
        // Success needs an OK answer holding an object; an OK answer without one is reported as no
        // file.
        if (result.Ok && IssueBulletin.Object(result.Value) != null) { return; }
        await Dialogs.InfoAsync(owner, "Couldn't write the review", result.Ok ? "The page returned no file." : result.Error);
    }
    /// <summary>
    /// The menu is built at once, so it shows its fixed entries before any layers arrive.
    /// </summary>
    private void BuildLayersActions()
    {
        Toggle("layers-panel", ToggleLayersPanel);
        DocAction("layer-new", NewLayer);
        RebuildLayersMenu();
    }
    private void SyncLayersActions(Action<string, bool> enable, Action<string, bool> check)
    {
        bool available = _loaded && _hasLayersPanel;
        // The toggle stays enabled while the panel is on, so it can be closed after the document
        // goes.
        enable("layers-panel", available || _layersOn);   // can always turn it off
        // New Layer needs the editing page API and the Pro edition.
        enable("layer-new", available && Edition.IsPro);
        check("layers-panel", _layersOn);
    }
    /// <summary>
    /// Orders the layers, keeps the folder state when null is passed, then refreshes the menu and
    /// the panel.
    /// </summary>
    private void OnLayers(IReadOnlyList<LayerInfo> layers, LayerFolderState? folders = null)
    {
        _layers = Layers.Ordered(layers);
        if (folders != null) { _layerFolders = folders; }
        RebuildLayersMenu();
        _layersPanel?.Apply(_layers, _selection.Length != 0, _layerFolders);
    }
    private async Task RefreshLayersAsync()
    {
        if (!_hasLayers || !_loaded) { return; }
        // Re-probed on each refresh, since a newly loaded page may lack the editing API.
        _hasLayersPanel = await ScriptStringAsync(
            "(window.allelin && window.allelin.layers && typeof window.allelin.layers.add === 'function') ? '1' : '0'") == "1";   // the structure API: the editing fork only
        var json = await ScriptStringAsync("window.allelin.getLayers()");
        // An empty answer, or a closed window, leaves the layers as they were; action states are
        // synced either way.
        if (json.Length > 0 && !_closed) { OnLayers(PageMessage.ParseLayers(json), null); }
        SyncActionStates();
    }
    /// <summary>
    /// Drops the previous per-layer actions from both the group and the dictionary, then builds one
    /// boolean action per layer named by position, so names are reused on each rebuild.
    /// </summary>
    private void RebuildLayersMenu()
    {
        foreach (var name in _layerActions) { _actionGroup.RemoveAction(name); _actions.Remove(name); }
        _layerActions.Clear();
        _layersMenu.RemoveAll();
        _layersMenu.AppendSection(null, Section(new[]
        {
            (Mnemonic("Layers Panel", 'p'), "layers-panel", (string?)null),
            (Mnemonic("New Layer…", 'n'), "layer-new", null),
        }));
        var pdf = Gio.Menu.New();
        var content = Gio.Menu.New();
        for (int i = 0; i < _layers.Count; i++)
        {
            LayerInfo layer = _layers[i];
            string name = $"layer-{i}";
            var action = SimpleAction.NewStateful(name, null, Variant.NewBoolean(layer.Visible));
            string id = layer.Id;
            // Activation flips the stored state, then sends the layer's id, quoted as a script
            // literal by Js, with the new visibility.
            action.OnActivate += (_, _) => { bool on = !action.GetState().GetBoolean(); action.SetState(Variant.NewBoolean(on)); Call($"setLayerVisible({Js(id)}, {(on ? "true" : "false")})"); };
            // Each layer action is enabled only when _hasLayers is set.
            action.SetEnabled(_hasLayers);
            _actionGroup.AddAction(action);
            _actions[name] = action;
            _layerActions.Add(name);
            (layer.IsPdf ? pdf : content).AppendItem(Item(Layers.Label(layer).Replace("_", "__"), name));
        }
        // PDF layers form the first section and content layers the next; empty sections are left
        // out.
        if (pdf.GetNItems() > 0) { _layersMenu.AppendSection(null, pdf); }
        if (content.GetNItems() > 0) { _layersMenu.AppendSection(null, content); }
        // With no layers the menu gets a placeholder item.
        if (_layers.Count == 0) { _layersMenu.AppendItem(MenuItem.New("No Layers", "win.none")); }
    }
    // MARK: - Layers panel

    /// The layers panel's root, for the window modes.
    internal Widget LayersSection => LayersPanelFor().Root;
    /// <summary>
    /// Builds the panel once and caches it; it is stopped when the window closes and starts with
    /// the current visibility, layers, selection and folders.
    /// </summary>
    private LayersPanel LayersPanelFor()
    {
        if (_layersPanel is { } made) { return made; }
        var panel = new LayersPanel(() => Window, ScriptStringAsync,
            () => { _web.GrabFocus(); }, () => Edition.IsPro && _loaded);
        _layersPanel = panel;
        AddLayersPopOut(panel.Header);
        Closed += panel.Stop;
        panel.SetVisible(_layersOn);
        panel.Apply(_layers, _selection.Length != 0, _layerFolders);
        return panel;
    }
    private void ToggleLayersPanel()
    {
        // With no document the toggle can only close the panel, not open it.
        if (!_loaded && !_layersOn) { return; }
        ToggleLayersSection();
    }
    private void NewLayer()
    {
        if (!_loaded || !_hasLayersPanel || !Edition.IsPro) { return; }
        // The panel is opened first so the new-layer prompt has somewhere to appear.
        if (!_layersOn) { ToggleLayersSection(); }
        LayersPanelFor().AskNewLayerAsync();
    }
    private void LayersSelectionChanged() => _layersPanel?.Apply(_layers, _selection.Length != 0);
    // MARK: - Layout

    private bool ToolbarAtSide => DockLayout.IsSide(_dockToolbar);
    private bool StripColumn => DockLayout.IsSide(_dockStrip);
    private bool SheetsAtBottom => _placement == "bottom";
    /// <summary>
    /// Each layout property is derived on every read from the placement, dock and open flags.
    /// </summary>
    private bool LeftOpen => PanelLayout.LeftOpen(SheetsAtBottom, _sheetsOn, _searchOpen);
    private bool StripOpen => PanelLayout.StripOpen(SheetsAtBottom, _sheetsOn);
    /// <summary>
    /// The layers pane alone is enough to keep the right column open.
    /// </summary>
    private bool RightOpen => PanelLayout.RightOpen(ColumnHasInspector, ColumnHasList) || ColumnHasLayers;
    private void BuildPanelHosts()
    {
        _leftHost.SetChild(_sidebar);
        _rightHost.SetChild(_layersPaned);
        // The two pins and the search close button share styling and sit in their host's top end
        // corner.
        foreach (var (pin, icon) in new[] { (_leftPin, "view-pin-symbolic"), (_rightPin, "view-pin-symbolic"), (_closeSearch, "window-close-symbolic") })
        {
            pin.SetIconName(icon); pin.AddCssClass("flat"); pin.AddCssClass("rs-pin");
            pin.SetHalign(Align.End); pin.SetValign(Align.Start); pin.SetFocusOnClick(false);
        }
        _closeSearch.SetTooltipText("Close search and set (Sheets are in the thumbnail strip)");
        A11y.Label(_closeSearch, "Close", "Close search and set (Sheets are in the thumbnail strip)");
        // Each pin toggles its side, passing whether that side is floating now.
        _leftPin.OnClicked += (_, _) => PanelPins.Session.Toggle(PanelSide.Left, _floating.Contains(PanelSide.Left));
        _rightPin.OnClicked += (_, _) => PanelPins.Session.Toggle(PanelSide.Right, _floating.Contains(PanelSide.Right));
        _closeSearch.OnClicked += (_, _) => CloseSearch();
        _leftHost.AddOverlay(_closeSearch);
        _leftHost.AddOverlay(_leftPin);
        _rightHost.AddOverlay(_rightPin);
    }

    /// Builds the stage: the document with the floating side panels and their shades over it,
    /// and wires the thumbnail strip.
    private Widget BuildStage()
    {
        // Each side gets a sliding revealer over the document and a thin shade under it, both
        // hidden until first shown.
        _stage.SetChild(_docStack);
        _stage.SetVexpand(true);
        foreach (var side in Sides)
        {
            bool left = side == PanelSide.Left;
            var box = left ? _leftFloatBox : _rightFloatBox;
            // The float box never scrolls vertically and does not take its child's natural width.
            box.SetPolicy(PolicyType.External, PolicyType.Never);
            box.SetPropagateNaturalWidth(false);
            box.AddCssClass(left ? "rs-float-left" : "rs-float-right");
            var reveal = left ? _leftFloat : _rightFloat;
            reveal.SetTransitionType(left ? RevealerTransitionType.SlideRight : RevealerTransitionType.SlideLeft);
            reveal.SetTransitionDuration(140);
            reveal.SetChild(box);
            reveal.SetHalign(left ? Align.Start : Align.End);
            reveal.SetValign(Align.Fill);
            reveal.SetRevealChild(false);
            reveal.SetVisible(false);
            reveal.OnNotify += (_, e) =>
            {
                // Shades follow child-revealed, which changes only once a slide has finished.
                if (e.Pspec.GetName() == "child-revealed") { UpdateShades(); }
            };
            var shade = left ? _leftShade : _rightShade;
            shade.AddCssClass(left ? "rs-shade-left" : "rs-shade-right");
            shade.SetSizeRequest(8, -1);
            shade.SetHalign(left ? Align.Start : Align.End);
            shade.SetValign(Align.Fill);
            // The shade never takes pointer input, so clicks reach the document below.
            shade.SetCanTarget(false);
            shade.SetVisible(false);
            // The shade is added before the revealer, so the sliding panel lies over it.
            _stage.AddOverlay(shade);
            _stage.AddOverlay(reveal);
        }
        _filmstrip.SheetChosen += GoToSheet;
        _filmstrip.TileMenuRequested += ShowStripMenu;
        AddPictureDrop(_filmstrip.Widget);
        _filmstrip.HeightDragged += (height, done) =>
        {
            // Height is held between 104 and the smaller of 352 and what the pane allows; a pane
            // limit of 300 turns a drag to 400 into 300. It is saved only when the drag ends, and
            // earlier steps resize the thumbnails.
            height = Math.Clamp(height, 104,
                Math.Min(352, ThumbnailSizes.MaxStripFor(_outerPaned.GetHeight())));
            if (done) { AppSettings.FilmstripHeight = (int)Math.Round(height); }
            else { _filmstrip.SetPaper(ThumbnailSizes.Paper(height)); }
        };
        _filmstrip.WidthDragged += (width, done) =>
        {
            // Width is limited by the centre width and whether the toolbar is docked at a side; it
            // is saved at the end of the drag and applied live before that.
            int clamped = DockLayout.Drag(width, DockLayout.MaxStrip(_centre.GetWidth(), ToolbarAtSide));
            if (done) { AppSettings.FilmstripWidth = clamped; }
            else { _filmstrip.SetColumn(DockLayout.Side(_dockStrip), clamped); }
        };
        _filmstrip.BackgroundMenuRequested += (x, y) => ShowDockMenu(_filmstrip.FocusWidget, true, x, y);
        HookSheetsStrip();
        _filmstrip.StepRequested += StepThumbnails;
        _filmstrip.NeedThumbnails += sheets =>
        {
            // Thumbnails are requested only when the page can render them and a document is
            // loaded.
            if (_hasThumbnails && _loaded) { Call(ThumbnailRequest(sheets)); }
        };
        _filmstrip.VisibleSheetsChanged += sheets =>
        {
            // A hidden strip does not reorder thumbnail work.
            if (StripOpen) { PrioritizeThumbnails(sheets); }
        };
        AppSettings.LayoutChanged += OnLayoutChanged;
        PanelPins.Session.Changed += OnLayoutChanged;
        // Both layout events are unsubscribed on close so neither source calls into a closed
        // window.
        Closed += () => { AppSettings.LayoutChanged -= OnLayoutChanged; PanelPins.Session.Changed -= OnLayoutChanged; };
        return _stage;
    }
    /// <summary>
    /// Nests the stage inside the draw row, the inner dock and the dock body, each set to expand.
    /// </summary>
    private Widget BuildDockBody(Widget stage)
    {
        stage.SetHexpand(true);
        _drawRow.SetVexpand(true); _drawRow.SetHexpand(true);
        _drawRow.Append(stage);
        _dockInner.SetHexpand(true); _dockInner.SetVexpand(true);
        _dockInner.Append(_drawRow);
        _dockBody.SetVexpand(true);
        _dockBody.Append(_dockInner);
        return _dockBody;
    }

    /// <summary>
    /// Sends keepFit() to the page.
    /// </summary>
    private void KeepFit() => Call("keepFit()");
}
