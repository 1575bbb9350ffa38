using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>Whether the current markup tool stays in effect after each use.</summary>
    private bool _sticky;

    /// <summary>The chords that menu commands hold, and for each chord the full menu path of the command
    /// that owns it when that command is not one of the catalog's.</summary>
    internal (IReadOnlyList<string> Chords, Func<KeySpec, string?> Owner) ShortcutSheetInfo()
    {
        var catalog = KeyCatalog.Shared;
        var items = ShortcutMenuItems();
        // MenuMatcher's result lines up with items by index; a null entry marks a menu command
        // that is not one of the catalog's, and only those are given an owner below.
        var matches = MenuMatcher.Match(catalog, items.Select(i => (i.Item2, i.Item3)).ToList());
        var chords = matches.OfType<CatalogCommand>().Select(c => c.Id).Distinct().ToList();

        // Who owns each chord, as the command's full menu path. First claim wins.
        var owners = new Dictionary<string, string>(StringComparer.Ordinal);
        // Walks items and matches together, so both lists must stay the same length and order.
        for (int j = 0; j < items.Count; j++)
        {
            var m = matches[j];
            if (m is not null) continue;
            // The owner is keyed by the chord's MatchKey so the lookup below finds it from any
            // KeySpec with the same chord. TryAdd keeps the first menu path when two commands
            // claim one chord.
            if (items[j].Item1.ShortcutKeys is var sk && sk != Keys.None && FromKeys(sk) is { } k)
                owners.TryAdd(k.MatchKey, ShortcutCatalog.CleanTitle(items[j].Item2 + " ▸ " + items[j].Item3));
        }

        // Chords that no non-catalog command holds give null.
        return (chords, k => owners.GetValueOrDefault(k.MatchKey));
    }

    /// <summary>The sheet count for navigation, pagination and the caption. The viewer's own count wins -
    /// it is a DWF's sheet count where its pages are meaningless. Until the viewer has answered, the
    /// document model's page count is used.</summary>
    private int SheetCount => _pageCount > 0 ? _pageCount : _model.PageCount;

    /// <summary>Builds the sidebar: its tabs, the sheet list, the sheet set list, search and bookmarks.</summary>
    private void BuildSidebar()
    {
        string[] names = SidebarTabNames;
        for (int i = 0; i < names.Length; i++)
        {
            int tab = i;
            _tabButtons[i] = new PanelToggleButton(names[i])
            {
                DisplayStyle = ToolStripItemDisplayStyle.Text,
            };
            _tabButtons[i].Click += (_, _) => SelectSidebarTab(tab);
        }
        // The Sheet Set and Bookmarks tabs start hidden. EffectiveTab falls back to the sheet list
        // while either cannot be used.
        _tabButtons[2].Visible = false;
        _tabButtons[3].Visible = false;
        _sidebarTabs.Items.AddRange(_tabButtons);
        _sidebarTabs.Renderer = Chrome.Renderer;

        ApplyListThumbnailSize();
        _sheetList.SmallImageList = _thumbs;
        // Three columns: the sheet's label, its title and its markup count.
        _sheetList.Columns.Add("Sheet", LogicalToDeviceUnits(130));
        // The Title column starts at zero width. LayoutSheetColumns sizes it once it is known
        // whether any sheet has a title.
        _sheetList.Columns.Add("Title", 0);
        _sheetList.Columns.Add("Markups", LogicalToDeviceUnits(60), HorizontalAlignment.Right);

        _sheetList.ItemSelectionChanged += (_, e) =>
        {
            // Shift and control are range and range-add modifiers, not a gesture to leave the drawing for.
            if (_syncingSheets || !e.IsSelected || (ModifierKeys & (Keys.Shift | Keys.Control)) != 0) return;
            // Deferred past the mouse-down, so the move happens once the list has handled the click.
            BeginInvoke(() =>
            {
                // Checked again at run time, since a sync or another selection may have happened
                // between the click and this callback. Choosing the sheet already on show does
                // nothing.
                if (!_syncingSheets && _sheetList.SelectedItems.Count == 1 && _sheetList.SelectedItems[0].Tag is int index && index != _pageIndex)
                    GoToSheet(index);
            });
        };
        _sheetList.Resize += (_, _) => LayoutSheetColumns();
        // The visible range is what the viewer fills first, kept in step with the list as it scrolls or is
        // resized.
        _sheetList.Scrolled += (_, _) => PrioritizeSheetListThumbnails();
        _sheetList.Resize += (_, _) => PrioritizeSheetListThumbnails();
        _thumbnailPriorityTimer.Tick += (_, _) => SendThumbnailPriority();
        FormClosed += (_, _) => _thumbnailPriorityTimer.Dispose();
        BuildSheetRenaming();
        BuildPageOps();
        BuildOverlaySheetsItem();
        BuildBookmarks();

        _boldFont = new Font(_setList.Font, FontStyle.Bold);
        _setList.Columns.Add("File", LogicalToDeviceUnits(140));
        _setList.Columns.Add("Folder", LogicalToDeviceUnits(60));
        _setList.Columns.Add("Markups", LogicalToDeviceUnits(74)).TextAlign = HorizontalAlignment.Right;
        _setList.ItemSelectionChanged += (_, e) =>
        {
            if (_syncingSet || !e.IsSelected || e.Item?.Tag is not string path) return;
            // Deferred like the sheet list, so the file opens after the list has finished handling
            // the click.
            BeginInvoke(() => _ = OpenSetFileAsync(path));
        };
        // The File column fills whatever width the other columns leave.
        _setList.Resize += (_, _) =>
        {
            // For example, a client width of 300 with Folder 60, Markups 74 and a 17-pixel scroll
            // bar leaves 149 for File. It never drops below 60 logical units.
            if (_setList.Columns.Count >= 2)
                _setList.Columns[0].Width = Math.Max(LogicalToDeviceUnits(60),
                    _setList.ClientSize.Width - _setList.Columns.Cast<ColumnHeader>().Skip(1).Sum(c => c.Width) - SystemInformation.VerticalScrollBarWidth);
        };

        AccentList.Attach(_sheetList);
        AccentList.Attach(_setList);
        BuildSearch();

        _sidebarCaption = Chrome.Caption(names[0], DeviceDpi);
        _sidebar.Controls.Add(_sheetList);
        _sidebar.Controls.Add(_setList);
        _sidebar.Controls.Add(_searchPage);
        _sidebar.Controls.Add(_bookmarkPage);
        _sidebar.Controls.Add(_sidebarCaption);
        _sidebar.Controls.Add(_sidebarTabs);
        // Only the Sheets and Search tabs are ever stored, so the stored value is clamped to those
        // two. The others depend on the current folder and document.
        SelectSidebarTab(Math.Clamp(AppSettings.SidebarTab, 0, 1));
    }

    /// <summary>Records the user's choice of tab and shows the tab that choice allows.</summary>
    private void SelectSidebarTab(int tab)
    {
        // The choice is kept apart from the tab shown, so a tab that later becomes usable can be
        // shown again.
        _chosenTab = tab;
        ShowSidebarTab(EffectiveTab(tab));
    }

    /// <summary>The tab to show for a choice, but never a tab that cannot be used. The Sheet Set follows the
    /// folder; Bookmarks follow there being any.</summary>
    private int EffectiveTab(int tab)
    {
        var available = SidebarModes.Available(_setFolder is not null, BookmarksTabAvailable);
        if (tab == SetTab && !available.Contains(SidebarMode.Set)) tab = 0;
        if (tab == BookmarksTab && !available.Contains(SidebarMode.Bookmarks)) tab = 0;
        return tab;
    }

    /// <summary>Shows one tab and hides the others.</summary>
    private void ShowSidebarTab(int tab)
    {
        // An open rename editor belongs to the sheet list and would be left over a hidden control.
        EndSheetRename();
        _shownTab = tab;
        // Only tabs 0 and 1 are remembered across runs.
        if (tab < 2) AppSettings.SidebarTab = tab;
        for (int i = 0; i < _tabButtons.Length; i++) _tabButtons[i].Checked = i == tab;
        _sidebarCaption!.Text = Theme.Caption(SidebarTabNames[tab]);
        _sheetList.Visible = tab == 0;
        _searchPage.Visible = tab == 1;
        _setList.Visible = tab == SetTab;
        _bookmarkPage.Visible = tab == BookmarksTab;
        if (tab == SetTab) ShowCurrentSetFile();
        if (tab == 1) _searchBox.Focus();
    }

    /// <summary>Chrome for the sidebar and what it holds, including any already built.</summary>
    private void ApplySidebarChrome()
    {
        Chrome.Style(_sidebar, Chrome.Canvas);
        _sidebarTabs.BackColor = Chrome.Canvas;
        _sidebarTabs.ForeColor = Chrome.Text;
        ApplyBookmarkChrome();
        foreach (var list in new ListView[] { _sheetList, _setList })
        {
            list.BackColor = Chrome.Canvas;
            list.ForeColor = Chrome.Text;
            list.Invalidate();
        }
        _searchResults.BackColor = Chrome.Canvas;
        _searchResults.ForeColor = Chrome.Text;
    }

    /// <summary>The search tab: the field and its hit count, the mode chips and visual search's
    /// row, the option chips with Replace, the scope chips, the hits and the status line.</summary>
    private void BuildSearch()
    {
        _searchBold = new Font(_searchResults.Font, FontStyle.Bold);
        _searchSmall = new Font(_searchResults.Font.FontFamily, _searchResults.Font.SizeInPoints * 0.9f);
        _searchCountFont = new Font(_searchResults.Font.FontFamily, _searchResults.Font.SizeInPoints * 0.9f);
        _searchCount.Font = _searchCountFont;
        _searchCount.Width = Dev(56);
        _searchField.Height = _searchBox.PreferredHeight + Dev(4);
        _searchField.Controls.Add(_searchBox);
        _searchField.Controls.Add(_searchCount);
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // Return steps to the next hit while the listed search still matches the field.
                if (_search.ReturnTarget(_searchBox.Text.Trim(), _searchOptions, SearchScopeNow) is int next) JumpToHit(next);
                else RunSearch();
            }
            else if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _searchBox.Text = ""; ClearSearch(); }
            else if (e.KeyCode is Keys.Down or Keys.Up && _search.Shown && _search.Hits.Count > 0)
            {
                e.SuppressKeyPress = true;
                FindStep(e.KeyCode == Keys.Down ? 1 : -1);
            }
        };
        // Emptying the field clears the results, but only when there is something to clear.
        _searchBox.TextChanged += (_, _) =>
        {
            if (_searchBox.Text.Trim().Length == 0 && (_search.Shown || _searchedText.Length > 0)) ClearSearch();
        };
        SearchChip OptionChip(string text, bool on, string name)
        {
            var chip = new SearchChip(text, on, AccessibleRole.CheckButton, name, name)
            { Size = new Size(Dev(30), Dev(22)), Margin = new Padding(0, 0, Dev(2), 0), Dock = DockStyle.Left };
            chip.Activated += (_, _) =>
            {
                chip.Checked = !chip.Checked;
                _searchOptions = new SearchOptions(_caseChip.Checked, _wordChip.Checked, _regexChip.Checked, _markupsChip.Checked);
                AppSettings.SearchToggles = _searchOptions.ToSetting();
                if (_search.Shown) RunSearch();
            };
            return chip;
        }
        _caseChip = OptionChip("Aa", _searchOptions.MatchCase, "Match Case");
        _wordChip = OptionChip("W", _searchOptions.WholeWord, "Whole Word");
        _regexChip = OptionChip(".*", _searchOptions.Regex, "Regular Expression");
        _markupsChip = OptionChip("💬", _searchOptions.Markups, "Search Markups (subjects, comments, replies, columns, stamps)");
        _replaceButton.Click += (_, _) => _ = ReplaceInMarkupsAsync();
        _searchTips.SetToolTip(_replaceButton, "Replace text in this file's markups (subjects, comments, replies)");
        _searchOptionsBar.Height = Dev(26);
        // Docked left, so the last added sits first.
        _searchOptionsBar.Controls.AddRange(new Control[] { _replaceButton, _markupsChip, _regexChip, _wordChip, _caseChip });
        // The mode chips hide the Markups chip, so they come after it.
        BuildVisualSearch();

        _thisFileChip = new SearchChip("This File", true, AccessibleRole.RadioButton, "This File", "List the open file's markups, or every file of the set's")
        { Size = new Size(Dev(90), Dev(22)), Dock = DockStyle.Left };
        _wholeSetChip = new SearchChip("Whole Set", false, AccessibleRole.RadioButton, "Whole Set", "List the open file's markups, or every file of the set's")
        { Size = new Size(Dev(90), Dev(22)), Dock = DockStyle.Left };
        _thisFileChip.Activated += (_, _) => _ = SetListScopeAsync(ListScope.File);
        _wholeSetChip.Activated += (_, _) => _ = SetListScopeAsync(ListScope.Set);
        _searchScopeBar.Height = Dev(26);
        _searchScopeBar.Controls.AddRange(new Control[] { _wholeSetChip, _thisFileChip });

        _searchResults.DrawMode = DrawMode.OwnerDrawVariable;
        _searchResults.MeasureItem += MeasureSearchItem;
        _searchResults.DrawItem += DrawSearchItem;
        _searchResults.AccessibleName = "Search results";
        // A hit row goes to its hit; a bookmark row to its sheet.
        _searchResults.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingSearchList || _searchResults.SelectedItem is not SearchListItem { Selectable: true } item) return;
            if (item.Kind == SearchItemKind.Hit) JumpToHit(item.HitIndex);
            else if (item.Page >= 0) GoToSheet(item.Page);
        };
        // Fill first, then the top rows from the bottom up, so the field sits at the top.
        _searchPage.Controls.AddRange(new Control[] { _searchResults, _searchStatus, _visualBar, _searchScopeBar,
            _searchOptionsBar, _searchModeBar, _searchField });
        ShowSearchResults();
    }

    /// <summary>Brings the sidebar back and puts search in it, whatever had last been chosen.</summary>
    private void ShowSearch()
    {
        RevealSidebar();
        SelectSidebarTab(1);
        _searchBox.SelectAll();
    }

    /// <summary>Fills the sheet list from the model: labels, titles, thumbnails and markup counts, recreating
    /// the rows when the sheet count has changed.</summary>
    private void RebuildSheets(bool fromModel = false)
    {
        int count = SheetCount;
        var counts = _model.CountsByPage();
        // A difference in row count is the only thing that triggers recreating the rows. Otherwise
        // the existing rows are updated in place.
        bool rebuild = _sheetList.Items.Count != count;
        // Stops the selection handler from navigating while rows are filled and selected here. The
        // finally block always clears it.
        _syncingSheets = true;
        _sheetList.BeginUpdate();
        try
        {
            if (rebuild)
            {
                // A rebuild moves rows, so an editor over the old layout has to close before they go.
                EndSheetRename();
                _sheetList.Items.Clear();
                for (int i = 0; i < count; i++)
                    _sheetList.Items.Add(new ListViewItem(["", "", ""]) { Tag = i });
            }

            for (int i = 0; i < count; i++)
            {
                var item = _sheetList.Items[i];
                // Leaving the label out is what lets the item show its editor rather than compete with it.
                if (!IsRenaming(item)) item.Text = _model.LabelFor(i);
                // Thumbnails are keyed by the sheet's index.
                string key = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (item.ImageKey != key && _thumbs.Images.ContainsKey(key)) item.ImageKey = key;
                string title = _model.TitleFor(i);
                item.SubItems[1].Text = title;
                item.SubItems[2].Text = counts.TryGetValue(i, out int marks) ? marks.ToString(System.Globalization.CultureInfo.CurrentCulture) : "";
                // The full "label - title", since the Sheet and Title columns may each be cut short.
                item.ToolTipText = title.Length > 0 ? SheetIndexText.Tooltip(_model.LabelFor(i), title) : "";
            }
            // Scans every sheet, because one titled sheet is enough to give the Title column a
            // share.
            _sheetsHaveTitles = Enumerable.Range(0, count).Any(i => _model.TitleFor(i).Length > 0);
            LayoutSheetColumns();

            // After a model change a pending selection takes precedence; otherwise the current sheet is
            // selected when the rows were recreated or nothing is selected.
            if (!fromModel || !ApplyPendingSheetSelection())
                if (
                    rebuild
                    || _sheetList.SelectedItems.Count == 0
                   )
                    ShowCurrentSheet();
        }
        finally { _sheetList.EndUpdate(); _syncingSheets = false; }

        RefreshBookmarkSheets();
    }

    /// <summary>Splits the width left of the markup count between the Sheet and Title columns: the Sheet
    /// column takes all of it when no sheet has a title, otherwise a fixed share.</summary>
    private void LayoutSheetColumns()
    {
        if (_sheetList.Columns.Count != 3) return;
        // For example, a client width of 300, Markups 60 and a 17-pixel scroll bar give a shared
        // width of 223. With titles the Sheet column gets 70 and Title 153; without titles Sheet
        // gets all 223 and Title 0. The shared width never drops below 60 logical units.
        int shared = Math.Max(LogicalToDeviceUnits(60),
            _sheetList.ClientSize.Width - _sheetList.Columns[2].Width - SystemInformation.VerticalScrollBarWidth);
        int title = _sheetsHaveTitles ? Math.Min(shared, LogicalToDeviceUnits(70)) : shared;
        _sheetList.Columns[0].Width = title;
        _sheetList.Columns[1].Width = shared - title;
    }

    private void PrioritizeSheetListThumbnails()
    {
        // Row positions only map to sheet indexes once the list holds exactly one row per sheet.
        if (!_sheetList.Visible || _sheetList.Items.Count == 0 || _sheetList.Items.Count != SheetCount) return;
        var top = _sheetList.TopItem;
        if (top is null) return;
        PrioritizeThumbnails(ThumbnailPriority.VisibleRows(top.Index, _sheetList.ClientSize.Height, top.Bounds.Height, _sheetList.Items.Count));
    }

    /// <summary>Remembers the latest visible range and restarts the timer that sends it.</summary>
    private void PrioritizeThumbnails(IReadOnlyList<int> sheets)
    {
        if (sheets.Count == 0) return;
        _thumbnailPriority = sheets;
        // Stopping and restarting the timer means only the last range sent during a burst of
        // scrolling or resizing is delivered.
        _thumbnailPriorityTimer.Stop();
        _thumbnailPriorityTimer.Start();
    }

    private void SendThumbnailPriority()
    {
        // The timer fires once per restart. Nothing is sent until there is a document, thumbnails
        // have been asked for, and the page offers the function.
        _thumbnailPriorityTimer.Stop();
        if (_docId is null
            || _thumbnailPriority.Count == 0
            || !_thumbnailsRequested
            || !HasPageFunction("prioritizeThumbnails")) return;
        Call("prioritizeThumbnails", new JsonArray([.. _thumbnailPriority.Select(i => (JsonNode)i)]));
    }

    /// <summary>Keeps the filmstrip and the sheet list on the sheet now on show, selecting and scrolling to
    /// its row.</summary>
    private void ShowCurrentSheet()
    {
        SyncFilmstrip();
        if (_pageIndex < 0 || _pageIndex >= _sheetList.Items.Count) return;

        // Without the guard a sheet row's selection would loop back through GoToSheet.
        bool wasSyncing = _syncingSheets;
        _syncingSheets = true;
        var item = _sheetList.Items[_pageIndex];
        if (!item.Selected) { _sheetList.SelectedItems.Clear(); item.Selected = true; }
        item.Focused = true;
        item.EnsureVisible();
        _syncingSheets = wasSyncing;
    }

    /// <summary>Asks the viewer to show a sheet, when there is a document ready and the sheet exists.</summary>
    private void GoToSheet(int index)
    {
        // A SheetCount of 0 means the count is not yet known. Any non-negative index is then
        // passed through to the viewer.
        if (!_ready || _docId is null || index < 0 || SheetCount > 0 && index >= SheetCount) return;
        Call("goTo", index);
    }

    /// <summary>Asks for a sheet by label or number. Labels are tried first: a drawing's own label may well
    /// be a number, and then the label is what was meant.</summary>
    private void AskGoToSheet()
    {
        string? answer = InputDialog.Ask(this, "Go to Sheet", "Sheet number or label:", _pageLabel, false);
        if (string.IsNullOrWhiteSpace(answer)) return;
        answer = answer.Trim();

        for (int i = 0; i < SheetCount; i++)
            if (string.Equals(_model.LabelFor(i), answer, StringComparison.CurrentCultureIgnoreCase)) { GoToSheet(i); return; }

        // The number is 1-based as the user sees it. For example, "3" goes to index 2, and only
        // when no sheet is labelled "3".
        if (int.TryParse(answer, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out int number) && number >= 1 && number <= SheetCount)
        {
            GoToSheet(number - 1);
            return;
        }

        MessageBox.Show(this, "There's no sheet \"" + answer + "\" in this drawing.", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void AddSignatureItems(ToolStripMenuItem tools)
    {
        _signaturesMenuItem = Gate(Doc(new ToolStripMenuItem("Si&gnatures")), Command.Signatures);
        var signatures = _signaturesMenuItem.DropDownItems;
        var emptyItem = new ToolStripMenuItem("No Signatures Yet") { Enabled = false };
        signatures.Add(emptyItem);
        _signaturesMenuItem.DropDownOpening += (_, _) => FillSignaturesMenu();
        _signaturesMenuItem.DropDown.ShowItemToolTips = true;
        tools.DropDownItems.Add(_signaturesMenuItem);
    }

    private void FillSignaturesMenu()
    {
        var signatures = _signaturesMenuItem!.DropDownItems;
        // The items are copied to a list first, because disposing a ToolStripItem removes it from
        // the collection being enumerated.
        foreach (ToolStripItem item in signatures.Cast<ToolStripItem>().ToList()) item.Dispose();
        // The thumbnails of the previous fill are released now that the items showing them are
        // gone.
        foreach (var image in _signatureImages) image.Dispose();
        _signatureImages.Clear();

        var stamps = Signatures.Saved(AppSettings.ToolChestEntries);
        if (stamps.Count == 0)
            signatures.Add(new ToolStripMenuItem("No Signatures Yet") { Enabled = false });
        foreach (var (_, preset) in stamps)
        {
            var image = SignatureThumbnail(preset);
            var menuItem = new ToolStripMenuItem(
                MenuText(preset.Name), image, (_, _) => UseSignature(preset)) { ImageScaling = ToolStripItemImageScaling.None };
            signatures.Add(menuItem);
        }
        // The separator and the items after it are always present, even when there are no
        // signatures.
        signatures.Add(new ToolStripSeparator());
        var stampDate = new ToolStripMenuItem("Date Beside Signature", null, (_, _) => AppSettings.SignatureDateBeside = !AppSettings.SignatureDateBeside) { Checked = AppSettings.SignatureDateBeside };
        stampDate.ToolTipText = Signatures.DateTip(DateTime.Today);
        stampDate.Enabled = Edition.IsPro;
        signatures.Add(stampDate);
        signatures.Add(new ToolStripSeparator());
        var addSignature = new ToolStripMenuItem("Add Signature…", null, (_, _) => AddSignature())
        {
            Enabled = _ready && Allowed(Command.Signatures)
        };
        signatures.Add(addSignature);
    }

    private Image? SignatureThumbnail(ToolPreset preset)
    {
        var bytes = Signatures.Picture(preset);
        if (bytes is null) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            using var picture = Image.FromStream(stream);
            if (picture.Height <= 0) return null;
            // The thumbnail is 16 logical units high, and its width follows the picture's aspect,
            // from the height up to 90. For example, a 300×100 picture at 96 DPI gives 48×16.
            int height = LogicalToDeviceUnits(16), width = Math.Min(LogicalToDeviceUnits(90), Math.Max(height, (int)Math.Round((double)height * picture.Width / picture.Height)));
            var bitmap = new Bitmap(width, height);
            using var g = Graphics.FromImage(bitmap);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            Chrome.FillRounded(g, Color.White, new RectangleF(0, 0, width, height), LogicalToDeviceUnits(2));
            // Two pixels are taken off each dimension, leaving a margin inside the white rounded
            // background.
            var (_, _, fitWidth, fitHeight) = FilmstripLayout.FitPixels(width - 2, height - 2, picture.Width, picture.Height, upscale: true);
            g.DrawImage(picture, (width - fitWidth) / 2f, (height - fitHeight) / 2f, fitWidth, fitHeight);
            // The bitmap is kept so the next fill can dispose of it. On failure nothing is added.
            _signatureImages.Add(bitmap);
            return bitmap;
        }
        catch (Exception ex) when (ex is ArgumentException or OutOfMemoryException)
        {
            // An unreadable or unsupported picture gives an item without an image instead of
            // failing the menu.
            return null;
        }
    }

    private void UseSignature(ToolPreset preset)
    {
        if (!_ready || !RequirePro() || !Allowed(Command.Signatures)) return;
        ExecAsync(Signatures.ApplyScript(preset, AppSettings.SignatureDateBeside));
        // After placing a signature the tool is not sticky, so it is not stamped again on the next
        // click.
        _tool = "snapshot"; _sticky = false; UpdateToolButtons();
    }

    private void AddSignature()
    {
        if (!_ready || !RequirePro()) return;
        var imported = SignatureDialog.Ask(this, AppSettings.Author);
        // The form may have closed while the dialog was up.
        if (imported is null || imported.Count == 0 || IsDisposed) return;
        AppSettings.SetToolChestEntries(Signatures.Replacing(AppSettings.ToolChestEntries, imported));
        // The first of the imported signatures is put to use straight away.
        var preset = ToolPreset.Parse(imported[0].ToJsonString());
        if (preset is not null) UseSignature(preset);
    }

    /// <summary>Reads the page's save plan, asks the user where to save when the plan calls for it, then
    /// starts the save.</summary>
    private async Task BeginSaveAsync(TaskCompletionSource<bool> saving, string target)
    {
        bool allow = false, asCopy = false;
        var plan = await ReadSavePlanAsync();

        // After each await, a closed form or a _saving that no longer refers to this save means
        // another save has taken over. This one then stops without touching its task.
        if (IsDisposed || _saving != saving) return;
        if (SignedSave.NeedsAsk(plan))
        {
            var (ok, to, copy) = await AskSignedAsync(plan!, target);
            if (IsDisposed || _saving != saving) return;
            // Declining ends this save as not saved and clears _saving so a new save can start.
            if (!ok) { _saving = null; saving.TrySetResult(false); return; }
            target = to!; allow = true; asCopy = copy;
        }

        // The document may have closed while the plan was read or the user was asked.
        if (_docId is null) { FinishSave(false); return; }
        _savingTarget = target;
        // The target is recorded before the script runs, so the page's save reply is matched to
        // this path.
        _docs.SetTarget(_docId, target);
        ExecAsync(asCopy ? SignedSave.SaveCopyWindows
            : allow ? SignedSave.SaveAnywayWindows
            // An edit still open in the page commits when it loses focus, so it is blurred before the
            // save; only an editable element is blurred, leaving any other focus as it was.
            : "if (document.activeElement && document.activeElement.isContentEditable) document.activeElement.blur();\n"
              + "Promise.resolve(window.allelin.save()).catch(function (e) {\n"
              + "  window.chrome.webview.postMessage({ type: 'shellSaveFailed', text: String(e && e.message || e) });\n"
              + "}); 0");
        // Bounds the wait for the page's reply, so the save task cannot stay pending forever.
        TimeOutSaveAsync(saving);
    }

    /// <summary>Asks the page whether the file can be compacted and, if it can, has the page compact it;
    /// otherwise tells the user why not.</summary>
    private async Task CompactFileAsync()
    {
        if (_docId is null) return;
        // The page may not offer savePlan, and a null plan is then reported as nothing to compact.
        // Like every page call here, it is bounded at 10 seconds.
        var answer = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;",
            new JsonObject(), TimeSpan.FromSeconds(10));
        var plan = answer.Ok ? Compaction.ParsePlan(answer.Value) : null;
        // Checked again after the await, because the document may have closed meanwhile.
        if (IsDisposed || _docId is null) return;
        if (plan is null || !plan.Ok)
        {
            MessageBox.Show(this, plan?.Reason ?? "There is nothing to compact.",
                Compaction.RefusedTitle(DisplayName), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        ExecAsync(Compaction.CompactScript("window.chrome.webview.postMessage",
            "{ type: 'shellSaveFailed', text: String(e && e.message || e) }"));
    }

    private async Task<SavePlan?> ReadSavePlanAsync()
    {
        var answer = await PageAsync("return window.allelin.savePlan ? JSON.stringify(window.allelin.savePlan()) : null;", new JsonObject(), TimeSpan.FromSeconds(10));
        return answer.Ok ? SignedSave.ParsePlan(answer.Value) : null;
    }

    /// <summary>The page refused a save as asked. Asks the user again, then saves anyway or as a copy, or
    /// gives the save up.</summary>
    private async void OnSignedRefusal(SavePlan refusal)
    {
        // A refusal can arrive with no save in progress. A task is made then, so the timeout and
        // FinishSave have one to complete.
        var saving = _saving ?? (_saving = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        var (ok, target, asCopy) = await AskSignedAsync(refusal, _savingTarget);
        if (IsDisposed || _docId is null) return;
        // Declining clears the recorded target before ending the save as not saved.
        if (!ok) { _docs.SetTarget(_docId, null); FinishSave(false); return; }
        _savingTarget = target!;
        _docs.SetTarget(_docId, target);
        ExecAsync(asCopy ? SignedSave.SaveCopyWindows : SignedSave.SaveAnywayWindows);
        TimeOutSaveAsync(saving);
    }
}
