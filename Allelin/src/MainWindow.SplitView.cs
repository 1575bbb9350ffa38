using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

sealed partial class MainWindow
{
    // === Split view (local) ==================================================

    private Gio.Menu SplitMenuSection()
    {
        var splitSection = Gio.Menu.New();
        var orientations = Gio.Menu.New();
        foreach ((string title, string mode) in new[] { ("Vertical", "vertical"), ("Horizontal", "horizontal"), ("Off", "off") })
            orientations.AppendItem(Item(title, "split-orientation::" + mode));
        splitSection.AppendSection(null, orientations);
        // The only item whose label changes with state.
        UpdateSplitToggleTitle();
        splitSection.AppendSection(null, _splitToggleSection);
        splitSection.AppendSection(null, Section(("Sync Pan and Zoom", "split-sync", null), ("Sync Sheets", "split-sync-sheets", null)));
        var nudge = Gio.Menu.New();
        foreach (var step in SplitNudges.All)
            nudge.AppendItem(Item(step.Title, step.Action));
        nudge.AppendItem(Item("Reset Offset", "split-reset-offset"));
        splitSection.AppendSection(null, nudge);
        splitSection.AppendSection(null, Section(("Open Another File in Second Pane…", "split-open-other", null), ("Show This Document in Second Pane", "split-show-same", null)));
        splitSection.AppendSection(null, SplitPaneSection());

        var splitMenu = Gio.Menu.New();
        splitMenu.AppendSubmenu("Split View", splitSection);
        return splitMenu;
    }

    // The Split View toggle's label, rewritten in its own section only when it
    // changes.
    private void UpdateSplitToggleTitle()
    {
        var title = SplitText.ToggleTitle(_split.IsOpen, SplitSetting.Orientation(AppSettings.SplitView));
        // Rebuilding the section replaces the menu item, so it is done only when the title
        // differs.
        if (title == _splitToggleTitle) return;
        _splitToggleTitle = title;
        _splitToggleSection.RemoveAll();
        _splitToggleSection.AppendItem(Item(title, "split-toggle", "<Control>backslash"));
    }

    private void SyncSplitActions(Action<string, bool> enable, Action<string, bool> check)
    {
        // Opening, re-orienting and picking a file need a loaded viewer. Everything else needs an
        // open split.
        bool viewer = _loaded && _hasViewSync;
        bool opened = _split.IsOpen;
        enable("split-orientation", viewer);
        enable("split-toggle", viewer);
        enable("split-open-other", viewer);
        enable("split-sync", opened);
        enable("split-sync-sheets", opened);
        foreach (var step in SplitNudges.All)
            enable(step.Action, opened);
        enable("split-reset-offset", opened && _split.HasOffset);
        // Showing this document again only applies while the second pane shows
        // another file.
        enable("split-show-same", opened && _split.OtherFile != null);
        SyncSplitPaneActions(enable, viewer);

        check("split-sync", opened && _split.Sync);
        check("split-sync-sheets", opened && _split.SyncSheets);
        if (_actions.TryGetValue("split-orientation", out var orientation))
            orientation.SetState(GLib.Variant.NewString(opened ? SplitSetting.Key(_split.Orientation!.Value) : "off"));
        UpdateSplitToggleTitle();
        UpdateSplitBand();
    }

    private void BuildSplitBand()
    {
        (_splitSyncButton, _splitSyncArea) = BandToggle(link: true, "Sync Pan and Zoom",
            "Sync pan and zoom between the panes", () => SetSplitSync(!_split.Sync));
        (_splitSheetsButton, _splitSheetsArea) = BandToggle(link: false, "Sync Sheets",
            "Sync sheets: the other pane shows the same sheet", () => SetSplitSyncSheets(!_split.SyncSheets));
        const string offsetTip = "The second pane's offset from the first (View ▸ Split View ▸ Nudge). Click to reset.";
        _splitOffsetButton = Gtk.Button.NewWithLabel("");
        _splitOffsetButton.AddCssClass("flat");
        _splitOffsetButton.AddCssClass("rs-band-split-offset");
        _splitOffsetButton.SetValign(Gtk.Align.Center);
        _splitOffsetButton.SetFocusOnClick(false);
        _splitOffsetButton.SetTooltipText(offsetTip);
        A11y.Label(_splitOffsetButton, "Second pane offset", offsetTip);
        _splitOffsetButton.OnClicked += (_, _) => NudgeSplit(0, 0);
        // Each button goes after the one before it, which keeps the order sync, sheets, offset
        // after the glyph marker.
        _statusBar.InsertChildAfter(_splitSyncButton, _bandGlyphsStart);
        _statusBar.InsertChildAfter(_splitSheetsButton, _splitSyncButton);
        _statusBar.InsertChildAfter(_splitOffsetButton, _splitSheetsButton);
        // Hidden until a split opens. UpdateSplitBand shows them.
        BandOwnerShows(false, _splitSyncButton, _splitSheetsButton, _splitOffsetButton);
    }

