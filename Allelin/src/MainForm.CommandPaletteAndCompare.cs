using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The main window: native chrome around an embedded WebView2 page view
/// that draws the PDF.
/// </summary>
internal sealed partial class MainForm : Form
{
    private ToolStripMenuItem BuildCommandPaletteItem()
    {
        return _commandPaletteMenuItem = Item("Command &Palette…", Keys.Control | Keys.K,
            (_, _) => ToggleCommandPalette());
    }

    internal void ToggleCommandPalette(string? query = null)
    {
        // The shortcuts list is closed only when the palette is about to open, not when this call
        // closes it.
        if (CommandPaletteForm.For(this) == null)
        {
            ShortcutsOverlay.For(this)?.CloseList();
        }

        CommandPaletteForm.Toggle(this, BuildPaletteCatalog, SheetThumbnail, query);
    }

    private Image? SheetThumbnail(int index)
    {
        var key = index.ToString(CultureInfo.InvariantCulture);
        // Thumbnails are keyed by the sheet index as an invariant-culture string; a sheet with no
        // thumbnail yet gives null.
        return _thumbs.Images.ContainsKey(key) ? _thumbs.Images[key] : null;
    }

    /// <summary>What Ctrl+K can reach, in this order: Menu, Tools, tool
    /// chest presets, project tools, stamps, then Sheets and Markups when
    /// a document is open.</summary>
    private IReadOnlyList<PaletteEntry> BuildPaletteCatalog()
    {
        var doc = _ready && _docId != null;
        var pro = Edition.IsPro;
        var entries = new List<PaletteEntry>();
        entries.AddRange(PaletteCatalog.Menu(PaletteMenuItems()));
        entries.AddRange(PaletteCatalog.Tools(_tool,
            t => _toolMenuItems.TryGetValue(t.Name, out var mi) ? mi.Enabled : (doc && EditionRules.ToolAllowed(t.Name, pro)),
            t => () =>
            {
                // Clicking the menu row runs the same path as the menu, including its checks;
                // tools without a row are selected directly.
                if (_toolMenuItems.TryGetValue(t.Name, out var mi))
                    mi.PerformClick();
                else
                    SelectTool(t.Name, false);
            }));
        entries.AddRange(PaletteCatalog.Presets(AppSettings.ToolChestEntries,
            doc && Allowed(Command.ToolChest),
            p => () => UsePreset(p)));
        entries.AddRange(PaletteCatalog.ProjectToolEntries(_projectTools,
            doc && Allowed(Command.ToolChest),
            p => () => UsePreset(p)));
        entries.AddRange(PaletteCatalog.StampEntries(Stamps.Library, AppSettings.ToolChestEntries,
            doc && Allowed(Command.Stamps),
            p => () =>
            {
                // Entitlement is checked again when the entry runs, since the edition may change
                // after the catalog was built.
                if (Allowed(Command.Stamps))
                    UsePreset(p);
            }));
        if (doc)
        {
            entries.AddRange(PaletteCatalog.Sheets(_model, _pageIndex, i => () => GoToSheet(i)));
            entries.AddRange(PaletteCatalog.Markups(_model, (page, id) =>
                () =>
                {
                    // The view may have unloaded between building and running the entry, so
                    // readiness is checked at run time.
                    if (_ready) ExecAsync(PaletteScripts.Reveal(page, _pageIndex, id));
                }));
        }

        return entries;
    }

