using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using WebKit;
using Gtk;
using Process = System.Diagnostics.Process;
using static Allelin.PageCalls;

namespace Allelin;

internal sealed partial class MainWindow
{
    // ─── spaces ───────────────────────────────────────

    private void ResetSpaces()
    {
        _sheetSpaces = Array.Empty<SpaceInfo>();
        // An empty key can never match a built one, so the next ShowSpacesList rebuilds its rows.
        _spacesShownKey = "";
        RefreshSpaceChoices();
    }

    private void OnSpacesMessage(SpacesMessage message)
    {
        _sheetSpaces = message.Spaces;
        RefreshSpaceChoices();
        UpdateInspector();
        SyncActionStates();
    }

    private void BuildSpaceActions()
    {
        Toggle("show-spaces", () => AppSettings.ShowSpaces = !AppSettings.ShowSpaces);
        DocAction("copy-spaces", Gated(Command.Spaces, () => CopySpacesToAllSheetsAsync()));
        BuildSpacesFromRoomsAction();
    }

    private void SyncSpaceActions(Action<string, bool> enable, Action<string, bool> check)
    {
        enable("show-spaces", _loaded && _hasSpaces);
        check("show-spaces", AppSettings.ShowSpaces);
        enable("copy-spaces", _loaded && _hasSpaces && Spaces.CanCopy(_sheetSpaces.Count, _pageCount));
        // Applied after the line above so the Spaces permission always wins.
        if (!Allowed(Command.Spaces)) enable("copy-spaces", false);
        enable("spaces-from-rooms", _loaded && _hasSpaces && Allowed(Command.Spaces));
    }

    // CopySpaces on the page: each space missing by name is made on every other sheet; undo
    // takes them back off.
    private async Task CopySpacesToAllSheetsAsync()
    {
        // The button in the spaces group calls this directly, so the conditions the action is
        // enabled on are checked again here.
        if (_closed || !Allowed(Command.Spaces) || !_hasSpaces || !Spaces.CanCopy(_sheetSpaces.Count, _pageCount)) return;
        string sheet = _model.LabelFor(_pageIndex);
        if (!await Dialogs.ConfirmAsync(Window, Spaces.CopyTitle(_sheetSpaces.Count, sheet),
                "Each lands in the same place on every sheet that doesn't already have a space with its name. Markups inside them get the space's name. Undo takes them back off.",
                "Copy", false))
            return;

        PageCallResult result = await PageAsync("return window.allelin.spaces.copyToAll(page);", Spaces.CopyArgs(_pageIndex));
        // The window may have closed while the page call ran; no dialog is shown then.
        if (_closed) return;
        if (!result.Ok) await Dialogs.InfoAsync(Window, "Copy Spaces to All Sheets", result.Error);
        else if (Spaces.CopiedCount(result.Value) == 0) await Dialogs.InfoAsync(Window, "Every other sheet already has these spaces", "");
    }

    // The page's name is offered; Cancel takes the new space off the sheet, OK renames it.
    private async Task AskSpaceNameAsync(SpaceAddedMessage added)
    {
        if (_closed || !Allowed(Command.Spaces)) return;
        string name = await Dialogs.AskTextAsync(Window, "Name This Space",
            "Markups inside it get this name in their Space column (Markups List ⋯ ▸ By Space groups them).",
            added.Name, "OK");
        if (_closed) return;
        // A null name means Cancel, so the space just added is taken back off.
        if (name == null) await RunScriptAsync(Spaces.RemoveScript(added.Id));
        else RenameSpace(added.Id, name);
    }

    private void RenameSpace(string id, string name)
    {
        string clean = Spaces.CleanName(name);
        if (clean != null) _ = RunScriptAsync(Spaces.RenameScript(id, clean));
    }

    private void BuildSpacesGroup()
    {
        _spacesEmpty.SetLabel("Click the corners of a room or zone on the sheet, then double-click (or press Return) to close it. Markups drawn inside it get its name in their Space column.");
        Button copyAll = Button.NewWithLabel("Copy to All Sheets");
        copyAll.Valign = Align.Center; copyAll.AddCssClass("flat");
        copyAll.TooltipText = "Put this sheet's spaces on every other sheet, in the same place";
        copyAll.OnClicked += (_, _) => _ = CopySpacesToAllSheetsAsync();
        _spacesCopyRow.SetTitle("");
        _spacesCopyRow.AddSuffix(copyAll);
        _spacesGroup = Group("Spaces", _spacesEmpty, _spacesCopyRow);
        _spacesGroup.SetVisible(false);
    }