    // One toggle of the pair: sync pan and zoom (a chain link) or sync sheets.
    // The glyph is drawn in a DrawingArea inside a flat button.
    private (Gtk.Button Button, Gtk.DrawingArea Area) BandToggle(
        bool link, string name, string tip, Action run)
    {
        var glyph = Gtk.DrawingArea.New();
        glyph.SetContentWidth(22);
        glyph.SetContentHeight(20);
        glyph.SetDrawFunc((_, cr, width, height) =>
            DrawSplitGlyph(cr, width, height, link, link ? _split.IsOpen && _split.Sync : _split.IsOpen && _split.SyncSheets));

        var button = Gtk.Button.New();
        button.SetChild(glyph);
        button.AddCssClass("flat");
        button.AddCssClass("rs-band-split");
        button.SetValign(Gtk.Align.Center);
        button.SetMarginStart(2);
        button.SetFocusOnClick(false);
        button.SetTooltipText(tip);
        A11y.Label(button, name, tip);
        button.OnClicked += (_, _) => run();
        return (button, glyph);
    }

    // Both glyphs sit on a shape in the bar's foreground color, outlined while
    // off and filled while on; the mark on top takes the bar color when filled.
    private static void DrawSplitGlyph(Cairo.Context cr, int width, int height, bool link, bool on)
    {
        var palette = Theme.For(Chrome.IsDark);
        // These fallback colours are used when the theme colour cannot be parsed.
        var contentColor = Theme.Rgb(palette.BarForeground) ?? (255, 255, 255);
        var accentColor = Theme.Rgb(palette.Bar) ?? (37, 99, 201);

        void SetColor((byte, byte, byte) color) =>
            cr.SetSourceRgb(color.Item1 / 255.0, color.Item2 / 255.0, color.Item3 / 255.0);

        void RoundedRect(double x, double y, double w, double h, double r)
        {
            cr.NewSubPath();
            cr.Arc(x + w - r, y + r, r, -Math.PI / 2, 0);
            cr.Arc(x + w - r, y + h - r, r, 0, Math.PI / 2);
            cr.Arc(x + r, y + h - r, r, Math.PI / 2, Math.PI);
            cr.Arc(x + r, y + r, r, Math.PI, 3 * Math.PI / 2);
            cr.ClosePath();
        }

        double centerX = width / 2.0, centerY = height / 2.0;
        cr.LineWidth = 1.2;
        cr.LineJoin = Cairo.LineJoin.Round;

        if (link)
        {
            // The disc behind the link.
            cr.NewPath();
            cr.Arc(centerX, centerY, 6.5, 0, 2 * Math.PI);
            SetColor(contentColor);
            if (on) cr.Fill(); else cr.Stroke();
            SetColor(on ? accentColor : contentColor);

            // Two rounded links overlapping at their middles, turned 45°.
            cr.Save();
            cr.Translate(centerX, centerY);
            cr.Rotate(-Math.PI / 4);
            // Each link spans its offset ±3, from -5.2 to 0.8 and from -0.8 to 5.2, so they
            // overlap by 1.6 in the middle.
            foreach (var offset in new[] { -2.2, 2.2 })
            {
                // With a radius of half the height, each link's ends are full semicircles.
                RoundedRect(offset - 3, -1.7, 6, 3.4, 1.7);
                cr.Stroke();
            }
            cr.Restore();
            return;
        }

        // A rounded frame with a vertical stroke down its middle.
        const double chevronHalf = 7.0;
        const double chevronRise = 5.0;
        double frameLeft = centerX - chevronHalf, frameTop = centerY - chevronRise;
        SetColor(contentColor);
        RoundedRect(frameLeft, frameTop, chevronHalf * 2, ChevronInkHeight, 2);
        if (on) cr.Fill(); else cr.Stroke();

        SetColor(on ? accentColor : contentColor);
        cr.NewPath();
        cr.MoveTo(centerX, frameTop);
        cr.LineTo(centerX, frameTop + ChevronInkHeight);
        cr.Stroke();
    }

