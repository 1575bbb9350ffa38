/*
 * Runs batch operations over a folder of drawings opened as a set, keeps the set's file list in
 * the sidebar, and fills page thumbnails. Each set command checks CanRunSetOpAsync, asks for its
 * choices, builds one argument per file and passes a page script to RunSetOpAsync. RunSetOpAsync
 * saves pending edits, takes _setGate, routes progress through OnBatchProgress to a progress sheet
 * and waits for the page. The caller then passes the run to AfterSetRunAsync, which logs each
 * saved file's markup diff and reopens the open document if it changed. It then reports the
 * outcome and reloads the set list. Thumbnails share the _thumbnailsRequested flag:
 * RequestThumbnailsOnce sets it, OnThumbnail ignores images while it is clear, and ClearThumbnails
 * resets it.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gtk;

namespace Allelin;

internal sealed partial class MainWindow {
    /// <summary>A batch progress message goes to the running operation's sheet, or else
    /// updates the set list's loading count.</summary>
    private void OnBatchProgress(BatchProgressMessage progress) {
        // _setProgress is non-null only while RunSetOpAsync awaits its page call, so a running
        // operation's progress never touches the loading caption.
        if (_setProgress != null) {
            _setProgress.Update(progress);
            return;
        }
        // Only a set load that is under way, with a message carrying both Total and Done, moves
        // the count. Done is offset by _setLoadBase, so base 20 and done 5 store 25, while the
        // second item stays as it was.
        if (_setLoading is { } loading && progress.Total.HasValue && progress.Done is { } done) {
            _setLoading = (_setLoadBase + done, loading.Item2);
            if (_listScope == ListScope.Set)
                SetListCaption(SetText.LoadingCaption(_setLoadBase + done, loading.Item2));
        }
    }

    private async Task<bool> CanRunSetOpAsync() {
        // Refuses when there is no set folder, when the set is empty, while a batch is busy or its
        // sheet is up, or before the document has loaded.
        if (_setFolder == null || _setFiles.Count == 0 || _setBusy || _setProgress != null || !_loaded) return false;
        if (Edition.IsPro) return true;
        // Outside Pro the upgrade prompt is shown, and the result is false whatever the prompt
        // returns.
        await UpgradePrompt.ShowAsync(Window, "gated_command");
        return false;
    }

    /// <summary>
    /// Trailing separators are trimmed so that "/plans/A/" yields "A" rather than an empty name;
    /// _setFolder must be set.
    /// </summary>
    private string SetFolderName => System.IO.Path.GetFileName(_setFolder!.TrimEnd('/', '\\'));

    /// <summary>Runs a batch script over the given files in the renderer page, saving unsaved
    /// changes first. Returns null when that save fails or the window has closed; otherwise the
    /// per-file results, the batch's extra fields, the time taken and any error.</summary>
    private async Task<SetRun?> RunSetOpAsync(SetOp op, string body, IReadOnlyList<JsonObject> files,
        JsonObject? args = null) {
        // Saving happens before the gate is taken, so a failed save returns without anything to
        // release.
        if (_dirty && _loaded && !await SaveAsync(false)) return null;
        // One batch runs at a time.
        await _setGate.WaitAsync();
        // Busy is raised and the action states resynced so set commands disable while the batch
        // runs.
        _setBusy = true;
        SyncActionStates();
        try {
            // The window may have closed while this call waited on the gate; the outer finally
            // still releases it.
            if (_closed) return null;
            var stopwatch = Stopwatch.StartNew();
            // The script body refers to `files` and `args`; these two keys supply them, and a
            // missing args becomes an empty object.
            var full = new JsonObject {
                ["files"] = SetBatch.FilesArg(files),
                ["args"] = args ?? new JsonObject(),
            };
            var work = PageAsync(body, full, SetBatch.Timeout);
            // Cancelling from the sheet only asks the page's batch to stop; the run still ends
            // through the awaited call.
            var progress = new SetProgressSheet(op, files.Count, () => RunScriptAsync("window.allelin.batch.cancel(); 0"));
            _setProgress = progress;                 // batch progress reports here
            progress.Present(Window);
            PageCallResult result;
            // The finally block clears _setProgress and closes the sheet even if the await throws,
            // so later progress messages fall back to the loading count.
            try { result = await work; }
            finally { _setProgress = null; progress.Close(); }
            // A failure is carried in the run; the caller reports it.
            var extra = new JsonObject();
            // On success BatchResult.Parse fills the results and the extra object. On failure the
            // results are empty, extra stays the fresh empty object and the page's error is
            // carried. The elapsed time is truncated to whole milliseconds.
            return new(result.Ok ? BatchResult.Parse(result.Value, out extra) : [], extra,
                (int)stopwatch.ElapsedMilliseconds, result.Ok ? null : result.Error);
        } finally {
            _setBusy = false;
            _setGate.Release();
            // The gate is always released; only a closed window skips the action-state sync.
            if (!_closed) SyncActionStates();
        }
    }

    /// <summary>A set file's markups as the set last read them, before a run changes the file.</summary>
    private DocumentModel ReadBeforeImage(string path) => _setCache.Get(path)?.Model ?? DocumentModel.Empty;

    /// <summary>Logs each saved file's markup changes beside it, and reopens the open document
    /// when the run saved it.</summary>
    private async Task AfterSetRunAsync(SetRun run) {
        // Only results that saved and carry a non-empty key count; that key is used as the file
        // path from here on.
        var saved = run.Results.Where(r => r.Saved && r.Key.Length > 0).Select(r => r.Key).ToList();
        if (saved.Count == 0 || _closed) return;
        // Each saved file's markups before the run: the diff's left side.
        var before = saved.ToDictionary(p => p, ReadBeforeImage, SetPaths.Comparer);
        // Cached reads of the saved files are stale.
        foreach (string path in saved) _setCache.Forget(path);
        // One page call returns every key's entry as a single JSON string, in the order of saved,
        // so the entries pair with paths by position.
        var after = await PageAsync("return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))",
            new() { ["keys"] = new JsonArray(saved.Select(p => (JsonNode)p).ToArray()) });
        if (_closed) return;
        JsonArray? afterArray = null;
        if (after.Ok)
            try { afterArray = JsonNode.Parse(after.Value.ValueKind != JsonValueKind.String ? after.Value.GetRawText() : (after.Value.GetString() ?? "[]")) as JsonArray; }
            catch (JsonException) { }
        // Every log entry of this run shares one timestamp.
        var now = DateTimeOffset.UtcNow;
        // Stops at the shorter of the path list and the returned array.
        for (int i = 0; i < saved.Count && afterArray != null && i < afterArray.Count; i++) {
            string path = saved[i];
            var ops = SetSaveLog.Ops(before[path], afterArray[i], AppSettings.Author, now);
            // Each append runs off the UI thread. An I/O or access error affects only that file's
            // log and is printed only in debug mode.
            try { await Task.Run(() => SaveLog.Append(path, ops)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                if (Program.Debug) Console.Error.WriteLine($"[oplog] {SaveLog.LogPath(path)}: {e.Message}");
            }
        }
        if (_path != null && saved.Any(p => AppSettings.SamePath(p, _path))) {
            // The open file changed on disk: reopen it.
            RememberFileState();
            OpenDocument(_path, reopen: true);
        }
    }

    private async Task ShowSetReportAsync(string title, string body) {
        // Newlines are flattened so the debug report stays on one line; the log is written even
        // after the window closes.
        if (Program.Debug) Console.Error.WriteLine($"[set] {title}: {body.Replace("\n", " ")}");
        if (!_closed) await Dialogs.InfoAsync(Window, title, body);
    }

    /// <summary>
    /// Returns true only when it showed an error. A null run counts as no failure.
    /// </summary>
    private async Task<bool> ReportSetFailureAsync(SetOp op, SetRun? run) {
        string? error = run?.Error;
        if (error == null) return false;
        await ShowSetReportAsync(SetText.FailedTitle(op), error);
        return true;
    }

    private async Task ExportSetSummaryAsync() {
        if (!await CanRunSetOpAsync()) return;
        // The dialog opens in the set folder's parent directory, with a title and default name
        // derived from the set.
        string? target = await Dialogs.SaveFileAsync(Window, "Export Set Summary PDF…".TrimEnd('…'),
            System.IO.Path.GetDirectoryName(_setFolder!.TrimEnd('/', '\\')), SetText.SummaryName(_setFolder!),
            [Dialogs.PdfFilter()]);
        if (target == null || _closed) return;
        // .pdf is appended only when the chosen name lacks it and no file exists under that name.
        // A false answer from ReplaceAddedAsync or a closed window ends the export.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed) return;
        }
        // A target that is itself one of the set's files is refused, since the run reads every set
        // file.
        if (_setFiles.Any(f => AppSettings.SamePath(f.Path, target))) {
            await Dialogs.InfoAsync(Window, $"\"{System.IO.Path.GetFileName(target)}\" is a file of the set",
                "Choose another name for the summary.");
            return;
        }
        // The target is registered as a document URL for the run and unregistered once
        // RunSetOpAsync returns.
        string url = DocumentScheme.Register(target);
        DocumentScheme.SetExportTarget(url, target, false);
        // Every file is summarized without saving. If any file was cancelled, bytes is 0 and
        // nothing is finished; otherwise finishSummary writes to args.target under the set's name.
        // The results and bytes come back in one object, which BatchResult.Parse splits into
        // Results and Extra.
        var run = await RunSetOpAsync(SetOp.Summary, """
            window.allelin.batch.beginSummary();
            const results = JSON.parse(await window.allelin.batch.runAll(files, "summary", args, { save: "never" }));
            if (results.some(function (r) { return r.cancelled; })) return JSON.stringify({ results: results, bytes: 0 });
            const bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });
            return JSON.stringify({ results: results, bytes: bytes });
            """, _setFiles.Select(FileArg).ToList(), SetBatch.SummaryArgs(url, SetFolderName));
        DocumentScheme.Unregister(url);
        if (run == null || await ReportSetFailureAsync(SetOp.Summary, run)) return;
        // A missing or non-numeric bytes field reads as 0.
        long bytes = run.Extra["bytes"] is { } n && Styles.Number(n) is { } v ? (long)v : 0;
        var (title, text) = SetText.SummaryReport(run.Results, System.IO.Path.GetFileName(target), bytes, run.Ms);
        await ShowSetReportAsync(title, text);
    }

    private async Task ExportSetCsvAsync() {
        if (!await CanRunSetOpAsync()) return;
        // The markups list is shown first, because the CSV export follows the list's scope.
        if (!_listOn) ToggleMarkupsList();       // the CSV exports the list's scope
        await SetListScopeAsync(ListScope.Set);  // the first switch's confirmation may decline
        // Exports only if the scope really switched to the whole set.
        if (_listScope == ListScope.Set) await ExportCsvAsync();
    }

    private async Task SetStatusForSelectionAsync() {
        if (!await CanRunSetOpAsync()) return;
        // Selected list rows are grouped by file. Files with none are dropped, and total counts
        // across files, so 3 markups in A and 2 in B give 5 over 2 files.
        var byPath = SetRows.SelectionByFile(SelectedListRows(), OpenKey);
        var selection = byPath.Where(kv => kv.Value.Count > 0).ToList();
        int total = selection.Sum(kv => kv.Value.Count);
        if (total == 0) {
            await Dialogs.InfoAsync(Window, "Select markups first",
                "Select the markups in the Markups List. Choose Whole Set in its ⋯ menu to list every file's markups, then select across files (filter, or click a group's count).");
            return;
        }
        var choice = await AskChoicesAsync(SetText.StatusTitle(total, selection.Count),
            "Each file is changed and saved; the markups not selected and every other annotation stay exactly as they are.",
            "Set Status", [(SetText.Statuses.ToArray(), 1)]);
        if (choice == null || _closed) return;
        string status = SetText.Statuses[choice[0]];
        // Keeps the set's file order, matching each file to its selection with the set's path
        // comparer; each file argument carries only that file's selected markups.
        var filesArg = _setFiles.Where(f => selection.Any(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)))
            .Select(f => SetBatch.StatusFile(FileArg(f), selection.First(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)).Value))
            .ToList();
        // Only files with a change save (runAll's save:"changed").
        var run = await RunSetOpAsync(SetOp.Status, """
            return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })
            """, filesArg, SetBatch.StatusArgs(status));
        // A failed save or a closed window ends here, with no logging, report or reload.
        if (run == null) return;
        // Logging and any reopen come before the report dialog.
        await AfterSetRunAsync(run);
        if (!await ReportSetFailureAsync(SetOp.Status, run)) {
            var (title, body) = SetText.StatusReport(run.Results, status, run.Ms);
            await ShowSetReportAsync(title, body);
        }
        // The list reloads whether the run succeeded or failed.
        await ReloadSetListAsync();              // the changed files' markups
    }

    /// <summary>Applies the open file's schedule columns to the set's other files.</summary>
    private async Task ApplyColumnsToSetAsync() {
        // Nothing to apply when the open document has no schedule columns.
        if (!await CanRunSetOpAsync() || _model.Columns.Count == 0) return;
        // The open file is excluded; with no file open, every set file is a target.
        var others = _setFiles.Where(f => _path == null || !AppSettings.SamePath(f.Path, _path)).ToList();
        if (others.Count == 0) return;
        var names = _model.Columns.Select(c => c.Name).ToList();
        if (!await Dialogs.ConfirmAsync(Window, SetText.ColumnsTitle(names.Count, others.Count),
            SetText.ColumnsBody(names, DisplayName), "Apply"))
            return;
        var run = await RunSetOpAsync(SetOp.Columns, """
            return await window.allelin.batch.runAll(files, 'setColumns', args, { save: 'changed' })
            """, others.Select(FileArg).ToList(), SetBatch.ColumnsArgs(_model.Columns));
        if (run == null) return;
        await AfterSetRunAsync(run);
        if (!await ReportSetFailureAsync(SetOp.Columns, run)) {
            var (title, body) = SetText.ColumnsReport(run.Results, run.Ms);
            await ShowSetReportAsync(title, body);
        }
        await ReloadSetListAsync();
    }

    /// <summary>Compares the set's files with their counterparts in another folder, paired by
    /// name, clouding the changes in this set's files, which are saved.</summary>
    private async Task CompareSetAsync() {
        if (!await CanRunSetOpAsync()) return;
        // The picker starts in the set folder's parent directory.
        string? otherFolder = await Dialogs.SelectFolderAsync(Window,
            "Choose the folder with the other issue. Files are paired by name as Slip-Sheet Set does (revision suffixes ignored).",
            System.IO.Path.GetDirectoryName(_setFolder!.TrimEnd('/', '\\')));
        if (otherFolder == null || _closed) return;
        string folderName = System.IO.Path.GetFileName(otherFolder.TrimEnd('/', '\\'));
        var issueFiles = SheetSets.NewerIssues(otherFolder);
        // Newer issues in the chosen folder are paired with this set's files using the same path
        // equality as elsewhere.
        var pairs = SheetSets.Pair(_setFiles, issueFiles, AppSettings.SamePath);
        // With no pairs the dialog reports how many issue files were found, and nothing runs.
        if (pairs.Count == 0) {
            await Dialogs.InfoAsync(Window, "No matching files", SheetSets.NoMatchingFiles(issueFiles.Count, folderName));
            return;
        }
        var last = AppSettings.CompareOptions(PageTotal);
        var choice = await AskChoicesAsync(SetText.CompareTitle(folderName),
            "Each file is compared with its counterpart, sheet by sheet (paired by sheet number), and the changes are clouded on layer Compare in this set's files, which are saved.",
            "Compare",
            [(SetText.CompareNewer.Select(c => c.Title).ToArray(),
                Math.Max(0, SetText.CompareNewer.ToList().FindIndex(c => c.Key == last.Newer))),
             (CompareDocs.Sensitivities.Select(c => SetText.CompareSensitivity(c.Title)).ToArray(),
                last.SensitivityIndex)]);
        if (choice == null || _closed) return;
        // Each file argument holds the current file's URL and path, plus the counterpart's URL and
        // file name.
        var filesArg = pairs.Select(p => SetBatch.CompareFile(SetBatch.FileArg(DocUrl(p.Current), p.Current),
            DocUrl(p.Newer), System.IO.Path.GetFileName(p.Newer))).ToList();
        var run = await RunSetOpAsync(SetOp.Compare, """
            return await window.allelin.batch.runAll(files, 'compare', args, { save: 'changed' })
            """, filesArg, SetBatch.CompareArgs(SetText.CompareNewer[choice[0]].Key,
                CompareDocs.Sensitivities[choice[1]].Key));
        if (run == null) return;
        await AfterSetRunAsync(run);
        if (!await ReportSetFailureAsync(SetOp.Compare, run)) {
            // The report gets both the set size and the paired count, for example 40 files with 35
            // compared.
            var (title, body) = SetText.CompareReport(run.Results, folderName, _setFiles.Count, pairs.Count, run.Ms);
            await ShowSetReportAsync(title, body);
        }
        await ReloadSetListAsync();
    }

    /// <summary>One sheet with dropdowns in sequence: each choice's menu starts on the given
    /// index. Null only on cancel.</summary>
    private Task<int[]?> AskChoicesAsync(string heading, string body, string okText,
                                         IReadOnlyList<(string[] Items, int Current)> choices) {
        // Dropdowns stack vertically in the order of choices, and their indices are returned in
        // that same order.
        var box = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        var drops = new List<DropDown>();
        var sizes = SizeGroup.New(SizeGroupMode.Horizontal); // the dropdowns share one width
        foreach (var choice in choices) {
            var drop = DropDown.NewFromStrings(choice.Items);
            // The starting index is clamped into the item range, so a Current of 5 over three
            // items starts on the last one.
            drop.SetSelected((uint)Math.Clamp(choice.Current, 0, choice.Items.Length - 1));
            drop.SetHalign(Align.Start);
            // Each dropdown takes the heading as its accessible label.
            A11y.Label(drop, heading);
            sizes.AddWidget(drop);
            drops.Add(drop);
            box.Append(drop);
        }
        var sheet = new ReviewSheet(heading, body, okText, "Cancel", 60);
        // The widgets are built synchronously; the local function then awaits the sheet and maps
        // each dropdown's selection, or returns null when the sheet is cancelled.
        return finish();

        async Task<int[]?> finish() {
            bool ok = await sheet.PresentAsync(Window, box);
            return ok ? [.. drops.Select(d => (int)d.Selected)] : null;
        }
    }

    /// <summary>A sidebar thumbnail never decodes more than this, whatever the page size.</summary>
    private static int SidebarThumbWidth
        => ListThumbnails.Well(AppSettings.SheetsListThumbnails).Item1;

    /// <summary>
    /// The height comes from the same pair as SidebarThumbWidth.
    /// </summary>
    private static int SidebarThumbHeight
        => ListThumbnails.Well(AppSettings.SheetsListThumbnails).Item2;

    /// <summary>Requests the first page's thumbnail, then every page's, once per document.</summary>
    private void RequestThumbnailsOnce() {
        // Runs once per document, and only when thumbnails are on, the document has loaded and it
        // has pages; the flag is raised before the page calls.
        if (_thumbnailsRequested || !_hasThumbnails || !_loaded || _model.PageCount == 0) return;
        _thumbnailsRequested = true;
        // Page 0 is requested alone first; the full range that follows includes it again.
        Call($"requestThumbnails([0], {200})");
        Call(ThumbnailRequest(Enumerable.Range(0, _model.PageCount)));
    }

    /// <summary>A decoded thumbnail lands in its page's sidebar row and in its filmstrip card.</summary>
    private void OnThumbnail(SheetThumbnail thumb) {
        // Drops images that are missing, have a negative index, or arrive while the flag is clear,
        // such as late arrivals after ClearThumbnails.
        if (thumb.Image == null || !_thumbnailsRequested || thumb.Index < 0) return;
        GdkPixbuf.Pixbuf pixbuf;
        // An image that fails to decode is skipped without any message.
        try { pixbuf = ThumbnailTextures.Decode(thumb.Image); }
        catch (Exception e) when (e is GLib.GException or ArgumentException) { return; }
        // The sidebar copy is fitted to the thumbnail size at the window's scale factor and kept
        // by page index.
        var texture = ThumbnailTextures.Fit(pixbuf, SidebarThumbWidth, SidebarThumbHeight,
            Window.GetScaleFactor());
        _thumbnails[thumb.Index] = texture;
        // The sidebar row is painted only if it exists, while the filmstrip receives the unfitted
        // pixbuf.
        if (thumb.Index < _sheetRows.Count)
            _sheetRows[thumb.Index].Item1.SetPaintable(texture);
        _filmstrip.SetThumbnail(thumb.Index, pixbuf);
        if (thumb.Index == 0 && _path != null) {
            // The first page's thumbnail also goes to the recents card.
            var full = ThumbnailTextures.Png(thumb.Image, pixbuf);
            // A null PNG skips the recents card; otherwise it is stored with the decoded width.
            if (full != null) RecentsStore.Shared.StoreThumbnail(_path, pixbuf.GetWidth(), full);
        }
    }

    /// <summary>A new document repaints its sweep from blank.</summary>
    private void ClearThumbnails() {
        // Clearing the flag makes OnThumbnail ignore stragglers and lets RequestThumbnailsOnce run
        // again for the next document.
        _thumbnailsRequested = false;
        _thumbnails.Clear();
        foreach (var row in _sheetRows) row.Item1.SetPaintable(null);
        _filmstrip.ClearThumbnails();
        ClearOutline();
    }

    private Widget BuildSetPage() {
        _setList.SetSelectionMode(SelectionMode.None);
        // Row indices match _setFiles because FillSetList appends one row per file in order; the
        // open call is not awaited.
        _setList.OnRowActivated += (_, e) => {
            int row = e.Row.GetIndex();
            if (row >= 0 && row < _setFiles.Count) OpenSetFileAsync(_setFiles[row].Path);
        };
        var scroll = ScrolledWindow.New();
        scroll.SetChild(_setList);
        scroll.SetVexpand(true);
        return scroll;
    }

    private async Task OpenFolderAsSetAsync() {
        // The picker starts in the current set folder, else in the open file's directory, else
        // with no start folder.
        string? start = _setFolder
            ?? (_path != null ? System.IO.Path.GetDirectoryName(_path) : null);
        string? folder = await Dialogs.SelectFolderAsync(Window, "Open Folder as Set", start);
        if (folder != null) await OpenSetAsync(folder);
    }

    /// <summary>Opens a folder's drawings as a set and shows the set's first file.</summary>
    public async Task OpenSetAsync(string folder) {
        var files = SheetSets.ListFolder(folder);
        // An empty folder leaves the current set untouched.
        if (files.Count == 0) {
            await Dialogs.InfoAsync(Window, "No drawings in this folder",
                $"There are no PDF drawings in \"{System.IO.Path.GetFileName(folder.TrimEnd('/'))}\" or its subfolders.");
            return;
        }
        _setFolder = System.IO.Path.GetFullPath(folder);
        _setFiles = files;
        RecentsStore.Shared.NoteSet(_setFolder, files.Count);
        WelcomeWindow.DismissSoon();
        // Sidebar tab 2 is shown and selected for the set.
        _sidebarTabs[2].SetVisible(true);
        FillSetList();
        SetOpened();
        SelectSidebarTab(2);
        RevealSidebarForSearch();
        SyncActionStates();
        // The set's first file opens unless the open file is one of the set's.
        if (_path == null || !files.Any(f => AppSettings.SamePath(f.Path, _path)))
            await OpenSetFileAsync(files[0].Path);
    }

    /// <summary>The Sheets list in set mode: one row per file beside its markup count; the
    /// current file's row wears the accent.</summary>
    private void FillSetList() {
        // _setRows and _setCountLabels are parallel to _setFiles and are rebuilt with it.
        _setList.RemoveAll();
        _setRows.Clear();
        _setCountLabels.Clear();
        foreach (var file in _setFiles) {
            var row = Box.New(Orientation.Horizontal, 6);
            row.AddCssClass("rs-sheet-row");
            row.SetTooltipText(file.Path);
            var name = Label.New(file.Label);
            name.AddCssClass("rs-set-name");
            name.SetXalign(0);
            name.SetHexpand(true);
            name.SetEllipsize(Pango.EllipsizeMode.End);
            name.SetMaxWidthChars(1);
            var folderText = Label.New(file.Folder);
            folderText.AddCssClass("rs-dim");
            folderText.AddCssClass("rs-set-folder");
            // Ellipsizing at the start keeps the folder's last part visible, while the name is
            // ellipsized at its end.
            folderText.SetEllipsize(Pango.EllipsizeMode.Start);
            folderText.SetMaxWidthChars(12);
            // Counts start blank and are filled by ShowSetCounts.
            var count = Label.New("");
            count.AddCssClass("rs-dim");
            count.AddCssClass("rs-set-count");
            count.SetXalign(1);
            row.Append(name);
            row.Append(folderText);
            row.Append(count);
            _setList.Append(row);
            _setRows.Add(name);
            _setCountLabels.Add(count);
        }
        ShowCurrentSetFile();
        ShowSetCounts();
    }

    private void ShowCurrentSetFile() {
        // Bounded by both lists in case they differ in length.
        for (int i = 0; i < _setRows.Count && i < _setFiles.Count; i++) {
            if (_path != null && AppSettings.SamePath(_setFiles[i].Path, _path))
                _setRows[i].AddCssClass("rs-set-current");
            else
                _setRows[i].RemoveCssClass("rs-set-current");
        }
    }

    /// <summary>Opens one of the set's files in this window, saving unsaved work first; a file
    /// already open in another window is brought forward instead (one view per file).</summary>
    private async Task<bool> OpenSetFileAsync(string path) {
        // Returns false while a batch runs.
        if (_batch != null) return false;    // navigation would cancel the run
        // The file already shown counts as opened, with no reload.
        if (_path != null && AppSettings.SamePath(path, _path)) return true;
        var other = _app.Windows.FirstOrDefault(w => w != this
            && w.DocumentPath is { } p && AppSettings.SamePath(p, path));
        // Another window holding the file is brought forward, and this window reports false.
        if (other != null) { other.Present(); return false; }
        if (!await SaveBeforeSwitchingAsync()) return false;
        RememberFileState();
        // Opening happens only after a successful save, with the current file's state remembered
        // first.
        OpenDocument(path, here: true);
        return true;
    }

    private async Task<bool> SaveBeforeSwitchingAsync() {
        // A clean or not yet loaded document needs no save.
        if (!_dirty || !_loaded) return true;
        // A save counts only if it succeeds and leaves the document clean; when saving isn't
        // allowed, the user is asked instead.
        if (Allowed(Command.Save)) return await SaveAsync(false) && !_dirty;
        return await ConfirmSaveChangesAsync();
    }
}
