using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using Gdk;
using Gio;
using Gtk;
using GdkPixbuf;
using GLib;
using GObject;
using WebKit;
using Application = Gtk.Application;
using File = System.IO.File;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>Asks where to move the selected sheets, shown by page number because that is
    /// what the selection bar and the sidebar say. Shown once the selection is in hand, so
    /// the message can name exactly the pages the move will take.</summary>
    private async Task AskMoveToAsync(IReadOnlyList<int> sel)
    {
        var (labels, fallback) = PageOps.MoveToChoices(sel, PageTotal,
            i => _model.LabelFor(i));
        // References are taken now, before any await, so they describe the sheets as they were
        // selected.
        var refs = SheetRefs(sel);
        var restRefs = PageOps.RestRefs(sel, PageTotal, _model.PageInfo);
        // The picker rides inside a Box child of the dialog.
        var picker = DropDown.NewFromStrings([.. labels]);
        // The dialog opens with the fallback destination already chosen.
        picker.SetSelected((uint)fallback);
        var body = Box.New(Orientation.Vertical, 0);
        body.AddCssClass(FormStyle.Sheet.CssClass);
        body.Append(picker);
        var answer = await Dialogs.ChooseAsync(Window, PageOps.MoveToTitle(sel, SheetNameOf),
            PageOps.MoveToPrompt(sel.Count),
            [("cancel", "Cancel"), ("move", "Move")],
            "move", extra: body);
        // The window may have closed while the dialog was up. Every await below is followed by the
        // same check.
        if (answer != "move" || _closed) return;
        var destination = (int)picker.GetSelected();
        await MoveSheetsAsync(sel, destination, refs, PageOps.MoveDestination(restRefs, destination));
    }

    /// <summary>Confirms before deleting, and names the edit a slip of the fingers would lose.</summary>
    private async Task ConfirmDeleteAsync(IReadOnlyList<int> sel)
    {
        // The engine refuses to delete the last sheet, so say so here instead
        // of offering a Delete the user can press and then not be able to explain.
        if (sel.Count >= PageTotal)
        {
            await Dialogs.InfoAsync(Window, "Can't delete every sheet",
                "A document needs at least one sheet. Deselect one and try again.");
            return;
        }
        var refs = SheetRefs(sel);
        // The markups on the doomed sheets and the sync link's name, which is null when unlinked,
        // shape the warning text.
        var deleteMarkups = PageOps.MarkupsOn(_model.Markups, sel);
        var connected = _syncLink?.DisplayName;
        var ok = await Dialogs.ConfirmAsync(Window,
            PageOps.DeleteConfirmTitle(sel, SheetNameOf),
            PageOps.DeleteConfirmBody(sel.Count, deleteMarkups, connected),
            "Delete", destructive: true);
        if (!ok || _closed) return;
        await RunPageOpAsync("return await window.allelin.deletePages(indexes);",
            PageOps.RefArgs(refs));
    }

    /// <summary>Opens a PDF and puts every page of it right after the given sheet.</summary>
    private async Task ChooseInsertAsync(int index)
    {
        // The reference is the sheet by position; its identity rides along too.
        var after = PageOps.SheetRef(_model.PageInfo(index), index);
        var picked = await Dialogs.OpenFileAsync(
            Window, PageOps.InsertDialogTitle(SheetNameOf(index)),
            _path != null ? Path.GetDirectoryName(_path) : null,
            [Dialogs.PdfFilter()]);
        // _loaded is checked too, since a document that is no longer loaded cannot take the
        // insert.
        if (picked == null || _closed || !_loaded) return;
        await RunPageOpAsync("return await window.allelin.insertPages(source, at);",
            PageOps.InsertAfterArgs(ServeSource(picked), after));
    }

    /// <summary>Asks for a file name and writes the selected sheets to a PDF.</summary>
    /// <param name="sel">
    /// The sheets to export, taken when the menu item is chosen rather than when the save dialog
    /// completes.
    /// </param>
    private async Task ChooseExtractAsync(IReadOnlyList<int> sel)
    {
        // The path is captured before the dialog awaits, so it can be compared afterwards to
        // detect a switch to another file.
        string sourcePath = _path;
        if (sourcePath == null || _docUrl == null) return;
        var refs = SheetRefs(sel);
        var target =
            await Dialogs.SaveFileAsync(Window,
                PageOps.ExtractDialogTitle(sel, SheetNameOf),
                Path.GetDirectoryName(sourcePath),
                PageOps.ExtractFileName(sourcePath, sel,
                    i => { var n = SheetLabelOrEmpty(i); return (n?.Length ?? 0) > 0 ? n : (i + 1).ToString(CultureInfo.InvariantCulture); }),
                [Dialogs.PdfFilter()]);
        // Cancelled, or the document closed (or navigated to another file)
        // while the save dialog was up: nothing to export.
        if (target == null || _closed || _path != sourcePath ||
            _docUrl == null) return;
        // .pdf is added only when the name lacks it and no file of that exact name exists.
        // "report" becomes "report.pdf", but an existing extensionless file that was picked is
        // kept as is.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) &&
            !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(Window, target) || _closed ||
                _path != sourcePath || _docUrl == null) return;
        }
        // Never write over a document that is open, this one included.
        if (AppSettings.SamePath(target, sourcePath) ||
            _app.Windows.Any(w =>
                w.DocumentPath != null &&
                AppSettings.SamePath(w.DocumentPath, target)))
        {
            await Dialogs.InfoAsync(Window, "Couldn't export",
                $"\"{Path.GetFileName(target)}\" is open. Choose another name for the extract.");
            return;
        }
        // The export target is registered against the document URL before the page is asked to
        // extract.
        DocumentScheme.SetExportTarget(_docUrl, target, false);
        var reply = await PageAsync("return await window.allelin.extractPages(indexes);",
            PageOps.RefArgs(refs));
        // Success needs no message. Only a failed reply is reported.
        if (_closed || reply.Ok) return;
        OnCopyFailed(false, reply.Error);
    }

    private void OnPagesChanged(PagesChanged change)
    {
        // Only the first change marks the document dirty and retitles the window.
        if (!_dirty) { _dirty = true; UpdateTitle(); }

        _scalePrompt.Reset();
        // Fields the change leaves null keep their current values.
        if (change.Count is { } n) _pageCount = n;
        if (change.Current is { } c) _pageIndex = c;
        // Unless the change keeps the selection, the current sheet leads it; an insert
        // that already left its own pending selection keeps that one.
        if (!change.KeepsSelection && (change.Reason != "insert" || _pendingSheetSelection == null))
            _pendingSheetSelection = [_pageIndex];

        FollowSheetRename(change);

        // The previews that survived move to their new positions; the rest are fetched below.
        var carried = RemapThumbnails(change);
        // A different sheet set is no longer the sheets the filter listed, so a typed
        // search goes stale rather than silently lying.
        if (!change.InPlace && (_searchBox.GetText().Length > 0 || _search.Shown)) { _searchBox.SetText(""); ClearSearch(); }
        // The range covers whichever is longer, the new order or the page count. With 4 sheets and
        // previews carried to 0 and 1, sheets 2 and 3 are requested.
        var missing = Enumerable.Range(0, Math.Max(change.Order.Count, _pageCount))
            .Where(i => !carried.Contains(i))
            .ToList();
        if (missing.Count > 0 && _hasThumbnails) Call(ThumbnailRequest(missing));

        ScheduleModelRefresh();
        SyncActionStates();
    }

    /// <summary>Moves the remapped previews into the grid by position and returns the set
    /// that came across (so the rest can be fetched). Shared by every moving change.</summary>
    private HashSet<int> RemapThumbnails(PagesChanged change)
    {
        // The moved previews are gathered in a separate map before the cache is cleared, because a
        // new position can be an old index that has not been read yet. Swapping sheets 0 and 1
        // would otherwise overwrite one preview before it is moved.
        var moved = new Dictionary<int, Texture>();
        foreach (var (newPos, previewIdx) in change.KeptPreviews)
            if (_thumbnails.TryGetValue(previewIdx, out var t)) moved[newPos] = t;
        _thumbnails.Clear();
        foreach (var (i, t) in moved) _thumbnails[i] = t;
        _filmstrip.RemapThumbnails(change.KeptPreviews.Select(k => (k.Position, k.PreviewIndex)));
        for (var i = 0; i < _sheetRows.Count; i++)
            _sheetRows[i].Item1.SetPaintable(_thumbnails.TryGetValue(i, out var t) ? t : null);
        // The returned set holds new positions, which is the numbering the missing list is built
        // in.
        return [.. moved.Keys];
    }

    /// <summary>Applies a selection left pending by an insert once the model shows exactly
    /// the sheets that insert created, and only then: indexes are meaningless (and clamped
    /// badly) before the refresh lands. Out-of-range targets drop themselves here.</summary>
    private void ApplyPendingSheetSelection()
    {
        if (_pendingSheetSelection is not { } pending) return;
        // Returns early and keeps the pending selection until both the rows and the model report
        // PageTotal, so a later call applies it.
        if (_sheetRows.Count != PageTotal || _model.PageCount != PageTotal) return;
        // Cleared before use, so a pending selection is applied at most once.
        _pendingSheetSelection = null;
        _selectedSheets.Clear();
        foreach (var i in pending)
            if (i >= 0 && i < _sheetRows.Count) _selectedSheets.Add(i);
        _sheetSelection.Follow(_selectedSheets.ToList());
        ApplySheetHighlight();
        UpdateSheetsMenus();
    }

    /// <summary>Registers the sheet tools' actions; each press opens the tool's own dialog.</summary>
    private void BuildPageToolsActions()
    {
        DocAction("split-document", () => _ = SplitDocumentAsync());
        DocAction("export-sheet-images", () => _ = ExportSheetImagesAsync());
        DocAction("insert-blank-page", () => _ = InsertBlankPageAsync());
        DocAction("insert-image-pages", () => _ = InsertImagePagesAsync());
        DocAction("crop-pages", () => _ = CropPagesAsync());
        // A toggle, not a one-shot like the tools above: pressing it turns direct drawing on
        // (and off again), and the button says which.
        Toggle("draw-crop-box", () => _ = DrawCropBoxAsync());
        DocAction("resize-pages", () => _ = ResizePagesAsync());
        DocAction("stamp-all-sheets", () => _ = StampAllAsync());
    }

    /// <summary>Appends the crop, resize and stamp-all items, gated on Pro.</summary>
    private static Menu WithPageTools(Menu document, bool pro)
    {
        AppendGated(document, pro,
            Section(
                ("Crop Pages…", "crop-pages", null),
                ("Draw Crop Box", "draw-crop-box", null),
                ("Resize Pages…", "resize-pages", null)),
            Section(("Apply Stamp to Every Sheet…", "stamp-all-sheets", null)));
        return document;
    }

    /// <summary>Enables the sheet tools while a document is ready, keeping split and image
    /// export off while a sheet tool holds the document, and checks the crop toggle while
    /// the crop tool is active.</summary>
    private void SyncPageToolsActions(Action<string, bool> enable, Action<string, bool> check)
    {
        var ready = PageToolsMenu.Enabled(Edition.IsPro, _pageReady, _loaded, _path != null, PageTotal);
        foreach (var name in PageToolsActionNames)
        {
            // Only split and image export are held off while a tool is busy. The other tools
            // follow readiness alone.
            enable(name, ready && !(_docToolsBusy && (name == "split-document" || name == "export-sheet-images")));
        }
        check("draw-crop-box", _tool == "crop");
    }

    /// <summary>The sheet tools' gate: Pro, a readable file, a loaded document with pages, and
    /// a sync server that accepts the change; otherwise explain and report false.</summary>
    private async Task<bool> PageToolReadyAsync(PageToolsItem item)
    {
        if (!RequirePro()) return false;
        // These states return false without any dialog.
        if (!_pageReady || !_loaded || _path == null || PageTotal == 0) return false;
        // A sync server that keeps only markup cannot be told any page changed, so the
        // refusal says why instead.
        if (PageToolsMenu.RefusedWhileSynced(item, _syncLink, _syncStatus))
        {
            await Dialogs.InfoAsync(Window, "Sheets can't be changed on this sync server",
                "This document is synced through an older sync server that keeps only markup changes, "
                + "so no sheet change can be sent: not a blank page, a crop or a new size, nor a turn, "
                + "move or delete. Extract Sheets…, Split Document… and Export Sheets as Images… still "
                + "work. Ask whoever runs the server to update it, or disconnect the document (Sync ▸ "
                + "Disconnect Document) to change the pages here; the project then stops following this file.");
            return false;
        }
        return true;
    }

    /// <summary>Asks the page for the paper sizes and the sheets' frames as they stand now, so a
    /// dialog opens on the current document. Without a reply the remembered papers and no
    /// frames are used.</summary>
    private async Task<(IReadOnlyList<Paper> Papers, IReadOnlyList<SheetFrame> Frames)> PreparePageToolAsync()
    {
        var reply = await PageAsync(
            "return [window.allelin.paperSizes(), window.allelin.pageFrames()];",
            new JsonObject());
        // Without a reply, the remembered papers are used and no frames are given.
        if (!reply.Ok) return (Papers.Current, []);
        var (papers, frames) = PageToolsPage.ParsePrepare(reply.Value);
        // The reported sizes are remembered, which is what later replaces a failed reply.
        Papers.Remember(papers);
        return (Papers.Current, frames);
    }

    /// <summary>The sheet's name in the page's terms, for the dialogs that show each sheet.</summary>
    private string PageToolLabel(int index) =>
        PageTools.Label(_model.RawLabelFor(index), index);

    private SheetScopeModel PageToolScope(bool offerThis = true, bool defaultAll = false,
        string scopeOverride = null, string initialKey = null, int? targetPage = null)
    {
        // A page outside 0 to PageTotal-1, or none at all, falls back to the open page.
        var here = targetPage is >= 0 and var p && p < PageTotal ? p : _pageIndex;
        return new SheetScopeModel(here, PageTotal, SelectedSheets, PageToolLabel,
            offerThis, defaultAll, scopeOverride, initialKey);
    }

    /// <summary>The sheets a tool acts on: the selection when there is one, the open page
    /// otherwise.</summary>
    private IReadOnlyList<int> PageToolSelection()
    {
        // One selected sheet counts the same as none, so the open page is used.
        if (SelectedSheets.Count <= 1) return new[] { _pageIndex };
        return SelectedSheets;
    }

    private static Func<string, string> Registrar(List<string> urls)
    {
        // Every registered URL is recorded so the finally block can unregister all of them,
        // including after a failure or an early return.
        return file => { var url = DocumentScheme.Register(file); urls.Add(url); return url; };
    }

    /// <summary>The write error the staging module reported for any of these URLs, so a worker
    /// failure that resolves the call ok:false names the file rather than a bare reason.</summary>
    private static string FirstWriteError(IEnumerable<string> urls) =>
        urls.Select(DocumentScheme.LastError).FirstOrDefault(e => e != null);

    /// <summary>Splits the document into several files in a chosen folder.</summary>
    private async Task SplitDocumentAsync()
    {
        // The busy check follows the gate, so a second split while one is running returns without
        // a dialog.
        if (!await PageToolReadyAsync(PageToolsItem.SplitDocument) || _docToolsBusy) return;
        var path = _path;
        if (path == null) return;
        var stored = SplitOptions.FromStored(PageToolsSettings.Shared.Get("splitOptions"),
            SplitOptions.BaseOf(path));
        var answer = await SplitSheet.AskAsync(Window, stored, Path.GetDirectoryName(path), path, PageTotal,
            o => PageAsync("return await window.allelin.split.plan(o);", PageToolsPage.Options(o)));
        if (answer is null || _closed) return;
        PageToolsSettings.Shared.Set("splitOptions", answer.Options.ToStored());
        // Busy is set only after the dialog is answered, and the finally block always clears it.
        _docToolsBusy = true;
        SyncActionStates();
        var urls = new List<string>();
        try
        {
            var files = answer.Plan.RunFiles(answer.Folder, Registrar(urls));
            var reply = await PageWithProgressAsync("Splitting", "window.allelin.split.cancel(); 0",
                "return await window.allelin.split.run(files);", PageToolsPage.Files(files));
            if (_closed) return;
            if (!reply.Ok)
            {
                await Dialogs.InfoAsync(Window, "Couldn't split the document",
                    FirstWriteError(urls) ?? reply.Error);
                return;
            }
            var result = SplitResult.Parse(reply.Value);
            if (result.Cancelled) return;
            if (Program.Debug)
                Console.Error.WriteLine($"[splitdoc] wrote {result.Files} files to {answer.Folder}");
            var choice = await Dialogs.ChooseAsync(Window, result.DoneTitle(answer.Plan.Files.Count),
                result.DoneBody(answer.Folder),
                [("ok", "OK"), ("show", "Show in Files")]);
            if (choice == "show" && !_closed)
                await RevealAsync(answer.Plan.Paths(answer.Folder).FirstOrDefault(File.Exists) ?? answer.Folder);
        }
        finally
        {
            // This runs on every exit from the try, including the returns taken when the window
            // has closed.
            foreach (var url in urls) DocumentScheme.Unregister(url);
            _docToolsBusy = false;
            // Action states are not touched on a window that has closed.
            if (!_closed) SyncActionStates();
        }
    }

    /// <summary>Writes the chosen sheets as image files into a folder, asking before any
    /// existing file is replaced.</summary>
    private async Task ExportSheetImagesAsync()
    {
        if (!await PageToolReadyAsync(PageToolsItem.ExportImages) || _docToolsBusy) return;
        var path = _path;
        if (path == null) return;
        var (_, frames) = await PreparePageToolAsync();
        if (_closed) return;
        var stored = PageToolsSettings.Shared.Get("sheetImagesOptions");
        var scope = PageToolScope(defaultAll: true, scopeOverride: PageTools.Str(stored?["scope"]));
        var answer = await ImagesSheet.AskAsync(Window, ImagesOptions.FromStored(stored), scope, frames,
            Path.GetDirectoryName(path),
            o => PageAsync("return await window.allelin.sheetImages.plan(o);", PageToolsPage.Options(o)));
        if (answer is null || _closed) return;
        PageToolsSettings.Shared.Set("sheetImagesOptions",
            answer.Options.ToStored(SheetScopeModel.Key(answer.Scope)));
        // The plan is asked for again with the final options and pages. Both the replace check and
        // the run take their file names from this reply.
        var planned = await PageAsync("return await window.allelin.sheetImages.plan(o);",
            PageToolsPage.Options(answer.Options.ToPage(answer.Pages)));
        if (_closed) return;
        if (!planned.Ok)
        {
            ReportFailureMessage("export", planned.Error);
            await Dialogs.InfoAsync(Window, "Couldn't export the sheets", planned.Error);
            return;
        }
        var plan = ImagesPlan.Parse(planned.Value);
        var existing = plan.Items
            .Where(i => File.Exists(Path.Combine(answer.Folder, i.Name)))
            .Select(i => i.Name)
            .ToList();
        // Declining, or the window closing during the question, returns before _docToolsBusy is
        // set, so nothing needs undoing.
        if (existing.Count > 0 &&
            (!await Dialogs.ConfirmAsync(Window, ImagesPlan.ReplaceTitle(existing.Count),
                ImagesPlan.ReplaceBody(existing, answer.Folder), "Replace", destructive: true) || _closed))
            return;
        _docToolsBusy = true;
        SyncActionStates();
        var urls = new List<string>();
        try
        {
            var options = answer.Options.ToPage(plan.RunPages(answer.Folder, Registrar(urls)));
            var reply = await PageWithProgressAsync("Exporting", "window.allelin.sheetImages.cancel(); 0",
                "return await window.allelin.sheetImages.run(o);", PageToolsPage.Options(options));
            if (_closed) return;
            if (!reply.Ok)
            {
                var error = FirstWriteError(urls) ?? reply.Error;
                ReportFailureMessage("export", error);
                await Dialogs.InfoAsync(Window, "Couldn't export the sheets", error);
                return;
            }
            // A reply that is not a JSON object is read as an empty one, which has no cancelled
            // flag and so counts as done.
            var result = PageTools.Node(reply.Value) as JsonObject ?? new JsonObject();
            if (DocToolsPage.Flag(result, "cancelled")) return;
            if (Program.Debug)
                Console.Error.WriteLine($"[sheetimages] wrote {plan.Items.Count} images to {answer.Folder}");
            Telemetry.Capture("export_completed", new Dictionary<string, object>
            {
                ["export_kind"] = "images",
                ["file_count"] = plan.Items.Count,
            });
            await RevealAsync(plan.Paths(answer.Folder).FirstOrDefault(File.Exists) ?? answer.Folder);
        }
        finally
        {
            foreach (var url in urls) DocumentScheme.Unregister(url);
            _docToolsBusy = false;
            if (!_closed) SyncActionStates();
        }
    }

    /// <summary>Inserts a blank page beside the open page, sized as the dialog says.</summary>
    private async Task InsertBlankPageAsync()
    {
        if (!await PageToolReadyAsync(PageToolsItem.InsertBlankPage)) return;
        var (papers, frames) = await PreparePageToolAsync();
        if (_closed) return;
        // The open page and the total are taken before the dialog, so the position is worked out
        // against the document the dialog showed.
        var here = _pageIndex;
        var count = PageTotal;
        var options = await BlankPageSheet.AskAsync(Window,
            BlankPageOptions.FromStored(PageToolsSettings.Shared.Get("blankPageOptions")),
            papers, here < frames.Count ? frames[here] : null, PageToolLabel(here));
        if (options == null || _closed) return;
        PageToolsSettings.Shared.Set("blankPageOptions", options.ToStored());
        // The document may have changed while the dialog was open.
        if (!await PageToolReadyAsync(PageToolsItem.InsertBlankPage)) return;
        var at = BlankPageOptions.At(options.Position, here, count);
        // Set before the op runs so OnPagesChanged sees an insert with a pending selection and
        // leaves it in place.
        _pendingSheetSelection = options.Selection(at);
        await RunPageOpAsync("return await window.allelin.insertBlankPage(o);",
            PageToolsPage.Options(options.ToPage(at)));
    }

    /// <summary>Lets pictures dropped on the widget be inserted as pages.</summary>
    private void AddPictureDrop(Widget widget)
    {
        var drop = DropTarget.New(FileList.GetGType(), DragAction.Copy);
        // Returning no action while nothing is loaded, or outside Pro, refuses the drag before it
        // is dropped.
        drop.OnEnter += (_, _) => _loaded && Edition.IsPro ? DragAction.Copy : default;
        drop.OnDrop += (target, e) =>
        {
            if (!_loaded || !Edition.IsPro) return false;
            var files = ImagePagesFiles.Dropped(WelcomeWindow.FileListPaths(e.Value.GetBoxed()));
            if (files.Count == 0) return false;
            // Opened once the drop has finished, not inside it.
            GLib.Functions.IdleAdd(IdlePriority, () =>
            {
                _ = InsertImagePagesAsync(files);
                // Returning false means the idle callback runs once.
                return false;
            });
            return true;
        };
        widget.AddController(drop);
    }

    private Task<List<string>> PickPicturesAsync() =>
        Dialogs.OpenFilesAsync(Window, "Choose the pictures (JPEG, PNG or TIFF): one sheet each.",
            _path != null ? Path.GetDirectoryName(_path) : null,
            [Dialogs.Filter("Pictures",
                ImagePagesFiles.Patterns.SelectMany(p => new[] { p, p.ToUpperInvariant() }).ToArray())]);

    /// <summary>Inserts one sheet per picture, from a drop or from the file picker.</summary>
    private async Task InsertImagePagesAsync(IReadOnlyList<string> dropped = null)
    {
        if (!await PageToolReadyAsync(PageToolsItem.InsertImagePages)) return;
        // A non-empty drop skips the file picker. Otherwise the picker's list is used.
        var chosen = dropped is { Count: > 0 } ? dropped.ToList() : await PickPicturesAsync();
        if (chosen.Count == 0 || _closed) return;
        var (papers, frames) = await PreparePageToolAsync();
        if (_closed) return;
        var here = _pageIndex;
        var answer = await ImagePagesSheet.AskAsync(Window,
            ImagePagesOptions.FromStored(PageToolsSettings.Shared.Get("imagePagesOptions")),
            papers, here < frames.Count ? frames[here] : null, PageToolLabel(here),
            chosen, PickPicturesAsync);
        if (answer is null || _closed) return;
        var options = answer.Options;
        PageToolsSettings.Shared.Set("imagePagesOptions", options.ToStored());
        // The document may have changed while the dialog was open.
        if (!await PageToolReadyAsync(PageToolsItem.InsertImagePages)) return;
        var items = new List<JsonObject>();
        var unreadable = new List<string>();
        foreach (var file in answer.Files)
        {
            if (PrepareImage(file) is { } prepared)
                items.Add(ImagePagesFiles.Item(ServeSource(prepared.Source), file, prepared.Resolution));
            else
                unreadable.Add(Path.GetFileName(file));
        }
        if (unreadable.Count > 0)
            await Dialogs.InfoAsync(Window, ImagePagesFiles.UnreadableTitle(unreadable.Count),
                ImagePagesFiles.UnreadableBody(unreadable, items.Count > 0));
        if (items.Count == 0 || _closed) return;
        // The document may have shrunk while the dialogs were open, so the sheet is clamped to the
        // last one. Sheet 7 in a 5-sheet document becomes 4. An empty document is already refused
        // by the gate above.
        here = Math.Min(here, PageTotal - 1);
        var at = options.At(PageOps.SheetRef(_model.PageInfo(here), here), here);
        _pendingSheetSelection = options.Selection(here, PageTotal, items.Count);
        await RunPageOpAsync("return await window.allelin.insertImagePages(images, o);",
            PageToolsPage.ImagePagesArgs(items, options.ToPage(at)));
    }

    /// <summary>Returns a file the page can read as it is, or a PNG copy of the picture with its
    /// orientation applied; null when the file can't be read as a picture.</summary>
    private static (string Source, double? Resolution)? PrepareImage(string path)
    {
        try
        {
            var head = new byte[8];
            using (var stream = File.OpenRead(path))
                stream.Read(head, 0, head.Length);
            // Files the page can read as they are pass through unchanged. Anything else is
            // converted to PNG.
            if (ImagePagesFiles.PageReads(head)) return (path, null);
            // A null pixbuf is turned into an IOException so the catch below reports it like any
            // other unreadable file.
            var picture = Pixbuf.NewFromFile(path) ?? throw new IOException("not a picture");
            // When orientation yields no new pixbuf, the original picture is kept.
            picture = picture.ApplyEmbeddedOrientation() ?? picture;
            var folder = Path.Combine(Path.GetTempPath(), "Allelin-ImagePages");
            Directory.CreateDirectory(folder);
            // A fresh GUID name keeps each conversion from overwriting another in the shared temp
            // folder.
            var converted = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".png");
            picture.Savev(converted, "png", [], []);
            return (converted, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or GException)
        {
            Console.Error.WriteLine("[pagetools] picture: " + e.Message);
            return null;
        }
    }

    private Task CropPagesAsync() => ShowCropAsync(null, null);
}