    private void UpdateSplitBand()
    {
        if (_splitSyncButton is null) return;
        bool opened = _split.IsOpen;
        // The offset button's visibility is handled below, after its label is known.
        BandOwnerShows(opened, _splitSyncButton, _splitSheetsButton!);
        // The band's contents changed, so it is fitted again.
        QueueFitBand();
        _splitSyncArea!.QueueDraw();
        _splitSheetsArea!.QueueDraw();
        var offset = opened ? SplitText.Offset(_split.OffsetX, _split.OffsetY) : "";
        _splitOffsetButton!.SetLabel(offset);
        // The offset button shows only while its label has text. A closed split always gives an
        // empty label.
        BandOwnerShows(offset.Length > 0, _splitOffsetButton);
    }

    private void ToggleSplit()
    {
        if (_split.IsOpen) CloseSplit();
        else OpenSplit(SplitSetting.Orientation(AppSettings.SplitView));
    }

    private void OpenSplit(SplitOrientation orientation, string? otherFile = null)
    {
        // The orientation is stored first, so the next toggle uses it even if this open is refused
        // below.
        AppSettings.SplitView = SplitSetting.Key(orientation);
        if (_split.IsOpen)
        {
            // Re-opening only re-orients (or swaps what the second pane shows);
            // pane 2 and its data stay put.
            _split.Open(orientation);
            ApplySplitOrientation();
            SyncActionStates();
            if (otherFile is not null) ShowInSecondPane(otherFile);
            return;
        }
        // A new split needs a loaded, ready primary with a path and view sync. Otherwise the bell
        // rings and nothing changes.
        if (!_pageReady || !_loaded || _path is null || !_hasViewSync)
        {
            Window.ErrorBell();
            return;
        }

        _split.Open(orientation, otherFile);
        // Only a page event that follows a later primary ready marks pane 2 stale.
        _awaitingPrimaryPage = false;
        _splitRatio = AppSettings.SplitRatio;
        _splitExtent = 0;
        var web2 = MakeSecondWebView();
        _web2 = web2;
        ApplySplitOrientation();
        // This runs after ApplySplitOrientation, so the width request replaces the one given to
        // the first pane there.
        _docStack.SetSizeRequest(SplitGeometry.MinimumExtent(7, 160), -1);
        _splitPaned.SetEndChild(PaneOverlay(web2, _secondBadge));
        // The second pane is registered with the document scheme before the viewer page loads and
        // asks for its document.
        DocumentScheme.AddSecondPane(_splitDocs);
        // Keep the picked ratio across window resizes.
        _splitTick = _splitPaned.AddTickCallback((_, _) =>
        {
            // Returning false removes the tick callback once the second view is gone. Returning
            // true keeps it for the next frame.
            if (_web2 is null) return false;
            KeepSplitRatio();
            return true;
        });
        // Focus stays on the primary. Pane 2 takes focus only when it is clicked.
        _web.GrabFocus();
        web2.LoadUri("allelin-res://app/viewer.html");
        SyncActionStates();
        if (Program.Debug)
            Console.Error.WriteLine($"[split] open {SplitSetting.Key(orientation)}"
                + (otherFile is null ? "" : $" other {Path.GetFileName(otherFile)}"));
    }

