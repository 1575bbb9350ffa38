/*
 * Adds the page tools to the main form: delete, insert and extract sheets, split the document,
 * export sheets as images, plus menu entries for blank and image pages, crop, resize and stamping.
 * Each operation runs a script in the WebView2 page through PageAsync, RunPageOpAsync or
 * PageWithProgressAsync, passing JSON arguments. Split and image export register each output file
 * with _docs so the page can send its bytes back. FileFromPage writes those bytes and records any
 * failure in _copyError, which the caller reports. _docToolsBusy keeps split and image export from
 * overlapping, and the ids registered for a run are unregistered in finally.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
namespace Allelin;
sealed partial class MainForm : Form
{
    void ConfirmDelete(IReadOnlyList<int> sel)
    {
        // Refuses a selection that covers all sheets. For example, 3 selected of 3 is refused
        // before any dialog appears.
        if (sel.Count >= PageTotal)
        {
            MessageBox.Show(this, "Can't delete every sheet\n\nA document needs at least one sheet. Deselect one and try again.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The page receives these sheet references through PageOps.RefArgs, not the raw selected
        // indexes.
        var refs = SheetRefs(sel);
        // Both buttons close the dialog when clicked.
        var yes = new TaskDialogButton("Delete", true, true);
        var no = new TaskDialogButton("Cancel", true, true);
        var box = new TaskDialogPage
        {
            Caption = Edition.DisplayName,
            Heading = PageOps.DeleteConfirmTitle(sel, SheetNameOf),
            Text = PageOps.DeleteConfirmBody(sel.Count, PageOps.MarkupsOn(_model.Markups, sel), _syncLink?.DisplayName),
            Icon = TaskDialogIcon.Warning,
            Buttons = { yes, no },
            DefaultButton = no,
        };
        // Cancel is the default button, so Enter or closing the dialog leaves the document
        // untouched.
        if (TaskDialog.ShowDialog(this, box) != yes) return;
        // Not awaited, so this method returns before the page has finished deleting. Null is
        // passed where the insert passes a status text.
        RunPageOpAsync("return await window.allelin.deletePages(indexes);", PageOps.RefArgs(refs), null);
    }
    async Task ChooseInsertAsync(int index)
    {
        // The reference to the anchor sheet is taken before the modal file dialog opens. The new
        // pages go after that sheet.
        var refNode = PageOps.SheetRef(_model.PageInfo(index), index);
        string picked;
        using (var dialog = Program.MakeOpenDialog())
        {
            dialog.Title = PageOps.InsertDialogTitle(SheetNameOf(index));
            dialog.Multiselect = false;
            if (_path is not null) dialog.InitialDirectory = Path.GetDirectoryName(_path);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            picked = dialog.FileName;
        }
        // The form may have closed or the document been dropped while the file dialog was open.
        if (IsDisposed || _docId is null) return;
        // The chosen file reaches the page through ServeSource rather than as a raw path.
        await RunPageOpAsync("return await window.allelin.insertPages(source, at);",
            PageOps.InsertAfterArgs(ServeSource(picked), refNode), "Inserting pages…");
    }
    async Task ChooseExtractAsync(IReadOnlyList<int> sel)
    {
        // Extraction needs both a saved file path and a registered document id.
        if (_path is null || _docId is null) return;
        var refs = SheetRefs(sel);
        using var save = new SaveFileDialog();
        save.Title = PageOps.ExtractDialogTitle(sel, SheetNameOf);
        save.Filter = "PDF documents (*.pdf)|*.pdf";
        // Names each sheet by its label if it has one, otherwise by its 1-based number in
        // invariant culture. For example, index 4 with no label gives "5".
        save.FileName = PageOps.ExtractFileName(_path, sel, i => SheetLabelOrEmpty(i) is { Length: > 0 } label ? label : (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        save.InitialDirectory = Path.GetDirectoryName(_path);
        save.OverwritePrompt = true;
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var target = save.FileName;
        // Refuses to write over the current file or over a file open in another window of this
        // context.
        if (AppSettings.SamePath(target, _path) || _context.WindowFor(target) is not null)
        {
            MessageBox.Show(this, "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the extract.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Tells the store where the extracted document goes before the page is asked to produce
        // it.
        _docs.SetExportTarget(_docId, target, false);
        // Clears state left over from an earlier export, so a stale path or error isn't reported
        // for this one.
        _exportedPath = null;
        _copyError = null;
        var result = await PageAsync("return await window.allelin.extractPages(indexes);", PageOps.RefArgs(refs));
        // Success ends quietly. Only a failure is passed on to OnExportFailed, with 0 as its first
        // argument.
        if (IsDisposed || result.Ok) return;
        OnExportFailed(0, result.Error);
    }
    void OnPagesChanged(PagesChanged change)
    {
        SetDirty(true);
        _scalePrompt.Reset();
        if (change.Count is int count) _pageCount = count;
        if (change.Current is int current) _pageIndex = current;
        FollowSheetRename(change);
        var carried = RemapThumbnails(change);
        // Unless the change keeps the selection, the current page is queued for selection.
        // ApplyPendingSheetSelection later picks it up.
        if (!change.KeepsSelection) _pendingSheetSelection = [_pageIndex];
        // A change that is not in place clears any typed search text or shown search results.
        if (!change.InPlace && (_searchBox.Text.Length > 0 || _search.Shown))
        {
            _searchBox.Text = "";
            ClearSearch();
        }
        // Requests thumbnails for every slot up to the larger of the new order length and the page
        // count, skipping carried ones. For example, with 5 pages and 0, 1 and 2 carried, only 3
        // and 4 are requested.
        var visible = Enumerable.Range(0, Math.Max(change.Order.Count, _pageCount)).Where(i => !carried.Contains(i)).ToList();
        if (visible.Count > 0) RequestThumbnails(visible);
        ScheduleModelRefresh();
        UpdateCommands();
    }
    HashSet<int> RemapThumbnails(PagesChanged change)
    {
        var carried = new HashSet<int>();
        var kept = new List<(string Key, Image Image)>();
        foreach (var (to, from) in change.KeptPreviews)
        {
            var key = from.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Only previews whose old key still has an image are carried. Their new key is the
            // destination index.
            if (_thumbs.Images.ContainsKey(key) && _thumbs.Images[key] is { } image)
            {
                kept.Add((to.ToString(System.Globalization.CultureInfo.InvariantCulture), image));
                carried.Add(to);
            }
        }
        // Each new slot holds the old index it came from, or null for a slot that needs a fresh
        // render.
        var sources = new int?[Math.Max(change.Order.Count, _pageCount)];
        foreach (var (to, from) in change.KeptPreviews) sources[to] = from;
        _filmstrip.RemapThumbnails(sources, new HashSet<int>());
        // Every tracked image is disposed and the list restarted with only the kept images, so
        // _thumbImages again mirrors the image list.
        _thumbs.Images.Clear();
        foreach (var image in _thumbImages) image.Dispose();
        _thumbImages.Clear();
        foreach (var (key, image) in kept)
        {
            _thumbs.Images.Add(key, image);
            _thumbImages.Add(image);
        }
        // The flag is raised around the row updates and cleared in finally, even if an update
        // throws.
        _syncingSheets = true;
        try
        {
            foreach (ListViewItem item in _sheetList.Items)
            {
                // Every row loses its image first. Only rows whose index was carried get a key,
                // which matches their new index.
                item.ImageKey = "";
                if (item.Tag is int index && carried.Contains(index)) item.ImageKey = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        finally
        {
            _syncingSheets = false;
        }
        _sheetList.Invalidate();
        return carried;
    }
    bool ApplyPendingSheetSelection()
    {
        if (_pendingSheetSelection is not { } pending) return false;
        _pendingSheetSelection = null;
        // Drops indexes that fall outside the list. For example, pending [7] with 5 rows selects
        // nothing and returns false.
        var rows = pending.Where(i => i >= 0 && i < _sheetList.Items.Count).ToList();
        if (rows.Count == 0) return false;
        _sheetList.SelectedItems.Clear();
        foreach (var row in rows) _sheetList.Items[row].Selected = true;
        // Scrolls the first selected row into view.
        _sheetList.Items[rows[0]].EnsureVisible();
        return true;
    }
    void AddPageToolsFileItems(ToolStripMenuItem file)
    {
        _splitDocItem = Item("Spli&t Document…", Keys.None, (_, _) => SplitDocumentAsync());
        var reduce = file.DropDownItems.IndexOf(_reduceItem);
        // Places the split item right after the reduce item, or at the end if that item isn't in
        // the menu.
        file.DropDownItems.Insert(reduce >= 0 ? reduce + 1 : file.DropDownItems.Count, _splitDocItem);
    }
    void AddPageToolsExportItem(ToolStripMenuItem export)
    {
        _sheetImagesItem = Item("Sheets as &Images…", Keys.None, (_, _) => ExportSheetImagesAsync());
        export.DropDownItems.Add(_sheetImagesItem);
    }
    void AddPageToolsSheetsItem(ToolStripMenuItem sheets)
    {
        _sheetsBlankItem = Item("Insert &Blank Page…", Keys.None, (_, _) => InsertBlankPageAsync());
        _sheetsImagePagesItem = Item("Insert I&mage Pages…", Keys.None, (_, _) => InsertImagePagesAsync());
        var insert = sheets.DropDownItems.IndexOf(_insertItem);
        // Places the blank-page item after the insert item (or at the end), and the image-pages
        // item directly after it.
        sheets.DropDownItems.Insert(insert >= 0 ? insert + 1 : sheets.DropDownItems.Count, _sheetsBlankItem);
        sheets.DropDownItems.Insert(sheets.DropDownItems.IndexOf(_sheetsBlankItem) + 1, _sheetsImagePagesItem);
    }
    ToolStripMenuItem AddPageToolsDocumentItems(ToolStripMenuItem document)
    {
        _blankItem = Item("Insert &Blank Page…", Keys.None, (_, _) => InsertBlankPageAsync());
        _imagePagesItem = Item("Insert I&mage Pages…", Keys.None, (_, _) => InsertImagePagesAsync());
        _cropItem = Item("&Crop Pages…", Keys.None, (_, _) => CropPagesAsync());
        _drawCropItem = Item("&Draw Crop Box", Keys.None, (_, _) => DrawCropBox());
        _resizeItem = Item("Resi&ze Pages…", Keys.None, (_, _) => ResizePagesAsync());
        _stampAllItem = Item("Apply &Stamp to Every Sheet…", Keys.None, (_, _) => StampAllAsync());
        document.DropDownItems.AddRange(new ToolStripItem[]
        {
            new ToolStripSeparator(), _blankItem, _imagePagesItem, _cropItem, _drawCropItem, _resizeItem,
            new ToolStripSeparator(), _stampAllItem,
        });
        // The draw-crop check mark is refreshed each time the menu opens, from whether the crop
        // tool is active.
        document.DropDownOpening += (_, _) => _drawCropItem.Checked = _tool == "crop";
        return document;
    }
    void UpdatePageToolsCommands()
    {
        // Nothing to update until the file menu items have been built.
        if (_splitDocItem is null) return;
        var pro = Edition.IsPro;
        var open = PageToolsMenu.Enabled(pro, _ready, _docId is not null, _path is not null, PageTotal);
        foreach (var button in new[] { _splitDocItem, _sheetImagesItem, _sheetsBlankItem, _blankItem, _cropItem, _drawCropItem, _resizeItem, _stampAllItem, _sheetsImagePagesItem, _imagePagesItem })
        {
            if (button is null) continue;
            // All items need an open document. While a split or image export runs, those two items
            // are disabled and the others stay enabled.
            button.Enabled = open && (!_docToolsBusy || !ReferenceEquals(button, _splitDocItem) && !ReferenceEquals(button, _sheetImagesItem));
            button.ToolTipText = PageToolsMenu.Tooltip(pro);
        }
        if (_drawCropItem is not null) _drawCropItem.Checked = _tool == "crop";
    }
    bool PageToolReady(PageToolsItem item)
    {
        // Every page tool needs Pro, a ready view, a document id, a saved path and at least one
        // page.
        if (!RequirePro() || !_ready || _docId is null || _path is null || PageTotal == 0) return false;
        // Refuses, with an explanation, the items that the sync link can't carry.
        if (!PageToolsMenu.RefusedWhileSynced(item, _syncLink, _syncStatus)) return true;
        MessageBox.Show(this, "Sheets can't be changed on this sync server\n\nThis document is synced through an older Atrium that keeps only markup changes, so no sheet change can be sent: not a blank page, a crop or a new size, nor a turn, move or delete. Extract Sheets…, Split Document… and Export Sheets as Images… still work. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ Disconnect Document) to change the pages here; the project then stops following this file.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }
    async Task<(IReadOnlyList<Paper> Papers, IReadOnlyList<SheetFrame> Frames)> PreparePageToolAsync()
    {
        // Fetches paper sizes and sheet frames in one page call.
        var prepared = await PageAsync("return [window.allelin.paperSizes(), window.allelin.pageFrames()];", new JsonObject(), null);
        // On failure, falls back to the current paper list and no frames.
        if (!prepared.Ok) return (Papers.Current, []);
        var (sheetPapers, frames) = PageToolsPage.ParsePrepare(prepared.Value);
        // The sheets' papers are remembered before Papers.Current is read.
        Papers.Remember(sheetPapers);
        return (Papers.Current, frames);
    }
    string PageToolLabel(int index) => PageTools.Label(_model.RawLabelFor(index), index);
    SheetScopeModel PageToolScope(bool offerThis = true, bool defaultAll = false, string? remembered = null, string? keep = null, int? page = null) =>
        new(page is int shown && shown >= 0 && shown < PageTotal ? shown : _pageIndex, PageTotal, SelectedSheets, PageToolLabel, offerThis, defaultAll, remembered, keep);
    /// <summary>
    /// With more than one sheet selected, they are the target; otherwise it is just the current
    /// page.
    /// </summary>
    IReadOnlyList<int> PageToolSelection() => SelectedSheets.Count > 1 ? SelectedSheets : [_pageIndex];
    void PageToolFailed(string title, string error)
    {
        MessageBox.Show(this, title + "\n\n" + error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
    static void RevealInExplorer(string path)
    {
        try
        {
            // For an existing file, Explorer opens with it selected. Any other path is opened as a
            // folder.
            Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(path) ? "/select,\"" + path + "\"" : "\"" + path + "\"") { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
        }
    }
    async Task SplitDocumentAsync()
    {
        if (!PageToolReady(PageToolsItem.SplitDocument) || _docToolsBusy || _path is not { } path) return;
        var settings = PageToolsSettings.Shared;
        string folder;
        SplitPlan plan;
        // The dialog gets a callback that asks the page for a fresh plan whenever the options
        // change.
        using (var form = new SplitDialog(SplitOptions.FromStored(settings.Get("splitOptions"), SplitOptions.BaseOf(path)), Path.GetDirectoryName(path)!, path, PageTotal, options => PageAsync("return await window.allelin.split.plan(o);", PageToolsPage.Options(options))))
        {
            // Stops on cancel, no folder or an empty plan. Options are stored only after OK.
            if (form.ShowDialog(this) != DialogResult.OK || form.Folder is not { } chosen || form.Plan.Files.Count == 0) return;
            folder = chosen;
            plan = form.Plan;
            settings.Set("splitOptions", form.Options.ToStored());
        }
        if (IsDisposed) return;
        // Set after the modal dialog closes, so the split and image items are disabled only while
        // the page runs.
        _docToolsBusy = true;
        UpdateCommands();
        var ids = new List<string>();
        try
        {
            // Each output file is registered with the store. The page is given DocumentBase plus
            // that id to send the file to.
            var source = plan.RunFiles(folder, file =>
            {
                var id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            });
            _copyError = null;
            // The second script is what runs if the progress is cancelled.
            var result = await PageWithProgressAsync("Splitting", "window.allelin.split.cancel(); 0", "return await window.allelin.split.run(files);", PageToolsPage.Files(source));
            if (IsDisposed) return;
            if (!result.Ok)
            {
                // Prefers the error recorded while writing a file over the page's own message.
                PageToolFailed("Couldn't split the document", _copyError ?? result.Error);
                return;
            }
            var parts = SplitResult.Parse(result.Value);
            // A cancelled split shows no summary.
            if (parts.Cancelled) return;
            var show = new TaskDialogButton("Show in Explorer");
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = parts.DoneTitle(plan.Files.Count),
                Text = parts.DoneBody(folder),
                Icon = TaskDialogIcon.Information,
                Buttons = { show, TaskDialogButton.OK },
                DefaultButton = TaskDialogButton.OK,
                AllowCancel = true,
            };
            // Reveals the first output file that exists, or the folder if none does.
            if (TaskDialog.ShowDialog(this, page) == show) RevealInExplorer(plan.Paths(folder).FirstOrDefault(File.Exists) ?? folder);
        }
        finally
        {
            foreach (var id in ids) _docs.Unregister(id);
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }
    async Task ExportSheetImagesAsync()
    {
        if (!PageToolReady(PageToolsItem.ExportImages) || _docToolsBusy || _path is not { } path) return;
        var settings = PageToolsSettings.Shared;
        // Frames are fetched first because the dialog needs them.
        var (_, frames) = await PreparePageToolAsync();
        if (IsDisposed) return;
        var node = settings.Get("sheetImagesOptions");
        // Scope offers this page, defaults to all sheets and restores the remembered scope.
        var scope = PageToolScope(true, true, PageTools.Str(node?["scope"]));
        string folder;
        ImagesOptions options;
        IReadOnlyList<int> pages;
        using (var form = new ImagesDialog(ImagesOptions.FromStored(node), scope, frames, Path.GetDirectoryName(path)!, o => PageAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(o))))
        {
            if (form.ShowDialog(this) != DialogResult.OK || form.Folder is not { } chosen) return;
            folder = chosen;
            options = form.Options;
            pages = form.Pages;
            settings.Set("sheetImagesOptions", options.ToStored(SheetScopeModel.Key(form.Scope)));
        }
        if (IsDisposed) return;
        // Plans again with the final options and pages, so the names checked below are the ones
        // that will be written.
        var planned = await PageAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(options.ToPage(pages)));
        if (IsDisposed) return;
        if (!planned.Ok)
        {
            PageToolFailed("Couldn't export the sheets", planned.Error);
            return;
        }
        var plan = ImagesPlan.Parse(planned.Value);
        // Existing files are checked on disk here before the export starts.
        var collisions = plan.Items.Where(i => File.Exists(Path.Combine(folder, i.Name))).Select(i => i.Name).ToList();
        if (collisions.Count > 0)
        {
            var replace = new TaskDialogButton("Replace", true, true);
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = ImagesPlan.ReplaceTitle(collisions.Count),
                Text = ImagesPlan.ReplaceBody(collisions, folder),
                Icon = TaskDialogIcon.Warning,
                Buttons = { replace, TaskDialogButton.Cancel },
                DefaultButton = replace,
                AllowCancel = true,
            };
            // Choosing Cancel or closing the dialog aborts. The Replace button is the default.
            if (TaskDialog.ShowDialog(this, page) != replace || IsDisposed) return;
        }
        _docToolsBusy = true;
        UpdateCommands();
        var ids = new List<string>();
        try
        {
            var page = options.ToPage(plan.RunPages(folder, file =>
            {
                var id = _docs.Register(file);
                ids.Add(id);
                return DocumentBase + id;
            }));
            _copyError = null;
            var result = await PageWithProgressAsync("Exporting", "window.allelin.sheetImages.cancel(); 0", "return await window.allelin.sheetImages.run(o);", PageToolsPage.Options(page));
            if (IsDisposed) return;
            if (!result.Ok)
            {
                PageToolFailed("Couldn't export the sheets", _copyError ?? result.Error);
                return;
            }
            var output = PageTools.Node(result.Value) as JsonObject ?? new JsonObject();
            // A cancelled export skips revealing the folder.
            if (DocToolsPage.Flag(output, "cancelled")) return;
            // Unlike split, the result is revealed without asking.
            RevealInExplorer(plan.Paths(folder).FirstOrDefault(File.Exists) ?? folder);
        }
        finally
        {
            foreach (var id in ids) _docs.Unregister(id);
            _docToolsBusy = false;
            if (!IsDisposed) UpdateCommands();
        }
    }
    CoreWebView2WebResourceResponse? FileFromPage(CoreWebView2Environment env, string id, Stream? body)
    {
        if (_docs.PutTargetOf(id, PutKind.File) is not { } target) return env.CreateWebResourceResponse(null, 404, "Not Found", Cors);
        if (body is null)
        {
            // The message is kept in _copyError so the waiting operation can show it.
            _copyError = "The drawing view sent no data.";
            return Failure(env, 400, "Bad Request", _copyError);
        }
        try
        {
            // Disposes the request body once the write finishes.
            using var source = body;
            DocumentStore.WriteFile(target, body);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
        {
            // A data error keeps its own message; other errors are described with the target path.
            _copyError = Path.GetFileName(target) + ": " + (e is InvalidDataException stream ? stream.Message : SafeWriter.Describe(e, target));
            return Failure(env, 500, "Not Written", _copyError);
        }
        // An empty 200 tells the page the write succeeded.
        return env.CreateWebResourceResponse(null, 200, "OK", Cors + "\r\nContent-Length: 0");
    }
}
