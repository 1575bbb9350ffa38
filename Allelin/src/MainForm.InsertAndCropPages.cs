/*
 * Implements the page tools on the main form (blank pages, picture pages, crop, resize, stamping
 * onto sheets and a PDF/A-2b copy) and places the column's pop-out pins and one-time hint. Each
 * page tool runs the same sequence: check the tool is ready, await the paper and sheet lists, show
 * a dialog seeded from PageToolsSettings, store the dialog's choices, check readiness and disposal
 * again, record _pendingSheetSelection, then run a script in the page through RunPageOpAsync.
 * Cropping can loop through the page: Retry arms box drawing, and OnCropDrawn later reopens the
 * dialog with the drawn margins. The PDF/A export is guarded by _docToolsBusy and captures the
 * document path before its first await.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private async Task InsertBlankPageAsync()
    {
        // Readiness is checked before any dialog so an unavailable tool shows nothing. It is
        // checked again after the dialog because state can change while the modal dialog is open.
        if (!PageToolReady(PageToolsItem.InsertBlankPage)) return;

        // The dialog is seeded with the sheet the page goes after, or null when _pageIndex is past
        // the end of the returned sheet list.
        var (papers, sheets) = await PreparePageToolAsync();
        // The await can outlast the window, and a disposed form can't own a dialog.
        if (IsDisposed) return;

        // Captured before the dialog, so the position is resolved against the page and total seen
        // when the dialog opened.
        int after = _pageIndex, total = PageTotal;
        BlankPageOptions options;
        using (var dialog = new BlankPageDialog(
            BlankPageOptions.FromStored(PageToolsSettings.Shared.Get("blankPageOptions")),
            papers, after < sheets.Count ? sheets[after] : null, PageToolLabel(after)))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            options = dialog.Options;
        }
        // The choices are saved before the recheck, so they are kept even if the insertion is then
        // abandoned.
        PageToolsSettings.Shared.Set("blankPageOptions", options.ToStored());

        if (IsDisposed || !PageToolReady(PageToolsItem.InsertBlankPage)) return;
        // Turns the chosen position into an absolute sheet index from the captured page and total.
        int index = BlankPageOptions.At(options.Position, after, total);
        _pendingSheetSelection = options.Selection(index);
        await RunPageOpAsync("return await window.allelin.insertBlankPage(o);", PageToolsPage.Options(options.ToPage(index)));
    }

    /// <summary>
    /// A drag without file-drop data passes null to ImagePagesFiles.Dropped instead of throwing.
    /// </summary>
    private static List<string> DroppedPictures(DragEventArgs e)
        => ImagePagesFiles.Dropped(e.Data?.GetData(DataFormats.FileDrop) as string[]);

    private void OnPicturesDragOver(object sender, DragEventArgs e)
    {
        // Copy is offered only for the Pro edition with a ready page, an open document and at
        // least one usable dropped file. Otherwise None shows the refusal cursor.
        e.Effect = Edition.IsPro && _ready && _docId != null && DroppedPictures(e).Count > 0
            ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void OnPicturesDrop(object sender, DragEventArgs e)
    {
        var files = DroppedPictures(e);
        if (files.Count == 0 || !_ready || _docId == null) return;
        // BeginInvoke lets the drop event return before the dialogs open, and the returned task is
        // not awaited.
        BeginInvoke(() => InsertImagePagesAsync(files));
    }

    private async Task InsertImagePagesAsync(IReadOnlyList<string> dropped = null)
    {
        if (!PageToolReady(PageToolsItem.InsertImagePages)) return;

        string[] chosen;
        // Dropped files skip the file picker entirely.
        if (dropped is { Count: > 0 })
        {
            chosen = dropped.ToArray();
        }
        else
        {
            using var open = Program.MakeOpenDialog();
            open.Title = "Choose the pictures (JPEG, PNG, HEIC or TIFF): one sheet each.";
            open.Filter = "Pictures (*.jpg; *.png; *.heic; *.tif)|*.jpg;*.jpeg;*.jpe;*.png;*.heic;*.heif;*.tif;*.tiff;*.bmp;*.gif|All files (*.*)|*.*";
            open.Multiselect = true;
            // The picker starts in the open document's folder when the document has a path.
            if (_path != null) open.InitialDirectory = Path.GetDirectoryName(_path);
            if (open.ShowDialog(this) != DialogResult.OK || open.FileNames.Length == 0) return;
            chosen = open.FileNames;
        }

        var (papers, sheets) = await PreparePageToolAsync();
        if (IsDisposed) return;

        int after = _pageIndex;
        ImagePagesOptions options;
        IReadOnlyList<string> ordered;
        using (var dialog = new ImagePagesDialog(
            ImagePagesOptions.FromStored(PageToolsSettings.Shared.Get("imagePagesOptions")),
            papers, after < sheets.Count ? sheets[after] : null, PageToolLabel(after), chosen))
        {
            // The dialog can reorder or remove files, so its list, not the chosen one, is used
            // from here on.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Files.Count == 0) return;
            options = dialog.Options;
            ordered = dialog.Files;
        }
        PageToolsSettings.Shared.Set("imagePagesOptions", options.ToStored());

        if (IsDisposed || !PageToolReady(PageToolsItem.InsertImagePages)) return;

        var items = new List<JsonObject>();
        var unreadable = new List<string>();
        // Each file is prepared in dialog order. A failure is collected by file name and does not
        // stop the rest.
        foreach (var file in ordered)
        {
            var prepared = PrepareImage(file);
            if (prepared is var (source, dpi))
            {
                items.Add(ImagePagesFiles.Item(ServeSource(source), file, dpi));
            }
            else
            {
                unreadable.Add(Path.GetFileName(file));
            }
        }

        if (unreadable.Count > 0)
        {
            // Unreadable files are reported once, and the body is told whether any pictures remain
            // to insert.
            PageToolFailed(ImagePagesFiles.UnreadableTitle(unreadable.Count),
                ImagePagesFiles.UnreadableBody(unreadable, items.Count > 0));
        }
        if (items.Count == 0) return;

        // Pages may have been removed while the dialog was open. For example, _pageIndex 9 with
        // PageTotal now 5 gives 4.
        after = Math.Min(after, PageTotal - 1);
        // The insertion point is computed from that page's sheet reference, not just its index.
        var at = options.At(PageOps.SheetRef(_model.PageInfo(after), after), after);
        _pendingSheetSelection = options.Selection(after, PageTotal, items.Count);
        await RunPageOpAsync("return await window.allelin.insertImagePages(images, o);",
            PageToolsPage.ImagePagesArgs(items, options.ToPage(at)), "Inserting pictures…");
    }

    /// <summary>
    /// A file the page reads as it is comes back unchanged; any other picture is converted
    /// to a PNG in the temp folder, turned by its EXIF orientation, with its resolution kept
    /// when it has one. Null when the file can't be read.
    /// </summary>
    private static (string Source, double? Dpi)? PrepareImage(string path)
    {
        try
        {
            // The header decides whether the page can read the file directly.
            var head = new byte[8];
            // Reads up to eight header bytes. On a shorter file the unread bytes stay zero from
            // the new array.
            using (var check = File.OpenRead(path)) check.Read(head, 0, head.Length);
            // A directly readable file is served by its own path, with no resolution given.
            if (ImagePagesFiles.PageReads(head)) return (path, null);

            // GDI+ throws OutOfMemoryException for a format it can't decode, which is why that
            // exception is caught below.
            using var image = System.Drawing.Image.FromFile(path);
            if (image.PropertyIdList.Contains(PropertyTagOrientation))
            {
                // The tag is read as a little-endian 16-bit value. For example, bytes 06 00 give
                // 6, a 90° turn. Only 3, 6 and 8 are handled, so mirrored orientations are left as
                // stored.
                var tag = image.GetPropertyItem(PropertyTagOrientation)?.Value;
                if (tag != null && tag.Length >= 2)
                    switch (tag[0] | tag[1] << 8)
                    {
                        case 3: image.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone); break;
                        case 6: image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone); break;
                        case 8: image.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone); break;
                    }
            }
            // A resolution is reported only when one of these two property tags is present.
            // Otherwise it is null, so GDI+'s default resolution isn't passed off as the file's
            // own.
            double? dpi = image.PropertyIdList.Contains(0x011A) || image.PropertyIdList.Contains(0x5111)
                ? image.HorizontalResolution : null;
            // CreateDirectory does nothing when the folder already exists.
            var dir = Path.Combine(Path.GetTempPath(), "Allelin-ImagePages");
            Directory.CreateDirectory(dir);
            // A GUID in "N" form (32 hex digits) gives each converted copy its own name, so
            // repeated inserts never overwrite each other.
            var target = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".png");
            // The PNG is written after the rotation, so its pixels are upright.
            image.Save(target, System.Drawing.Imaging.ImageFormat.Png);
            return (target, dpi);
        }
        // A denied or locked file, a corrupt image or a missing codec counts as unreadable.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or OutOfMemoryException or ArgumentException or System.Runtime.InteropServices.ExternalException)
        {
            return null;
        }
    }

    /// <summary>The EXIF orientation tag.</summary>
    private const int PropertyTagOrientation = 0x0112;

    /// <summary>
    /// The menu entry opens the dialog with no drawn box and no page.
    /// </summary>
    private Task CropPagesAsync() => ShowCropAsync(null, null);

    /// <summary>
    /// The crop dialog, seeded from a drawn box when there is one; Retry arms drawing a box
    /// and keeps the dialog's unit and scope in <see cref="CropModel.DrawChoices"/>.
    /// </summary>
    private async Task ShowCropAsync(JsonObject drawn, int? page)
    {
        if (!PageToolReady(PageToolsItem.CropPages)) return;

        var (papers, sheets) = await PreparePageToolAsync();
        if (IsDisposed) return;

        var stored = PageToolsSettings.Shared.Get("cropOptions");
        var choices = CropModel.DrawChoices;
        // DrawChoices is cleared as soon as it is read, so the unit and scope kept by a Retry seed
        // only the next opening.
        CropModel.DrawChoices = null;
        // With a drawn box, the scope kept by Retry is used and the stored scope is ignored.
        // Without one, the stored scope is used.
        var scope = PageToolScope(true, false,
            drawn == null ? PageTools.Str(stored?["scope"]) : null, drawn != null ? choices?.Item2 : null, page);
        // The drawn page is used only when it lies in 0..PageTotal-1. For example, page 3 of 10
        // gives 3, while null or 12 falls back to _pageIndex.
        int after = page is >= 0 and var at && at < PageTotal ? at : _pageIndex;
        var model = CropModel.From(stored, drawn, choices, after < sheets.Count ? sheets[after] : null);
        DialogResult result;
        SheetScopeKind sheetScope;
        using (var dialog = new CropDialog(model, scope))
        {
            result = dialog.ShowDialog(this);
            // The model is read whatever the result, because Retry needs its unit.
            model = dialog.Model;
            sheetScope = dialog.Scope;
        }

        if (IsDisposed) return;
        // Retry keeps the unit and scope, then arms drawing with the select tool. The drawn box
        // comes back through OnCropDrawn, which reopens this dialog. The trailing "; 0" makes the
        // script's value a plain number.
        if (result == DialogResult.Retry)
        {
            CropModel.DrawChoices = (model.UnitName, SheetScopeModel.Key(sheetScope));
            ExecAsync("window.allelin." + PageToolsPage.DrawCropCall("select") + "; 0");
            return;
        }
        if (result != DialogResult.OK) return;

        // The scope key is stored with the options, so the next opening restores it.
        PageToolsSettings.Shared.Set("cropOptions", model.ToStored(SheetScopeModel.Key(sheetScope)));
        if (!PageToolReady(PageToolsItem.CropPages)) return;
        _pendingSheetSelection = PageToolSelection();
        await RunPageOpAsync("return await window.allelin.cropPages(pages, spec);",
            PageToolsPage.PagesSpec(scope.Indexes(sheetScope), model.Spec()));
    }

    /// <summary>Arms drawing a crop box with the current tool.</summary>
    private void DrawCropBox()
    {
        if (!PageToolReady(PageToolsItem.DrawCropBox)) return;
        // Unlike Retry, drawing here starts with the current tool.
        ExecAsync("window.allelin." + PageToolsPage.DrawCropCall(_tool) + "; 0");
    }

    private void OnCropDrawn(JsonElement m)
    {
        // Non-Pro editions and messages CropDrawn can't parse are ignored.
        if (!Edition.IsPro || CropDrawn.Parse(m) is not { } drawn) return;
        BeginInvoke(async () =>
        {
            // A negative page in the message means none was given, so the current page is used.
            int page = drawn.Page >= 0 ? drawn.Page : _pageIndex;
            // The page converts the drawn rectangle into margins. A failed call drops the box
            // without a message, and a non-object value becomes an empty object so the dialog
            // still opens.
            var result = await PageAsync("return window.allelin.cropMargins(page, rect);",
                PageToolsPage.CropMarginsArgs(page, drawn.Rect));
            if (IsDisposed || !result.Ok) return;
            var margins = PageTools.Node(result.Value) as JsonObject ?? new JsonObject();
            await ShowCropAsync(margins, page);
        });
    }

    private async Task ResizePagesAsync()
    {
        if (!PageToolReady(PageToolsItem.ResizePages)) return;

        // Resizing needs only the paper list, so the sheets are discarded.
        var (papers, _) = await PreparePageToolAsync();
        if (IsDisposed) return;

        var stored = PageToolsSettings.Shared.Get("resizeOptions");
        var scope = PageToolScope(true, false, PageTools.Str(stored?["scope"]));
        ResizeOptions options;
        SheetScopeKind sheetScope;
        using (var dialog = new ResizeDialog(ResizeOptions.FromStored(stored), papers, scope))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            options = dialog.Options;
            sheetScope = dialog.Scope;
        }
        PageToolsSettings.Shared.Set("resizeOptions", options.ToStored(SheetScopeModel.Key(sheetScope)));

        if (IsDisposed || !PageToolReady(PageToolsItem.ResizePages)) return;
        _pendingSheetSelection = PageToolSelection();
        await RunPageOpAsync("return await window.allelin.resizePages(pages, spec);",
            PageToolsPage.PagesSpec(scope.Indexes(sheetScope), options.Spec()));
    }

    private async Task StampAllAsync()
    {
        if (!PageToolReady(PageToolsItem.StampAll)) return;

        // The stamp library is loaded before the choice list is built from it.
        await LoadStampLibraryAsync();
        if (IsDisposed) return;
        var stamps = new List<StampAllDialog.StampChoice>();
        // A selected stamp offers itself first.
        if (_selection is [var selected])
        {
            var markup = _model.Find(selected);
            // The selected markup is offered only if it is a stamp, and it is flagged as coming
            // from the selection.
            if (markup != null && StampAllOptions.IsStamp(markup))
                stamps.Add(new StampAllDialog.StampChoice(
                    StampAllOptions.SelectedTitle(markup), StampAllOptions.SourceFor(selected), true));
        }
        // Library stamps come first, then custom tool-chest stamps, whose tool is each entry's
        // second item.
        foreach (var tool in Stamps.Library.Concat(
            Stamps.Custom(AppSettings.ToolChestEntries).Select(c => c.Item2)))
            stamps.Add(new StampAllDialog.StampChoice(tool.Name, StampAllOptions.SourceForEntry(tool.Json), false));

        var stored = PageToolsSettings.Shared.Get("stampAllOptions");
        // This is true only when the selected stamp was added at the head of the list.
        bool selectedFirst = stamps.Count > 0 && stamps[0].FromSelected;
        var scope = PageToolScope(false, true);
        StampAllDialog.StampChoice stamp;
        StampAllOptions options;
        SheetScopeKind sheetScope;
        using (var dialog = new StampAllDialog(stamps, PageTools.Str(stored?["stamp"]),
            StampAllOptions.FromStored(stored, selectedFirst), scope))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Stamp is not { } chosen) return;
            stamp = chosen;
            options = dialog.Options;
            sheetScope = dialog.Scope;
        }
        // The stamp is remembered by its title, which is passed back as the preselection on the
        // next run.
        PageToolsSettings.Shared.Set("stampAllOptions", options.ToStored(stamp.Title));

        if (IsDisposed) return;  // a window closing under the dialog leaves no host to reach
        // This call uses PageAsync instead of RunPageOpAsync, so no sheet selection is recorded
        // and the result is handled here.
        var result = await PageAsync("return await window.allelin.stampToSheets(source, options);",
                PageToolsPage.StampAllArgs(stamp.Source, options.ToPage(scope.Indexes(sheetScope))));
        if (IsDisposed) return;

        if (!result.Ok)
        {
            PageToolFailed("Couldn't apply the stamp", result.Error);
            return;
        }
        // Zero added sheets means nothing was stamped, which the message explains as the stamp's
        // own sheet being the only one chosen.
        if (StampAllOptions.Added(result.Value) == 0)
        {
            MessageBox.Show(this, "No sheets to stamp\n\nThe selected stamp's own sheet is the only one chosen.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void AddPdfAExportItem(ToolStripMenuItem export)
    {
        // The click starts the export without awaiting the returned task.
        _pdfaItem = Item("PDF/&A-2b Copy…", Keys.None, (_, _) => ExportPdfAAsync());
        export.DropDownItems.Add(_pdfaItem);
    }

    private void UpdatePdfACommand()
    {
        if (_pdfaItem == null) return;  // before the menu is built
        // The command is disabled while a document tool runs, as well as when the menu rules
        // refuse it.
        _pdfaItem.Enabled = DocToolsMenu.Enabled(DocToolsItem.PdfA, Edition.IsPro, _ready,
            _docId != null, _path != null) && !_docToolsBusy;
        _pdfaItem.ToolTipText = DocToolsMenu.Tooltip(Edition.IsPro);
    }

    /// <summary>
    /// Writes a PDF/A-2b copy of the open document: a check run, a confirmation that runs the
    /// check again when the attachments choice changes, then the save. The path is captured
    /// when the run starts.
    /// </summary>
    private async Task ExportPdfAAsync()
    {
        // The pattern captures _path now, so the copy's default name and folder don't follow a
        // path change during the run.
        if (!RequirePro() || !_ready || _docToolsBusy || _path is not { } path || _docId == null) return;
        // The busy flag blocks a second run. The finally block clears it and refreshes the
        // commands even when a step returns early.
        _docToolsBusy = true;
        try
        {
            bool keep = false;
            // The check is rerun whenever the attachments box is toggled. For example, keep false,
            // the user ticks the box, picked becomes true, so keep is set to true and the check
            // reruns; if the next confirmation leaves the box unchanged, the loop ends.
            while (true)
            {
                // The cancel script is given so the progress UI can stop a running check.
                var probe = await PageWithProgressAsync("Making the PDF/A copy",
                    "window.allelin.pdfa.cancel(); 0", "return await window.allelin.pdfa.run(options);", PdfAText.RunArgs(keep));
                if (IsDisposed) return;  // the window closed mid-run (the WebView is gone)
                if (!probe.Ok)
                {
                    MessageBox.Show(this, "Couldn't make a PDF/A copy\n\n" + probe.Error,
                        Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var report = PdfAReport.Parse(probe.Value);
                if (!report.CanWrite)
                {
                    MessageBox.Show(this, report.Title + "\n\n" + report.Body,
                        Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // The button is enabled and closes the dialog when clicked, so ShowDialog returns
                // it.
                var save = new TaskDialogButton("Save As…", true, true);
                var page = new TaskDialogPage {
                    Caption = "Export PDF/A-2b Copy",
                    Heading = report.Title,
                    Text = "An archive copy for record sets: markups flattened into the sheets, " +
                        "every font embedded, an sRGB colour profile and archive metadata. " +
                        "The open document is not changed.\n\n" + report.Body,
                    Buttons = { save, TaskDialogButton.Cancel },
                    DefaultButton = save
                };
                // The checkbox appears only when the report finds attachments. Without it, picked
                // is false, matching the initial keep.
                if (report.HasAttachments)
                    page.Verification = new TaskDialogVerificationCheckBox("Keep attachments as PDF/A-3", keep);
                if (TaskDialog.ShowDialog(this, page) != save || IsDisposed) return;
                var picked = page.Verification?.Checked ?? false;
                if (picked == keep) break;
                keep = picked;
            }
            await SavePdfAAsync(path);
        }
        finally { _docToolsBusy = false; if (!IsDisposed) UpdateDocToolsCommands(); }
    }

    private async Task SavePdfAAsync(string path)
    {
        using var dialog = new SaveFileDialog
        {
            Title = "Save the PDF/A copy",
            Filter = "PDF documents (*.pdf)|*.pdf",
            FileName = PdfAText.SaveAsName(path),
            InitialDirectory = Path.GetDirectoryName(path) ?? "",
            OverwritePrompt = true,
            AddExtension = true,
            DefaultExt = "pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var target = CombineList.WithPdfExtension(dialog.FileName);
        // The copy must not be the open file (compared by full path) or any file another window
        // has open.
        if (AppSettings.SamePath(Path.GetFullPath(target), Path.GetFullPath(path)) ||
            _context.WindowFor(target) != null)
        {
            MessageBox.Show(this, "The PDF/A copy can't replace the open document. Choose another name.",
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The target is registered under an id, so the page writes to DocumentBase plus that id.
        // The finally block unregisters it even when the write fails or throws.
        var docId = _docs.Register(target);
        // _copyError is cleared so an earlier write's error isn't shown. When set, it is preferred
        // over the call's own error.
        _copyError = null;
        PageCallResult result;
        try
        {
            result = await PageAsync("return await window.allelin.pdfa.write(url);", PdfAText.WriteArgs(DocumentBase + docId),
                DocToolsPage.Timeout);
        }
        finally { _docs.Unregister(docId); }
        if (IsDisposed) return;  // a PDF/A write can run long; never touch the closed WebView after it
        if (!result.Ok)
        {
            MessageBox.Show(this, "Couldn't write the PDF/A copy\n\n" + (_copyError ?? result.Error),
                Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Shows the written copy in Explorer.
        try
        {
            // Explorer's /select argument opens the folder with the copy highlighted. A failure to
            // launch it is ignored because the copy is already written.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"")
                { UseShellExecute = true });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException) { }
    }

    /// <summary>Resets each column section's pop-out pin, its accessible name and its tooltip.</summary>
    private void UpdatePopOutButtons()
    {
        foreach (var (pin, section) in new[] { (_propsPopOut, ColumnSection.Properties),
                                               (_listPopOut, ColumnSection.List) })
        {
            pin.On = false;
            pin.AccessibleName = PopOutRules.ButtonName(section, false);
            _layoutTips.SetToolTip(pin, PopOutRules.CurrentTooltip(section, false));
        }
    }

    private void PositionPopOut(Point pin, bool pinOnList)
    {
        // Sizes are given in logical units and scaled to the form's DPI. At 150%, 22 becomes 33.
        var near = LogicalToDeviceUnits(22);
        int gap = LogicalToDeviceUnits(4), edge = LogicalToDeviceUnits(8);
        _propsPopOut.Visible = ColumnHasProperties;
        _listPopOut.Visible = ColumnHasList;

        if (ColumnHasProperties)
        {
            // Beside the given pin, or at the inspector's top right when the pin sits on the list.
            var at = !pinOnList
                ? new Point(pin.X - gap - near, pin.Y)
                : _rightHost.RectangleToClient(_inspector.RectangleToScreen(_inspector.ClientRectangle)) is var c
                    ? new Point(c.Right - edge - near - (_inspector.VerticalScroll.Visible ? SystemInformation.VerticalScrollBarWidth : 0), c.Top + LogicalToDeviceUnits(5))
                    : pin;
            // Location is set only when it differs, so an unchanged position causes no move.
            if (_propsPopOut.Location != at) _propsPopOut.Location = at;
            // Child index 0 is the top of the z-order, so BringToFront runs only when another
            // control sits above the pin.
            if (_rightHost.Controls.GetChildIndex(_propsPopOut) != 0) _propsPopOut.BringToFront();
        }

        int claimed = 0;
        // Both handles are needed for the screen-coordinate conversions below.
        if (ColumnHasList && _listBar.IsHandleCreated && _rightHost.IsHandleCreated)
        {
            // Inside the tab bar, pinned to its right.
            var lb = _rightHost.RectangleToClient(_listBar.RectangleToScreen(_listBar.ClientRectangle));
            // At 100% with the list bar's right edge at 300, this gives 300-8-22=270. It gives 244
            // when the other pin also sits on the list.
            int x = lb.Right - edge - near - (pinOnList ? near + gap : 0);
            var loc = new Point(x, lb.Top + Math.Max(0, (lb.Height - near) / 2));
            if (_listPopOut.Location != loc) _listPopOut.Location = loc;
            if (_rightHost.Controls.GetChildIndex(_listPopOut) != 0) _listPopOut.BringToFront();
            // The width taken from the bar's right end is 8+22+4=34 at 100%, or 60 with both pins
            // on the list.
            claimed = edge + near + (pinOnList ? near + gap : 0) + gap;
        }

        // At least 4 logical units of padding are always kept. The inline filter is resized only
        // when the padding actually changes.
        var reserve = Math.Max(LogicalToDeviceUnits(4), claimed);
        if (_listBar.Padding.Right != reserve)
        {
            _listBar.Padding = new Padding(_listBar.Padding.Left, 0, reserve, 0);
            SizeInlineFilter();
        }
        UpdatePopOutHint();
    }

    /// <summary>
    /// The one-time "you can pop panels out" hint, shown over a docked column section in one
    /// window at a time. A screenshot run can force it without using up the user's hint.
    /// </summary>
    private void UpdatePopOutHint()
    {
        // over is true when the rules name a section to show the hint over.
        bool over = PopOutRules.HintSection(
            !RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder),
            ColumnHasProperties, ColumnHasList) is var section && section.HasValue;
        bool force = Environment.GetEnvironmentVariable("ALLELIN_SCREENSHOT_POPOUTHINT") == "1";
        // The hint is shown only when the form is live and visible and no other window holds it,
        // and PopOutRules agrees. A hint this window already shows is not treated as used up.
        bool want = IsHandleCreated && Visible && over && !IsDisposed
            && (_popOutHintWindow == null || _popOutHintWindow == this)
            && PopOutRules.ShowHint(AppSettings.PopOutHintShown && _popOutHintWindow != this,
                Program.Headless, force, AppSettings.PropertiesDetached, AppSettings.ListDetached,
                ColumnHasProperties || ColumnHasList, _popOutHintEnded);
        if (!want)
        {
            if (_popOutHint != null) EndHintWindow();
            return;
        }

        // The hint control is created once per showing. Dismissing it ends it for the launch,
        // while choosing detaches whichever section it currently covers.
        if (_popOutHint == null)
        {
            _popOutHint = new PopOutHint { Backdrop = () => PaneBack(PanelSide.Right) };
            _popOutHint.Dismissed += () => { _popOutHintEnded = true; EndHintWindow(); };
            _popOutHint.Chosen += () => DetachedPanels.SetDetached(PopOutHintSection, true);
            _rightHost.Controls.Add(_popOutHint);
            _popOutHintWindow = this;
            if (!force) AppSettings.PopOutHintShown = true;   // a screenshot never uses up the user's hint
        }
        // The section is refreshed on every call, so Chosen acts on the latest one.
        PopOutHintSection = section.Value;

        var area = _rightHost.DisplayRectangle;
        // Over the list, the hint sits 2 units below the tab bar. Otherwise it sits 31 units below
        // the area's top.
        int top = section == ColumnSection.List && _listBar.IsHandleCreated
            ? _rightHost.RectangleToClient(_listBar.RectangleToScreen(_listBar.ClientRectangle)).Bottom + LogicalToDeviceUnits(2)
            : area.Top + LogicalToDeviceUnits(31);   // just under a header's pin
        int margin = LogicalToDeviceUnits(10);
        // The hint is inset 10 units on each side. At 100%, a 200-pixel area gives a width of 180.
        int width = Math.Max(0, area.Width - 2 * margin);
        _popOutHint.SetBounds(area.Left + margin, top, width, _popOutHint.HeightFor(area.Width - 2 * margin));
        _popOutHint.BringToFront();
    }

    /// <summary>
    /// Removes and disposes the hint. It releases the window claim only when this form holds it.
    /// </summary>
    private void EndHintWindow()
    {
        if (_popOutHint == null) return;
        _rightHost.Controls.Remove(_popOutHint);
        _popOutHint.Dispose();
        _popOutHint = null;
        if (_popOutHintWindow == this) _popOutHintWindow = null;
    }

    /// <summary>Ends the pop-out hint for the rest of this launch.</summary>
    internal static void EndPopOutHint() => _popOutHintEnded = true;
}