    private WebKit.WebView MakeSecondWebView()
    {
        var web = WebKit.WebView.New();
        var settings = web.GetSettings();
        settings.SetEnableDeveloperExtras(Program.Debug);
        settings.SetJavascriptCanOpenWindowsAutomatically(false);
        settings.SetEnableBackForwardNavigationGestures(false);
        PinchZoom.Attach(web);
        web.SetHexpand(true);
        web.SetVexpand(true);

        web.OnDecidePolicy += (_, e) => DecidePolicy(e.Decision, e.DecisionType);
        // Returning null refuses any new window that pane 2 asks to open.
        web.OnCreate += (_, _) => null;
        web.OnContextMenu += (_, _) => true;
        web.OnWebProcessTerminated += (sender, e) =>
        {
            // Only the current second view is recovered. A view that was already replaced or
            // closed is ignored, as is any view once the window has closed.
            if (_closed || _web2 != web) return;
            CrashLog.Trail.Record("view2", $"web process {e.Reason}");
            CrashLog.RecordError("split view", $"WebKit web process terminated: {e.Reason}");
            // After too many crashes in a short time, the split is closed instead of reloaded. The
            // restart record is cleared so a later split starts counting from zero.
            if (CrashLogText.TooMany(_secondRestarts, DateTime.UtcNow))
            {
                _secondRestarts.Clear();
                CloseSplit();
                Dialogs.InfoAsync(Window, "Split View closed",
                    "The second view kept stopping, so Split View was closed.");
                return;
            }
            // Ready and seeded are cleared before the reload. Nothing is sent to the new page
            // until it reports ready again and is seeded again.
            _split.SecondReady = false;
            _split.Seeded = false;
            web.LoadUri("allelin-res://app/viewer.html");
        };

        var content = web.GetUserContentManager();
        content.RegisterScriptMessageHandler("allelin", null);
        content.OnScriptMessageReceived += (_, e) => OnPageMessage(e.Value.ToJson(0)!, fromSecond: true);
        InitToolKeys(web);
        web.AddCssClass("rs-drawing");
        var focus = Gtk.EventControllerFocus.New();
        focus.OnEnter += (_, _) => SplitFocusChanged(second: true);
        web.AddController(focus);
        A11y.Label(web, "Drawing, second pane", "The second drawing of Split View");
        return web;
    }

    private void CloseSplit()
    {
        if (!_split.IsOpen) return;
        // This is read before Reset, which clears it.
        bool secondHadFocus = _split.FocusedSecond;
        var web2 = _web2;
        // _web2 is cleared before the view is disposed. The crash handler then ignores this view,
        // and SplitIntercept drops any message it still sends.
        _web2 = null;
        _secondReloadTimer?.Stop();
        _secondRefitTimer?.Stop();
        // Every load captures this counter as its token and gives up after each await if it has
        // changed. Bumping it here makes a load that is still waiting on script answers drop its
        // result instead of touching a closed split.
        _secondLoad++; // a LoadSecondPane still awaiting JS sees itself superseded
        // Take the second pane's badge off its overlay.
        if (_secondBadge.GetParent() is Gtk.Overlay overlay) overlay.RemoveOverlay(_secondBadge);
        _splitPaned.SetEndChild(null);
        // The view is already unreachable through _web2 when this runs.
        if (web2 is not null) DisposeSecondView(web2);
        DocumentScheme.RemoveSecondPane(_splitDocs);
        _split.Reset();
        _splitDocs.Clear();
        _secondTab = null;
        _secondRestoreView = null;
        _secondTakesFocus = false;
        _firstBadge.SetVisible(false);
        _host.Refresh();
        _web.RemoveCssClass("rs-split-ring");
        // 320 is the single-viewer width request. The split set a smaller one.
        _docStack.SetSizeRequest(320, -1);
        // Back to a plain single viewer.
        RunScriptAsync("window.allelin.viewsync.setRole({ \"pane\": 1, \"role\": \"primary\", \"mirror\": false }); window.allelin.setViewSync({ \"on\": false }); 0");
        _web.GrabFocus();
        // Focus moved back from pane 2, so the primary announces itself.
        if (secondHadFocus) RunScriptAsync("window.allelin.viewsync.announce(); 0");
        SyncActionStates();
        if (Program.Debug) Console.Error.WriteLine("[split] closed");
    }

