namespace Allelin;

partial class MainForm
{
  // region Split View (1.1.0)

  /// <summary>Checks match the live state: the active orientation checks, the others clear, Off
  /// checks only when no pane is open, and the switching items follow the open state.</summary>
  void UpdateSplitCommands()
  {
    if (_splitToggleItem is null) return;
    bool ok = _ready && _docId is not null && HasPageFunction("setViewSync");
    bool open = _split.IsOpen;
    string tip = ok ? "" : "Needs the drawing view's setViewSync(), which this version doesn't have yet.";
    _splitVerticalItem.Checked = open && _split.Orientation == SplitOrientation.Vertical;
    _splitHorizontalItem.Checked = open && _split.Orientation == SplitOrientation.Horizontal;
    _splitOffItem.Checked = !open;
    _splitToggleItem.Text = SplitText.ToggleTitle(open, SplitSetting.Orientation(AppSettings.SplitView));
    foreach (var item in new[] { _splitVerticalItem, _splitHorizontalItem, _splitToggleItem, _splitOpenOtherItem })
    { item.Enabled = ok; item.ToolTipText = tip; }
    _splitOffItem.Enabled = open;
    _splitSyncItem.Enabled = _splitSheetsItem.Enabled = open;
    _splitSyncItem.Checked = open && _split.Sync;
    _splitSheetsItem.Checked = open && _split.SyncSheets;
    foreach (var item in _splitNudgeItems) item.Enabled = open;
    _splitResetItem.Enabled = open && _split.HasOffset;
    _splitShowSameItem.Enabled = open && _split.OtherFile is not null;
    UpdateSplitBand();
  }

  /// <summary>The toolbar's Split buttons and offset display show the state too; sizes and
  /// overflow are re-fitted so a lit button isn't clipped.</summary>
  void UpdateSplitBand()
  {
    if (_splitSyncButton is null) return;
    bool open = _split.IsOpen;
    _splitSyncButton.Visible = _splitSheetsButton.Visible = open;
    _splitSyncButton.On = open && _split.Sync;
    _splitSheetsButton.On = open && _split.SyncSheets;
    string off = open ? SplitText.Offset(_split.OffsetX, _split.OffsetY) : "";
    _splitOffsetButton.Visible = off.Length > 0;
    _splitOffsetButton.Text = off;
    _splitOffsetButton.ForeColor = Chrome.BarForeground;
    if (_bandStrongFont is not null) _splitOffsetButton.Font = _bandStrongFont;
    BandLayout();
  }

  void ToggleSplit()
  {
    if (_split.IsOpen) { CloseSplit(); return; }
    OpenSplit(SplitSetting.Orientation(AppSettings.SplitView));
  }