    /// <summary>Every leaf item of the live menu tree, with the menus and
    /// submenus it lives under, for the palette's Menu band. Hidden items,
    /// placeholder items, the Tools menu's rows, the Command Palette item
    /// and the Stamps menu are skipped.</summary>
    private IEnumerable<PaletteMenuItem> PaletteMenuItems()
    {
        // Tool rows, the palette's own item and the Stamps menu are left out of the Menu band;
        // tools and stamps reach the palette through their own bands, so this keeps them from
        // appearing twice.
        var skip = new HashSet<ToolStripItem>(_toolMenuItems.Values) { _commandPaletteMenuItem, _stampsMenuItem };
        var found = new List<PaletteMenuItem>();
        foreach (var band in MainMenuStrip!.Items.OfType<ToolStripMenuItem>().ToList())
        {
            // Let each menu fill itself in before it is read.
            try { DropDownOpening?.Invoke(band, new object[] { EventArgs.Empty }); } catch (System.Reflection.TargetInvocationException) { }
            Walk(band.DropDownItems, new List<string>(new[] { band.Text ?? "" }));
        }

        void Walk(ToolStripItemCollection items, List<string> path)
        {
            // The collection is copied with ToList because the opening handler may rebuild it
            // during the walk.
            foreach (var item in items.OfType<ToolStripMenuItem>().ToList())
            {
                if (!item.Available || skip.Contains(item))
                {
                    continue;
                }
                // An item counts as a submenu if it has drop-down items or declares them; only
                // childless items become palette entries.
                if (item.HasDropDownItems || item.DropDownItems.Count > 0)
                {
                    try { DropDownOpening?.Invoke(item, new object[] { EventArgs.Empty }); } catch (System.Reflection.TargetInvocationException) { }
                    // The path is copied for each submenu, so sibling branches never share one
                    // growing list.
                    Walk(item.DropDownItems, path.Append(item.Text ?? "").ToList());
                }
                else if (!IsPlaceholder(item))
                {
                    var leafItem = item;
                    var label = item.Text ?? "";
                    found.Add(new PaletteMenuItem(path, label, MenuKeys(item), item.Enabled, item.Checked,
                        string.Join("/", path.Select(ShortcutCatalog.CleanTitle)) + "/" + ShortcutCatalog.CleanTitle(label),
                        () =>
                        {
                            // The item is checked again when the entry runs, because the menu may
                            // have been rebuilt or disabled since the catalog was built.
                            if (leafItem.IsDisposed || !leafItem.Enabled)
                            {
                                System.Media.SystemSounds.Beep.Play();
                                return;
                            }
                            leafItem.PerformClick();
                        }));
                }
            }
        }

        return found;
    }

    /// <summary>The chord a menu leaf shows, as the shortcuts list does.</summary>
    private static string MenuKeys(ToolStripMenuItem item) =>
        !string.IsNullOrEmpty(item.ShortcutKeyDisplayString) ? item.ShortcutKeyDisplayString! :
        item.ShortcutKeys != Keys.None ? KeysText(item.ShortcutKeys) : "";

    /// <summary>Empty bands that stand for "nothing here yet" rather
    /// than a command.</summary>
    private static bool IsPlaceholder(ToolStripMenuItem item) =>
        !item.Enabled && item.Text is "No Recent Documents" or "No Layers" or "Open a document to list the stamps" or "My Stamps";

    private void UpdateCompactCommand()
    {
        if (_compactItem == null) return;
        var (enabled, reason) = Compaction.MenuState(_docId != null ? _compactPlan : null);
        if (enabled) return;
        _compactItem.Enabled = false;
        _compactItem.ToolTipText = reason;
    }