    // Detach the message handler (so a dying view sends nothing back) and end
    // the web process - used when the pane is replaced or torn down.
    private static void DisposeSecondView(WebKit.WebView web2)
    {
        // Either call can fail when the view is already gone.
        try
        {
            web2.GetUserContentManager().UnregisterScriptMessageHandler("allelin", null);
            web2.TerminateWebProcess();
        }
        catch (Exception ex) when (ex is GLib.GException or EntryPointNotFoundException) { }
    }

    /// <summary>
    /// For the window closing: the pane's document and web process are released without resetting
    /// the split state or the widgets.
    /// </summary>
    private void TearDownSplit()
    {
        _secondReloadTimer?.Stop();
        _secondRefitTimer?.Stop();
        _splitRatioTimer?.Stop();
        if (_web2 is { } web2)
        {
            _web2 = null;
            DocumentScheme.RemoveSecondPane(_splitDocs);
            DisposeSecondView(web2);
        }
    }

    private void ApplySplitOrientation()
    {
        // Any orientation but Horizontal, including none, places the panes side by side. A
        // Horizontal split stacks them, which needs a vertical GtkPaned.
        bool landscape = _split.Orientation != SplitOrientation.Horizontal;
        _splitPaned.SetOrientation(landscape ? Gtk.Orientation.Horizontal : Gtk.Orientation.Vertical);
        // The size follows the orientation it is measured along; GtkPaned keeps
        // whatever a previous orientation last set.
        int main = 160;
        _docStack.SetSizeRequest(landscape ? main : -1, landscape ? -1 : main);
        _web2?.SetSizeRequest(landscape ? main : -1, landscape ? -1 : main);
        _splitExtent = 0; // force the ratio to be (re)applied at the next layout pass
        KeepSplitRatio();
    }

    private int SplitLength =>
        _split.Orientation.GetValueOrDefault() == SplitOrientation.Horizontal ? _splitPaned.GetHeight() : _splitPaned.GetWidth();

    private void KeepSplitRatio()
    {
        int length = SplitLength;
        // This runs on every frame, but it only repositions the divider when the length along the
        // split changes. Setting _splitExtent to 0 forces the next call through.
        if (_web2 is null || length <= 0 || length == _splitExtent) return;
        _splitExtent = length;
        // The flag lets OnSplitPosition ignore the position notify that SetPosition raises, so a
        // layout pass never rewrites the saved ratio.
        _splitLaying = true;
        try { _splitPaned.SetPosition(SplitGeometry.FirstLength(_splitRatio, length, 7, 160)); }
        finally { _splitLaying = false; }
        OnSecondPaneResized();
    }

    private void OnSplitPosition()
    {
        // Ignore the position notify our own layout pass causes.
        int length = SplitLength;
        // The ratio is only taken from a drag at the current length. A position change while the
        // pane is resizing, before the tick callback applies the ratio again, is ignored.
        if (_splitLaying || _web2 is null || length <= 0 || length != _splitExtent) return;
        // For example, a position of 300 in a length of 1000 gives a ratio of 0.3, which
        // SplitGeometry then clamps.
        _splitRatio = SplitGeometry.Clamp((double)_splitPaned.GetPosition() / length, length, 7, 160);
        _splitRatioTimer?.Start();
    }

    private void ResetSplitRatio()
    {
        // Back to the default ratio, applied at once and saved.
        int length = SplitLength;
        _splitRatio = SplitGeometry.Reset(length, 7, 160);
        _splitExtent = 0;
        KeepSplitRatio();
        _splitRatioTimer?.Start();
    }

    private bool OverDivider(double x, double y)
    {
        // Whether the point lies on the divider, measured along the split's axis.
        double at = _split.Orientation.GetValueOrDefault() == SplitOrientation.Horizontal ? y : x;
        // For example, with the divider at position 400 the centre is taken as 403.5, so points
        // from 399 to 408 count as on it.
        double divider = _splitPaned.GetPosition() + 3.5;
        return Math.Abs(at - divider) <= 4.5;
    }

    // === Page 2 IPC ==========================================================

    private static async Task<string> ExecOn(WebKit.WebView? web, string js)
    {
        // An absent view, a non-string result and a script error all return an empty string.
        // Callers that ignore the result only need the script to run.
        if (web is null) return "";
        try
        {
            var r = await web.EvaluateJavascriptAsync(js);
            return r.IsString() ? r.ToString() ?? "" : "";
        }
        catch (GLib.GException ex)
        {
            if (Program.Debug) Console.Error.WriteLine("[split] script failed: " + ex.Message);
            return "";
        }
    }

