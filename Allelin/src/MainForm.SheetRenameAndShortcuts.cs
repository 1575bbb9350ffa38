/*
 * Handles three jobs for the main window: printing a whole folder set, renaming sheets in the
 * sheet list, and applying keyboard shortcut overrides. Print Set shows a dialog, saves unsaved
 * work, then runs a batch script in the page; printer copies gathered in _printSetCopies during
 * that run are either printed one by one or deleted. Renaming keeps its state in _renamingItem,
 * _renameRef, _renameShown and _renameGone, and edits can only be opened through BeginSheetRename.
 * ApplyShortcuts runs at start-up and again whenever the settings raise ShortcutsChanged; it
 * restores each menu item's built keys whenever no override applies.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm
{
    private async Task PrintSetAsync()
    {
        // _printDialogOpen stops a second call from opening another dialog while one is already
        // showing.
        if (!CanRunSetOp() || !_pageHasPrintSet || _printDialogOpen) return;
        _printDialogOpen = true;
        PrintDialogResult? dialog;
        PrintModel model;
        try
        {
            model = new PrintModel(BuildPrintSetContext(), PrintStore.Get, null, PrintStore.LastPrinter);
            // The predicate reports a target path as taken when it names a file in the set or a
            // file open in some window, and a preview callback is passed only when a document path
            // exists.
            using var d = new PrintDialog(model, Composer.ComposeAsync, PrintProgressAsync,
                target => _setFiles!.Any(f => AppSettings.SamePath(f.Path, target)) || _context.WindowFor(target) != null,
                _setFolder, _path == null ? null : PrintPreviewAsync);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            dialog = d.Result;
        }
        finally { _printDialogOpen = false; }
        // A null result and any action other than PrintSet or SetPdf end here, as does a form that
        // was closed while the dialog was up.
        if (dialog is not { Action: PrintDialogAction.PrintSet or PrintDialogAction.SetPdf } || IsDisposed) return;
        // A path is passed only for SetPdf; null means the set goes to a printer.
        await RunPrintSetAsync(model, dialog.Action == PrintDialogAction.SetPdf ? dialog.Path : null);
    }

    private static string? DefaultPrinterName()
    { try { var s = new System.Drawing.Printing.PrinterSettings(); return s.IsValid && s.IsDefaultPrinter ? s.PrinterName : null; }
      catch (Exception e) when (e is System.Drawing.Printing.InvalidPrinterException or System.ComponentModel.Win32Exception) { return null; } }

    /// <summary>
    /// A missing, non-numeric, NaN or infinite value reads as 0, and a finite value is truncated,
    /// so 3.9 becomes 3.
    /// </summary>
    private static int ExtraInt(JsonObject extra, string name) => extra[name] is { } node && Styles.Number(node) is { } number && double.IsFinite(number) ? (int)number : 0;

    private async Task RunPrintSetAsync(PrintModel model, string? pdf)
    {
        // Trailing separators are trimmed first; otherwise GetFileName of "C:\Sets\Job\" would
        // return "" instead of "Job".
        var folderName = Path.GetFileName(_setFolder!.TrimEnd('\\', '/'));
        // The selected files are used only when that option is on and at least one is selected;
        // otherwise every set file is used.
        var files = model.SetUseSelected && SelectedSetFiles() is { Count: > 0 } selected ? selected : [.. _setFiles!];
        if (files.Count == 0) return;
        var plan = PrintSetBatch.For(model.SetEach, model.SetCover, pdf != null);
        // If the save fails or is cancelled, nothing is printed.
        if (_dirty && !await SaveAsync()) return;
        JsonArray? rows = plan.Cover ? await CoverIndexAsync() : null;
        var pageOptions = model.SetPageOptions();
        string? exportId = null;
        string target;
        // A PDF export gets a registered id and a document URL as its target; a printer run
        // targets the first file's URL instead.
        if (plan.Pdf)
        {
            exportId = _docs.Register(pdf!);
            _docs.SetExportTarget(exportId, pdf!, false);
            target = DocumentBase + exportId;
        }
        else target = DocUrl(files[0].Path);
        var argFiles = files.Select(FileArg).ToList();
        if (plan.Each) argFiles = argFiles.Select(PrintSetBatch.EachFile).ToList();
        var args = PrintSetBatch.Args(pageOptions, target, PrintSetBatch.Finish(plan.Pdf, folderName, plan.Cover, TransmittalBatch.Today(DateTime.Now), rows), plan.Each);
        // This list starts empty before the run and is read after it, and every exit below that
        // doesn't print a copy deletes it.
        _printSetCopies = [];
        _copyError = null;
        // In each-file mode the script returns the runAll result directly. Otherwise it reports
        // zero pages if any file was cancelled or none produced pages, and only then calls
        // finishPrint and merges its fields into the result.
        var run = await RunSetOpAsync(SetOp.Print,
            "const B = window.allelin.batch;\n" +
            "if (args.each) return await B.runAll(files, \"print\", args.options, { save: \"never\" });\n" +
            "B.beginPrint();\nconst results = JSON.parse(await B.runAll(files, \"print\", args.options, { save: \"never\" }));\n" +
            "if (results.some(r => r.cancelled) || !results.some(r => r.ok && r.result && r.result.pages > 0)) return JSON.stringify({ results, pages: 0 });\n" +
            "const fin = JSON.parse(await B.finishPrint(args.target, args.finish));\nreturn JSON.stringify({ results, ...fin });", argFiles, args);
        await Task.Delay(100);
        var copies = _printSetCopies!;
        // The field is reset to null so the list taken here isn't shared with a later run.
        _printSetCopies = null;
        if (exportId != null) _docs.Unregister(exportId);
        if (run == null || IsDisposed) { foreach (var copy in copies) PrintComposer.TryDelete(copy); return; }
        if (ReportSetFailure(SetOp.Print, run)) { foreach (var copy in copies) PrintComposer.TryDelete(copy); return; }
        // The failure text is built before the cancel check because the later reports append it.
        var failures = SetText.Failures(run.Results);
        if (SetText.Cancelled(run.Results))
        { foreach (var copy in copies) PrintComposer.TryDelete(copy); ShowSetReport("Print Set stopped", "Nothing was sent to the printer.", false); return; }
        if (plan.Pdf)
        {
            // Counts missing from Extra read as 0 through ExtraInt, so for example no "cover" key
            // reports no cover sheet.
            var (title, body) = PrintSetBatch.PdfReport(Path.GetFileName(pdf!), ExtraInt(run.Extra, "pages"), ExtraInt(run.Extra, "files"),
                ExtraInt(run.Extra, "cover") > 0, run.Ms, run.Results);
            ShowSetReport(title, body, false);
            return;
        }
        if (copies.Count == 0) { ShowSetReport("Nothing to print", "No file had the sheets asked for." + failures, false); return; }
        // A partial failure is reported, but the copies that were produced are still printed.
        if (failures.Length > 0) ShowSetReport("Some files were left out", failures.Trim(), true);
        for (var k = 0; k < copies.Count; k++)
        {
            // If the form closes partway through, the remaining copies are deleted rather than
            // printed.
            if (IsDisposed) PrintComposer.TryDelete(copies[k]);
            else
            {
                // A single copy is titled with the folder name. With several, copy k takes file
                // k's name, and any copy beyond the file count falls back to the folder name.
                var title = copies.Count == 1 ? folderName : (k < files.Count ? Path.GetFileNameWithoutExtension(files[k].Path) : folderName);
                await PrintCopyAsync(copies[k], model, title, true);
            }
        }
    }

    // ----- Sheet rename and auto-detect -----

    private void BuildSheetRenaming()
    {
        _sheetList.LabelEdit = true;
        // Editing is refused unless _renameStarting is set, so clicking a label never opens the
        // editor; only BeginSheetRename does.
        _sheetList.BeforeLabelEdit += (_, e) => { if (!_renameStarting) e.CancelEdit = true; };
        _sheetList.AfterLabelEdit += OnSheetLabelEdited;
        _sheetList.MouseDoubleClick += (_, e) =>
        {
            if (_sheetList.GetItemAt(e.X, e.Y) is { } item && Allowed(Command.RenameSheet)) BeginSheetRename(item);
        };
        _sheetList.KeyDown += (_, e) =>
        {
            // Only Enter and F2 are handled, and neither does anything while a rename is already
            // open.
            if (e.KeyCode is not (Keys.Return or Keys.F2) || _renamingItem != null) return;
            if (_sheetList.SelectedItems.Count == 0) return;
            // F2 is always consumed and then gated by RequirePro; Enter is consumed only when
            // renaming is allowed, so otherwise it passes through.
            if (Allowed(Command.RenameSheet) || e.KeyCode == Keys.F2)
            { e.SuppressKeyPress = e.Handled = true; if (RequirePro()) BeginSheetRename(_sheetList.SelectedItems[0]); }
        };
        _renameMenuItem.Click += (_, _) => { if (_menuSheet != null && RequirePro()) BeginSheetRename(_menuSheet); };
        _detectMenuItem.Click += (_, _) => _ = DetectSheetNumbersAsync();
        _sheetMenu.Items.Add(_renameMenuItem);
        _sheetMenu.Items.Add(_renameDetectSeparator);
        _sheetMenu.Items.Add(_detectMenuItem);
        _sheetMenu.Renderer = Chrome.Renderer;
        _sheetMenu.Opening += (_, e) =>
        {
            // The sheet under the pointer, or else the selected one.
            var point = _sheetList.PointToClient(Cursor.Position);
            // When the menu opens from the keyboard with the pointer outside the list, the first
            // selected sheet is used.
            _menuSheet = _sheetList.ClientRectangle.Contains(point) ? _sheetList.GetItemAt(point.X, point.Y)
                : _sheetList.SelectedItems.OfType<ListViewItem>().FirstOrDefault();
            _renameMenuItem.Visible = _menuSheet != null;
            _renameDetectSeparator.Visible = _menuSheet != null;
            _detectMenuItem.Enabled = _docId != null && HasPageFunction("detectSheetNumbers");
            _renameMenuItem.Enabled = HasPageFunction("setPageLabel");
            UpdateSheetMenuPageItems(_menuSheet != null);
            // The menu is cancelled when it would have no visible or enabled entries.
            if (!_renameMenuItem.Visible && !_detectMenuItem.Enabled && !AnySheetMenuPageItem) e.Cancel = true;
        };
        _sheetList.ContextMenuStrip = _sheetMenu;
    }

    private bool RequirePro()
    { if (Edition.IsPro) return true; UpgradePrompt.Show(this); return false; }

    private bool IsRenaming(ListViewItem item) => ReferenceEquals(item, _renamingItem);

    private void BeginSheetRename(ListViewItem item)
    {
        // The page must offer setPageLabel, no rename may be open, and the item must carry an int
        // page index.
        if (!HasPageFunction("setPageLabel") || _renamingItem != null || item.Tag is not int raw) return;
        item.Selected = true; item.Focused = true; item.EnsureVisible();
        // The shown text and sheet reference are captured before editing, so the commit uses the
        // sheet as it was when the edit began.
        _renameShown = item.Text;
        _renameRef = PageOps.SheetRef(_model.PageInfo(raw), raw);
        _renamingItem = item;
        _renameStarting = true;
        // The flag is raised only for the duration of BeginEdit, which lets BeforeLabelEdit pass
        // this one edit; finally lowers it again.
        try { item.BeginEdit(); }
        finally { _renameStarting = false; }
    }

    private void OnSheetLabelEdited(object? sender, LabelEditEventArgs e)
    {
        // If no rename was tracked, the item is found from e.Item, but only when that index is
        // within the list.
        var item = _renamingItem ?? (e.Item >= 0 && e.Item < _sheetList.Items.Count ? _sheetList.Items[e.Item] : null);
        // Rename state is cleared before any return, so every path leaves no rename open.
        _renamingItem = null;
        var renameRef = _renameRef;
        _renameRef = null;
        // _renameGone is set by FollowSheetRename when the sheet disappeared, so its edit is
        // dropped.
        if (_renameGone) { e.CancelEdit = true; return; }
        if (item?.Tag is not int raw) { e.CancelEdit = true; return; }
        var decision = SheetNaming.Decide(_renameShown, e.Label);
        switch (decision.Kind)
        {
            case RenameKind.Set: CommitSheetName(raw, decision.Label!, renameRef); break;
            // Clearing cancels the list's own text change and sends an empty label to the page
            // instead.
            case RenameKind.Clear: e.CancelEdit = true; CommitSheetName(raw, "", renameRef); break;
            default: e.CancelEdit = true; break;
        }
        // Focus goes back to the list after the edit event has finished.
        BeginInvoke(() => { if (!IsDisposed && _sheetList.Visible) _sheetList.Focus(); });
    }

    private void CommitSheetName(int index, string label, JsonNode? sheet = null)
    {
        // Permission and page support are checked again because they can change while the editor
        // is open.
        if (!Allowed(Command.RenameSheet) || !HasPageFunction("setPageLabel")) return;
        Call("setPageLabel", sheet ?? PageOps.SheetRef(_model.PageInfo(index), index), label);
    }

    // A reorder while renaming: if the sheet being renamed is gone or has moved, the editor is closed.
    private void FollowSheetRename(PagesChanged change)
    {
        if (_renamingItem?.Tag is not int raw) return;
        // _renameGone is raised only while EndSheetRename runs, so an edit ended for a vanished
        // sheet is cancelled.
        if (SheetNaming.Follow(change.Order, raw) is not { } updated) { _renameGone = true; EndSheetRename(); _renameGone = false; return; }
        // A moved sheet has its editor ended without the flag, so the label goes through the
        // normal path using the reference captured at the start.
        if (updated != raw) EndSheetRename();
    }

    private void EndSheetRename()
    {
        if (_renamingItem == null) return;
        // Moving focus to the list ends the editor; if AfterLabelEdit already ran, _renamingItem
        // is already null.
        _sheetList.Focus();
        if (_renamingItem != null) _renamingItem = null;
    }

    private async Task DetectSheetNumbersAsync()
    {
        if (_docId == null || !HasPageFunction("detectSheetNumbers") || !RequirePro()) return;
        if (MessageBox.Show(this, "Detect sheet numbers?\n\nEvery sheet whose title block shows a sheet number (like A-101 or A1.01) is renamed to it, replacing names from the file and names edited by hand. Sheets without one keep their names. Save to write the names into the PDF.",
            Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        var task = PageAsync("return JSON.parse(await window.allelin.detectSheetNumbers());", new JsonObject());
        // The busy dialog appears only when the detection hasn't already finished.
        if (!task.IsCompleted) BusyDialog.Run(this, "Detecting sheet numbers…", task);
        var read = await task;
        if (IsDisposed) return;
        // A failed read is reported as a zero result, with the error text and a warning icon.
        var result = read.Ok ? DetectResult.Parse(read.Value) : new DetectResult(0, 0, 0);
        MessageBox.Show(this, SheetNaming.ResultTitle(result, !read.Ok) + "\n\n" + SheetNaming.ResultBody(result, SheetCount, read.Ok ? null : read.Error),
            Edition.DisplayName, MessageBoxButtons.OK, read.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Tooltips are held by weak references so registering one doesn't keep it alive; the lock
    /// guards the shared list, and the same tip is returned.
    /// </summary>
    internal static ToolTip KeyedTips(ToolTip tip) { lock (ComponentTips) ComponentTips.Add(new WeakReference<ToolTip>(tip)); return tip; }

    // ----- Keyboard shortcuts -----

    private void ApplyToolShortcuts()
    {
        Tools.SetKeys(KeyCatalog.Shared.ToolKeys(KeyCatalog.Shared.Clean(AppSettings.ShortcutOverrides)));
    }

    private void InitShortcuts()
    {
        ApplyShortcuts();
        AppSettings.ShortcutsChanged += OnShortcutsChanged;
        // The handler is removed on close so the settings event no longer points at a closed form.
        FormClosed += (_, _) => AppSettings.ShortcutsChanged -= OnShortcutsChanged;
    }

    private void OnShortcutsChanged()
    {
        // Nothing is applied before the handle exists; calls from other threads are sent to the UI
        // thread.
        if (IsDisposed || !IsHandleCreated) return;
        if (InvokeRequired) BeginInvoke(new Action(ApplyShortcuts));
        else ApplyShortcuts();
    }

    private List<(ToolStripMenuItem Item, string Path, string Text)> ShortcutMenuItems()
    {
        // Tool items are left out because their key text is set separately from _toolMenuItems.
        var tools = new HashSet<ToolStripItem>(_toolMenuItems.Values);
        var found = new List<(ToolStripMenuItem, string, string)>();
        void Walk(ToolStripItemCollection items, string path)
        {
            foreach (var menu in items.OfType<ToolStripMenuItem>())
            {
                // Only leaf items are collected. A "PDF" item under File then Export gets the path
                // "File ▸ Export" and the text "PDF".
                if (menu.HasDropDownItems) Walk(menu.DropDownItems, path + " ▸ " + menu.Text);
                else if (!tools.Contains(menu)) found.Add((menu, path, menu.Text ?? ""));
            }
        }
        foreach (var top in MainMenuStrip!.Items.OfType<ToolStripMenuItem>()) Walk(top.DropDownItems, top.Text ?? "");
        return found;
    }

    // A key name that Keys doesn't know is treated as unbound.
    private static Keys ToKeys(KeySpec spec)
    {
        var baseSpec = spec.Base;
        // Modifiers are ORed onto the base key, so Ctrl+Shift+P becomes Keys.P | Keys.Control |
        // Keys.Shift.
        var keys = Enum.TryParse<Keys>(baseSpec.WinFormsKeyName, out var code) ? code : Keys.None;
        if (baseSpec.Ctrl) keys |= Keys.Control;
        if (baseSpec.Shift) keys |= Keys.Shift;
        if (baseSpec.Alt) keys |= Keys.Alt;
        return keys;
    }

    /// <summary>
    /// The KeyCode mask strips modifier bits, so the name is only the base key, such as "P".
    /// </summary>
    private static KeySpec? FromKeys(Keys keys) => KeySpec.FromWinForms(
        (keys & Keys.KeyCode).ToString(), (keys & Keys.Control) != 0, (keys & Keys.Alt) != 0, (keys & Keys.Shift) != 0);

    // A key the menu item won't take shows as plain text in the display string instead.
    private static void SetMenuKey(ToolStripMenuItem item, KeySpec? spec)
    {
        if (spec is not { } chord) { item.ShortcutKeys = Keys.None; item.ShortcutKeyDisplayString = null; return; }
        // On success the display string is cleared, so the menu shows the text derived from
        // ShortcutKeys.
        try { item.ShortcutKeys = ToKeys(chord); item.ShortcutKeyDisplayString = null; }
        catch (InvalidEnumArgumentException) { item.ShortcutKeys = Keys.None; item.ShortcutKeyDisplayString = chord.Display; }
    }

    // Built-in accelerators stay at their built values unless the cleaned overrides table
    // contains that command's ID.
    private void ApplyShortcuts()
    {
        var catalog = KeyCatalog.Shared;
        var overrides = catalog.Clean(AppSettings.ShortcutOverrides);
        Tools.SetKeys(catalog.ToolKeys(overrides));
        var menuItems = ShortcutMenuItems();
        // The matches run parallel to menuItems by index, and a null match leaves that item
        // untouched.
        var matches = MenuMatcher.Match(catalog, menuItems.Select(item => (item.Path, item.Text)).ToList());
        for (var i = 0; i < menuItems.Count; i++)
        {
            if (matches[i] is not { } command) continue;
            var item = menuItems[i].Item;
            // The built keys are recorded only the first time an item is seen, so they survive any
            // number of later overrides.
            if (!_builtMenuKeys.ContainsKey(item)) _builtMenuKeys[item] = (item.ShortcutKeys, item.ShortcutKeyDisplayString);
            // Fixed commands ignore overrides and always keep their built keys.
            if (!command.Fixed && overrides.TryGetValue(command.Id, out var value))
                SetMenuKey(item, KeySpec.Parse(value));
            else
            {
                // Put back what the built item carried.
                var (built, label) = _builtMenuKeys[item];
                try { item.ShortcutKeys = built; } catch (InvalidEnumArgumentException) { }
                item.ShortcutKeyDisplayString = label;
            }
        }
        foreach (var (id, item) in _toolMenuItems)
            if (Tools.Find(id) is { } info) item.ShortcutKeyDisplayString = info.Key;
        var names = _shortcutTips.KeysByTitle(catalog, overrides);
        // The open forms are copied to a list before any form is retipped.
        foreach (var open in Application.OpenForms.Cast<Form>().ToList()) RetipForm(open, names);
        // The page receives the tool key map only once it is ready.
        if (_ready) ExecAsync(ShellScripts.ToolKeys(Tools.PageKeyMap()));
        UpdatePopOutButtons();
        DetachedPanels.RefreshTips();
    }

    private static void RetipForm(Form form, IReadOnlyDictionary<string, string> names)
    {
        void Item(ToolStripItem item)
        {
            // Each text is rewritten only when Retip changes it, and drop-down children are
            // visited recursively.
            if (item.ToolTipText is { Length: > 0 } tip && ShortcutTips.Retip(tip, names) is var retipped && retipped != tip) item.ToolTipText = retipped;
            if (item.AccessibleDescription is { Length: > 0 } hint && ShortcutTips.Retip(hint, names) is var retippedHint && retippedHint != hint) item.AccessibleDescription = retippedHint;
            if (item.AccessibleName is { Length: > 0 } name)
            {
                // Accessible names that begin with a tool's title followed by " tool" are rebuilt
                // from that tool rather than retipped.
                if (Tools.Listed.FirstOrDefault(t => name.StartsWith(t.Title + " tool", StringComparison.Ordinal)) is { } tool) item.AccessibleName = AccessibleText.Tool(tool);
                else if (ShortcutTips.Retip(name, names) is var retippedName && retippedName != name) item.AccessibleName = retippedName;
            }
            if (item is ToolStripDropDownItem drop) foreach (ToolStripItem child in drop.DropDownItems) Item(child);
        }
        foreach (var menu in A11y.Descendants(form).OfType<ToolStrip>())
            foreach (ToolStripItem item in menu.Items) Item(item);
        List<ToolTip> tips;
        lock (ComponentTips)
        {
            // Dead references are pruned and live tips are copied out under the lock, so the
            // retipping runs outside it.
            ComponentTips.RemoveAll(w => !w.TryGetTarget(out _));
            tips = ComponentTips.Select(w => w.TryGetTarget(out var t) ? t : null).OfType<ToolTip>().ToList();
        }
        foreach (var control in A11y.Descendants(form))
            foreach (var tip in tips)
                if (tip.GetToolTip(control) is { Length: > 0 } text && ShortcutTips.Retip(text, names) is var retipped && retipped != text) tip.SetToolTip(control, retipped);
        // The accessible descriptions of buttons and check boxes are also retipped.
        foreach (var control in A11y.Descendants(form))
            if (control is System.Windows.Forms.Button or CheckBox && control.AccessibleDescription is { Length: > 0 } hint
                && ShortcutTips.Retip(hint, names) is var retippedHint && retippedHint != hint) control.AccessibleDescription = retippedHint;
    }
}
