using Gdk;
using Gio;
using GLib;
using Gtk;
using System.Text;
using Adw;
using Cairo;
using GObject;
using System.Text.Json;
using JavaScriptCore;
using System.Text.Json.Nodes;
using WebKit;
using Pango;
using Task = System.Threading.Tasks.Task;
using Array = System.Array;

namespace Allelin;

sealed partial class MainWindow
{
    private int _setLoadBase;
    private (int done, int loaded)? _setLoading;
    private ListScope _listScope;
    private Gio.SimpleAction _scopeAction;
    private (string Path, System.Action Run)? _afterOpen;
    private string? _setOpsFolder;

    // Sequence-set scope in the Markups sidebar. Per window.
    enum ListScope { File, Set }

    // A report finding: open its sheet behind the set dialog. A finding of
    // the file shown is one page call.
    async Task ShowFindingAsync(CheckFinding f)
    {
        if (_closed || !_loaded) return;
        // With no set, no file key, or a finding of the file already shown, the page shows it
        // directly.
        if (!SetCheckIsSet || f.FileKey.Length == 0
            || (_path != null && AppSettings.SamePath(f.FileKey, _path)))
        {
            await PageAsync("return await window.allelin.setCheck.show(f);",
                            SetCheck.ShowArgs(f));
            return;
        }
        // The finding's file must be a set member. The listed form of its path is what gets
        // opened, and a finding of a non-member does nothing.
        var path = _setFiles.FirstOrDefault(s =>
            AppSettings.SamePath(s.Path, f.FileKey))?.Path;
        if (path == null) return;
        // The file opens behind the dialog; the finding's sheet goes up then.
        var args = SetCheck.ShowArgs(f);
        // The jump is parked before the open so the load can run it. It is cleared on a failed
        // open so a later load doesn't pick it up.
        _afterOpen = (path, () => PageAsync(
            "return await window.allelin.setCheck.show(f);", args));
        if (!await OpenSetFileAsync(path)) _afterOpen = null;
    }

    async Task IgnoreFindingsAsync(IReadOnlyList<CheckFinding> findings, bool on)
    {
        // An empty list, or a closed window, does nothing. With no set folder and no loaded page,
        // neither branch runs.
        if (findings.Count == 0 || _closed) return;
        var keys = findings.Select(f => f.Key).ToList();
        // In a set the ignored list lives with the set; folderless, the
        // page keeps it.
        if (SetCheckIsSet && _setFolder != null)
            SetCheck.WriteSetIgnored(_setFolder,
                SetCheck.Toggled(SetCheck.SetIgnored(_setFolder), keys, on));
        else if (_loaded)
            await PageAsync("return window.allelin.setCheck.setIgnored(keys, on);",
                            SetCheck.IgnoreArgs(keys, on));
    }