    // Route one script by the split. Returns true when the script must be
    // dropped instead of run on the primary.
    private bool RouteToSecond(string js)
    {
        if (!_split.IsOpen) return false;
        var delivery = SplitRouting.Deliver(js, _split);
        if (delivery.Second) ExecOn(_web2, js);
        // True means the delivery excludes the primary, so the caller must not run the script
        // there.
        return !delivery.Primary;
    }

    private async Task<PageCallResult> PageAsyncOn(WebKit.WebView? web, string body, JsonObject args, TimeSpan? timeout = null)
    {
        if (web is null || _closed)
            return PageCallResult.Failed("The drawing view isn't available.");
        var (id, answer) = _pageCalls.Begin();
        try
        {
            await web.EvaluateJavascriptAsync(SyncScripts.Async(id, body, args, "window.webkit.messageHandlers.allelin.postMessage"));
        }
        catch (GLib.GException ex)
        {
            _pageCalls.Fail(id, ex.Message);
        }
        // If the answer has not arrived within the timeout, the call is failed under its id.
        // Snapshot and seed calls pass five minutes instead of the default.
        if (await Task.WhenAny(answer, Task.Delay(timeout ?? PageCallTimeout)) != answer)
            _pageCalls.Fail(id, "The drawing view didn't answer.");
        return await answer;
    }

    private void OnSecondPaneReady()
    {
        if (!_split.IsOpen) return;
        // The pane's settings first, then its document.
        _split.SecondReady = true;
        // Another file is shown read-only in pane 2.
        bool readOnly = _split.OtherFile != null;
        ExecOn(_web2, SplitScripts.SecondReady(readOnly, Edition.IsPro, AppSettings.Author, AppSettings.Snap,
            AppSettings.SnapSources, AppSettings.InvertDrawing, Js(AppSettings.DefaultScaleValue.ToJson()), AppSettings.VolumeDepth,
            AppSettings.VolumeDepthUnit, AppSettings.ShowCollaborators, Standards.PageCall()));
        ExecOn(_web2, WheelRules.Script(AppSettings.WheelMode));
        ExecOn(_web2, TouchRules.Script(AppSettings.TouchPlacing, AppSettings.TouchLoupePen));
        ExecOn(_web2, ToolOptions.Script());
        OptionsRowMoved(force: true);
        LoadSecondPane();
    }

