/*
 * Runs whole-set operations over a folder of PDF sheets: it exports a summary or CSV, flattens
 * copies, sets statuses, applies columns and compares against another issue, each driven through
 * page script by RunSetOpAsync. Operations that write files then pass through AfterSetRunAsync,
 * which diffs each saved file's cached markups against the page's fresh entry, appends the save
 * log and reloads the open file if it was touched. Output targets are registered with _docs before
 * a run and unregistered once it returns. The same code keeps the sheet thumbnails and labels
 * current and opens a folder as a set, filling and marking its file list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Allelin
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>A set file's markups as last read, the left side of its save log's diff.</summary>
        private DocumentModel CachedEntries(string path) => _setCache.Get(path)?.Model ?? DocumentModel.Empty;

        /// <summary>Refreshes a file's Set section after its files changed.</summary>
        private async Task AfterSetRunAsync(SetRun run)
        {
            // Only results flagged as saved and carrying a non-empty key are refreshed; with none,
            // or with the form gone, nothing is logged or reloaded.
            var saved = run.Results.Where(r => r.Saved && r.Key.Length > 0).Select(r => r.Key).ToList();
            if (saved.Count == 0 || IsDisposed)
            {
                return;
            }
            // The cached models are snapshotted before the cache entries are forgotten, because
            // CachedEntries reads that cache and would otherwise return DocumentModel.Empty,
            // making every markup look new in the log's diff.
            var before = saved.ToDictionary(p => p, CachedEntries, SetPaths.Comparer);
            foreach (var p in saved)
            {
                _setCache.Forget(p);
            }
            // The page returns one entry per key in the order of saved, so entries[i] below pairs
            // with saved[i].
            var after = await PageAsync("return JSON.stringify(keys.map(function (k) { return window.allelin.batch.entry(k); }))",
                new JsonObject { ["keys"] = new JsonArray(saved.Select(p => (JsonNode)p).ToArray()) });
            // The form can close while the page call is awaited.
            if (IsDisposed)
            {
                return;
            }
            JsonArray entries = null;
            if (after.Ok)
            {
                try
                {
                    // The value may arrive as a JSON string (from JSON.stringify) or as raw JSON;
                    // non-array JSON gives null through the as cast, and a parse error also leaves
                    // entries null, so no log lines are written.
                    entries = JsonNode.Parse(after.Value.ValueKind == JsonValueKind.String
                        ? after.Value.GetString() ?? "[]"
                        : after.Value.GetRawText()) as JsonArray;
                }
                catch (JsonException)
                {
                }
            }
            // One timestamp is shared by every log entry of this run.
            var stamp = DateTimeOffset.UtcNow;
            // The loop stops at the shorter of the two lists, so files past the end of a short
            // reply get no log entry.
            for (var i = 0; i < saved.Count && entries != null && i < entries.Count; i++)
            {
                try
                {
                    // The before dictionary uses SetPaths.Comparer, so saved[i] finds its snapshot
                    // under that comparer's rules; a log write failure is swallowed so the
                    // remaining files are still logged.
                    SaveLog.Append(saved[i], SetSaveLog.Ops(before[saved[i]], entries[i], AppSettings.Author, stamp));
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
            // When the open file was among those saved, its view state is remembered before it is
            // loaded again from disk, so the window shows what the run wrote.
            if (_path != null && saved.Any(p => AppSettings.SamePath(p, _path)))
            {
                RememberFileState();
                LoadDocument(_path, true);
            }
        }
        /// <summary>A set operation's report, shown as a message: a warning when the operation failed.</summary>
        private void ShowSetReport(string title, string body, bool warning = false)
        {
            if (IsDisposed)
            {
                return;
            }
            MessageBox.Show(this, title + "\n\n" + body, Edition.DisplayName, MessageBoxButtons.OK,
                warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        /// <summary>Shows the run's error, if it has one, and tells whether it did.</summary>
        private bool ReportSetFailure(SetOp op, SetRun run)
        {
            // A null run gives a null error and so returns false; callers test run == null
            // themselves before relying on this.
            var error = run?.Error;
            if (error == null)
            {
                return false;
            }
            ShowSetReport(SetText.FailedTitle(op), error, true);
            return true;
        }
        /// <summary>
        /// All conditions must hold: a set folder with files, no run in progress, no progress
        /// display and a ready page; RequirePro is evaluated only when the earlier checks pass,
        /// thanks to short-circuiting.
        /// </summary>
        private bool CanRunSetOp()
            => _setFolder != null && _setFiles.Count > 0 && !_setBusy && _setProgress == null && _ready && RequirePro();
        /// <summary>The whole-set summary of markups, written as one PDF.</summary>
        private async Task ExportSetSummaryAsync()
        {
            if (!CanRunSetOp())
            {
                return;
            }
            // Trimming trailing separators makes GetDirectoryName return the set folder's parent:
            // "C:\Sets\A\" becomes "C:\Sets\A", whose directory is "C:\Sets".
            using var dialog = new SaveFileDialog
            {
                Title = "Export Set Summary PDF…".TrimEnd('…'),
                Filter = "PDF documents (*.pdf)|*.pdf",
                OverwritePrompt = true,
                FileName = SetText.SummaryName(_setFolder),
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? "",
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // The summary may not overwrite one of the set's own files.
            if (_setFiles.Any(f => AppSettings.SamePath(f.Path, dialog.FileName)))
            {
                MessageBox.Show(this, "\"" + Path.GetFileName(dialog.FileName) + "\" is a file of the set. Choose another name for the summary.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var target = dialog.FileName;
            // The registered id becomes part of the URL (DocumentBase + id) the page writes the
            // summary to; it is unregistered as soon as the run returns.
            var id = _docs.Register(target);
            _docs.SetExportTarget(id, target, false);
            _copyError = null;
            // The script gathers each file's summary without saving; if any file was cancelled it
            // returns zero bytes without finishing, otherwise finishSummary writes the PDF titled
            // with the set folder's name.
            var run = await RunSetOpAsync(SetOp.Summary,
                "window.allelin.batch.beginSummary();\n" +
                "const results = JSON.parse(await window.allelin.batch.runAll(files, \"summary\", args, { save: \"never\" }));\n" +
                "if (results.some(function (r) { return r.cancelled; })) return JSON.stringify({ results: results, bytes: 0 });\n" +
                "const bytes = await window.allelin.batch.finishSummary(args.target, { title: args.setName });\n" +
                "return JSON.stringify({ results: results, bytes: bytes });",
                _setFiles.Select(FileArg).ToList(),
                SetBatch.SummaryArgs(DocumentBase + id, Path.GetFileName(_setFolder.TrimEnd('\\', '/'))));
            _docs.Unregister(id);
            if (run == null || ReportSetFailure(SetOp.Summary, run))
            {
                return;
            }
            // A missing or non-numeric "bytes" value is reported as 0.
            var bytes = run.Extra["bytes"] is { } node && Styles.Number(node) is { } number ? (long)number : 0L;
            var (title, body) = SetText.SummaryReport(run.Results, Path.GetFileName(target), bytes, run.Ms);
            ShowSetReport(title, body);
        }
        /// <summary>All the set's markups as one CSV, through the exporter a single file's list uses.</summary>
        private async Task ExportSetCsvAsync()
        {
            if (!CanRunSetOp())
            {
                return;
            }
            // CSV export reuses the Markups List: the list is shown if hidden and switched to Set
            // scope, and export runs only if the scope really became Set after the switch.
            if (!_listShown)
            {
                ToggleMarkupsList();
            }
            await SetListScopeAsync(ListScope.Set);
            if (_listScope == ListScope.Set)
            {
                await ExportCsvAsync();
            }
        }
        /// <summary>Choose an empty folder and write every set file there with its markups drawn into its sheets: the set itself is not changed.</summary>
        private async Task FlattenSetAsync()
        {
            if (!CanRunSetOp())
            {
                return;
            }
            string dest;
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Choose an empty folder for the flattened copies (every markup drawn into the sheets). The set's own files are not changed.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? "",
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                dest = dialog.SelectedPath;
            }
            // A destination inside the set folder is refused, since copies there would replace the
            // set's files.
            if (SetPaths.IsInside(dest, _setFolder))
            {
                MessageBox.Show(this, "Choose another folder\n\nThe flattened copies can't go into the set's own folder: they would replace the files you are working on.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var sources = new List<JsonObject>();
            var copies = new List<string>();
            try
            {
                foreach (var f in _setFiles)
                {
                    // Each copy keeps its path relative to the set folder: set file "sub/a.pdf" is
                    // written to dest\sub\a.pdf, with '/' turned into the platform separator.
                    var output = Path.Combine(dest, SetPaths.Relative(_setFolder, f.Path).Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(output));
                    var id = _docs.Register(output);
                    // Ids are collected as they are registered so that a failure on a later file
                    // can unregister every earlier one.
                    copies.Add(id);
                    sources.Add(SetBatch.FlattenFile(FileArg(f), DocumentBase + id));
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Rolls back every registration made before the failure and reports the
                // exception's message instead of running.
                foreach (var id in copies)
                {
                    _docs.Unregister(id);
                }
                ShowSetReport(SetText.FailedTitle(SetOp.Flatten), exception.Message, true);
                return;
            }
            // Nothing in the set is saved; each file's flattened output goes to its registered
            // copy target, and no shared args are passed.
            var run = await RunSetOpAsync(SetOp.Flatten,
                "return await window.allelin.batch.runAll(files, 'flatten', args, { save: 'never' })", sources, null);
            // Registrations are released after the run whatever its outcome.
            foreach (var id in copies)
            {
                _docs.Unregister(id);
            }
            if (run == null || ReportSetFailure(SetOp.Flatten, run))
            {
                return;
            }
            var (title, body) = SetText.FlattenReport(run.Results, Path.GetFileName(dest.TrimEnd('\\', '/')), run.Ms);
            ShowSetReport(title, body);
        }
        /// <summary>Sets a status to the markups selected across the set's files.</summary>
        private async Task SetStatusForSelectionAsync()
        {
            if (!CanRunSetOp())
            {
                return;
            }
            // Selected list rows are grouped by file, and files whose group is empty are dropped.
            var selection = SetRows.SelectionByFile(SelectedListRows(), OpenKey)
                .Where(kv => kv.Value.Count > 0).ToList();
            var markups = selection.Sum(kv => kv.Value.Count);
            if (markups == 0)
            {
                MessageBox.Show(this, "Select markups first\n\nSelect the markups in the Markups List. Choose Whole Set in its ⋯ menu to list every file's markups, then select across files (filter, or click a group's count).",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The dialog offers the status list with the second entry preselected; a null answer
            // means cancel.
            var choice = SetChoiceDialog.Ask(this, SetText.StatusTitle(markups, selection.Count),
                "Each file is changed and saved; the markups not selected and every other annotation stay exactly as they are.",
                "Set Status", (SetText.Statuses.ToArray(), 1));
            if (choice == null)
            {
                return;
            }
            var status = SetText.Statuses[choice[0]];
            // Files keep the set's order, and each carries only its own selected markups; a
            // selection key matching no set file is ignored.
            var files = _setFiles
                .Where(f => selection.Any(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)))
                .Select(f => SetBatch.StatusFile(FileArg(f),
                    selection.First(kv => SetPaths.Comparer.Equals(kv.Key, f.Path)).Value))
                .ToList();
            // With save 'changed', only files whose markups actually changed are written.
            var run = await RunSetOpAsync(SetOp.Status,
                "return await window.allelin.batch.runAll(files, 'setStatus', args, { save: 'changed' })",
                files, SetBatch.StatusArgs(status));
            if (run == null)
            {
                return;
            }
            // The refresh runs before the report, even when the run carries an error, so files
            // that were saved are logged and reloaded either way; the set list is reloaded last in
            // every case.
            await AfterSetRunAsync(run);
            if (!ReportSetFailure(SetOp.Status, run))
            {
                var (title, body) = SetText.StatusReport(run.Results, status, run.Ms);
                ShowSetReport(title, body);
            }
            await ReloadSetListAsync();
        }
        /// <summary>Applies this window's columns to the set's other files, which are saved where they changed.</summary>
        private async Task ApplyColumnsToSetAsync()
        {
            // With no columns in this window there is nothing to apply.
            if (!CanRunSetOp() || _model.Columns.Count == 0)
            {
                return;
            }
            // The open file is left out as the source of the columns; with no file open, every set
            // file is targeted.
            var files = _setFiles.Where(f => _path == null || !AppSettings.SamePath(f.Path, _path)).ToList();
            if (files.Count == 0)
            {
                return;
            }
            var names = _model.Columns.Select(c => c.Name).ToList();
            if (MessageBox.Show(this, SetText.ColumnsTitle(names.Count, files.Count) + "\n\n" + SetText.ColumnsBody(names, DisplayName),
                    Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            // The columns are sent once as shared args, and each file is saved only where it
            // changed.
            var run = await RunSetOpAsync(SetOp.Columns,
                "return await window.allelin.batch.runAll(files, 'setColumns', args, { save: 'changed' })",
                files.Select(FileArg).ToList(),
                SetBatch.ColumnsArgs(_model.Columns));
            if (run == null)
            {
                return;
            }
            await AfterSetRunAsync(run);
            if (!ReportSetFailure(SetOp.Columns, run))
            {
                var (title, body) = SetText.ColumnsReport(run.Results, run.Ms);
                ShowSetReport(title, body);
            }
            await ReloadSetListAsync();
        }
        /// <summary>Compares the set's files with another issue's, clouding the changes in each.</summary>
        private async Task CompareSetAsync()
        {
            if (!CanRunSetOp())
            {
                return;
            }
            string compareFolder;
            using (var dialog = new FolderBrowserDialog
            {
                Description = "Choose the folder with the other issue. Files are paired by name as Slip-Sheet Set does (revision suffixes ignored).",
                UseDescriptionForTitle = true,
                InitialDirectory = Path.GetDirectoryName(_setFolder.TrimEnd('\\', '/')) ?? "",
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                compareFolder = dialog.SelectedPath;
            }
            var folderName = Path.GetFileName(compareFolder.TrimEnd('\\', '/'));
            // Candidate files are read from the chosen folder and paired with the set's files;
            // pairs empty means nothing in that folder matched.
            var others = SheetSets.NewerIssues(compareFolder);
            var pairs = SheetSets.Pair(_setFiles, others, AppSettings.SamePath);
            if (pairs.Count == 0)
            {
                MessageBox.Show(this, "No matching files\n\n" + SheetSets.NoMatchingFiles(others.Count, folderName),
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The last-used options preselect the dialog; an unknown Newer key makes FindIndex
            // return -1, which Math.Max turns into the first entry.
            var last = AppSettings.CompareOptions(SheetCount);
            var choice = SetChoiceDialog.Ask(this, SetText.CompareTitle(folderName),
                "Each file is compared with its counterpart, sheet by sheet (paired by sheet number), and the changes are clouded on layer Compare in this set's files, which are saved.",
                "Compare",
                (SetText.CompareNewer.Select(c => c.Title).ToArray(),
                    Math.Max(0, SetText.CompareNewer.ToList().FindIndex(c => c.Key == last.Newer))),
                (CompareDocs.Sensitivities.Select(c => SetText.CompareSensitivity(c.Title)).ToArray(),
                    last.SensitivityIndex));
            if (choice == null)
            {
                return;
            }
            // Each pair carries the current file's URL and path, the counterpart's URL and the
            // counterpart's file name for reports.
            var files = pairs.Select(p => SetBatch.CompareFile(
                SetBatch.FileArg(DocUrl(p.Current), p.Current), DocUrl(p.Newer), Path.GetFileName(p.Newer))).ToList();
            var run = await RunSetOpAsync(SetOp.Compare,
                "return await window.allelin.batch.runAll(files, 'compare', args, { save: 'changed' })",
                files, SetBatch.CompareArgs(SetText.CompareNewer[choice[0]].Key, CompareDocs.Sensitivities[choice[1]].Key));
            if (run == null)
            {
                return;
            }
            await AfterSetRunAsync(run);
            if (!ReportSetFailure(SetOp.Compare, run))
            {
                // The report gets both the set's file count and the pair count, so unpaired files
                // can be shown.
                var (title, body) = SetText.CompareReport(run.Results, folderName, _setFiles.Count, pairs.Count, run.Ms);
                ShowSetReport(title, body);
            }
            await ReloadSetListAsync();
        }
        private void RequestThumbnailsOnce()
        {
            // Thumbnails are requested once per document: the flag stays set until ClearThumbnails
            // resets it, and nothing is asked when there are no pages or the page lacks the
            // function.
            if (_thumbnailsRequested || _model.PageCount == 0 || !HasPageFunction("requestThumbnails"))
            {
                return;
            }
            _thumbnailsRequested = true;
            // Sheet 0 is requested first through a direct page call, then every index from 0 to
            // PageCount - 1 is queued.
            Call("requestThumbnails", new JsonArray(JsonValue.Create(0)), 200);
            RequestThumbnails(Enumerable.Range(0, _model.PageCount));
        }
        private void OnThumbnail(SheetThumbnail thumb)
        {
            // Images arriving after the thumbnails were cleared, or with no document open, are
            // dropped.
            if (thumb.Image == null || IsDisposed || _docId == null || !_thumbnailsRequested)
            {
                return;
            }
            Bitmap full;
            try
            {
                // Undecodable image data makes Image.FromStream or the Bitmap constructor throw,
                // and the thumbnail is skipped.
                using var stream = new MemoryStream(thumb.Image);
                using var image = Image.FromStream(stream);
                full = new Bitmap(image);
            }
            catch (Exception exception) when (exception is ArgumentException or ExternalException)
            {
                return;
            }
            // The decoded bitmap is disposed when this block ends; the list image built below is a
            // separate bitmap drawn from it.
            using (full)
            {
                NoteRecentThumbnail(thumb, full);
                _filmstrip.SetThumbnail(thumb.Index, full);
                // The slot is the image list's size, and the well is the setting's size scaled to
                // device units, so the drawn sheet fits inside the slot.
                var slot = _thumbs.ImageSize;
                var (maxWidth, maxHeight) = ListThumbnails.Well(AppSettings.SheetsListThumbnails);
                var width = LogicalToDeviceUnits(maxWidth);
                var height = LogicalToDeviceUnits(maxHeight);
                var bitmap = new Bitmap(slot.Width, slot.Height);
                using (var g = Graphics.FromImage(bitmap))
                {
                    var (offsetX, offsetY, drawWidth, drawHeight) = FilmstripLayout.FitPixels(width, height, full.Width, full.Height, true);
                    // The well is centred vertically in the slot: a slot 100 pixels high with a
                    // well of 80 adds 10 to the offset.
                    var rect = new Rectangle(offsetX, offsetY + (slot.Height - height) / 2, drawWidth, drawHeight);
                    g.FillRectangle(Brushes.White, rect);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(full, rect);
                    using var border = new Pen(Color.FromArgb(96, 128, 128, 128));
                    // Width and height minus 1 keep the border's right and bottom edges inside the
                    // drawn sheet.
                    g.DrawRectangle(border, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                }
                var key = thumb.Index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // An older image under the same index key is removed first so the key maps to one
                // image.
                if (_thumbs.Images.ContainsKey(key))
                {
                    _thumbs.Images.RemoveByKey(key);
                }
                _thumbs.Images.Add(key, bitmap);
                // Each list bitmap is tracked so ClearThumbnails can dispose it.
                _thumbImages.Add(bitmap);
                // A thumbnail for an index beyond the sheet list's items is stored but not
                // attached to any row.
                if (thumb.Index >= 0 && thumb.Index < _sheetList.Items.Count)
                {
                    _sheetList.Items[thumb.Index].ImageKey = key;
                }
            }
        }
        /// <summary>Clears the rendered thumbnails and frees their images.</summary>
        private void ClearThumbnails()
        {
            _thumbnailsRequested = false;
            // The image list is emptied before the tracked bitmaps are disposed.
            _thumbs.Images.Clear();
            _filmstrip.ClearThumbnails();
            foreach (var image in _thumbImages)
            {
                image.Dispose();
            }
            _thumbImages.Clear();
        }
        private void OnSheetLabels(SheetLabelUpdate update)
        {
            _model.ApplyLabels(update.Labels);
            if (update.Titles != null)
            {
                _model.ApplyTitles(update.Titles);
            }
            // The page label changes only when the update covers the current page; a null label
            // falls back to the 1-based number, so index 4 shows "5".
            if (update.Labels.TryGetValue(_pageIndex, out var current))
            {
                _pageLabel = current ?? (_pageIndex + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            RebuildSheets(false);
            UpdateStatusBar();
            ScheduleModelRefresh();
        }
        /// <summary>Asks for a folder of sheets and opens it as a set.</summary>
        private async Task OpenFolderAsSetAsync()
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose a folder of sheets to open as a set",
                UseDescriptionForTitle = true,
                InitialDirectory = _setFolder ?? (_path == null ? "" : Path.GetDirectoryName(_path) ?? ""),
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            await OpenSetAsync(dialog.SelectedPath);
        }
        /// <summary>Opens a folder as a set, and its first file unless the open file belongs to it.</summary>
        public async Task OpenSetAsync(string folder)
        {
            // When the folder holds no PDFs, a message is shown and the current set is left as it
            // was.
            var files = SheetSets.ListFolder(folder);
            if (files.Count == 0)
            {
                MessageBox.Show(this, "There are no PDF drawings in \"" + Path.GetFileName(folder.TrimEnd('\\', '/')) + "\" or its subfolders.",
                    Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The folder is stored as a full path, which later comparisons and relative paths use.
            _setFolder = Path.GetFullPath(folder);
            _setFiles = files;
            NoteSetOpened(_setFolder, files.Count);
            // The third tab button is shown once a set is open.
            _tabButtons[2].Visible = true;
            FillSetList();
            SetOpened();
            SelectSidebarTab(SetTab);
            RevealSidebarForSearch();
            UpdateCommands();
            // The first listed file is opened only when the open file is not part of the set.
            if (_path == null || !files.Any(f => AppSettings.SamePath(f.Path, _path)))
            {
                await OpenSetFileAsync(files[0].Path);
            }
        }
        /// <summary>Lists the set's files, marks the open one and shows their counts.</summary>
        private void FillSetList()
        {
            // _syncingSet stays true while the list is refilled; the finally block ends the update
            // and clears the flag even if a step throws.
            _syncingSet = true;
            _setList.BeginUpdate();
            try
            {
                _setList.Items.Clear();
                foreach (var f in _setFiles)
                {
                    // Tag holds the file's full path, which ShowCurrentSetFile compares with the
                    // open file.
                    _setList.Items.Add(new ListViewItem(new[] { f.Label, f.Folder }) { Tag = f.Path, ToolTipText = f.Path });
                }
                ShowCurrentSetFile();
                ShowSetCounts();
            }
            finally
            {
                _setList.EndUpdate();
                _syncingSet = false;
            }
        }
        private void ShowCurrentSetFile()
        {
            // The flag's prior value is restored afterwards, so when called from FillSetList it
            // stays true until that refill ends.
            var wasSyncing = _syncingSet;
            _syncingSet = true;
            foreach (ListViewItem item in _setList.Items)
            {
                // The open file's row is bold, selected, focused and scrolled into view; every
                // other row gets the list's normal font back.
                var current = _path != null && item.Tag is string path && AppSettings.SamePath(path, _path);
                item.Font = current ? _boldFont : _setList.Font;
                if (current)
                {
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                }
            }
            _syncingSet = wasSyncing;
        }
    }
}