    /// <summary>Asks the view what its next save would do and updates
    /// the Compact command from the answer.</summary>
    private async Task RefreshCompactPlanAsync()
    {
        if (_docId == null || !_ready) return;
        // A view without savePlan returns null, and a failed or timed-out call clears the plan.
        var result = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;",
            new JsonObject(), TimeSpan.FromSeconds(10));
        // The form may have closed during the await, up to ten seconds.
        if (IsDisposed) return;
        _compactPlan = result.Ok ? Compaction.ParsePlan(result.Value) : null;
        UpdateCompactCommand();
    }

    /// <summary>After a save: shows the "Compacted" note when the save
    /// compacted the file, then refreshes the save plan.</summary>
    private void OnSavedCompaction(bool compacted)
    {
        if (compacted) ShowCompactNote();
        RefreshCompactPlanAsync();
    }

    private void ShowCompactNote()
    {
        _compactNote = "Compacted";
        if (_compactNoteTimer == null)
        {
            // The timer is made once and reused; it is disposed together with the form.
            _compactNoteTimer = new System.Windows.Forms.Timer { Interval = (int)Compaction.NoteTime.TotalMilliseconds };
            _compactNoteTimer.Tick += (_, _) =>
            {
                // Stopping in the handler makes the note a one-shot that clears after NoteTime.
                _compactNoteTimer.Stop();
                _compactNote = "";
                if (!IsDisposed) UpdateStatusBar();
            };
            Disposed += (_, _) => _compactNoteTimer.Dispose();
        }
        // A second compact saving lands while the note is still up:
        // restart the timer rather than blinking it off.
        _compactNoteTimer.Stop();
        _compactNoteTimer.Start();
        UpdateStatusBar();
    }

    private ToolStripMenuItem BuildCompareDocumentsItem()
    {
        _compareDocumentsMenuItem = Gate(Doc(Item("Compare &Documents…", Keys.None, (_, _) => CompareDocumentsAsync())), Command.Compare);
        return _compareDocumentsMenuItem;
    }

    private ToolStripMenuItem BuildRemoveCloudsItem()
    {
        _removeCloudsMenuItem = Gate(Doc(Item("Remove &Compare Clouds", Keys.None, (_, _) => RemoveCompareClouds())), Command.Compare);
        return _removeCloudsMenuItem;
    }

    /// <summary>A document open, a view that supports it, a PDF path and
    /// the entitlement enable a comparison; removing clouds needs clouds
    /// among the document's markups.</summary>
    private void UpdateCompareCommands()
    {
        if (_compareDocumentsMenuItem == null || _removeCloudsMenuItem == null) return;
        var open = _ready && _docId != null;
        var entitled = Allowed(Command.Compare);
        var viewSupports = CompareDocs.CanCompare(HasPageFunction);
        var removeSupported = CompareDocs.CanRemove(HasPageFunction);
        // A second comparison cannot start while one is running.
        _compareDocumentsMenuItem.Enabled = open && entitled && viewSupports && _path != null && !_comparingDocuments;
        // Remove Compare Clouds is enabled only when the current markups contain compare clouds.
        _removeCloudsMenuItem.Enabled = open && entitled && removeSupported && CompareDocs.HasClouds(_model.Markups);
        _compareDocumentsMenuItem.ToolTipText = !entitled ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
            : !viewSupports ? "Needs the drawing view's compare.diff(), which this version doesn't have yet." : "";
        _removeCloudsMenuItem.ToolTipText = !entitled ? "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings."
            : !removeSupported ? "Needs the drawing view's compare.removeClouds(), which this version doesn't have yet."
            : "Delete every cloud Compare Documents added (one undo step)";
    }

    /// <summary>Picks the other PDF and the compare options, then runs
    /// the comparison in the page view.</summary>
    private async Task CompareDocumentsAsync()
    {
        // The same conditions as the menu state are checked again, because this can be reached
        // while the menu state is out of date.
        if (_docId == null || _path == null || _comparingDocuments || !CompareDocs.CanCompare(HasPageFunction) || !RequirePro()) return;
        string file;
        using (var open = Program.MakeOpenDialog())
        {
            open.Title = "Compare";
            open.Multiselect = false;
            // The picker opens in the current document's folder.
            open.InitialDirectory = Path.GetDirectoryName(_path) ?? "";
            if (open.ShowDialog(this) != DialogResult.OK) return;
            file = open.FileName;
        }
        var otherName = Path.GetFileName(file);
        var settings = CompareOptionsDialog.Ask(this, DisplayName, otherName, AppSettings.CompareOptions(SheetCount));
        if (settings == null) return;
        // The chosen options are saved before the run, so they are kept even if the comparison
        // fails or is cancelled.
        AppSettings.SetCompareOptions(settings);
        await RunCompareAsync(file, settings);
    }

    private async Task RunCompareAsync(string file, CompareSettings settings)
    {
        _comparingDocuments = true;
        _compareLastProgress = null;
        UpdateCompareCommands();
        var otherName = Path.GetFileName(file);
        try
        {
            var run = PageAsync(
                "const R = window.allelin;\nconst regions = await R.compare.diff(url, map, options);\nconst ids = cloud ? R.compare.cloud(regions, style) : [];\nconst last = R.compare.lastDiff();\nconst seen = {};\nconst pages = [];\nregions.forEach(function (r) { if (!seen[r.page]) { seen[r.page] = true; pages.push(r.page); } });\nreturn { pages: pages, report: R.compare.report(regions), clouds: ids.length, pairs: last.pairs, ms: last.ms };",
                settings.ToArgs(ServeSource(file), otherName),
                CompareDocs.Timeout);
            // Slow starts show native progress; swift comparisons finish
            // before anything to dismiss (CompareDocs.ProgressDelay).
            if (await Task.WhenAny(run, Task.Delay(CompareDocs.ProgressDelay)) != run && !IsDisposed)
            {
                // The dialog starts from the last progress message already received, so a report
                // that arrived during the delay is not lost.
                using var dialog = new CompareProgressDialog(
                    CompareDocs.InitialTotal(settings, SheetCount),
                    _compareLastProgress,
                    () => ExecAsync("if (window.allelin && window.allelin.compare && window.allelin.compare.cancelDiff) window.allelin.compare.cancelDiff(); 0"));
                _compareProgress = dialog;
                // The reference is cleared even if Run throws, so later progress messages are not
                // sent to a disposed dialog.
                try { dialog.Run(this, run); } finally { _compareProgress = null; }
            }
            // The run is awaited here whether or not the dialog was shown, so both paths take the
            // same result handling below.
            var result = await run;
            if (IsDisposed) return;
            if (!result.Ok)
            {
                // A cancelled comparison ends quietly, with no warning box.
                if (CompareDocs.IsCancelled(result.Error)) return;
                MessageBox.Show(this, "Couldn't compare the documents\n\n" + result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ShowCompareResult(CompareResult.Parse(result.Value), settings.Cloud, otherName);
        }
        finally
        {
            // The flag is reset in finally so that a failure, a cancel or a closed form never
            // leaves Compare Documents disabled.
            _comparingDocuments = false;
            if (!IsDisposed) UpdateCompareCommands();
        }
    }

    /// <summary>What Compare Documents leaves on screen: the markups list
    /// filtered to the comparison when the result calls for it, the sheet
    /// the result points to, and a message box summing it up.</summary>
    private void ShowCompareResult(CompareResult result, bool clouded, string otherName)
    {
        if (result.ShowsList(clouded))
        {
            // The list is opened only if it is hidden, since toggling would otherwise close it.
            if (!_listShown) ToggleMarkupsList();
            _filterBox.Text = "Compare";
        }

        var showPage = result.SheetToShow(_pageIndex);
        // SheetToShow may return null, and then the current sheet stays in view.
        if (showPage is { } page) GoToSheet(page);

        MessageBox.Show(this,
            CompareDocs.ResultTitle(result, clouded) + "\n\n" + CompareDocs.ResultBody(result, clouded, otherName),
            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void OnCompareProgress(CompareProgressMessage progress)
    {
        _compareLastProgress = progress;
        _compareProgress?.Update(progress);
    }

    /// <summary>Remove Compare Clouds: deletes the clouds Compare
    /// Documents added. Needs Pro, as compare does.</summary>
    private void RemoveCompareClouds()
    {
        // The guard matches the one on Compare Documents: an open document, a view that supports
        // removal, and Pro.
        if (_docId == null || !CompareDocs.CanRemove(HasPageFunction) || !RequirePro()) return;
        ExecAsync("window.allelin.compare.removeClouds(); 0");
    }

    /// <summary>The opened PDF's path; null before one loads.</summary>
    public string? DocumentPath => _path;
}