    private async void LoadSecondPane()
    {
        // If the pane is not ready yet, nothing happens. OnSecondPaneReady calls this again once
        // it is.
        if (!_split.IsOpen || !_split.SecondReady || _path is null || _web2 is not { } pane2) return;
        // Take a fresh token. A later call, or CloseSplit, supersedes this one.
        int token = ++_secondLoad;
        string docPath = _path;
        _split.BeginLoad();
        // A pane already showing this document keeps its own page; any other
        // document starts at the primary's page.
        int? keepPage = _split.DocPath is null || !AppSettings.SamePath(_split.DocPath, docPath)
            ? _pageIndex : null;

        string other;
        string name;
        // Another file is read from disk, and so is this document - unless its
        // pages changed or it is a recovered, unsaved session: then the
        // primary's current bytes are used.
        if (_split.OtherFile is { } otherPath)
        {
            other = _splitDocs.RegisterFile(otherPath);
            name = Path.GetFileName(otherPath);
        }
        else if (_split.StructureStale || (_recoveredOpen && _dirty))
        {
            var snap = await PageAsyncOn(_web, "return await window.allelin.viewsync.snapshot()", new JsonObject(), TimeSpan.FromMinutes(5));
            // The snapshot can take minutes, and the split may have been closed or reloaded in the
            // meantime.
            if (token != _secondLoad) return; // superseded while snapshotting
            byte[] bytes;
            // An unsuccessful call, a non-string value or invalid Base64 all become an empty
            // array. The load then stops and pane 2 keeps what it showed.
            try { bytes = snap.Ok && snap.Value is { ValueKind: JsonValueKind.String } s ? Convert.FromBase64String(s.GetString()!) : []; }
            catch (FormatException) { bytes = []; }
            if (bytes.Length == 0)
            {
                Console.Error.WriteLine("[split] snapshot failed: " + snap.Error);
                return;
            }
            other = _splitDocs.RegisterBytes(bytes);
            name = Path.GetFileName(docPath);
        }
        else
        {
            other = _splitDocs.RegisterFile(docPath);
            name = Path.GetFileName(docPath);
        }

        // Set the name, load by URL, and get back the page the pane was on.
        var open = await PageAsyncOn(pane2,
            "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before",
            SplitScripts.OpenArgs(DocumentScheme.SecondPaneUrl(other), name));
        if (token != _secondLoad) return;
        if (!open.Ok)
        {
            Console.Error.WriteLine("[split] pane 2 open failed: " + open.Error);
            return;
        }
        // Page 0 is used when the pane's answer is not an integer.
        int page = keepPage ?? (open.Value is { ValueKind: JsonValueKind.Number } pn && pn.TryGetInt32(out int p) ? p : 0);

        // Another file that is open in a tab is shown from that tab.
        var tab = _split.OtherFile is { } tabFile ? SecondTabFor(tabFile) : null;
        // The tab load checks the token through the predicate. If it returns false, the rest of
        // this load is skipped.
        if (tab is not null && !await LoadTabIntoSecondPane(tab, pane2, name, () => token != _secondLoad))
            return;

        if (_split.OtherFile is null)
        {
            // The same document: the primary's state is handed over as a seed.
            var snap = await PageAsyncOn(_web,
                "window.allelin.viewsync.setRole({ pane: 1, role: 'primary', mirror: true }); return window.allelin.viewsync.seedData()",
                new JsonObject());
            if (token != _secondLoad) return;
            if (!snap.Ok || snap.Value is not { ValueKind: JsonValueKind.String } sv)
            {
                Console.Error.WriteLine("[split] seed failed: " + snap.Error);
                return;
            }
            string data = sv.GetString()!;
            var seeded = await PageAsyncOn(pane2, "return window.allelin.viewsync.seed(data)",
                SplitScripts.SeedArgs(data), TimeSpan.FromMinutes(5));
            if (token != _secondLoad) return;
            if (!seeded.Ok)
            {
                Console.Error.WriteLine("[split] seed failed: " + seeded.Error);
                return;
            }
            if (SplitScripts.SeedCoverage(data) is { } coverage)
                _split.Book.Covered(coverage.Item1, coverage.Item2);
            _split.DocPath = docPath;
        }

        FinishSecondLoad(pane2, page);
    }

    // The second load's tail once its document and page are in place: the end
    // of the reload hold, the queued commands, the view and the sync.
    private void FinishSecondLoad(WebKit.WebView pane2, int page)
    {
        _split.Seeded = true;
        // Only when a reload hold was in place is the read-only state restored. The pane stays
        // read-only for another file, or outside Pro.
        if (_split.EndReloadHold())
            ExecOn(pane2, SplitScripts.SecondReadOnly(_split.OtherFile != null || !Edition.IsPro));
        // Page commands that arrived while the pages were still in flight are
        // replayed now that the document is in place.
        foreach (var command in _split.Book.Drain())
            ExecOn(pane2, command);
        FinishSecondPaneView(pane2, page);
        ApplySplitSync();
        if (_split.FocusedSecond) ExecOn(pane2, "window.allelin.viewsync.announce(); 0");
    }

    private void ScheduleSecondReload()
    {
        if (_split.IsOpen) _secondReloadTimer?.Start();
    }

