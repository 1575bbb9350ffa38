/*
 * Runs the trace paper feature of the main window: it builds the Trace menu and its actions, keeps
 * their enabled, checked and title states in step with the page, and turns each command into
 * script run in the embedded web page. Trace state comes in from the page through OnTraceMessage,
 * which replaces _trace and passes it on to the panel and the action states. Menu items whose
 * titles depend on that state are replaced in place, at positions remembered while the menu was
 * built. The rest builds the finder's symbol search controls and syncs them with the search mode
 * and options, with _syncingVisual set so that writing widget values does not fire their handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;
using Menu = Gio.Menu;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// _hasTrace records whether the loaded page exposes the trace script API.
    /// _traceClipboardHasSheet caches the result of the last clipboard check, so enabling Paste
    /// needs no clipboard read.
    /// </summary>
    private bool _hasTrace, _traceClipboardHasSheet;
    /// <summary>
    /// Created on first use by TracePanel and kept for the life of the window.
    /// </summary>
    private TracePaperPanel? _tracePanel;
    private Box _visualBar;
    /// <summary>
    /// Debounce timer for the threshold slider, created on its first change.
    /// </summary>
    private UiTimer? _thresholdRest;

    /// <summary>
    /// SyncTraceActions replaces the item at index 1 of _traceSection by position, so the show-all
    /// item must stay second among the three items appended here.
    /// </summary>
    private Menu TraceMenu()
    {
        Menu menu = Gio.Menu.New();
        menu.AppendSection(null, Section([
            (Mnemonic("Trace Paper Panel", 'p'), "trace-panel", null),
            (Mnemonic("Add Trace Paper", 'a'), "trace-add", null)]));
        _traceSection = Gio.Menu.New();
        // Remembered so that a sync replaces the menu item only when the title text has actually
        // changed.
        _traceShowAllTitle = TracePaper.ShowAllTitle(_trace);
        _traceSection.AppendItem(Item(Mnemonic("Clip to Region…", 'c'), "trace-clip"));
        _traceSection.AppendItem(Item(Mnemonic(_traceShowAllTitle, 'h'), "trace-show-all"));
        _traceSection.AppendItem(Item(Mnemonic("Include Trace in Exports", 'i'), "trace-in-exports"));
        menu.AppendSection(null, _traceSection);
        AppendTraceSheetSections(menu);
        return menu;
    }

    /// <summary>
    /// Receives callbacks that set an action's enabled and checked state. Every trace action needs
    /// a loaded document whose page has the trace API.
    /// </summary>
    private void SyncTraceActions(Action<string, bool> enable, Action<string, bool> setChecked)
    {
        bool viewing = _loaded && _hasTrace;
        enable("trace-panel", viewing);
        // Adding and clipping need the Pro edition, clipping also needs an active sheet, and
        // show-all needs at least one sheet in the document.
        enable("trace-add", viewing && Edition.IsPro);
        enable("trace-clip", viewing && Edition.IsPro && _trace.ActiveSheet != null);
        enable("trace-show-all", viewing && _trace.DocumentSheets > 0);
        enable("trace-in-exports", viewing);
        setChecked("trace-panel", _tracePanel?.Shown == true);
        setChecked("trace-in-exports", TracePaper.IncludedInExports(_trace));
        SyncTraceSheetActions(enable, setChecked);

        string title = TracePaper.ShowAllTitle(_trace);
        // Checking the item count makes sure index 1 exists before it is replaced.
        if (title != _traceShowAllTitle && _traceSection.GetNItems() > 1)
        {
            _traceShowAllTitle = title;
            ReplaceMenuItem(_traceSection, 1, Item(Mnemonic(title, 'h'), "trace-show-all"));
        }
    }

    private void ClipTraceToRegion()
    {
        // The pattern binds the active sheet. The script's task is discarded, so a failed clip is
        // reported later through OnTraceClip rather than here.
        if (!_loaded || !_hasTrace || !Edition.IsPro || _trace.ActiveSheet is not { } sheet) return;
        _ = RunScriptAsync(TracePaper.ClipDraw(sheet.Id, false));
    }

    private void ToggleAllTrace()
    {
        if (!_loaded || !_hasTrace) return;
        // Hides every sheet when any sheet is shown, and shows them all when none are.
        _ = RunScriptAsync(TracePaper.SetAllVisible(!_trace.AnyShown));
    }

    private void ToggleTraceInExports()
    {
        if (!_loaded || !_hasTrace) return;
        _ = RunScriptAsync(TracePaper.SetExportMode(TracePaper.ToggledExportMode(_trace)));
    }

    /// <summary>
    /// Clears the old trace state first, so sheets from a previous document don't stay in the panel
    /// while the probe runs. The probe script returns a JSON boolean that is true only when
    /// window.allelin.trace.add is a function.
    /// </summary>
    private async Task DetectTraceFeaturesAsync()
    {
        ResetTrace();
        _hasTrace = TracePaper.ParseDetect(await ScriptStringAsync(
            "JSON.stringify(!!(window.allelin && window.allelin.trace && typeof window.allelin.trace.add === 'function'))"));
        SyncActionStates();
    }

    /// <summary>
    /// Creates the panel once and returns the same instance after that. Its callbacks let it run
    /// scripts, give focus back to the web view, run sheet commands, read the clipboard flag and
    /// apply the Pro rules. On creation it also checks the clipboard, resyncs actions when the
    /// panel is shown or hidden, is destroyed when the window closes, and gets the current _trace
    /// so it starts in step.
    /// </summary>
    private TracePaperPanel TracePanel()
    {
        if (_tracePanel is not null) return _tracePanel;
        _tracePanel = new TracePaperPanel(Window, script => _ = RunScriptAsync(script), () => _web.GrabFocus())
        {
            Command = c => _ = RunTraceSheetCommandAsync(c),
            ClipboardHasSheet = () => _traceClipboardHasSheet,
            Allowed = c => !TraceSheets.NeedsPro(c) || Edition.IsPro,
            Exec = ScriptStringAsync,
            CanEdit = () => Edition.IsPro,
        };
        _ = RefreshTraceClipboardAsync();
        _tracePanel.ShownChanged += SyncActionStates;
        Closed += () => _tracePanel.Destroy();
        _tracePanel.Apply(_trace);
        return _tracePanel;
    }

    /// <summary>
    /// Hides the panel if it is shown; otherwise creates it if needed and shows it.
    /// </summary>
    private void ToggleTracePanel()
    {
        if (!_loaded) return;
        if (_tracePanel?.Shown == true) _tracePanel.Hide();
        else TracePanel().Show();
        SyncActionStates();
    }

    private void AddTracePaper()
    {
        if (!_loaded || !_hasTrace || !Edition.IsPro) return;
        // Also shows the panel so the new sheet can be seen in it.
        _ = RunScriptAsync(TracePaper.Add());
        TracePanel().Show();
        SyncActionStates();
    }

    private void OnTraceMessage(TraceState state)
    {
        // Each message replaces the whole state. The clipboard is checked again because
        // TraceSheets.Enabled uses the clipboard flag together with the new state.
        _trace = state;
        _ = RefreshTraceClipboardAsync();
        _tracePanel?.Apply(state);
        SyncActionStates();
    }

    private void OnTraceClip(TraceClipResult result)
    {
        // Stays silent when the clip succeeded, when there is no reason text, or when the window
        // has closed; otherwise it beeps and shows the reason.
        if (result.Ok || result.Reason.Length == 0 || _closed) return;
        Window.GetDisplay().Beep();
        _ = Dialogs.InfoAsync(Window, "Couldn't clip the trace paper", result.Reason);
    }

    private void ResetTrace()
    {
        _trace = TraceState.Empty;
        _tracePanel?.Apply(_trace);
    }

    /// <summary>
    /// First throws if a command has no entry in TraceSheetActions, so every command needs a
    /// matching action name.
    /// </summary>
    private static string TraceActionOf(TraceSheetCommand c) => TraceSheetActions.First(a => a.Item1 == c).Item2;

    private void BuildTraceActions()
    {
        Toggle("trace-panel", ToggleTracePanel);
        DocAction("trace-add", () => AddTracePaper());
        DocAction("trace-clip", () => ClipTraceToRegion());
        DocAction("trace-show-all", () => ToggleAllTrace());
        Toggle("trace-in-exports", ToggleTraceInExports);
        BuildTraceSheetActions();
    }

    private void BuildTraceSheetActions()
    {
        foreach (var (c, action) in TraceSheetActions)
        {
            TraceSheetCommand cmd = c;
            // Solo is registered as a toggle so its checked state can be shown; the other commands
            // are plain document actions.
            if (cmd == TraceSheets.Solo) Toggle(action, () => RunTraceSheetCommandAsync(cmd));
            else DocAction(action, () => RunTraceSheetCommandAsync(cmd));
        }
    }

    private void AppendTraceSheetSections(Menu menu)
    {
        Menu section = Gio.Menu.New();
        _traceLockTitle = TraceSheets.Title(TraceSheets.Lock, _trace);
        // A null in TraceSheets.Commands works as a separator: it closes the current section and
        // starts a new one. The last section is appended after the loop.
        foreach (TraceSheetCommand? c in TraceSheets.Commands)
        {
            if (c is null)
            {
                menu.AppendSection(null, section);
                section = Gio.Menu.New();
                continue;
            }
            // Remembers the Lock item's section and position, so SyncTraceSheetActions can replace
            // its title later.
            if (c == TraceSheets.Lock) { _traceLockSection = section; _traceLockAt = section.GetNItems(); }
            section.AppendItem(Item(c == TraceSheets.Lock ? _traceLockTitle : c.Title, TraceActionOf(c)));
        }
        menu.AppendSection(null, section);
    }

    private void SyncTraceSheetActions(Action<string, bool> enable, Action<string, bool> setChecked)
    {
        bool viewing = _loaded && _hasTrace;
        // A sheet action is enabled only if trace is available, the Pro rule passes, and
        // TraceSheets.Enabled allows it for the current state and clipboard.
        foreach (var (c, action) in TraceSheetActions)
            enable(action, viewing && (!TraceSheets.NeedsPro(c) || Edition.IsPro) && TraceSheets.Enabled(c, _trace, _traceClipboardHasSheet));
        setChecked("trace-solo", TraceSheets.Checked(TraceSheets.Solo, _trace));

        string title = TraceSheets.Title(TraceSheets.Lock, _trace);
        // Replaces the item only when the title changed and the remembered position still exists
        // in its section.
        if (title != _traceLockTitle && _traceLockAt >= 0 && _traceLockSection.GetNItems() > _traceLockAt)
        {
            _traceLockTitle = title;
            ReplaceMenuItem(_traceLockSection, _traceLockAt, Item(title, TraceActionOf(TraceSheets.Lock)));
        }
    }

    private async Task RefreshTraceClipboardAsync()
    {
        string? text;
        try
        {
            // A GLib error while reading counts as an empty clipboard.
            text = await Window.GetClipboard().ReadTextAsync();
        }
        catch (GLib.GException)
        {
            text = null;
        }
        bool hasSheet = TraceSheets.IsSheetClipboard(text);
        // Resyncs only when the flag actually changes and the window is still open.
        if (hasSheet == _traceClipboardHasSheet || _closed) return;
        _traceClipboardHasSheet = hasSheet;
        SyncActionStates();
    }

    private async Task RunTraceSheetCommandAsync(TraceSheetCommand c)
    {
        if (!_loaded || !_hasTrace) return;
        if (TraceSheets.NeedsPro(c) && !Edition.IsPro) return;
        // Paste has no target sheet and goes through the general in-place paste path.
        if (c == TraceSheets.Paste)
        {
            await PasteAsync(PasteAt.InPlace);
            return;
        }

        // The target is the active sheet. Only MergeVisible falls back to the first visible sheet
        // when none is active.
        string? id = _trace.Active
            ?? (c == TraceSheets.MergeVisible ? _trace.Sheets.FirstOrDefault(s => s.Visible)?.Id : null);
        if (id is null)
        {
            Window.ErrorBell();
            ShowToolDefaultsNote("Choose a trace sheet in the Trace Paper panel first.");
            return;
        }

        // Duplicate, Lock and Solo run the same script and differ only in the function name sent
        // in the arguments as fn.
        if (c == TraceSheets.MergeDown) await MergeTraceAsync(id, "down");
        else if (c == TraceSheets.MergeVisible) await MergeTraceAsync(id, "visible");
        else if (c == TraceSheets.MergeDrawing) await MergeTraceAsync(id, "drawing");
        else if (c == TraceSheets.Duplicate)
            ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("duplicate", id)));
        else if (c == TraceSheets.Lock)
            ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("setLocked", id)));
        else if (c == TraceSheets.Solo)
            ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace[fn](id));", TraceSheets.CallArgs("setSolo", id)));
        else if (c == TraceSheets.Copy)
        {
            // An empty string means the page returned no sheet text, which is treated as a
            // failure.
            string text = await TraceSheetTextAsync(id);
            if (text.Length == 0)
            {
                Window.ErrorBell();
                return;
            }
            Window.GetClipboard().SetText(text);
            // The flag is set directly because this window just wrote sheet text, so no clipboard
            // read is needed.
            _traceClipboardHasSheet = true;
        }
        else if (c == TraceSheets.CopyTo) await CopyTraceSheetToAsync(id, false);
        else if (c == TraceSheets.MoveTo) await CopyTraceSheetToAsync(id, true);
        else if (c == TraceSheets.Front) await RunScriptAsync(TracePaper.Reorder(id, "top"));
        else if (c == TraceSheets.Back) await RunScriptAsync(TracePaper.Reorder(id, "bottom"));
        else if (c == TraceSheets.Export) await ExportTraceSheetAsync(id);
        // Resyncs after every command that ran to its end, including an early Paste return.
        SyncActionStates();
    }

    /// <summary>
    /// Other windows use this to decide whether this one can take part in a copy or move.
    /// </summary>
    internal bool TraceReady => _loaded && _hasTrace && _pageReady;

    internal Task<PageCallResult> TracePageCallAsync(string body, JsonObject args) => PageAsync(body, args, null);

    internal void TraceNote(string text)
    {
        if (!_closed) ShowToolDefaultsNote(text);
    }

    /// <summary>
    /// Runs at once if this window already shows that path and is ready. Otherwise it stores a
    /// single pending (path, action) pair, replacing any earlier one.
    /// </summary>
    internal void WhenTraceOpen(string path, Action run)
    {
        if (TraceReady && _path is not null && AppSettings.SamePath(path, _path)) run();
        else _afterOpen = (path, run);
    }

    /// <summary>
    /// Beeps on failure, but shows the note whether the call succeeded or not.
    /// </summary>
    private void ShowTraceResult(TraceSheetResult r)
    {
        if (_closed) return;
        if (!r.Ok) Window.ErrorBell();
        if (r.Note is not null) ShowToolDefaultsNote(r.Note);
    }

    private async Task<string> TraceSheetTextAsync(string id)
    {
        // Returns "" when the call fails or the value is not a JSON string.
        PageCallResult result = await PageAsync("return window.allelin.trace.copySheet(id);", TraceSheets.IdArgs(id), null);
        return result.Ok && result.Value.ValueKind == System.Text.Json.JsonValueKind.String
            ? result.Value.GetString() ?? "" : "";
    }

    private async Task MergeTraceAsync(string id, string kind)
    {
        // Asks the page for a merge plan first; a failed plan is reported and nothing is merged.
        TraceSheetResult plan = await TraceResultAsync("return JSON.parse(window.allelin.trace.mergePlan(id, kind));", TraceSheets.MergeArgs(id, kind));
        if (_closed) return;
        if (!plan.Ok) { ShowTraceResult(plan); return; }

        // A confirmation is asked only when tints differ and the target has a name. After the
        // dialog, confirm is true when the user declined. Example: the user clicks Merge,
        // ConfirmAsync returns true, confirm becomes false, and the merge goes ahead.
        bool confirm = plan.TintsDiffer && plan.TargetName.Length > 0;
        if (confirm)
            confirm = !await Dialogs.ConfirmAsync(Window, TraceSheets.MergeHeading(plan.TargetName),
                TraceSheets.MergeBodyText(plan.TargetName), "Merge", false);
        if (confirm) return;

        ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace.merge(id, kind));", TraceSheets.MergeArgs(id, kind)));
    }

    private async Task CopyTraceSheetToAsync(string id, bool move)
    {
        // Candidates are this window first, then other tabs and app windows that are open and
        // trace-ready, with no duplicates.
        List<MainWindow> windows = [this, .. Host!.Tabs.Concat(_app.Windows).Where(w => w != this && !w._closed && w.TraceReady).Distinct()];
        var pages = new List<IReadOnlyList<TracePageInfo>>();
        // Loops over a copy because windows are removed during the loop. Another window that
        // reports no pages is dropped, which keeps windows, pages and names aligned by index.
        foreach (MainWindow w in windows.ToList())
        {
            PageCallResult result = await w.TracePageCallAsync(
                "return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];", new());
            IReadOnlyList<TracePageInfo> info = result.Ok ? TracePageInfo.ParseList(result.Value) : [];
            if (w != this && info.Count == 0) windows.Remove(w); else pages.Add(info);
        }
        if (_closed) return;

        // Windows with no path show as "This document".
        List<string> names = windows.Select(w => w.DocumentPath is { } open ? Path.GetFileName(open) : "This document").ToList();
        var form = new TraceCopyForm(names, pages, _pageIndex, move);
        if (await Dialogs.ChooseAsync(Window,
                move ? "Move Sheet To" : "Copy Sheet To", "", [("cancel", "Cancel"), ("go", move ? "Move" : "Copy")], "go",
                null, form.Widget) != "go" || _closed)
            return;

        TraceCopyChoice choice = form.Choice;
        if (choice.AnotherFile)
        {
            await CopyTraceSheetToFileAsync(id, move, choice);
            return;
        }

        JsonObject options = TraceSheets.Options(choice.Pages, choice.Fit, choice.RealSize);
        // Document 0 is this window, so the copy stays inside the page with the move flag added.
        // Another index is clamped: with 3 windows, index 5 gives windows[2].
        if (choice.Document == 0)
        {
            options["move"] = move;
            ShowTraceResult(await TraceResultAsync("return JSON.parse(window.allelin.trace.copyTo(id, o));", TraceSheets.CopyToArgs(id, options)));
            return;
        }
        await PasteTraceSheetAsync(id, windows[Math.Min(choice.Document, windows.Count - 1)], options, move);
    }

    private async Task CopyTraceSheetToFileAsync(string id, bool move, TraceCopyChoice choice)
    {
        string? path = await Dialogs.OpenFileAsync(Window,
            move ? "Move Sheet To" : "Copy Sheet To", _path is null ? null : Path.GetDirectoryName(_path), [Dialogs.PdfFilter()]);
        if (path is null || _closed) return;
        // Picking the file already open here is refused with a bell.
        if (_path is not null && AppSettings.SamePath(path, _path)) { Window.ErrorBell(); return; }

        MainWindow target = _app.OpenLinked(path, this);
        // Example: chosen pages [3, 5] give 3; no chosen pages give the current page.
        int here = choice.Pages.Count > 0 ? choice.Pages[0] : _pageIndex;
        // The paste waits until the target window has opened that path and is trace-ready. If the
        // page-count call fails, a count of 1 is used.
        target.WhenTraceOpen(path, async () =>
        {
            PageCallResult result = await target.TracePageCallAsync(
                "return window.allelin.trace && window.allelin.trace.pages ? JSON.parse(window.allelin.trace.pages()) : [];", new());
            int count = result.Ok ? TracePageInfo.ParseList(result.Value).Count : 1;
            await PasteTraceSheetAsync(id, target,
                TraceSheets.Options([TraceSheets.SamePage(here, count)], choice.Fit, choice.RealSize), move);
        });
    }

    private async Task ExportTraceSheetAsync(string id)
    {
        // Exporting needs both the document URL and a file path.
        if (_docUrl is null || _path is not { } path) return;
        string name = _trace.Sheets.FirstOrDefault(s => s.Id == id)?.Name ?? "Trace";
        string choice = await Dialogs.ChooseAsync(Window,
            TraceSheets.ExportHeading(name), "Just this sheet's sketch, as vector drawing.",
            [("cancel", "Cancel"), ("over", "Over the Drawing"), ("blank", "On a Blank Page")], "blank");
        // Cancel, or closing the dialog, gives a value other than the two choices and stops here.
        if (choice is not ("blank" or "over") || _closed) return;

        string? target = await Dialogs.SaveFileAsync(Window, TraceSheets.ExportHeading(name),
            Path.GetDirectoryName(path), TraceSheets.ExportName(path, name), [Dialogs.PdfFilter()]);
        if (target is null || _closed || _docUrl is null) return;
        // ".pdf" is added only when the name has no such ending and no file exists under the typed
        // name. The longer name then goes through ReplaceAddedAsync, and _closed and _docUrl are
        // checked again after each await.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _docUrl is null) return;
        }
        // Writing into an open drawing pulls the file out from under its viewer, however the name was
        // reached (typed over the suggestion, or taken from a second window of the same drawing).
        if (AppSettings.SamePath(target, path) || _app.Windows.Any(w => w.DocumentPath is { } open && AppSettings.SamePath(open, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't export", "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the export.");
            return;
        }

        // The target is registered with the document scheme before the page is asked to write the
        // export.
        DocumentScheme.SetExportTarget(_docUrl, target, false);
        await PageAsync("return await window.allelin.trace.exportSheet(id, { over });", TraceSheets.ExportArgs(id, choice == "over"), null);
    }

    /// <summary>The finder's symbol search: a linked row of mode toggles, and the filter rows shown only in the symbol mode.</summary>
    private (Box Modes, Box Filter) BuildVisualSearch()
    {
        Box modes = Box.New(Orientation.Horizontal, 0);
        modes.AddCssClass("linked");
        modes.AddCssClass("rs-search-toggles");
        modes.AddCssClass(FormStyle.Pane.CssClass);
        A11y.Label(modes, "Search for", null);
        // Each toggle's index is cast to SearchMode, so ModeNames must follow the enum order;
        // index 2 is the symbol mode. A toggle acts only when it becomes active and no sync is
        // running.
        _modeToggles = VisualSearch.ModeNames.Select((name, i) =>
        {
            ToggleButton toggle = ToggleButton.NewWithLabel(name);
            toggle.SetHexpand(true);
            toggle.SetTooltipText(i == 2 ? "Find a symbol boxed on the sheet" : name);
            A11y.Label(toggle, name, "Search for");
            SearchMode mode = (SearchMode)i;
            toggle.OnToggled += (_, _) => { if (toggle.GetActive() && !_syncingVisual) SearchModeChosen(mode); };
            modes.Append(toggle);
            return toggle;
        }).ToArray();
        // Grouping every toggle with the first makes them behave as radio buttons.
        for (int i = 1; i < _modeToggles.Length; i++) _modeToggles[i].SetGroup(_modeToggles[0]);

        Box filter = Box.New(Orientation.Vertical, FormStyle.Pane.RowSpacing);
        filter.AddCssClass("rs-search-toggles");
        filter.AddCssClass(FormStyle.Pane.CssClass);
        _thresholdScale.SetHexpand(true);
        _thresholdScale.SetDrawValue(false);
        _thresholdValue.SetWidthChars(5);
        _thresholdValue.SetXalign(1f);
        Box pickRow = FormGrid.Line(FormStyle.Pane.ButtonSpacing, [_pickSymbolButton, _thresholdScale, _thresholdValue]);
        Box checkRow = FormGrid.Line(FormStyle.Pane.PairGap, [_rotationsCheck, _sizesCheck, _allSheetsCheck]);
        Box actionRow = FormGrid.Line(FormStyle.Pane.ButtonSpacing, [_placeCountsButton, _markRedactionButton]);
        foreach (Box row in new[] { pickRow, checkRow, actionRow })
            row.SetSizeRequest(-1, FormStyle.Pane.FieldHeight);
        filter.Append(pickRow);
        filter.Append(checkRow);
        filter.Append(actionRow);

        foreach (var (widget, label, tip) in new (Widget, string, string)[]
        {
            (_pickSymbolButton, "Pick Symbol…", "Drag a box around a symbol on the sheet to find every other one"),
            (_thresholdScale, "Match threshold", "Match threshold: how closely a place must look like the symbol"),
            (_rotationsCheck, "Rotations", "Also find the symbol turned 90°, 180° and 270°"),
            (_sizesCheck, "Size ±10 %", "Also find the symbol up to 10 % smaller or larger"),
            (_allSheetsCheck, "All Sheets", "Search every sheet of the document, not only this one"),
            (_placeCountsButton, "Place Counts", "A Count markup on every symbol found, with the Count tool's symbol"),
            (_markRedactionButton, "Mark for Redaction", "A redaction mark over every symbol found"),
        })
        {
            widget.SetTooltipText(tip);
            A11y.Label(widget, label, tip);
        }

        _pickSymbolButton.OnClicked += (_, _) => PickSymbolAsync(null, null);
        // The label updates on every change. The recomputation is deferred to a 400 ms timer,
        // which is created once and reused.
        _thresholdScale.OnValueChanged += (_, _) =>
        {
            // Example: a value of 72.6 shows as "73 %".
            _thresholdValue.SetLabel(Math.Round(_thresholdScale.GetValue())
                .ToString(System.Globalization.CultureInfo.InvariantCulture) + " %");
            if (_syncingVisual) return;
            (_thresholdRest ??= new UiTimer(TimeSpan.FromMilliseconds(400), VisualOptionsChanged, false)).Start();
        };
        foreach (CheckButton check in new[] { _rotationsCheck, _sizesCheck, _allSheetsCheck })
            check.OnToggled += (_, _) => VisualOptionsChanged();
        _placeCountsButton.OnClicked += (_, _) => VisualActAsync("return window.allelin.visualSearch.placeCounts(h, null)");
        _markRedactionButton.OnClicked += (_, _) => VisualActAsync("return window.allelin.visualSearch.markForRedaction(h, null)");

        // Hidden until SyncVisualSearch shows it in the symbol mode.
        filter.SetVisible(false);
        _visualBar = filter;

        return (modes, filter);
    }

    /// <summary>
    /// Returns before BuildVisualSearch has filled the toggles. _syncingVisual stops the handlers
    /// from reacting to the values set here, and finally clears it even if a setter throws.
    /// </summary>
    private void SyncVisualSearch()
    {
        if (_modeToggles.Length == 0) return;
        _syncingVisual = true;
        try
        {
            bool pro = EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro);
            // Without access to visual search the mode falls back to text search.
            if (!pro && _searchMode == SearchMode.Visual) _searchMode = SearchMode.Text;
            _modeToggles[(int)_searchMode].SetActive(true);
            // Index 2 is the symbol mode toggle; it also needs a loaded document.
            _modeToggles[2].SetSensitive(pro && _loaded);
            _modeToggles[2].SetTooltipText(pro ? "Find a symbol boxed on the sheet" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");

            bool visual = _searchMode == SearchMode.Visual;
            _visualBar.SetVisible(visual);
            _searchToggleRow?.SetVisible(!visual);
            _markupsToggle.SetVisible(_searchMode != SearchMode.Markups);
            if (visual)
                _scopeBar.SetVisible(false);
            // The threshold is stored as a fraction and shown as a percent: 0.85 becomes 85.
            _thresholdScale.SetValue(Math.Round(_visualOptions.Threshold * 100));
            _thresholdValue.SetLabel(_visualOptions.ThresholdText);
            _rotationsCheck.SetActive(_visualOptions.Rotations);
            _sizesCheck.SetActive(_visualOptions.Sizes);
            _allSheetsCheck.SetActive(_visualOptions.AllSheets);
            // Acting on results needs a loaded document and current hits that came from a symbol
            // search.
            bool found = _search.IsVisual && _search.Hits.Count > 0 && _loaded;
            _placeCountsButton.SetSensitive(found);
            _markRedactionButton.SetSensitive(found);
            _pickSymbolButton.SetSensitive(pro && _loaded && _hasSearch);
            _pickSymbolButton.SetTooltipText(pro ? "Drag a box around a symbol on the sheet to find every other one" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            _placeCountsButton.SetTooltipText(pro ? "A Count markup on every symbol found, with the Count tool's symbol" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            _markRedactionButton.SetTooltipText(pro ? "A redaction mark over every symbol found" : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        }
        finally { _syncingVisual = false; }
    }
}