  async void OpenSplit(SplitOrientation orientation, string? otherFile = null)
  {
    AppSettings.SplitView = SplitSetting.Key(orientation);
    // Already open: change the layout and, when asked, swap the other drawing.
    if (_split.IsOpen)
    {
      _split.Open(orientation);
      _splitHost.Orientation = orientation;
      UpdateSplitCommands();
      if (otherFile is not null) ShowInSecondPane(otherFile);
      return;
    }
    if (!_ready || _path is null || FirstCore is null || !HasPageFunction("setViewSync"))
    { System.Media.SystemSounds.Beep.Play(); return; }
    _split.Open(orientation, otherFile);
    _awaitingPrimaryPage = false;
    SetMinimum(() => _docSplit.Panel1MinSize = LogicalToDeviceUnits(SplitGeometry.MinimumExtent(7, 160)));
    var web2 = new Microsoft.Web.WebView2.WinForms.WebView2
    { DefaultBackgroundColor = System.Drawing.Color.FromArgb(90, 94, 99), AccessibleName = "Drawing, second pane" };
    _web2 = web2;
    // Into the layout first so a second that's slow to create gets the real extent for its
    // fit; the split's position is the user's and stays put while this happens.
    _splitHost.Begin(web2, orientation, AppSettings.SplitRatio);
    web2.KeyDown += OnWebViewKeyDown;
    // Entering the pane moves the focus to it; GotFocus backs it up.
    web2.Enter += (_, _) => SplitFocusChanged(second: true);
    web2.GotFocus += (_, _) => SplitFocusChanged(second: true);
    A11y.Name(web2, "Drawing, second pane", "The second drawing of Split View", AccessibleRole.Client);
    // The timer is reused across openings; removing before adding keeps a single Tick handler
    // however often split opens.
    _splitFocusTimer ??= new System.Windows.Forms.Timer { Interval = 150 };
    _splitFocusTimer.Tick -= OnSplitFocusTick;
    _splitFocusTimer.Tick += OnSplitFocusTick;
    _splitFocusTimer.Start();
    _webView.Focus();
    UpdateSplitCommands();
    try
    {
      await web2.EnsureCoreWebView2Async(FirstCore.Environment);
      // EnsureCoreWebView2Async yields to the message loop; the split may have closed, reopened
      // with a new view, or the form gone, so only the view that started this wait may configure
      // and navigate.
      if (IsDisposed || !ReferenceEquals(_web2, web2) || !_split.IsOpen) return;
      ConfigureSecondView(web2.CoreWebView2);
      web2.CoreWebView2.Navigate("https://allelin-res.local/viewer.html");
    }
    catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                               or InvalidOperationException
                               or Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException)
    { if (ReferenceEquals(_web2, web2)) CloseSplit(); }
  }

  /// <summary>The second view's settings and handlers: script dialogs, accelerators, menus,
  /// zoom, autofill and dev tools off, the shared navigation, window and message handlers, and
  /// the resource and document hosts answered by its own handler.</summary>
  void ConfigureSecondView(Microsoft.Web.WebView2.Core.CoreWebView2 core)
  {
    var s = core.Settings;
    s.AreDefaultScriptDialogsEnabled = false;
    s.IsStatusBarEnabled = false;
    s.AreBrowserAcceleratorKeysEnabled = false;
    s.AreDefaultContextMenusEnabled = false;
    s.IsZoomControlEnabled = false;
    s.IsPinchZoomEnabled = false;
    s.IsSwipeNavigationEnabled = false;
    s.IsGeneralAutofillEnabled = false;
    s.IsPasswordAutosaveEnabled = false;
    s.AreDevToolsEnabled = false;
    core.NavigationStarting += OnNavigationStarting;
    core.NewWindowRequested += OnNewWindowRequested;
    core.ProcessFailed += OnSecondProcessFailed;
    core.NavigationCompleted += (_, _) => ApplyShades();
    AddFilter(core, "https://allelin-res.local/*");
    AddFilter(core, "https://allelin-doc.local/*");
    core.WebResourceRequested += OnSecondWebResourceRequested;
    core.WebMessageReceived += OnWebMessageReceived;
    core.AddScriptToExecuteOnDocumentCreatedAsync(ShellScripts.DocumentCreated(Tools.PageKeyMap()));
  }

  /// <summary>Both roles off, the offset cleared, and the strip emptied.</summary>
  void CloseSplit()
  {
    if (!_split.IsOpen) return;
    bool focus = _split.FocusedSecond;
    var web2 = _web2;
    // Cleared before the view is disposed so any message already queued from it fails the identity
    // check and is dropped rather than relayed.
    _web2 = null;   // WebMessageReceived checks identity, so late messages don't relay
    _secondReloadTimer?.Stop();
    _splitFocusTimer?.Stop();
    // Bumping the load counter makes any LoadSecondPane still waiting on an await see itself as
    // stale and stop before touching the next pane.
    _secondLoad++;
    // The panel comes down first so the drawing returns to its full width.
    _splitHost.End();
    if (web2 is not null) DisposeSecondView(web2);
    _split.Reset();
    _splitDocs.Clear();
    SetMinimum(() => _docSplit.Panel1MinSize = LogicalToDeviceUnits(320));
    ExecOn(FirstCore,
      "window.allelin.viewsync.setRole({ \"pane\": 1, \"role\": \"primary\", \"mirror\": false }); " +
      "window.allelin.setViewSync({ \"on\": false }); 0");
    _webView.Focus();
    if (focus) ExecOn(FirstCore, "window.allelin.viewsync.announce(); 0");
    UpdateSplitCommands();
    ApplyShades();
  }

  void DisposeSecondView(Microsoft.Web.WebView2.WinForms.WebView2 web2)
  {
    try
    {
      var core = web2.CoreWebView2;
      if (core is not null)
      {
        core.WebMessageReceived -= OnWebMessageReceived;
        core.WebResourceRequested -= OnSecondWebResourceRequested;
        core.ProcessFailed -= OnSecondProcessFailed;
        core.NavigationStarting -= OnNavigationStarting;
        core.NewWindowRequested -= OnNewWindowRequested;
        // Handlers are detached and the view stopped before Dispose, so nothing raised during
        // teardown reaches the form.
        core.Stop();   // no document opens after this, and no messages land
      }
    }
    catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException) { }
    web2.Dispose();
  }

  /// <summary>OnFormClosed: nothing of the second view outlives the window.</summary>
  void TearDownSplit()
  {
    _secondReloadTimer?.Dispose(); _secondReloadTimer = null;
    _splitFocusTimer?.Dispose(); _splitFocusTimer = null;
    if (_web2 is { } web) { _web2 = null; DisposeSecondView(web); }
  }

  /// <summary>A second view whose renderer died or hung puts back what was lost and reloads.</summary>
  void OnSecondProcessFailed(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedEventArgs e)
  {
    if (e.ProcessFailedKind
          is not (Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessExited
                  or Microsoft.Web.WebView2.Core.CoreWebView2ProcessFailedKind.RenderProcessUnresponsive))
      return;
    // Both flags drop before the reload so relayed mirror ops queue in the book instead of going
    // to a viewer that has lost its copy.
    _split.SecondReady = false;       // it rebuilds its viewer as "Not active"
    _split.Seeded = false;            // the copy is gone with the process
    // Deferred to the message loop rather than reloaded inside the failure event; if the reload
    // throws, the pane is closed instead of left dead.
    BeginInvoke(() =>
    {
      try { SecondCore?.Reload(); }
      catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidOperationException)
      { CloseSplit(); }
    });
  }

  // Document and resource requests of the second pane, answered from its own registered documents.
  void OnSecondWebResourceRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequestedEventArgs e)
  {
    if (sender is not Microsoft.Web.WebView2.Core.CoreWebView2 core) return;
    var env = core.Environment;
    if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return;
    string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
    if (uri.Host.Equals(DocumentHost, StringComparison.OrdinalIgnoreCase))
    { e.Response = ServeSecondDocument(env, path, e.Request); return; }
    if (!uri.Host.Equals(ResourceHost, StringComparison.OrdinalIgnoreCase)) return;
    if (path.StartsWith(SameOriginDocuments, StringComparison.Ordinal))
      e.Response = ServeSecondDocument(env, path[SameOriginDocuments.Length..], e.Request);
    else
      e.Response = ServeResource(env, path);
  }

  Microsoft.Web.WebView2.Core.CoreWebView2WebResourceResponse ServeSecondDocument(
    Microsoft.Web.WebView2.Core.CoreWebView2Environment env, string id,
    Microsoft.Web.WebView2.Core.CoreWebView2WebResourceRequest request)
  {
    id = id.Trim('/');
    switch (SplitDocuments.StatusFor(request.Method))
    {
      // Preflight and write methods are answered here before any lookup, so a PUT from this pane
      // is refused with 403 and never touches the file.
      case 204: return env.CreateWebResourceResponse(null, 204, "No Content",
        "Access-Control-Allow-Origin: *\r\nAccess-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges\r\n" +
        "Access-Control-Allow-Methods: GET, HEAD, PUT, OPTIONS\r\nAccess-Control-Allow-Headers: Range, Content-Type\r\n" +
        "Access-Control-Max-Age: 600");
      case 403: return env.CreateWebResourceResponse(
        new MemoryStream(System.Text.Encoding.UTF8.GetBytes("The second pane of Split View never writes the file; save from the first pane.")),
        403, "Forbidden",
        "Content-Type: text/plain; charset=utf-8\r\nAccess-Control-Allow-Origin: *\r\n" +
        "Access-Control-Expose-Headers: Content-Range, Content-Length, Accept-Ranges");
    }
    // Only handles registered by this pane resolve, so the second pane can't reach an arbitrary
    // path by naming it in the URL.
    if (_splitDocs.Resolve(id) is not { } resolved) return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
    var (file, bytes) = resolved;
    long length;
    // A registered byte array gives its length directly; a file's length can fail if it vanished
    // or is locked, and -1 turns that into 404.
    try { length = bytes?.Length ?? new FileInfo(file).Length; }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { length = -1; }
    if (length < 0 || (bytes is null && !File.Exists(file)))
      return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
    bool partial = ByteRange.TryParse(
      request.Headers.Contains("Range") ? request.Headers.GetHeader("Range") : "",
      length, out long first, out long last, out bool ok);
    if (!ok)
      return env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable",
        Cors + $"\r\nContent-Range: bytes */{length}");
    // For a zero-length file last is below first, so the count is clamped to 0 rather than going
    // negative in Content-Length.
    long sent = Math.Max(0, last - first + 1);
    string headers = $"Content-Type: application/pdf\r\nContent-Length: {sent}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store\r\n{Cors}";
    if (partial) headers += $"\r\nContent-Range: bytes {first}-{last}/{length}";
    // HEAD gets the same headers with no body; in-memory bytes are sliced with int casts, which
    // holds only while the snapshot fits in an array.
    Stream? body = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? null
      : bytes is null ? new FileSegmentStream(file, first, sent) : new MemoryStream(bytes, (int)first, (int)sent, false);
    return env.CreateWebResourceResponse(body, partial ? 206 : 200, partial ? "Partial Content" : "OK", headers);
  }

  string SecondDocumentUrl(string id) => DocumentBase + id;

  // Runs a script in the given view; null when the view is gone or the script couldn't run.
  async Task<string?> ExecOn(Microsoft.Web.WebView2.Core.CoreWebView2? core, string script)
  {
    if (core is null || IsDisposed) return null;
    try { return await core.ExecuteScriptAsync(script); }
    catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
    { return null; }
  }

  /// <summary>Sends a toolbar or bridge script to the second drawing when it belongs there; false
  /// means it also runs on the one on screen as usual.</summary>
  bool RouteToSecond(string script)
  {
    if (!_split.IsOpen) return false;
    var r = SplitRouting.Deliver(script, _split);
    if (r.Second) ExecOn(SecondCore, script);
    return !r.Primary;
  }

  /// <summary>PageAsyncOn is the page call against a chosen view.</summary>
  async Task<PageCallResult> PageAsyncOn(Microsoft.Web.WebView2.Core.CoreWebView2? core, string body,
    System.Text.Json.Nodes.JsonObject? args = null, TimeSpan? timeout = null)
  {
    if (core is null) return PageCallResult.Failed("The drawing view isn't available.");
    var (id, answer) = _pageCalls.Begin();
    // A script that couldn't even run fails the call at once rather than waiting out the timeout.
    if (await ExecOn(core, SyncScripts.Async(id, body, args ?? new System.Text.Json.Nodes.JsonObject(), "window.chrome.webview.postMessage")) is null)
      _pageCalls.Fail(id, "The drawing view isn't available.");
    // Fail is assumed to complete the answer task, so the final await returns promptly after a
    // timeout instead of hanging.
    if (await Task.WhenAny(answer, Task.Delay(timeout ?? PageCallTimeout)) != answer) _pageCalls.Fail(id, "The drawing view didn't answer.");
    return await answer;
  }

  /// <summary>The second view reports ready: it gets its role and the app's settings, then its
  /// document.</summary>
  void OnSecondPaneReady()
  {
    if (!_split.IsOpen) return;
    _split.SecondReady = true;
    bool other = _split.OtherFile is not null;
    ExecOn(SecondCore, SplitScripts.SecondReady(other, Edition.IsPro, AppSettings.Author, AppSettings.Snap,
      AppSettings.SnapSources, AppSettings.InvertDrawing, Js.Arg(AppSettings.DefaultScaleValue.ToJson()),
      AppSettings.VolumeDepth, AppSettings.VolumeDepthUnit, AppSettings.ShowCollaborators,
      Standards.PageCall()));
    LoadSecondPane();
  }

  /// <summary>Loads the file into the second pane. Another file: it's read as it sits. The first
  /// pane's file with changed structure or unsaved recovered changes: its snapshot is handed
  /// across. Otherwise the first pane's file as it sits.</summary>
  async void LoadSecondPane()
  {
    if (!_split.IsOpen || !_split.SecondReady || _path is null || SecondCore is not { } core2) return;
    // Each load takes a fresh token; any await that finds a newer token, another view or a closed
    // split abandons its result.
    int token = ++_secondLoad;
    var pane2 = _web2;
    string docPath = _path;
    _split.BeginLoad();
    // A pane that already holds this file stays on its own page; otherwise it starts where the
    // first pane is.
    int? keepPage = _split.DocPath is { } held && AppSettings.SamePath(held, docPath)
      ? null : _pageIndex;
    string handle;
    string filename;
    if (_split.OtherFile is { } other)
    {
      // The displayed name, by its bare filename, so no parent directory reaches the title bar.
      handle = _splitDocs.RegisterFile(other);
      filename = Path.GetFileName(other);
    }
    else if (_split.StructureStale || (_recoveredOpen && _dirty))
    {
      // The first pane's drawing differs from its file: carry it across as a session snapshot.
      // If the snapshot fails, the second pane keeps its own copy.
      var end = await PageAsyncOn(FirstCore, "return await window.allelin.viewsync.snapshot()",
        new System.Text.Json.Nodes.JsonObject(), TimeSpan.FromMinutes(5));
      // The snapshot may take up to five minutes, long enough for the split to close or another
      // load to start.
      if (Stale()) return;   // a newer load began at an await above
      byte[] data;
      try { data = end.Ok && end.Value.ValueKind == System.Text.Json.JsonValueKind.String
          ? Convert.FromBase64String(end.Value.GetString()!) : []; }
      catch (FormatException) { data = []; }
      // An empty or undecodable snapshot leaves the second pane on whatever it already shows
      // instead of opening an empty document.
      if (data.Length == 0) return;
      handle = _splitDocs.RegisterBytes(data);
      filename = Path.GetFileName(docPath);
    }
    else
    {
      handle = _splitDocs.RegisterFile(docPath);
      filename = Path.GetFileName(docPath);
    }
    var open = await PageAsyncOn(core2,
      "window.allelin.setDocumentName(name); const before = window.allelin.state.pageIndex; await window.allelin.open(url); return before",
      SplitScripts.OpenArgs(SecondDocumentUrl(handle), filename));
    if (Stale()) return;
    if (!open.Ok) return;   // open() puts the reason in the second view's status
    // The page comes from the first pane, or else the page the viewer was on before open(); a
    // non-numeric answer falls back to page 0.
    int page = keepPage ?? (open.Value.ValueKind == System.Text.Json.JsonValueKind.Number && open.Value.TryGetInt32(out int pv) ? pv : 0);
    // Only with the first pane's own file: the second view is seeded from the first pane's data.
    if (_split.OtherFile is null)
    {
      var dump = await PageAsyncOn(FirstCore,
        "window.allelin.viewsync.setRole({ pane: 1, role: 'primary', mirror: true }); return window.allelin.viewsync.seedData()");
      if (Stale()) return;
      if (!dump.Ok || dump.Value.ValueKind != System.Text.Json.JsonValueKind.String) return;
      string data = dump.Value.GetString()!;
      // data may hold megabytes (JPEGs).
      var seeded = await PageAsyncOn(core2, "return window.allelin.viewsync.seed(data)",
        SplitScripts.SeedArgs(data), TimeSpan.FromMinutes(5));
      if (Stale()) return;   // a newer load won while this seed ran — nothing here lands now
      if (!seeded.Ok) return;   // the view refused the seed: its status says it's on its own copy
      // Ops already in the seed are marked covered so the drain in FinishSecondLoad doesn't apply
      // them twice.
      if (SplitScripts.SeedCoverage(data) is { } coverage)
        _split.Book.Covered(coverage.Item1, coverage.Item2);
      _split.DocPath = docPath;   // this pane now holds this file
    }
    FinishSecondLoad(core2, page);

    bool Stale() => _secondLoad != token || !ReferenceEquals(_web2, pane2) || !_split.IsOpen;
  }

  /// <summary>Seeded and released: replay what this view missed while the dump was out, then
  /// put it on its page.</summary>
  void FinishSecondLoad(Microsoft.Web.WebView2.Core.CoreWebView2 core2, int page)
  {
    _split.Seeded = true;
    // The read-only mode set during a renumbering hold is lifted only when this load ends the
    // hold; another file or a non-Pro edition keeps it read-only.
    if (_split.EndReloadHold()) ExecOn(core2, SplitScripts.SecondReadOnly(_split.OtherFile is not null || !Edition.IsPro));
    // Replay comes after Seeded is set and before the page jump, so queued edits land on the
    // seeded copy before it is shown.
    foreach (string script in _split.Book.Drain()) ExecOn(core2, script);
    ExecOn(core2, SplitScripts.GoTo(page));
    ApplySplitSync();
    if (_split.FocusedSecond) ExecOn(core2, "window.allelin.viewsync.announce(); 0");
  }

  /// <summary>A change on the first pane that the second pane's copy is from before: the second
  /// pane reloads once the edits have landed (400 ms).</summary>
  void ScheduleSecondReload()
  {
    if (!_split.IsOpen) return;
    // Restarting the timer on every call debounces a burst of changes into one reload 400 ms after
    // the last one.
    _secondReloadTimer ??= new System.Windows.Forms.Timer { Interval = 400 };
    // Detach then attach keeps exactly one handler on the reused timer.
    _secondReloadTimer.Tick -= OnSecondReloadTick;
    _secondReloadTimer.Tick += OnSecondReloadTick;
    _secondReloadTimer.Stop();
    _secondReloadTimer.Start();
  }

  void OnSecondReloadTick(object? sender, EventArgs e)
  {
    _secondReloadTimer?.Stop();
    LoadSecondPane();
  }

  /// <summary>"Open in Second Pane...": the open dialog; opens split first when it isn't, then
  /// loads the file in the second pane.</summary>
  void ChooseFileForSecondPane()
  {
    if (!_ready || _path is null) return;
    using var dialog = Program.MakeOpenDialog();
    dialog.Title = "Open in Second Pane";
    dialog.Multiselect = false;
    // The drawing's own folder, not the last file any pane opened — that's already loaded here.
    string? folder = Path.GetDirectoryName(_path);
    if (folder is { Length: > 0 } && Directory.Exists(folder)) dialog.InitialDirectory = folder;
    if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileName.Length == 0) return;
    if (_split.IsOpen) ShowInSecondPane(dialog.FileName);
    else OpenSplit(SplitSetting.Orientation(AppSettings.SplitView), dialog.FileName);
  }

  void ShowInSecondPane(string file)
  {
    if (!_split.IsOpen) return;
    if (_split.ShowOther(file, _path, AppSettings.SamePath))
    { _splitHost.FocusedSecond = false; _webView.Focus(); ExecOn(FirstCore, "window.allelin.viewsync.announce(); 0"); }
    UpdateSplitCommands();
    if (!_split.SecondReady) return;
    ExecOn(SecondCore, SplitScripts.SecondRole(_split.OtherFile is not null, Edition.IsPro));
    LoadSecondPane();
  }

  /// <summary>The relay: mirror ops out of either view, view messages out of the other view
  /// while sync is on; everything else where it belongs.</summary>
  bool SplitIntercept(object sender, System.Text.Json.JsonElement m)
  {
    var core = SecondCore;
    bool fromSecond = core is not null && ReferenceEquals(sender, core);
    // Messages from a view that is neither current pane are swallowed, so a disposed or replaced
    // view can't drive either drawing.
    if (!fromSecond && !ReferenceEquals(sender, FirstCore)) return true;   // stale view
    if (!_split.IsOpen) return false;

    string type = PageMessage.Type(m);
    // After the first pane reports ready, its first page message marks the structure as changed.
    if (!fromSecond && type == "ready") _awaitingPrimaryPage = true;
    else if (!fromSecond && type == "page" && _awaitingPrimaryPage)
    { _awaitingPrimaryPage = false; _split.StructureStale = true; if (_split.OtherFile is null) ScheduleSecondReload(); }

    // Pairing is on only when the second pane holds a different path from the first.
    bool pairOn = _split.DocPath is { } held && _path is not null
      && !AppSettings.SamePath(held, _path);
    var route = SplitMessages.Route(type, PageMessage.Str(m, "reason"),
      PageMessage.Bool(m, "dirty"), fromSecond, _split, pairOn);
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
      case SplitAction.SecondActed:
        FocusSecondPane();
        break;
      case SplitAction.StructureChanged:
        _split.StructureStale = true;
        // The drawing behind the second pane is changing while it still shows the file: reload
        // it from the now-current bytes.
        if (_split.OtherFile is null)
        {
          if (type == "pages")
          {
            var pages = PageOps.Parse(m);
            // A renumbering of pages holds the second pane read-only until the reload lands, so no
            // edit is made against page numbers about to change.
            if (_split.BeginReloadHold(SplitMessages.Renumbers(pages.Count, pages.Order))
                && SecondCore is { } held2)
              ExecOn(held2, SplitScripts.SecondReadOnly(true));
          }
          ScheduleSecondReload();
        }
        break;
      case SplitAction.SavedClean:
        _split.StructureStale = false;
        break;
      case SplitAction.PrimaryOpenedAnotherFile:
        // The first pane opened another file: the focus goes back to it and the second pane follows.
        _split.FocusedSecond = false;
        _splitHost.FocusedSecond = false;
        _split.StructureStale = false;
        ScheduleSecondReload();
        break;
      case SplitAction.PrimaryActed:
        FocusPrimaryPane();
        break;
    }
    return route.Swallow;
  }

  void RelayMirror(System.Text.Json.JsonElement m, bool fromSecond)
  {
    if (_split.OtherFile is not null || SecondCore is not { } core) return;
    // Held while the first real file is loading into the second view: that document only
    // becomes what it renders once the replacement lands, so what reaches it between now and
    // then would be the previous file's.
    if (_split.DropsSecondBatch(fromSecond)) return;
    int from = PageMessage.Int(m, "from");
    long seq = PageMessage.Int(m, "seq");
    // Acceptance by sender and sequence number drops duplicates, so an op replayed after seeding
    // doesn't apply twice.
    if (!_split.Book.Accept(from, seq)) return;   // applied or done once already
    var ops = m.TryGetProperty("ops", out var o) && o.ValueKind == System.Text.Json.JsonValueKind.Array ? o : default;
    string payload = ops.ValueKind == System.Text.Json.JsonValueKind.Array ? ops.GetRawText() : "[]";
    string? meta = m.TryGetProperty("meta", out var mm) && mm.ValueKind == System.Text.Json.JsonValueKind.Object ? mm.GetRawText() : null;
    if (ops.ValueKind == System.Text.Json.JsonValueKind.Array) _split.Mirrored += ops.GetArrayLength();
    long? ly = m.TryGetProperty("layout", out var lyv) && lyv.ValueKind == System.Text.Json.JsonValueKind.Number && lyv.TryGetInt64(out long layoutValue) ? layoutValue : null;
    // Ops from the second pane are renumbered through the book so the first pane sees them under
    // its own relay numbering.
    string script = SplitScripts.Receive(payload, fromSecond ? _split.Book.RelayFrom(from) : from, seq, meta, ly);
    if (fromSecond) ExecOn(FirstCore, script);   // always applied, a full replace included
    else if (_split.Seeded) ExecOn(core, script);
    else _split.Book.Enqueue(from, seq, script); // flushed once the snapshot lands
  }
}