    private async Task ChooseFileForSecondPaneAsync()
    {
        if (!_loaded || _path is null) return;
        // Pick a PDF, starting in the document's own folder.
        var picked = (await Dialogs.OpenPdfFilesAsync(Window, Path.GetDirectoryName(_path)))
            .FirstOrDefault();
        if (picked is not { Length: > 0 } || _closed) return;
        if (_split.IsOpen) ShowInSecondPane(picked);
        else OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), picked);
    }

    private void ShowInSecondPane(string? file)
    {
        if (!_split.IsOpen) return;
        // An explicit choice supersedes the tab the pane was showing, unless
        // it is the same file.
        if (_secondTab is not null &&
            (file is null || _secondTab.DocumentPath is not { } tabPath || !AppSettings.SamePath(file, tabPath)))
            _secondTab = null;
        // When ShowOther returns true, the ring comes off and focus and the announcement return to
        // the primary.
        if (_split.ShowOther(file, _path, AppSettings.SamePath))
        {
            SetSplitRing(false);
            _web.GrabFocus();
            RunScriptAsync("window.allelin.viewsync.announce(); 0");
        }
        UpdateSplitBadges();
        _host.Refresh();
        SyncActionStates();
        // Before pane 2 is ready, its role and document are sent by OnSecondPaneReady instead.
        if (!_split.SecondReady) return;
        // Tell pane 2 its role, then load its document.
        ExecOn(_web2, SplitScripts.SecondRole(_split.OtherFile != null, Edition.IsPro));
        LoadSecondPane();
    }

    // Route a viewer event: true drops it. fromSecond flags a pane-2 event.
    private bool SplitIntercept(JsonElement m, bool fromSecond)
    {
        // A message from a second view that is gone is dropped.
        if (fromSecond && _web2 is null) return true;
        // The primary's structure changes are noted even while the split is closed.
        if (!fromSecond) _split.NoteStructure(PageMessage.Type(m), PageMessage.Str(m, "reason"), PageMessage.Bool(m, "dirty"));
        if (!_split.IsOpen) return false;

        string type = PageMessage.Type(m);
        // After the primary reloads, its first page event means the document
        // may have changed under pane 2.
        if (!fromSecond)
        {
            // A primary reload is followed by a ready event and then a page event. The pair marks
            // pane 2 stale, and pane 2 is reloaded only when it shows this document.
            if (type == "ready") _awaitingPrimaryPage = true;
            else if (type == "page" && _awaitingPrimaryPage)
            {
                _awaitingPrimaryPage = false;
                _split.StructureStale = true;
                if (_split.OtherFile is null) ScheduleSecondReload();
            }
        }
        // shared is true only when pane 2 was last seeded from a path other than the primary's
        // current one.
        bool shared = _split.DocPath != null && _path != null && !AppSettings.SamePath(_split.DocPath, _path);
        var route = SplitMessages.Route(type, PageMessage.Str(m, "reason"), PageMessage.Bool(m, "dirty"), fromSecond, _split, shared);
        switch (route.Action)
        {
            case SplitAction.RelayMirror:
                RelayMirror(m, fromSecond);
                break;
            case SplitAction.RelayView:
                RelayView(m, fromSecond);
                break;
            case SplitAction.SecondReady:
                OnSecondPaneReady();
                break;
            case SplitAction.LogSecond:
                if (Program.Debug)
                    Console.Error.WriteLine($"[split] pane 2 {type}: {PageMessage.Str(m, "text")}{PageMessage.Str(m, "message")}");
                break;
            case SplitAction.SecondActed:
                // A click or tap inside pane 2.
                FocusSecondPane();
                break;
            case SplitAction.StructureChanged:
                // The document's page list changed (added / deleted / reordered).
                _split.StructureStale = true;
                if (_split.OtherFile is null)
                {
                    if (type == "pages")
                    {
                        // Hold pane 2 read-only until it reloads when the change
                        // renumbers its pages.
                        var change = PageOps.Parse(m);
                        // Only a change that renumbers pages puts pane 2 on hold. Any structure
                        // change still schedules a reload.
                        if (_split.BeginReloadHold(SplitMessages.Renumbers(change.Count, change.Order)))
                            if (_web2 is { } web) ExecOn(web, SplitScripts.SecondReadOnly(true));
                    }
                    ScheduleSecondReload();
                }
                break;
            case SplitAction.SavedClean:
                // A save leaves nothing stale.
                _split.StructureStale = false;
                break;
            case SplitAction.PrimaryOpenedAnotherFile:
                // The primary moved to another file.
                _split.FocusedSecond = false;
                SetSplitRing(false);
                _split.StructureStale = false;
                ScheduleSecondReload();
                break;
            case SplitAction.PrimaryActed:
                FocusPrimaryPane();
                break;
        }
        return route.Swallow;
    }
}
