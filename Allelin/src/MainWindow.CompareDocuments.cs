/*
 * Handles four groups of window features that pass work to the page script and bring results back:
 * the inspector's cut-out rows, the command palette's catalog, the compact-project action with its
 * status note, and comparing this document with another file. Each feature checks the loaded
 * state, a capability flag and edition rules, and several call SyncActionStates so menu enabling
 * follows the flags they change. A comparison goes from the options dialog to RunCompareAsync,
 * which holds _comparingDocuments for the whole run, opens a progress sheet only when the page is
 * slow, and ends in ShowCompareResultAsync. Progress reports arrive through OnCompareProgress and
 * are kept in _compareLastProgress, so a sheet opened later starts from the latest one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

sealed partial class MainWindow
{
    /// <summary>
    /// Created once, on the first note, and then reused; Start is called for each new note so the
    /// latest text gets the timer's full period.
    /// </summary>
    private UiTimer? _compactNoteTimer;
    /// <summary>
    /// Last plan parsed from the page's savePlan, or null when the fetch failed; it drives both
    /// compact enabling and the reason shown when compact is disabled.
    /// </summary>
    private SavePlan? _compactPlan;
    /// <summary>
    /// Latest progress report during a comparison, reset when each run starts, so a progress sheet
    /// opened after the delay does not start blank.
    /// </summary>
    private CompareProgressMessage? _compareLastProgress;
    /// <summary>
    /// Set only while a progress sheet is on screen, so OnCompareProgress updates only a live
    /// sheet.
    /// </summary>
    private CompareProgressSheet? _compareProgress;
    /// <summary>
    /// _comparingDocuments blocks a second run and disables the compare action; the other two flags
    /// are set by DetectCompareFeatures.
    /// </summary>
    private bool _comparingDocuments, _hasCompareDocuments, _hasRemoveCompareClouds;
    private Gtk.Button _cutoutAddButton, _cutoutRemoveButton;
    /// <summary>
    /// Gates both the Cut Out button's sensitivity and CutOutFromAreaAsync.
    /// </summary>
    private bool _hasCutOut;

    /// <summary>A dropdown of the choices with one selected (clamped into them), named for screen readers
    /// and with its tip.</summary>
    private static DropDown ComboRow(IEnumerable<string> items, int selected, string name, string? tip = null)
    {
        var list = items.ToArray();
        var drop = DropDown.NewFromStrings(list);
        // Clamping happens before the cast to uint, so a negative index never wraps: with 3 items,
        // 5 selects 2 and -1 selects 0; with no items, Math.Max keeps the upper bound at 0.
        drop.SetSelected((uint)Math.Clamp(selected, 0, Math.Max(0, list.Length - 1)));
        drop.SetHalign(Align.Start);
        if (tip != null) drop.SetTooltipText(tip);
        A11y.Label(drop, name);
        return drop;
    }

    /// <summary>
    /// Adds both buttons as suffixes of the cut-outs row and wires them; both rows stay hidden
    /// until ShowCutoutRows reveals them for an area.
    /// </summary>
    void BuildCutoutRows()
    {
        _cutoutAddButton = Button.NewWithLabel("Cut Out");
        _cutoutRemoveButton = Button.NewWithLabel("Remove");
        foreach (var button in new[] { _cutoutAddButton, _cutoutRemoveButton })
        {
            button.SetValign(Align.Center);
            button.AddCssClass("flat");
            _inspCutouts.AddSuffix(button);
        }

        _cutoutAddButton.SetTooltipText("Draw a polygon to subtract from this area (Markups ▸ Cut Out from Area; Alt with the Area tool)");
        _cutoutRemoveButton.SetTooltipText("Remove this area's cut-outs");
        _inspCutoutEdges.SetTooltipText("Count the cut-outs' edges in the perimeter (length) as well as the outline");

        _inspCutouts.SetVisible(false);
        _inspCutoutEdges.SetVisible(false);

        _cutoutAddButton.OnClicked += (_, _) => CutOutFromAreaAsync();
        _cutoutRemoveButton.OnClicked += (_, _) => RemoveCutouts();
        // The edge toggle is written back only when exactly one markup is selected, as the
        // includeHolePerimeter property of a "measure" patch.
        OnInspector(_inspCutoutEdges, "active", () =>
        {
            if (_selected.Count == 1)
                PatchSelection(new JsonObject { ["includeHolePerimeter"] = _inspCutoutEdges.GetActive() }, "measure");
        });
    }

    void HideCutoutRows()
    {
        _inspCutouts.SetVisible(false);
        _inspCutoutEdges.SetVisible(false);
    }

    /// <summary>
    /// Hiding first means a null area leaves both rows hidden. Remove and the edges toggle appear
    /// only when the area has cut-outs. Add also needs _hasCutOut, while Remove needs editability
    /// alone.
    /// </summary>
    void ShowCutoutRows(JsonObject area)
    {
        HideCutoutRows();
        if (area == null) return;

        var count = Cutouts.Count(area);
        // Editing needs both inspector editing and the CutOut command to be allowed for the
        // current edition.
        var editable = EditionRules.InspectorEditable(Edition.IsPro) && EditionRules.Allowed(Command.CutOut, Edition.IsPro);
        _inspCutouts.SetVisible(true);
        _inspCutouts.SetSubtitle(Cutouts.CountText(count));
        _cutoutRemoveButton.SetVisible(count > 0);
        _cutoutAddButton.SetSensitive(editable && _hasCutOut);
        _cutoutRemoveButton.SetSensitive(editable);
        _inspCutoutEdges.SetVisible(count > 0);
        _inspCutoutEdges.SetActive(Cutouts.IncludeEdges(area));
        _inspCutoutEdges.SetSensitive(editable);
        _measureGroup.SetVisible(true);
    }

    void RemoveCutouts()
    {
        // Acts only on a single selection in a loaded document with property editing allowed.
        if (_selection.Length != 1 || !_loaded || !EditionRules.Allowed(Command.EditProperties, Edition.IsPro)) return;

        // The script finds the markup by id in a fresh parse of the page model. It drops the
        // stored measure, column, 3D length and slope texts and the slope segments, then removes
        // the holes from a shallow copy of the geometry. It stamps the modified time and sends one
        // put op through applyEdits when the page has it, or applyOps otherwise.
        RunScriptAsync($@"(function (id) {{
  var m = JSON.parse(window.allelin.getModel()).markups.filter(function (x) {{ return x.id === id; }})[0];
  if (!m) return;
  delete m.measureText; delete m.columnText; delete m.length3dText; delete m.slopeText; delete m.slopeSegments;
  m.geometry = Object.assign({{}}, m.geometry); delete m.geometry.holes;
  m.modified = new Date().toISOString();
  var r = window.allelin, ops = [{{ op: 'put', markup: m }}];
  if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops);
}})({Js(_selection[0])}); 0");
        // Refreshes the inspector so the cut-out count and rows follow the removal.
        UpdateInspectorSoon();
    }

    /// <summary>
    /// A non-Pro edition gets the upgrade prompt instead of the tool. After the tool script starts,
    /// focus moves to the web view, where the polygon is drawn.
    /// </summary>
    async Task CutOutFromAreaAsync()
    {
        if (!_loaded || !_hasCutOut) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }

        await RunScriptAsync(Cutouts.ToolScript);
        _web.GrabFocus();
    }

    void OnCutout(CutoutResult result)
    {
        // Only refused results on an open window reach the user, as a beep and an info dialog that
        // is not awaited.
        if (result.Ok || _closed) return;

        Window.GetDisplay().Beep();
        _ = Dialogs.InfoAsync(Window, "Couldn't cut out", Cutouts.RefusedText(result.Reason));
    }

    // PALETTE ACTIONS
    void BuildPaletteActions() => Action("command-palette", () => ToggleCommandPalette(), "<Control>k");

    /// <summary>
    /// The palette is built on first use with a callback that returns focus to the web view and a
    /// thumbnail lookup that yields null for pages without one. A second invocation closes it.
    /// </summary>
    internal void ToggleCommandPalette(string query = null)
    {
        _palette ??= new CommandPalette(_rootOverlay, () => _web.GrabFocus(), i => _thumbnails.TryGetValue(i, out var t) ? t : null);
        if (_palette.IsShown) _palette.Close();
        else
        {
            // One transient popup at a time
            if (_shortcutsList?.IsShown == true) _shortcutsList.Close();

            // The catalog is rebuilt on each show and sized to the current window.
            _palette.Show(BuildPaletteCatalog(), Window.GetWidth(), Window.GetHeight(), query);
        }
    }

    // The palette catalog — rebuilt per display because sheet names, markup bubbles, and availability all move
    IReadOnlyList<PaletteEntry> BuildPaletteCatalog()
    {
        _ = Edition.IsPro; // dimmed rows repaint on the next display anyway; no subscription needed
        // Entries go in order: menu items, settings, mark search, tools, presets, project tools
        // and stamps, then sheets and markups only when a document is loaded.
        var entries = new List<PaletteEntry>();
        entries.AddRange(PaletteCatalog.Menu(PaletteMenuItems()));
        entries.AddRange(PaletteCatalog.Settings(SettingsCatalog.Shown, s => () => SettingsWindow.ShowShared(Window, s), s => s.On?.Invoke() == true));
        entries.Add(MarkSearchPaletteEntry());
        // A tool row is enabled only when its action exists and is enabled: the "tool" action when
        // ToolAllowed passes with false, otherwise "pro-tool".
        entries.AddRange(PaletteCatalog.Tools(_tool, t => _actions.TryGetValue(EditionRules.ToolAllowed(t.Name, false) ? "tool" : "pro-tool", out var a) && a.GetEnabled(), t => () => ActivateToolAsync(t.Name, false)));
        entries.AddRange(PaletteCatalog.Presets(AppSettings.ToolChestEntries, _loaded && Allowed(Command.ToolChest), p => () => UsePresetAsync(p, true)));
        entries.AddRange(PaletteCatalog.ProjectToolEntries(_projectTools, _loaded && Allowed(Command.ToolChest), p => () => UsePresetAsync(p, true)));
        // Stamp activation checks Allowed again at click time, because the catalog can be shown
        // after the state it was built from has changed.
        entries.AddRange(PaletteCatalog.StampEntries(Stamps.Library, AppSettings.ToolChestEntries, _loaded && Allowed(Command.Stamps), p => () => { if (Allowed(Command.Stamps)) UsePresetAsync(p, true); }));
        if (_loaded)
        {
            entries.AddRange(PaletteCatalog.Sheets(_model, _pageIndex, i => () => GoToSheet(i)));
            entries.AddRange(PaletteCatalog.Markups(_model, (page, id) => () => RunScriptAsync(PaletteScripts.Reveal(page, _pageIndex, id))));
        }
        return entries;
    }

    // A saved override is in the catalog's form ("Ctrl+Shift+K"); menu accelerators are GTK's.
    static string? NativeAccelerator(string spec) => KeySpec.Parse(spec)?.GtkAccel;

    // Every titled item under the menu bar's submenus — resolved from the menu model, so the
    // palette never drifts from what the bar shows
    IEnumerable<PaletteMenuItem> PaletteMenuItems()
    {
        // Only top-level entries with a submenu are walked, each starting the path with its label
        // (or "" when it has none).
        var found = new List<PaletteMenuItem>();
        var bar = _menuBar.GetMenuModel();
        if (bar == null) return found;

        for (var i = 0; i < bar.GetNItems(); i++)
        {
            var submenu = bar.GetItemLink(i, "submenu");
            if (submenu != null) Walk(submenu, new List<string> { Attribute(bar, i, "label") ?? "" });
        }
        return found;

        // Sections and submenus recurse. An unlabelled section keeps the current path, so its
        // items read as the parent's, such as "File  ›  Export  ›  PDF".
        void Walk(Gio.MenuModel menu, List<string> path)
        {
            for (var i = 0; i < menu.GetNItems(); i++)
            {
                var label = Attribute(menu, i, "label");
                var nested = menu.GetItemLink(i, "section") ?? menu.GetItemLink(i, "submenu");
                if (nested != null)
                {
                    Walk(nested, label == null ? path : [..path, label]);
                    continue;
                }

                // Combine this item's own modifier with any user rebinding of its action
                var action = Attribute(menu, i, "action");
                // A user override wins and is converted to GTK form. Past that arm the override is
                // null, so the menu's own accel is used when it is non-empty, and otherwise the
                // result is null. For example, override "Ctrl+Shift+K" gives its GTK form; no
                // override and accel "<Control>o" gives "<Control>o".
                var accel = (Attribute(menu, i, "accel"), AppSettings.ShortcutOverride(action)) switch
                {
                    (_, var custom) when custom != null => NativeAccelerator(custom),
                    ({ Length: > 0 } item, var global) => item + (global ?? ""),
                    (_, var global) => global,
                };
                // Unlabelled leaf items are left out of the palette.
                if (label == null) continue;

                found.Add(new PaletteMenuItem(string.Join("  ›  ", [..path, label]), action, accel));
            }
        }
    }

    // COMPACT PROJECT

    // Sync `compact`: Pro-only and dormant until there's something to reclaim
    void SyncCompactActions(Action<string, bool> enable) =>
        enable("compact", _loaded && Compaction.MenuState(_compactPlan).Item1 && EditionRules.Allowed(Command.Save, Edition.IsPro));

    /// <summary>
    /// Skips when closed, without a document URL or before the page is ready. The page returns null
    /// when it has no savePlan, and the call waits at most 10 seconds.
    /// </summary>
    async Task RefreshCompactPlanAsync()
    {
        if (_closed || _docUrl == null || !_pageReady) return;

        var plan = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject(), TimeSpan.FromSeconds(10));
        // The window may close during the await, so nothing is touched after that.
        if (_closed) return;

        // Any failure clears the plan, which keeps compact disabled until a later refresh
        // succeeds.
        _compactPlan = plan.Ok ? Compaction.ParsePlan(plan.Value) : null;
        SyncActionStates();
    }

    /// <summary>
    /// "Compacted" is shown only when this save compacted, but the plan is refreshed after every
    /// save because what can be reclaimed may have changed.
    /// </summary>
    void OnSavedCompaction(bool compacted)
    {
        if (compacted) ShowCompactNote(null);
        _ = RefreshCompactPlanAsync();
    }

    // Compact says why it can't run: a status note carries the reason.
    // False when the action needs no explanation.
    bool SayWhyDisabled(string action)
    {
        // Returns false for any other action, for an unloaded document, or when DisabledReason has
        // no reason to give.
        if (action != "compact" || !_loaded || Compaction.DisabledReason(_compactPlan) is not { } reason) return false;

        ShowCompactNote(reason);
        return true;
    }

    // The status bar's right cell as a note, for a few seconds
    void ShowCompactNote(string text = null)
    {
        _compactNote = text ?? "Compacted";
        if (_compactNoteTimer == null)
        {
            // When it fires, the timer clears the note and repaints the status bar unless the
            // window is closed; the Closed handler stops it so it does not fire afterwards.
            _compactNoteTimer = new(Compaction.NoteTime, () =>
            {
                _compactNote = "";
                if (!_closed) UpdateStatusBar();
            }, false);
            Closed += () => _compactNoteTimer.Stop();
        }
        _compactNoteTimer.Start();
        UpdateStatusBar();
    }

    void BuildCompareActions()
    {
        // Both actions are gated on the Compare command.
        DocAction("compare-documents", Gated(Command.Compare, () => _ = CompareDocumentsAsync()));
        DocAction("remove-compare-clouds", Gated(Command.Compare, RemoveCompareClouds));
    }

    void DetectCompareFeatures(HashSet<string> names)
    {
        // Only the set's Contains is passed on, as a predicate for whether each needed name is
        // present.
        _hasCompareDocuments = CompareDocs.CanCompare(names.Contains);
        _hasRemoveCompareClouds = CompareDocs.CanRemove(names.Contains);
    }

    void SyncCompareActions(Action<string, bool> enable)
    {
        // Compare needs a saved path and no run in progress; removal needs compare clouds already
        // in the model.
        enable("compare-documents", _loaded && _hasCompareDocuments && _path != null && !_comparingDocuments);
        enable("remove-compare-clouds", _loaded && _hasRemoveCompareClouds && CompareDocs.HasClouds(_model.Markups));
    }

    async Task CompareDocumentsAsync()
    {
        // Repeats the enabling checks, because the call can come after the state has changed.
        if (!_loaded || _path == null || _comparingDocuments || !_hasCompareDocuments) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }

        // Open windows that hold a different document — never this one
        var open = CompareWith.Candidates(_path,
            [.._host.Tabs.Concat(_app.Windows).Where(w => w != this).Select(w => w.DocumentPath)]);

        // No other document open, so name one first; otherwise the options dialog offers the open ones
        var file = open.Count == 0
            ? await Dialogs.OpenFileAsync(Window, "Compare", Path.GetDirectoryName(_path), Dialogs.PdfFilter())
            : null;
        // With nothing open, cancelling the file picker or closing the window ends the command.
        if (open.Count == 0 && (file == null || _closed)) return;

        // All the options are one dialog: the other file and the rules
        var chosen = await AskCompareOptionsAsync(file == null ? null : Path.GetFileName(file), file == null ? open : []);
        if (chosen == null || _closed) return;
        // Settings are saved even if a later file picker is cancelled.
        AppSettings.SetCompareOptions(chosen.Value.Settings); // remembered for next time

        // The file comes from the earlier picker, else from the dialog's chosen candidate, else
        // from a picker opened now, as when the dialog's first entry was kept.
        file ??= chosen.Value.OtherFile ?? await Dialogs.OpenFileAsync(Window, "Compare", Path.GetDirectoryName(_path), Dialogs.PdfFilter());
        if (file == null || _closed) return;

        await RunCompareAsync(file, chosen.Value.Settings);
    }

    Task<(CompareSettings Settings, string OtherFile)?> AskCompareOptionsAsync(string otherName, IReadOnlyList<string> candidates)
    {
        var current = AppSettings.CompareOptions(PageTotal);
        var sheets = ComboRow(CompareDocs.SheetModes.Select(c => c.Title), current.SheetsIndex, "Sheets to compare",
            "All Matching Sheets pairs sheets by sheet number when both files are sets, else page by page");
        var newer = ComboRow(CompareDocs.NewerChoices.Select(c => c.Title), current.NewerIndex, "This document is");
        var sensitivity = ComboRow(CompareDocs.Sensitivities.Select(c => c.Title), current.SensitivityIndex, "Sensitivity",
            "Higher finds fainter changes (and more noise)");
        var size = ComboRow(CompareDocs.Sizes.Select(s => s.Title), current.SizeIndex, "Ignore changes smaller than");
        var colour = ComboRow(CompareDocs.Colours.Select(c => c.Item1), current.ColourIndex, "Cloud colour");
        var dot = Box.New(Orientation.Horizontal, 0);
        dot.AddCssClass("rs-swatch-dot");
        dot.SetValign(Align.Center);
        string dotClass = null;
        // Swaps the swatch's colour class for the selected colour's second tuple item, removing
        // the previous class so only one applies.
        void Dot()
        {
            if (dotClass != null) dot.RemoveCssClass(dotClass);
            dotClass = CompareDocs.Colours[(int)colour.GetSelected()].Item2;
            dot.AddCssClass(dotClass);
        }
        Dot();
        // OnNotify fires for any property change, and Dot simply applies the current colour again.
        colour.OnNotify += (_, _) => Dot();
        var colourRow = FormGrid.Line(6, colour, dot);
        var cloud = CheckButton.NewWithLabel("Cloud the changes");
        cloud.SetActive(current.Cloud);

        var form = new FormGrid(FormStyle.Sheet);
        var grid = form.Grid;

        // Index 0 is the leading title, so a selection n above 0 maps to candidates[n - 1]; with
        // candidates [a, b], selection 2 gives b. The row is added only when there are candidates.
        var with = ComboRow(CompareWith.Titles(candidates), 0, "Compare with");
        // Gives the drop-downs one shared width; the colour drop-down joins rather than its row
        // with the swatch.
        var group = SizeGroup.New(SizeGroupMode.Horizontal);
        foreach (var row in new[] { sheets, newer, sensitivity, size, colour })
            group.AddWidget(row);
        if (candidates.Count > 0)
        {
            form.Row("Compare with:", with, FormWidth.Natural, with, false);
            group.AddWidget(with);
        }
        form.Row("Sheets:", sheets, FormWidth.Natural, sheets, false);
        form.Row("This document is:", newer, FormWidth.Natural, newer, false);
        form.Row("Sensitivity:", sensitivity, FormWidth.Natural, sensitivity, false);
        form.Row("Smallest change:", size, FormWidth.Natural, size, false);
        form.Row("Cloud colour:", colourRow, FormWidth.Natural, colour, false);
        form.Value(cloud, FormWidth.Natural);

        var sheet = new ReviewSheet("Compare Documents",
            otherName != null ? CompareDocs.OptionsBody(DisplayName, otherName) : CompareWith.Body(DisplayName, candidates, 0),
            "Compare", "Cancel", 60);
        // Choosing the first entry forces All Matching Sheets and locks that choice. Any other
        // entry moves away from All Matching Sheets to index 0 and unlocks it. The sheet body
        // follows the choice.
        with.OnNotify += (_, nargs) =>
        {
            if (nargs.Pspec.GetName() == "selected")
            {
                sheet.SetBody(CompareWith.Body(DisplayName, candidates, (int)with.GetSelected()));
                if (with.GetSelected() == 0)
                {
                    sheets.SetSelected((uint)CompareSettings.AllMatchingSheetsIndex);
                    sheets.SetSensitive(false);
                }
                else
                {
                    if (sheets.GetSelected() == CompareSettings.AllMatchingSheetsIndex) sheets.SetSelected(0);
                    sheets.SetSensitive(true);
                }
            }
        };
        sheet.SetContent(grid);
        // The task completes on response: a settings and file pair on Compare, null on Cancel.
        var tcs = new TaskCompletionSource<(CompareSettings Settings, string OtherFile)?>();
        sheet.Response += (done, _) =>
        {
            (CompareSettings Settings, string OtherFile)? result = null;
            if (done)
            {
                var picked = (int)with.GetSelected() > 0 ? candidates[(int)with.GetSelected() - 1] : null;
                // A picked candidate passes default settings with a single sheet to Options; with
                // no pick it passes null.
                var settings = picked != null ? CompareSettings.Default with { Sheets = CompareSettings.SingleSheetIndex } : null;
                result = (CompareDocs.Options((int)sheets.GetSelected(), (int)newer.GetSelected(), (int)sensitivity.GetSelected(),
                    (int)size.GetSelected(), (int)colour.GetSelected(), cloud.GetActive(), settings), picked);
            }
            tcs.SetResult(result);
        };
        sheet.Present(Window);
        return tcs.Task;
    }

    /// <summary>
    /// Resolves to the selected index, with 0 the leading entry, or to null on Cancel.
    /// </summary>
    Task<int?> AskCompareWithAsync(IReadOnlyList<string> candidates)
    {
        var with = Gtk.DropDown.NewFromStrings([.. CompareWith.Titles(candidates)]);
        with.SetSelected(0);
        A11y.Label(with, "Compare with");
        var form = new FormGrid(FormStyle.Sheet);
        form.Row("Compare with:", with, FormWidth.Natural, with, false);

        var sheet = new ReviewSheet("Compare With",
            "Overlay another issue on the sheet on screen: the linework both share dark, this document red, the other blue.",
            "Compare", "Cancel", 60);
        with.OnNotify += (_, nargs) =>
        {
            if (nargs.Pspec.GetName() == "selected") sheet.SetBody(CompareWith.Body(DisplayName, candidates, (int)with.GetSelected()));
        };
        sheet.SetContent(form.Grid);
        var tcs = new TaskCompletionSource<int?>();
        sheet.Response += (done, _) => tcs.SetResult(done ? (int)with.GetSelected() : null);
        sheet.Present(Window);
        return tcs.Task;
    }

    async Task RunCompareAsync(string file, CompareSettings settings)
    {
        // The flag is set and actions are synced before any await, so the compare action stays
        // disabled for the whole run.
        _comparingDocuments = true;
        _compareLastProgress = null;
        SyncActionStates();
        string otherName = Path.GetFileName(file);
        try
        {
            // The script diffs, optionally clouds the regions, then lists the pages with changes
            // in first-seen order. Regions on pages 3, 1, 3 give pages [3, 1]. It returns the
            // report, the cloud count and the last diff's pairs and milliseconds.
            var run = PageAsync("""
                const R = window.allelin;
                const regions = await R.compare.diff(url, map, options);
                const ids = cloud ? R.compare.cloud(regions, style) : [];
                const last = R.compare.lastDiff();
                const seen = {};
                const pages = [];
                regions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });
                return { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };
                """, settings.ToArgs(ServeSource(file), otherName), CompareDocs.Timeout);
            // Only a slow run gets the dialog — a fast comparison finishes behind the delay silently
            if (await Task.WhenAny(run, Task.Delay(CompareDocs.ProgressDelay)) != run && !_closed)
            {
                // The sheet starts from the initial total and any progress already received during
                // the delay. Its cancel asks the page to cancelDiff when available, and the sheet
                // is closed in finally even if the run throws.
                var progress = new CompareProgressSheet(CompareDocs.InitialTotal(settings, PageTotal),
                    _compareLastProgress,
                    () => RunScriptAsync("if (window.allelin && window.allelin.compare && window.allelin.compare.cancelDiff) window.allelin.compare.cancelDiff(); 0"));
                _compareProgress = progress;
                progress.Present(Window);
                try
                {
                    await run;
                }
                finally
                {
                    _compareProgress = null;
                    progress.Close();
                }
            }
            // Awaiting the finished task again just yields its result.
            var outcome = await run;
            if (_closed) return;

            if (!outcome.Ok)
            {
                // A cancelled run ends quietly; other errors are reported and then shown.
                if (CompareDocs.IsCancelled(outcome.Error)) return;
                ReportFailureMessage("compare", outcome.Error);
                await Dialogs.InfoAsync(Window, "Couldn't compare the documents", outcome.Error);
                return;
            }

            var result = CompareResult.Parse(outcome.Value);
            Telemetry.Capture("comparison_completed", result.CompletedProperties(settings.Sheets));
            await ShowCompareResultAsync(result, settings.Cloud, otherName);
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so the flag never
            // stays set.
            _comparingDocuments = false;
            if (!_closed) SyncActionStates();
        }
    }

    async Task ShowCompareResultAsync(CompareResult result, bool clouded, string otherName)
    {
        // The markups list is opened and filtered to "Compare" only when the result asks for it.
        if (result.ShowsList(clouded))
        {
            if (!_listOn) ToggleMarkupsList();
            _listFilter.SetText("Compare");
        }
        if (result.SheetToShow(_pageIndex) is { } page) GoToSheet(page);
        await Dialogs.InfoAsync(Window, CompareDocs.ResultTitle(result, clouded), CompareDocs.ResultBody(result, clouded, otherName));
    }

    void OnCompareProgress(CompareProgressMessage progress)
    {
        // Stored even when no sheet is open yet, for a sheet created after the delay.
        _compareLastProgress = progress;
        _compareProgress?.Update(progress);
    }

    void RemoveCompareClouds()
    {
        // Checks availability again, since the script is sent without waiting for its result.
        if (!_loaded || !_hasRemoveCompareClouds || !Allowed(Command.Compare)) return;
        _ = RunScriptAsync("window.allelin.compare.removeClouds(); 0");
    }
}