    // A Form pane: the spaces wear their colour as a swatch and rename in place. The rows are
    // rebuilt only when the list (or whether it can be edited) changed.
    private void ShowSpacesList(bool editable)
    {
        _inspTitle.SetLabel(Spaces.ListHeading(_sheetSpaces.Count));
        _inspHint.SetLabel("");
        // The key always ends in "\te" or "\tr", so it is never empty and the "" left by
        // ResetSpaces forces the next call to rebuild. Any change to an id, name, colour or
        // editability changes the key.
        string key = string.Join("\n", _sheetSpaces.Select(s => $"{s.Id}\t{s.Name}\t{s.Colour}")) + (editable ? "\te" : "\tr");
        if (key != _spacesShownKey) {
            _spacesShownKey = key;
            foreach (FormRowBase r in _spaceRows) _spacesGroup.Remove(r);
            _spaceRows.Clear();
            foreach (SpaceInfo s in _sheetSpaces) { FormRowBase r = SpaceRow(s, editable); _spacesGroup.Add(r); _spaceRows.Add(r); }
        }
        _spacesEmpty.Visible = _sheetSpaces.Count == 0;
        _spacesCopyRow.SetVisible(_sheetSpaces.Count > 0);
        _spacesCopyRow.SetSensitive(editable && Allowed(Command.Spaces));
        // Invariant upper-casing keeps the title the same under any culture.
        _spacesGroup.SetTitle("Spaces".ToUpperInvariant());
        _spacesGroup.SetVisible(true);
    }

    private FormRowBase SpaceRow(SpaceInfo space, bool editable)
    {
        var row = new FormEntry("");
        row.SetTitle("Space name");
        row.SetText(space.Name);
        row.SetShowApplyButton(editable);
        row.SetEditable(editable);
        row.SetTooltipText("Type over the name to rename the space");
        var swatch = Gtk.Label.New("");
        // The colour is escaped before going into the markup attribute, so quotes or ampersands
        // cannot break the span.
        swatch.SetMarkup("<span foreground=\"" + GLib.Markup.EscapeText(space.Colour) + "\">●</span>");
        row.AddPrefix(swatch);
        Button delete = Button.NewFromIconName("user-trash-symbolic");
        delete.Valign = Align.Center; delete.AddCssClass("flat");
        delete.TooltipText = "Delete this space (markups in it lose its name)";
        delete.SetSensitive(editable && Allowed(Command.Spaces));
        A11y.Label(delete, "Delete space");
        delete.OnClicked += (_, _) => _ = RunScriptAsync(Spaces.RemoveScript(space.Id));
        row.AddSuffix(delete);
        // an empty name puts the old one back; only a changed name is renamed
        row.OnApply += (_, _) => {
            // CleanName returning null means there is no usable name, so the field goes back to
            // the old one.
            if (Spaces.CleanName(row.GetText()) == null) { row.SetText(space.Name); return; }
            // space is captured when the row is built, and a rename changes the key so the row is
            // rebuilt, so space.Name here is the current name. A name that differs only by
            // surrounding whitespace is not renamed.
            if (row.GetText().Trim() != space.Name) RenameSpace(space.Id, row.GetText());
        };
        return row;
    }

    // The dropdown lists every space on the sheet; choosing one applies it to the selected
    // markups on the spot
    private void BuildSpaceField()
    {
        _inspSpace.SetTooltipText("The space this markup is in: filled in from the sheet's spaces as it is drawn and moved, unless you choose or type one here (clear it to go back to automatic)");
        _spaceChoices = MenuButton.New();
        _spaceChoices.SetIconName("pan-down-symbolic");
        _spaceChoices.Valign = Align.Center;
        _spaceChoices.AddCssClass("flat");
        _spaceChoices.TooltipText = "From where it is";
        A11y.Label(_spaceChoices, "Choose a space");
        _inspSpace.AddSuffix(_spaceChoices);
        RefreshSpaceChoices();      // the popover opens on the sheet's spaces, and says so when there are none
    }