    // One report, written as a file: the page builds it, the host has the
    // save path.
    async Task ExportSetCheckAsync(string format, CheckReport report)
    {
        if (_closed || !_loaded || _docUrl == null) return;
        var filter = format switch
        {
            "pdf" => Dialogs.PdfFilter(),
            "xlsx" => Dialogs.Filter("Excel workbooks", "*.xlsx"),
            _ => Dialogs.Filter("CSV files", "*.csv"),
        };
        var dir = SetCheckIsSet && _setFolder != null
            ? IssuedFolder.StartFolder(_setFolder)
            : _path != null ? System.IO.Path.GetDirectoryName(_path) : null;
        var target = await Dialogs.SaveFileAsync(Window, "Export the set check",
            dir, SetCheck.ExportFileName(
                SetCheckIsSet ? _setFolder : null, _path, format), filter);
        // This runs before the null check, so a cancelled dialog passes through it too.
        if (SetCheckIsSet && _setFolder != null)
            IssuedFolder.AfterSave(_setFolder, target);
        // The dialog awaited. The window may have closed or lost its document since the first
        // check.
        if (target == null || _closed || _docUrl == null) return;
        // The format's extension is added only when it is missing and no file exists under the
        // name as typed. So "report" becomes "report.pdf", but an existing file named "report" is
        // written as chosen.
        if (!target.EndsWith("." + format, StringComparison.OrdinalIgnoreCase)
            && !System.IO.File.Exists(target))
        {
            target += "." + format;
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed || _docUrl == null) return;
        }
        var (file, folder) = SetCheck.ExportTitles(
            SetCheckIsSet ? _setFolder : null, _path);
        // This check runs after the extension is added, so it compares the final path.
        if (format == "pdf")
        {
            // A report over an open document would replace the file under
            // its view: refuse the file this window or another has open.
            if ((_path != null && AppSettings.SamePath(target, _path))
                || _app.Windows.Any(w => w.DocumentPath is string p
                    && AppSettings.SamePath(p, target)))
            {
                await Dialogs.InfoAsync(Window, "Couldn't write the report",
                    "\"" + System.IO.Path.GetFileName(target)
                    + "\" is open. Choose another name for the export.");
                return;
            }
            // The export target is registered before the page builds the PDF.
            DocumentScheme.SetExportTarget(_docUrl, target, false);
        }
        var r = await PageAsync(
            "return await window.allelin.setCheck.export(o);",
            SetCheck.ExportArgs(format, report, file, folder,
                                DateTimeOffset.Now), SetCheck.Timeout);
        // Once closed, no error dialog is shown.
        if (_closed) return;
        var error = r.Error;
        // A failed write replaces the page's error with its own message.
        if (r.Ok && SetCheck.WriteExport(format, r.Value, target, out error))
            return;
        await Dialogs.InfoAsync(Window, "Couldn't write the report", error);
    }

    // One page task at a time on the set. A Compare Sets while a Compare
    // Set is mid-batch must wait, not run beside it: two batches racing
    // leave the PDF's page file with whichever list finished last.
    async Task<T> InSetQueueAsync<T>(Func<Task<T>> job)
    {
        await _setGate.WaitAsync();
        // Busy is set before the sync so the set commands grey out while the job runs.
        _setBusy = true;
        SyncActionStates();
        try
        {
            // After a close the job is skipped and the caller gets default(T).
            return _closed ? default : await job();
        }
        finally
        {
            _setBusy = false;
            _setGate.Release();
            if (!_closed) SyncActionStates();
        }
    }

    // The open file's sheet-index key: its listed form when it's a set
    // member, its literal path elsewhere.
    string OpenKey => _path == null ? null
        : _setFiles.FirstOrDefault(f => AppSettings.SamePath(f.Path, _path))?.Path ?? _path;

    void BuildSetOpsActions()
    {
        DocAction("set-export-summary", () => ExportSetSummaryAsync());
        DocAction("set-export-csv", () => ExportSetCsvAsync());
        DocAction("set-flatten", () => FlattenSetAsync());
        DocAction("set-status", () => SetStatusForSelectionAsync());
        DocAction("set-columns", () => ApplyColumnsToSetAsync());
        DocAction("set-compare", () => CompareSetAsync());
        DocAction("set-compare-sets", () => CompareSetsAsync());
        DocAction("set-resubmittal", () => ResubmittalReportAsync());
        DocAction("set-rename-files", () => RenameFilesFromSheetsAsync());
        DocAction("set-undo-rename", () => UndoRenameAsync());
        BuildSheetIndexActions();
    }

    void SyncSetOpsActions(Action<string, bool> enable)
    {
        enable("set-export-summary", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        enable("set-export-csv", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        enable("set-flatten", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        enable("set-status", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        // Applying columns copies this file's columns to the others, so it needs columns and at
        // least two files.
        enable("set-columns", Edition.IsPro && _loaded && _setFolder != null
            && _model.Columns.Count > 0 && _setFiles.Count > 1 && !_setBusy
            && _setProgress == null);
        enable("set-compare", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        enable("set-compare-sets", CompareSetsEnabled);
        enable("set-resubmittal", ResubmittalEnabled);
        enable("set-rename-files", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null);
        enable("set-undo-rename", Edition.IsPro && _loaded && _setFolder != null
            && _setFiles.Count > 0 && !_setBusy && _setProgress == null
            && RenameFiles.CanUndo(_setFolder));
        // Print and transmittal also need their own handlers to be present.
        enable("set-print", Edition.IsPro && !_setBusy && _setProgress == null
            && _hasPrintSet && _loaded && _setFolder != null && _setFiles.Count > 0);
        enable("set-transmittal", Edition.IsPro && !_setBusy && _setProgress == null
            && _hasTransmittal && _loaded && _setFolder != null && _setFiles.Count > 0);
        SyncSheetIndexActions(enable);
    }

    static Gio.Menu SetOpsSection()
    {
        var set = Gio.Menu.New();
        set.AppendSection(null, Section(("Print Set…", "set-print", null),
                                        ("Export Transmittal…", "set-transmittal", null)));
        set.AppendSection(null, Section(("Export Set Summary PDF…", "set-export-summary", null),
                                        ("Export Set CSV…", "set-export-csv", null),
                                        ("Export Set to Excel…", "set-export-excel", null),
                                        ("Export Set Takeoff Summary…", "set-export-takeoff", null),
                                        ("Flatten Set…", "set-flatten", null)));
        set.AppendSection(null, Section(("Set Status for Selection…", "set-status", null),
                                        ("Apply Columns to Set…", "set-columns", null),
                                        ("Compare Set with Folder…", "set-compare", null),
                                        ("Compare Sets…", "set-compare-sets", null),
                                        ("Resubmittal Report…", "set-resubmittal", null)));
        set.AppendSection(null, Section(("Rename Files from Sheets…", "set-rename-files", null),
                                        ("Undo Rename", "set-undo-rename", null)));
        set.AppendSection(null, Section((Mnemonic("Slip-Sheet Set from Folder…", 's'),
                                         "slip-sheet-set", null)));
        var index = Gio.Menu.New();
        index.AppendSubmenu("Set", set);
        return index;
    }

    void AddScopeAction(Gio.SimpleActionGroup actions)
    {
        _scopeAction = Gio.SimpleAction.NewStateful("scope",
            GLib.VariantType.New("s"), GLib.Variant.NewString("file"));
        _scopeAction.OnActivate += (sender, e) =>
        {
            // A null parameter is ignored, and any value but "set" means File.
            var value = e.Parameter?.GetString(out _);
            if (value == null) return;
            SetListScopeAsync(value == "set" ? ListScope.Set : ListScope.File);
        };
        actions.AddAction(_scopeAction);
    }

    // Set reads the PDF's sequence set; no folder, no section.
    void AppendScopeSection(Gio.Menu menu)
    {
        // Without a folder or member files there is no scope choice to offer.
        if (_setFolder == null || _setFiles.Count == 0) return;
        var scope = Gio.Menu.New();
        foreach (var (value, label) in new[] { ("file", "This File"),
                                               ("set", "Whole Set") })
        {
            var it = Gio.MenuItem.New(label, null);
            it.SetActionAndTargetValue("list.scope", GLib.Variant.NewString(value));
            scope.AppendItem(it);
        }
        menu.AppendSection(null, scope);
    }

    // The Sheet sort reads oddly over a sets list ("14 11 12": file,
    // then page in that file); grouping by file names what it is.
    string SortTitle(string key, string title)
        => key == "sheet" && _listScope == ListScope.Set && _setFolder != null
            ? "By Sheet (By File)" : title;

    (bool menu, ListScope scope) ListMenuScope()
        => (_setFolder != null && _setFiles.Count > 0, _listScope);

    (List<MarkupRow> rows, List<MarkupColumn> cols) ListSource()
    {
        if (_listScope == ListScope.Set && _setFolder != null)
        {
            // The empty model is passed as null, so the open file adds no rows of its own.
            var c = SetRows.Compose(_setFiles, _setCache, OpenKey,
                                    ReferenceEquals(_model, DocumentModel.Empty) ? null : _model);
            return (c.Rows, MarkupTable.Columns(c.Rows, c.Columns, true));
        }
        return (_rows, _columns);
    }

    string ListCaptionText(int total)
        => _listScope != ListScope.Set
            ? MarkupList.Caption(_list.Rows.Count, total, Culture)
            : _setLoading is { } l
                ? SetText.LoadingCaption(l.done, l.loaded)
                : SetText.Caption(_list.Rows.Count, total,
                                  _setCache.Ordered(_setFiles).Count, Culture);

    async Task SetListScopeAsync(ListScope scope)
    {
        // Picking the current scope does nothing.
        if (scope == _listScope) return;
        if (scope == ListScope.Set)
        {
            // The set scope needs a folder and a loaded document. The free edition gets the
            // upgrade prompt instead.
            if (_setFolder == null || !_loaded) return;
            if (!Edition.IsPro)
            {
                await UpgradePrompt.ShowAsync(Window, "gated_command");
                return;
            }
        }
        _listScope = scope;
        _list.ResetCollapsed();
        _scopeAction.SetState(GLib.Variant.NewString(
            scope == ListScope.Set ? "set" : "file"));
        if (scope == ListScope.File)
        {
            _setLoading = null;
            RefreshMarkupsList();
            return;
        }
        // (0, 0) puts up the loading caption before any file is read.
        _setLoading = (0, 0);
        RefreshMarkupsList();
        await LoadSetModelsAsync();
        if (_closed) return;
        _setLoading = null;
        // The user may have switched back to File during the load. Then the set list isn't
        // redrawn.
        if (_listScope == ListScope.Set) RefreshMarkupsList();
    }

    // Redraws the list when it shows the set.
    void RefreshSetList()
    {
        if (_listScope == ListScope.Set) RefreshMarkupsList();
    }

    // The shown rows the selection holds.
    List<MarkupRow> SelectedListRows()
    {
        var rows = new List<MarkupRow>();
        for (var i = 0; i < _shownItems.Count; i++)
            if (_shownItems[i].Row is { } r && _listSelection.IsSelected((uint)i))
                rows.Add(r);
        return rows;
    }

    // The ids of the selected rows that belong to the open file.
    List<string> SelectedOpenFileIds()
        => SelectedListRows().Where(r => SetRows.IsOpenFile(r, OpenKey))
                              .Select(r => r.Id).ToList();

    // The other-file selection an action could reveal: the set list's
    // selected rows of other files, by key. Empty in the file scope.
    HashSet<string> OtherFileSelection()
        => _listScope == ListScope.Set
            ? SelectedListRows().Where(r => !SetRows.IsOpenFile(r, OpenKey))
                                 .Select(r => r.Key).ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>();

    // Opens the selection's other-file group; true when it did.
    bool RevealOtherFileSelection()
    {
        if (_listScope != ListScope.Set) return false;
        var rows = SelectedListRows();
        // Only the first selected row decides. When it belongs to the open file, nothing is
        // revealed, even if later rows belong to other files.
        if (rows.Count == 0 || SetRows.IsOpenFile(rows[0], OpenKey)) return false;
        var first = rows[0];
        // Only the rows that share the first row's file are revealed.
        var ids = rows.Where(r => r.File == first.File).Select(r => r.Id).ToList();
        OpenAndRevealAsync(first.File, first.Page, ids);
        return true;
    }

    // The set-list twin of the file scope's row activation: this file's
    // rows show in its own panes, another's open on its own mark. True
    // when it owned the activation.
    bool ActivateSetRow(MarkupRow row)
    {
        if (_listScope != ListScope.Set) return false;
        if (SetRows.IsOpenFile(row, OpenKey)) ShowSelectedRows();
        else OpenAndRevealAsync(row.File, row.Page, new[] { row.Id });
        return true;
    }

    // True when the set-list selection holds only this file's rows.
    bool SelectionIsOpenFileOnly()
        => SelectedListRows().All(r => SetRows.IsOpenFile(r, OpenKey));

    // Saves first: opening replaces the displayed file.
    async Task OpenAndRevealAsync(string file, int page, IReadOnlyList<string> ids)
    {
        // An unsaved document that fails to save, or whose save is cancelled, stops the open.
        if (_dirty && !await SaveAsync(false)) return;
        _afterOpen = (file, () =>
        {
            var show = "window.allelin.reveal(" + Js(ids.ToArray()) + ")";
            // The script ends in 0, so its value is a plain number rather than the promise. The
            // reveal waits for goTo only when the page differs.
            RunScriptAsync(page != _pageIndex
                ? $"Promise.resolve(window.allelin.goTo({page})).then(function () {{ {show}; }}); 0"
                : show + "; 0");
        });
        if (!await OpenSetFileAsync(file)) _afterOpen = null;
    }

    /// <summary>Writes every file of the set, its markups drawn into its sheets, into an empty folder
    /// outside the set; the set itself is not changed.</summary>
    async Task FlattenSetAsync()
    {
        if (!await CanRunSetOpAsync()) return;
        string? dest = await Dialogs.SelectFolderAsync(Window,
            "Choose an empty folder for the flattened copies (every markup drawn into the sheets). The set's own files are not changed.",
            System.IO.Path.GetDirectoryName(_setFolder!.TrimEnd('/', '\\')));
        if (dest == null || _closed || _setFolder == null) return;
        // Copies in the set's folder would replace or join the files being worked on.
        if (AppSettings.SamePath(dest, _setFolder) || SetPaths.IsInside(_setFolder, dest))
        {
            await Dialogs.InfoAsync(Window, "Choose another folder",
                "The flattened copies can't go into the set's own folder: they would replace the files you are working on.");
            return;
        }
        var sources = new List<JsonObject>();
        var urls = new List<string>();
        try
        {
            foreach (var f in _setFiles)
            {
                var output = System.IO.Path.Combine(dest, SetPaths.Relative(_setFolder, f.Path));
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(output)!);
                var url = DocumentScheme.Register(output);
                DocumentScheme.SetExportTarget(url, output, false);
                urls.Add(url);
                sources.Add(SetBatch.FlattenFile(FileArg(f), url));
            }
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            foreach (var url in urls) DocumentScheme.Unregister(url);
            await ShowSetReportAsync(SetText.FailedTitle(SetOp.Flatten), e.Message);
            return;
        }
        var run = await RunSetOpAsync(SetOp.Flatten,
            "return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })", sources);
        foreach (var url in urls) DocumentScheme.Unregister(url);
        if (run == null || await ReportSetFailureAsync(SetOp.Flatten, run)) return;
        var (title, body) = SetText.FlattenReport(run.Results, System.IO.Path.GetFileName(dest.TrimEnd('/', '\\')), run.Ms);
        await ShowSetReportAsync(title, body);
    }

    // A pending jump after an open: any load clears it, and it runs only
    // when the file it waited on is the one shown.
    void RunAfterOpen()
    {
        if (_afterOpen is not var (path, act)) return;
        // It is cleared before it runs, so it runs at most once. A different file finishing its
        // load drops it.
        _afterOpen = null;
        if (_path != null && AppSettings.SamePath(path, _path)) act();
    }

    void SetOpened()
    {
        if (_setFolder == null) return;
        // A different folder drops every per-set cache: models, registered urls, counts and the
        // page's batch copies. The list scope goes back to File.
        if (!string.Equals(_setOpsFolder, _setFolder, StringComparison.Ordinal))
        {
            _setOpsFolder = _setFolder;
            _setCache.Clear();
            foreach (var u in _setDocUrls.Values) DocumentScheme.Unregister(u);
            _setDocUrls.Clear();
            _setCounts = new(SetPaths.Comparer);
            RunScriptAsync("window.allelin.batch.forget(); 0");
            _setLoading = null;
            if (_listScope != ListScope.File)
            {
                _listScope = ListScope.File;
                _scopeAction.SetState(GLib.Variant.NewString("file"));
            }
        }
        _list.ResetCollapsed();
        // The count labels hold the file index's markups totals, free; the
        // sets list's exact counts rewrite them from the file reads.
        var counts = (SetIndex.Read(_setFolder)
            ?? new SetIndex("", "", 0, Array.Empty<SetIndexEntry>()))
            .Counts(_setFolder, _setFiles, FileStamp.Of);
        _setCounts = new(counts.ByPath, SetPaths.Comparer);
        ShowSetCounts();
        // Recents get the total only when counts.All holds.
        if (counts.All) RecentsStore.Shared.NoteSetMarkups(_setFolder, counts.Total);
        RefreshMarkupsList();
        SyncActionStates();
    }

    // The labels pair with the files by index, as they were appended.
    void ShowSetCounts()
    {
        // Both lengths bound the loop. A file with no count gets an empty label.
        for (var i = 0; i < _setCountLabels.Count && i < _setFiles.Count; i++)
            _setCountLabels[i].SetLabel(
                _setCounts.TryGetValue(_setFiles[i].Path, out var n)
                    ? SetIndexCounts.Text(n) : "");
    }

    // A new document in a set window drops the cached models and the
    // loading state.
    void ResetSetOpsForNewPage()
    {
        _setCache.Clear();
        _setLoading = null;
        ResetSearchForNewPage();
    }

    // The open file was saved: when it's a set member, its cached model and
    // the page's batch copy are stale. A namesake in another folder is not
    // it, and gets nothing.
    void NoteSetFileSaved()
    {
        if (_setFolder == null || _path == null
            || !_setFiles.Any(f => AppSettings.SamePath(f.Path, _path))) return;
        // The listed form is the key the cache and the page's batch use.
        var key = OpenKey;
        _setCache.Forget(key);
        RunScriptAsync(SetBatch.ForgetScript(new[] { key }));
        NoteSearchFileSaved(key);
        if (_listScope == ListScope.Set) ReloadSetListAsync();
    }

    async Task ReloadSetListAsync()
    {
        await LoadSetModelsAsync();
        RefreshSetList();
    }

    // One registered document url per set file, kept until the set changes.
    string DocUrl(string path)
    {
        // Each path is registered once. SetOpened unregisters all of them when the folder changes.
        if (!_setDocUrls.TryGetValue(path, out var url))
            _setDocUrls[path] = url = DocumentScheme.Register(path);
        return url;
    }

    JsonObject FileArg(SetFile file) => SetBatch.FileArg(DocUrl(file.Path), file.Path);

    // Reads the markups of every set file whose cached model is stale, a
    // chunk at a time, then rewrites the folder's index.
    async Task LoadSetModelsAsync()
    {
        // Files are sent to the page in parts of 25. Each part is one page call, bounded by the
        // batch timeout.
        const int chunk = 25;
        // This is the same gate InSetQueueAsync takes, so a set read and a queued set task never
        // run side by side.
        await _setGate.WaitAsync();
        _setBusy = true;
        try
        {
            if (_closed || _setFolder == null) return;
            // This is a snapshot. A set list that changes during the awaits below doesn't change
            // the loop.
            var files = _setFiles.ToList();
            // Stamps are taken once, before any read. The stamp that decided a file was stale is
            // the same one stored in its model.
            var stamps = files.ToDictionary(f => f.Path, f => FileStamp.Of(f.Path),
                                            SetPaths.Comparer);
            var stale = _setCache.Stale(files, p => stamps[p]);
            if (stale.Count > 0)
            {
                var t0 = System.Diagnostics.Stopwatch.StartNew();
                for (var offset = 0; offset < stale.Count; offset += chunk)
                {
                    var part = stale.Skip(offset).Take(chunk).ToList();
                    // The caption shows (done, total) per chunk. For example, 60 stale files give
                    // parts at offsets 0, 25 and 50, and the last part holds 10 files.
                    _setLoadBase = offset;
                    _setLoading = (offset, stale.Count);
                    var args = new JsonObject
                    {
                        ["files"] = SetBatch.FilesArg(part.Select(FileArg)),
                    };
                    var r = await PageAsync(
                        "return await window.allelin.batch.runAll(files, 'markups', {}, { save: 'never' })",
                        args, SetBatch.Timeout);
                    // Results are keyed by path with the set's comparer. Entries with an empty key
                    // are dropped, and a duplicate key keeps its first result. A failed page call
                    // gives an empty map, so every file in the part is built from a null result.
                    var results = (r.Ok ? BatchResult.Parse(r.Value, out _) : new List<BatchResult>())
                        .Where(b => b.Key.Length > 0)
                        .GroupBy(b => b.Key, SetPaths.Comparer)
                        .ToDictionary(g => g.Key, g => g.First(), SetPaths.Comparer);
                    foreach (var file in part)
                    {
                        results.TryGetValue(file.Path, out var result);
                        var model = SetFileModel.From(file.Path,
                            System.IO.Path.GetFileName(file.Path), stamps[file.Path], result);
                        // Only successful reads go into the cache. A failed file stays stale and
                        // is read again on the next load.
                        if (result is { Ok: true }) _setCache.Put(model);
                        else if (Program.Debug)
                            Console.Error.WriteLine("[set] " + file.Path + ": "
                                                    + (model.Error ?? r.Error));
                    }
                    // The part's files are handled before stopping. After a failed page call or a
                    // close, the later chunks are never sent.
                    if (!r.Ok || _closed) break;
                }
                _setLoading = null;
                if (Program.Debug)
                    Console.Error.WriteLine(
                        $"[set] read {stale.Count} of {files.Count} files in {t0.ElapsedMilliseconds} ms");
            }
            await WriteSetIndexAsync();
        }
        finally
        {
            // This runs on every exit, early return or throw included, so the caption never stays
            // in its loading form.
            _setLoading = null;
            _setBusy = false;
            _setGate.Release();
            if (!_closed) SyncActionStates();
        }
    }

    // The cached models' totals go into the folder's index; the count
    // labels follow the merged index.
    async Task WriteSetIndexAsync()
    {
        if (_setFolder == null) return;
        var folder = _setFolder;
        var models = _setCache.Ordered(_setFiles);
        // With no cached models no script runs, and the parser gets null.
        var json = models.Count == 0 ? null
            : await ScriptStringAsync(SetTotals.IndexScript(
                models.Select(m => (m.Path, m.Listed.Select(o => Markup.Id(o))))));
        var totals = SetTotals.ParseIndex(json, models.Count);
        // The folder may have changed or the window closed during the script. Entries built for
        // the old folder must not be merged into the new one's index.
        if (_closed || !string.Equals(folder, _setFolder, StringComparison.Ordinal)) return;
        var entries = models.Select((m, i) => SetIndexEntry.From(folder, m, totals[i])).ToList();
        var files = _setFiles.ToList();
        // The merge and the write run off the UI thread. They use only the folder and file
        // snapshots captured above.
        var index = await Task.Run(() =>
        {
            var merged = SetIndex.Merge(folder, SetIndex.Read(folder), entries, files,
                                        FileStamp.Of, DateTimeOffset.UtcNow);
            merged.Write(folder);
            return merged;
        });
        if (_closed) return;
        var counts = index.Counts(folder, files, FileStamp.Of);
        _setCounts = new(counts.ByPath, SetPaths.Comparer);
        ShowSetCounts();
        if (counts.All) RecentsStore.Shared.NoteSetMarkups(folder, counts.Total);
    }

    string ListTotalsScript(IReadOnlyList<IReadOnlyList<string>> sets)
        => _listScope != ListScope.Set || _setFolder == null
            ? MeasureTotals.BatchScript(sets)
            : SetTotals.Script(sets, _setFiles.Select(f => f.Path), OpenKey);

    string ListCsvName()
        => _listScope != ListScope.Set || _setFolder == null
            ? System.IO.Path.GetFileNameWithoutExtension(_path ?? "Markups") + " markups.csv"
            : SetRows.CsvName(_setFolder);
}