    private void RefreshSpaceChoices()
    {
        // Spaces can arrive before BuildSpaceField has made the button; the choices are built
        // then.
        if (_spaceChoices == null) return;
        var list = Box.New(Orientation.Vertical, 2);
        list.MarginTop = list.MarginBottom = list.MarginStart = list.MarginEnd = 6;
        // Each refresh makes a new popover; the buttons capture this one so they can close it.
        var popover = Popover.New();
        foreach (string name in Spaces.Choices(_sheetSpaces)) {
            Button b = Button.NewWithLabel(name);
            b.AddCssClass("flat"); b.Halign = Align.Fill;
            // The text is set first because CommitSpaceField reads it back from the field.
            b.OnClicked += (_, _) => { _inspSpace.SetText(name); popover.Popdown(); CommitSpaceField(); };
            list.Append(b);
        }
        if (list.GetFirstChild() == null) {
            var none = Gtk.Label.New("No spaces on this sheet");
            none.AddCssClass("rs-dim");
            list.Append(none);
        }
        popover.SetChild(list);
        _spaceChoices.SetPopover(popover);
        _spacePopover = popover;
    }

    // Commits the field to the selected markups; the page treats an empty one as taking the space off.
    // Skipped while the inspector fills the field in, or for a selection already showing this text
    private void CommitSpaceField()
    {
        // Skipped while the inspector fills the field, so its own SetText does not patch markups.
        // There is nothing to patch with no selection.
        if (_inspLoading || _selection.Length == 0) return;
        string text = _inspSpace.GetText();
        // The Count check matters because All is true on an empty list, which would skip the
        // patch.
        if (_selected.Count > 0 && _selected.All(m => Spaces.Unchanged(m, text))) return;
        PatchSelection(Spaces.EditPatch(text));
    }

    // ─── split view ────────────────────────────────────
    // A second WebView in a Gtk.Paned shows another sheet or document beside the markup sheet,
    // which is always pane 1; what pane 2 shows is read-only until Swap Panes.

    // pane 2 shows the second tab while it is open, else this document again or a plain file
    internal PaneState<MainWindow> PaneState
    {
        get
        {
            // A closed second tab counts as none, so pane 2 falls back to this document. The last
            // argument is true only when pane 2 shows a plain file with no tab behind it.
            MainWindow second = _split.IsOpen && _secondTab is { _closed: false } t ? t : null;
            return new(this, _split.IsOpen, second ?? (_split.IsOpen ? this : null), _split.FocusedSecond,
                _split.IsOpen && second == null && _split.OtherFile != null);
        }
    }

    private bool DocumentUp => _pageReady && _loaded && _path != null && !_closed;

    // the view that follows this window across sessions: its document, the one in its read-only
    // pane, and which way the panes run
    internal AppSettings.SessionSplit SessionSplit =>
        ReferenceEquals(_host.Current, this) && _split.IsOpen
            ? SessionSplits.Make(SessionPath,
                _secondTab is { _closed: false } t ? t.SessionPath : _split.OtherFile ?? SessionPath,
                _split.Orientation)
            : null;

    private static Overlay PaneOverlay(Widget web, Label badge)
    {
        Overlay overlay = Overlay.New();
        overlay.Hexpand = true;
        overlay.Vexpand = true;
        overlay.SetChild(web);
        badge.AddCssClass("rs-pane-badge");
        badge.Halign = Align.Start;
        badge.Valign = Align.Start;
        badge.MarginStart = 8;
        badge.MarginTop = 8;
        badge.Ellipsize = Pango.EllipsizeMode.End;
        badge.MaxWidthChars = 48;
        // The badge sits over the drawing, so it must not take the pointer from the page beneath.
        badge.CanTarget = false;
        badge.Visible = false;
        overlay.AddOverlay(badge);
        return overlay;
    }

    private void BuildSplitPaneActions()
    {
        Action("split-open-in-other", () => OpenNextInOtherPane());
        Action("split-swap", () => SwapPanes());
    }

    private static Gio.Menu SplitPaneSection() => Section(
        ("Open in Other Pane", "split-open-in-other", null),
        ("Swap Panes", "split-swap", null));

    private void SyncSplitPaneActions(Action<string, bool> enable, bool can)
    {
        enable("split-open-in-other", can && SplitPanes.NextForOther(PaneState, _host.Tabs) != null);
        enable("split-swap", can && SplitPanes.CanSwap(PaneState));
    }

    internal void ChooseTab(MainWindow tab) =>
        ApplyPanePlan(SplitPanes.Click(PaneState, tab));

    internal void OpenTabInOtherPane(MainWindow tab) =>
        ApplyPanePlan(SplitPanes.OpenInOther(PaneState, tab));

    private void StepTab(int step)
    {
        IReadOnlyList<MainWindow> tabs = _host.Tabs;
        int at = _host.IndexOf(PaneState.FocusedTab);
        // at is negative when the focused tab is not in the host's list; with one tab there is
        // nowhere to step.
        if (tabs.Count <= 1 || at < 0) return;
        // C# % keeps the sign of the dividend, so adding the count and taking % again wraps both
        // ways: at 0, step -1, three tabs gives ((-1 % 3) + 3) % 3 = 2, the last tab.
        ChooseTab(tabs[((at + step) % tabs.Count + tabs.Count) % tabs.Count]);
    }

    // View > Split View > Open in Other Pane
    private void OpenNextInOtherPane()
    {
        MainWindow next = SplitPanes.NextForOther(PaneState, _host.Tabs);
        if (next != null) OpenTabInOtherPane(next);
        else Window.ErrorBell();
    }

    // View > Split View > Swap Panes
    private void SwapPanes() => ApplyPanePlan(SplitPanes.Swap(PaneState));

    private void ApplyPanePlan(PanePlan<MainWindow> plan)
    {
        switch (plan.Move)
        {
            case PaneMove.Plain: if (plan.Front != null) _host.Select(plan.Front); break;
            case PaneMove.ShowSecond:
                // A plan whose second pane is this window means pane 2 shows this same document,
                // which is passed as no tab.
                ShowTabInSecondPane(ReferenceEquals(plan.Second, this) ? null : plan.Second, plan.FocusSecond);
                break;
            case PaneMove.MoveFront: if (plan.Front != null) _ = MoveSplitToAsync(plan); break;
        }
    }

    private void ShowTabInSecondPane(MainWindow tab, bool focusSecond)
    {
        // A tab whose document is not up cannot be shown; nothing changes apart from the bell.
        if (tab != null && !tab.DocumentUp) { Window.ErrorBell(); return; }

        _secondTab = tab;
        _secondRestoreView = null;
        _secondTakesFocus = focusSecond;

        string file = tab?.DocumentPath;
        if (!_split.IsOpen)
            OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), file);
        else
            ShowInSecondPane(file);

        // OpenSplit may not open the split; pane 2 then must not keep pointing at a tab.
        if (!_split.IsOpen)
        {
            _secondTab = null;
        }
        AfterPanesChanged();
    }

    // The split moves as a whole to the target tab, carrying the panes' views over
    private async Task MoveSplitToAsync(PanePlan<MainWindow> plan)
    {
        MainWindow target = plan.Front;
        // The target must be ready, and so must pane 2's tab unless there is none or it is the
        // target itself.
        if (!target.DocumentUp || (plan.Second != null && !ReferenceEquals(plan.Second, target) && !plan.Second.DocumentUp))
        {
            Window.ErrorBell();
            return;
        }

        PaneState<MainWindow> before = PaneState;
        (PaneViewSource first, PaneViewSource second) = SplitPanes.CarryViews(before, plan);

        // read from the live panes before the teardown
        string v1 = null, v2 = null;
        string ViewFrom(PaneViewSource source) => source switch
        {
            PaneViewSource.FromFirst => v1,
            PaneViewSource.FromSecond => v2,
            _ => null,
        };
        // The views must be read from the live panes before CloseSplit tears them down. Pane 2 is
        // read only once it has been seeded.
        if (_split.IsOpen)
        {
            v1 = ViewJson(await ExecOn(_web, "JSON.stringify(window.allelin.viewsync.current())"));
            if (_split.Seeded) v2 = ViewJson(await ExecOn(_web2, "JSON.stringify(window.allelin.viewsync.current())"));
        }
        // Either window may have closed while the views were read; nothing is moved then.
        if (_closed || target._closed) return;      // closed while the views came back

        // Falls back to the saved orientation when the split has none. The file is carried only
        // when pane 2 showed a plain file rather than a tab.
        var carry = new SplitCarry(
            _split.Orientation ?? SplitSetting.Orientation(AppSettings.SplitView),
            _split.Sync, _split.SyncSheets,
            ViewFrom(first), ViewFrom(second),
            plan.FocusSecond, plan.Second == null && before.SecondIsFile ? _split.OtherFile : null);

        // The split is closed here before the target is brought forward and reopens it with the
        // carried views.
        CloseSplit();
        _secondTab = null;
        _host.Select(target);
        target.OpenSplitFromCarry(plan.Second, carry);
        _host.Refresh();
    }

    // "null" is what `JSON.stringify(null)` returns, not a view
    private static string ViewJson(string raw) => raw?.Length > 0 && raw != "null" ? raw : null;

    internal void OpenSplitFromCarry(MainWindow second, SplitCarry carry)
    {
        if (_closed) return;
        // Any split already here is closed so the carried one replaces it.
        if (_split.IsOpen) CloseSplit();

        MainWindow tab = ReferenceEquals(second, this) ? null : second;
        _secondTab = tab;
        _secondRestoreView = carry.SecondView;
        _secondTakesFocus = carry.FocusSecond;
        OpenSplit(carry.Orientation, tab?.DocumentPath ?? carry.SecondFile);
        // OpenSplit may not open the split; the tab reference is dropped and no settings are
        // applied.
        if (!_split.IsOpen) { _secondTab = null; return; }   // the split did not open

        _split.Sync = carry.Sync;
        if (carry.SyncSheets) _split.SetSyncSheets(true);
        if (carry.FirstView != null) _ = RunScriptAsync(PaneScripts.ShowView(carry.FirstView));

        AfterPanesChanged();
    }

    // the badges and action states follow the panes, then the tab list
    private void AfterPanesChanged()
    {
        UpdateSplitBadges();
        SyncActionStates();
        _host.Refresh();
    }

    // each pane's badge names its document; the second one's says it is read-only
    private void UpdateSplitBadges()
    {
        string other = _split.IsOpen ? _split.OtherFile : null;
        bool open = other != null;
        SetBadge(_firstBadge, PaneText.Badge(TabText.Title(_path), false, open));
        SetBadge(_secondBadge, PaneText.Badge(open ? TabText.Title(_secondTab?.DocumentPath ?? other) : null, true, open),
            "Shown read-only beside the document you are working on. Swap Panes (View ▸ Split View) to mark it up.");
    }

    private static void SetBadge(Label badge, string markup, string tip = null)
    {
        badge.SetMarkup(markup ?? "");
        badge.Visible = !string.IsNullOrEmpty(markup);
        badge.TooltipText = tip;
    }

    // a snapshot of the tab's document as its page serialises it, for pane 2 to open
    private static async Task<byte[]> SnapshotOfTab(MainWindow tab)
    {
        if (tab._closed) return null;
        // The snapshot can take a while, hence the five-minute limit. Anything but a string value
        // counts as no snapshot.
        PageCallResult r = await tab.PageAsyncOn(tab._web, "return await window.allelin.viewsync.snapshot()", new JsonObject(), TimeSpan.FromMinutes(5));
        // A value that is not valid base64 counts as no snapshot.
        try { return r.Ok && r.Value.ValueKind == JsonValueKind.String ? Convert.FromBase64String(r.Value.GetString()) : null; }
        catch (FormatException) { return null; }
    }

    // the second pane's tab, when it is open and shows this file
    private MainWindow SecondTabFor(string file) =>
        _secondTab is { _closed: false } t && t.DocumentPath is string p && AppSettings.SamePath(p, file)
            ? _secondTab
            : null;

    // Loads a shown tab's document into pane 2. Does not focus; the caller decides.
    private async Task<bool> LoadTabIntoSecondPane(MainWindow tab, WebView pane2, string name, Func<bool> stale)
    {
        // Only an explicit false takes the snapshot route; any other result goes straight on to
        // reading the view.
        bool? seeded = await SeedFromTab(tab, pane2, stale);
        if (seeded == false)
        {
            // not seeded: open a snapshot of the tab's own page instead
            if (stale()) return false;
            byte[] bytes = await SnapshotOfTab(tab);
            if (bytes != null && bytes.Length > 0)
            {
                if (stale()) return false;
                PageCallResult r = await PageAsyncOn(pane2,
                    "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before",
                    SplitScripts.OpenArgs(DocumentScheme.SecondPaneUrl(_splitDocs.RegisterBytes(bytes)), name));
                if (stale()) return false;
                if (!r.Ok) Console.Error.WriteLine("[split] pane 2 reopen from the tab's bytes failed: " + r.Error);
            }
        }

        if (stale()) return false;
        // A view already carried in (from a move or a changed tab) wins over the tab's live view.
        if (_secondRestoreView == null)
            _secondRestoreView = ViewJson(await ExecOn(tab._web, "JSON.stringify(window.allelin.viewsync.current())"));
        return !stale();
    }

    private void FinishSecondPaneView(WebView pane2, int page)
    {
        if (_secondRestoreView != null)
        {
            string view = _secondRestoreView;
            // Cleared before use so the saved view is applied once; later loads go to the page
            // instead.
            _secondRestoreView = null;
            ExecOn(pane2, PaneScripts.ShowView(view));
        }
        else
        {
            ExecOn(pane2, SplitScripts.GoTo(page));
        }
        if (_secondTakesFocus)
        {
            _secondTakesFocus = false;
            FocusSecondPane();
        }
        UpdateSplitBadges();
        RefitSecondPaneWhenSettled();
    }

    // Refits pane 2 once its size settles, but only a view still at fit: a zoomed-in view is
    // left where it is.
    private void RefitSecondPaneWhenSettled()
    {
        _secondShownAt = DateTime.UtcNow;
        _secondRefitTimer ??= new UiTimer(TimeSpan.FromMilliseconds(400), () => {
            // Skipped while sync is on. A zoom within 1e-9 of the fit zoom counts as still at fit.
            if (!_closed && _split.IsOpen && _split.Seeded && !_split.Sync && _web2 is { } p)
                ExecOn(p, "(() => { const s = window.allelin.state; if (s.page && s.fitZoom && Math.abs(s.zoom - s.fitZoom) < 1e-9) window.allelin.fit(); })(); 0");
        });
        _secondRefitTimer.Start();
    }

    // resizes soon after pane 2 was shown put the refit off again
    private void OnSecondPaneResized()
    {
        // Restarting the timer puts the refit off again, but only within SecondSettleTime of pane
        // 2 being shown.
        if (_secondRefitTimer != null && DateTime.UtcNow - _secondShownAt < SecondSettleTime)
            _secondRefitTimer.Start();
    }

    // the tab pane 2 shows has changed: keep the pane's view and reload it
    private async Task SecondTabChangedAsync()
    {
        if (!_split.IsOpen || !_split.Seeded || _secondTab == null) return;
        _secondRestoreView = ViewJson(await ExecOn(_web2, "JSON.stringify(window.allelin.viewsync.current())"));
        ScheduleSecondReload();
    }

    // tells the other tabs whose second pane shows this one that it changed
    private void NotifyPanesShowingThis()
    {
        // Skipped while this tab is the one in front.
        if (ReferenceEquals(_host.Current, this)) return;
        foreach (MainWindow tab in _host.Tabs)
            if (tab != this && tab._secondTab == this) _ = tab.SecondTabChangedAsync();
    }

    internal void TabLeaving(MainWindow tab)
    {
        // Pane 2 falls back to showing this document again.
        if (_secondTab != tab) return;
        _secondTab = null;
        if (_split.IsOpen) ShowInSecondPane(null);
        AfterPanesChanged();
    }

    // the tab that takes the split over when this one closes, if any
    internal MainWindow ClosingFallback(out SplitCarry carry)
    {
        // Only the split settings are carried; no views, no focus and no file. A missing
        // orientation becomes the enum's default.
        carry = new SplitCarry(_split.Orientation.GetValueOrDefault(), _split.Sync, _split.SyncSheets, null, null, false, null);
        PanePlan<MainWindow> plan = SplitPanes.Closed(PaneState, this);
        // Only a tab whose document is up can take the split over.
        return plan.Move == PaneMove.MoveFront && plan.Front is { DocumentUp: true } front ? front : null;
    }

    // Restores the split from the last session. The first pane's document opens after the window
    // exists, so retry (every half second, up to 40 times) until restored.
    private void RestoreSessionSplit()
    {
        AppSettings.SessionSplit rec = SessionSplits.Take(PendingSessionSplits, _path);
        if (rec == null) return;
        int tries = 0;
        // Any restore still retrying is dropped so two timeouts never run at once.
        if (_sessionSplitSource != 0) GLib.Functions.SourceRemove(_sessionSplitSource);
        _sessionSplitSource = GLib.Functions.TimeoutAdd(0, 500, () =>
        {
            // Returning true keeps the timeout running: 40 tries at 500 ms gives up after about 20
            // seconds, or sooner if the window closes.
            if (!_closed && ++tries <= 40 && !TryRestoreSplit(rec)) return true;
            _sessionSplitSource = 0;
            return false;
        });
    }

    private bool TryRestoreSplit(AppSettings.SessionSplit rec)
    {
        // False means not ready yet and the caller retries; every true ends the retries.
        if (!DocumentUp || !_hasViewSync) return false;
        if (_split.IsOpen) return true;
        SplitOrientation orientation = SplitSetting.Orientation(rec.Orientation);
        // The other document is this one, so pane 2 shows this document again.
        if (AppSettings.SamePath(rec.Second, _path)) { OpenSplit(orientation, null); return true; }
        // the other document is open in a tab: pane 2 shows that tab
        MainWindow tab = _host.Tabs.FirstOrDefault(t => t != this
            && t.DocumentPath is { } p && AppSettings.SamePath(p, rec.Second));
        if (tab != null)
        {
            // Returning false here keeps the retries going until that tab's document is up.
            if (!tab.DocumentUp) return false;      // still loading; retry
            OpenSplitFromCarry(tab, new SplitCarry(orientation, false, false, null, null, false, null));
            return true;
        }
        if (File.Exists(rec.Second)) OpenSplit(orientation, rec.Second);
        return true;    // no tab holds the other file: restored, or decided missing
    }

    // ─── split host & lifecycle ───────────────────────
    private Widget BuildSplitHost()
    {
        _splitPaned.AddCssClass("rs-split");
        _splitPaned.Hexpand = true;
        _splitPaned.Vexpand = true;
        _splitPaned.SetStartChild(PaneOverlay(_web, _firstBadge));
        _splitPaned.SetResizeStartChild(true);
        _splitPaned.SetResizeEndChild(true);
        _splitPaned.SetShrinkStartChild(false);
        _splitPaned.SetShrinkEndChild(false);
        _web.AddCssClass("rs-drawing");

        _splitPaned.OnNotify += (_, e) => { if (e.Pspec.GetName() == "position") OnSplitPosition(); };

        // a double-click on the divider resets the split ratio
        var divider = GestureClick.New();
        // Capture phase lets the paned see the double-click before the web views under it take it.
        divider.PropagationPhase = PropagationPhase.Capture;
        divider.OnPressed += (_, e) => {
            // A double-click only counts while the second pane exists.
            if (_web2 != null && e.NPress >= 2 && OverDivider(e.X, e.Y)) { ResetSplitRatio(); }
        };
        _splitPaned.AddController(divider);

        // focus entering pane 1 makes it the active pane
        var focusIn = EventControllerFocus.New();
        focusIn.OnEnter += (_, _) => SplitFocusChanged(false);   // pane 1
        _web.AddController(focusIn);

        // the latest of a quick run of drags is saved
        _splitRatioTimer = new UiTimer(TimeSpan.FromMilliseconds(300), () => {
            AppSettings.SplitRatio = _splitRatio;
        });

        // pane 2 reloads once the size settles
        _secondReloadTimer = new UiTimer(TimeSpan.FromMilliseconds(400), LoadSecondPane);

        Closed += TearDownSplit;
        return _splitPaned;
    }

    private void BuildSplitActions()
    {
        var orientation = Gio.SimpleAction.NewStateful("split-orientation", GLib.VariantType.New("s"), GLib.Variant.NewString("off"));
        orientation.OnActivate += (sender, e) => {
            // Any other parameter, including "off" or none, closes the split.
            switch (e.Parameter?.GetString(out _)) {
                case "vertical": OpenSplit(SplitOrientation.Vertical); break;
                case "horizontal": OpenSplit(SplitOrientation.Horizontal); break;
                default: CloseSplit(); break;
            }
        };
        Register(orientation, false, []);
        Action("split-toggle", ToggleSplit, "<Control>backslash");
        Toggle("split-sync", () => SetSplitSync(!_split.Sync));
        Toggle("split-sync-sheets", () => SetSplitSyncSheets(!_split.SyncSheets));
        foreach (var nudge in SplitNudges.All) { double dx = nudge.Dx, dy = nudge.Dy;
            Action(nudge.Action, () => NudgeSplit(dx, dy)); }
        // A zero nudge puts the offset back.
        Action("split-reset-offset", () => NudgeSplit(0, 0));
        Action("split-open-other", () => ChooseFileForSecondPaneAsync());
        Action("split-show-same", () => ShowInSecondPane(null));
        BuildSplitPaneActions();
    }
}
