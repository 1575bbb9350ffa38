using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// The main window. Now a shell with three primary regions: the top control rail,
// the central document/list split, and the dockable right column that hosts the
// inspector and markups list.
sealed partial class MainForm : Form
{
    enum ListScope { File, Set }

    // Keeps the other windows in step when this one renames a drawing, and moves the
    // recent-files entries and autosave copies along with the files.
    void FollowRenames(string folder, IReadOnlyList<RenameMove> moves)
    {
        if (moves.Count == 0)
            return;

        // ToList takes a copy, so windows opening or closing during the loop don't change the
        // collection being walked. This window is included too, and updates its own state in
        // FollowRenamedFiles.
        foreach (var other in _context.Windows.ToList())
            other.FollowRenamedFiles(folder, moves);
        foreach (var move in moves)
        {
            RecentsStore.Shared.Moved(move.From, move.To);
            try
            {
                string autosave = AutosaveStore.Shared.FallbackPath(move.From);
                if (File.Exists(autosave))
                    File.Move(autosave, AutosaveStore.Shared.FallbackPath(move.To), true);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
            }
        }
    }

    // A rename updates the references this window holds: the open drawing's path and the
    // name the page shows for it, and this window's own document set.
    //
    // The document set is refreshed too: an id that has moved would otherwise keep
    // rendering and re-saving the drawing under its original name.
    internal void FollowRenamedFiles(string folder, IReadOnlyList<RenameMove> moves)
    {
        if (IsDisposed)
            return;

        // The store is rebased before _path is compared, so ids and paths agree by the time the
        // page is told the new name.
        _docs.Rebase(moves);
        if (_path != null && moves.FirstOrDefault(m => AppSettings.SamePath(m.From, _path)) is { } moved)
        {
            _path = Path.GetFullPath(moved.To);
            AppSettings.AddRecent(_path);
            UpdateTitle();
            // The file name is passed through JsonSerializer so it reaches the script as a quoted,
            // escaped string literal. The trailing 0 gives the script a plain value to return.
            ExecAsync("window.allelin.setDocumentName(" + JsonSerializer.Serialize(Path.GetFileName(_path)) + "); 0");
        }

        if (_setFolder != null && AppSettings.SamePath(_setFolder, folder))
        {
            // The cache, the id map and the page's batch state are all dropped before the order is
            // reloaded, so nothing keyed by the old names survives.
            _setCache.Clear();
            _setDocIds.Clear();
            ExecAsync("window.allelin.batch.forget(); 0");
            ReloadSetOrder(_setFolder);
        }
    }

    // Splices the revision commands into the Markups menu, after the cut-out command.
    void AddRevisionItems(ToolStripMenuItem markups)
    {
        _revisionCloudMenuItem = Gate(Doc(Feature(Item("Re&vision Cloud", Keys.None, (_, _) => SelectTool("revcloud")), "revisions")), Command.Revisions);
        _revisionScheduleMenuItem = Gate(Doc(Feature(Item("Revision Sche&dule…", Keys.None, (_, _) => ShowRevisionSchedule()), "revisions")), Command.Revisions);
        _insertRevisionMenuItem = Gate(Doc(Feature(Item("Insert Revision S&chedule", Keys.None, (_, _) => InsertRevisionSchedule()), "insertRevisionSchedule")), Command.Revisions);

        // Grouped with a separator each side, so the three read as one thing among the
        // markup commands rather than as three more.
        int after = markups.DropDownItems.IndexOf(_cutOutMenuItem) + 1;
        markups.DropDownItems.Insert(after, new ToolStripSeparator());
        markups.DropDownItems.Insert(after + 1, _revisionCloudMenuItem);
        markups.DropDownItems.Insert(after + 2, _revisionScheduleMenuItem);
        markups.DropDownItems.Insert(after + 3, _insertRevisionMenuItem);
        markups.DropDownItems.Insert(after + 4, new ToolStripSeparator());
    }

    // The revision cloud goes on the Tools menu too, so the tool is reachable next to the
    // markup tools rather than only from Markups.
    void AddRevisionToolItem(ToolStripMenuItem tools)
    {
        var info = Tools.Find("revcloud")!;
        var item = Doc(Item(info.MenuText, Keys.None, (_, _) => SelectTool(info.Name)));
        item.ShortcutKeyDisplayString = info.Key;
        _toolMenuItems[info.Name] = item;
        tools.DropDownItems.Add(item);
    }

    void UpdateRevisionCommands()
    {
        // Only present once AddRevisionToolItem has run. The command is left alone when the page
        // does have revisions().
        if (!_toolMenuItems.TryGetValue("revcloud", out var item))
            return;
        if (HasPageFunction("revisions"))
            return;

        // Disabled rather than hidden, so the feature always shows.
        item.Enabled = false;
        item.ToolTipText =
            "Needs the drawing view's revisions(), which this version doesn't have yet.";
    }

    /// <summary>Reads the drawing's revision schedule from the page, or an empty one
    /// where the page has no revisions().</summary>
    async Task<RevisionSchedule> LoadRevisionsAsync()
    {
        if (!HasPageFunction("revisions"))
            return RevisionSchedule.Empty;

        return RevisionSchedule.Parse(Js.DecodeString(await ExecAsync(Revisions.ScheduleScript)));
    }

    /// <summary>Runs one of the page's revision-schedule methods and returns its result.</summary>
    async Task<string> RunRevisionAsync(string fn, params object?[] args) =>
        Js.DecodeString(await ExecAsync(Revisions.Run(fn, args))) ?? "";

    /// <summary>Writes one revision patch onto the selected elements.</summary>
    void SetTagRevision(JsonObject patch)
    {
        // An empty selection, missing permission, or a page without setTagRevision makes this a
        // no-op.
        if (_selection.Count == 0 || !Allowed(Command.EditProperties) || !HasPageFunction("setTagRevision"))
            return;

        ExecAsync(Revisions.TagScript(_selection, patch));
    }

    void InsertRevisionSchedule()
    {
        if (_docId == null || !HasPageFunction("insertRevisionSchedule") || !RequirePro())
            return;

        Call("insertRevisionSchedule", new JsonObject());
    }

    /// <summary>Asks for a new revision, adds it and tags the selected elements with it.</summary>
    async Task NewRevisionForSelectionAsync()
    {
        if (_selection.Count == 0 || !HasPageFunction("addRevision") || !HasPageFunction("setTagRevision"))
            return;

        var draft = await LoadRevisionsAsync();
        // The form may have closed during the await, so no dialog is shown then.
        var entry = IsDisposed
            ? null
            : RevisionEntryForm.Ask(
                this,
                "New Revision",
                "New revision clouds are tagged with this revision.",
                draft.NextNumber,
                "Add");
        if (entry == null)
            return;

        var result = Js.DecodeString(await ExecAsync(Revisions.AddAndTagScript(_selection, entry))) ?? "";
        // An empty result means the page didn't add the revision. The only feedback is a beep.
        if (result.Length == 0)
            System.Media.SystemSounds.Beep.Play();
    }

    void ShowRevisionSchedule()
    {
        if (_docId == null || !HasPageFunction("revisions") || !RequirePro())
            return;

        using var form = new RevisionScheduleForm(new RevisionActions(
            Load: LoadRevisionsAsync,
            Add: async entry => await RunRevisionAsync("addRevision", entry),
            Renumber: async (from, to) => await RunRevisionAsync("renumberRevision", from, to) == "true",
            Update: async (number, field, value) =>
                await RunRevisionAsync("updateRevision", number, new JsonObject { [field] = value }),
            Remove: async number => await RunRevisionAsync("removeRevision", number),
            SetCurrent: async number => await RunRevisionAsync("setCurrentRevision", number),
            InsertTable: () => { InsertRevisionSchedule(); return Task.CompletedTask; }));
        form.ShowDialog(this);
    }

    // The column's halves, named for the sections rather than for the boxes that host them: the
    // properties pane can sit in Panel1 or Panel2 now, so "panel1" no longer has a meaning.
    bool ColumnHasProperties =>
        _propertiesShown && !AppSettings.PropertiesDetached;
    bool ColumnHasList =>
        _listShown && !AppSettings.ListDetached;

    bool ColumnOpen => ColumnHasProperties || ColumnHasList;

    // Where each section lives right now. They are never found by their own hosts: the hosts move
    // when allelin.rightColumnOrder flips, and an inner handler that held its own host would be
    // editing a control that is no longer on screen.
    SplitterPanel InspectorSplitPanel => _propsFirstPlaced ? _rightSplit.Panel1 : _rightSplit.Panel2;
    SplitterPanel ListSplitPanel => _propsFirstPlaced ? _rightSplit.Panel2 : _rightSplit.Panel1;

    // Whether a section's half of the column is collapsed, wherever that half is now.
    bool PanelCollapsed(bool inspector) =>
        inspector == _propsFirstPlaced ? _rightSplit.Panel1Collapsed : _rightSplit.Panel2Collapsed;

    void SetPanelCollapsed(bool inspector, bool collapsed)
    {
        if (inspector == _propsFirstPlaced)
            _rightSplit.Panel1Collapsed = collapsed;
        else
            _rightSplit.Panel2Collapsed = collapsed;
    }

    // The divider that gives the properties pane its set height wherever it is placed, clamped so the
    // other pane keeps enough height to read as itself rather than as a sliver under the handle.
    int DividerDistance() => (int)RightColumnRules.DividerDistance(
        _propsFirstPlaced, _rightSplit.Height, _rightSplit.SplitterWidth,
        LogicalToDeviceUnits(AppSettings.InspectorHeight));

    // Once, and again only when the setting changes.
    void PlaceRightColumn()
    {
        bool propertiesFirst = RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder);
        _propsDetachedPlaced = AppSettings.PropertiesDetached;
        _listDetachedPlaced = AppSettings.ListDetached;
        _pitchPlaced = AppSettings.RowPitch;
        // Only the detach and row-pitch states are recorded before this check; _propsFirstPlaced
        // changes further down, and only when the panes are actually moved.
        if (propertiesFirst == _propsFirstPlaced
            && _rightSplit.Panel1.Controls.Count + _rightSplit.Panel2.Controls.Count > 0)
        {
            ApplyColumnSections();
            return;
        }

        // Saved and restored rather than set false afterwards, so a call made while panes are
        // already moving leaves the flag on for its caller.
        bool wasMoving = _movingPanels;
        _movingPanels = true;
        try
        {
            // Slides are recorded against the panels they were started on. One left
            // running would restore on a panel that is no longer that panel.
            _inspectorSectionSlide.Finish();
            _listSectionSlide.Finish();
            // Both halves are uncollapsed before the panes move, so neither pane lands in a
            // collapsed panel. ApplyColumnSections collapses the right one afterwards.
            _rightSplit.Panel1Collapsed = false;
            _rightSplit.Panel2Collapsed = false;
            // Both panes leave their containers before either is refilled, so the panels swap
            // sides rather than stacking up in one.
            foreach (var pane in new Control[] { _inspector, _listPanel })
                if (pane.Parent is SplitterPanel host)
                    host.Controls.Remove(pane);

            // Must be set before the panes are re-added, because InspectorSplitPanel and
            // ListSplitPanel read this flag to choose a half.
            _propsFirstPlaced = propertiesFirst;
            if (_inspector.Parent == null) InspectorSplitPanel.Controls.Add(_inspector);
            if (_listPanel.Parent == null) ListSplitPanel.Controls.Add(_listPanel);
            // A pane that is popped out has a parent that isn't a SplitterPanel, so its docking is
            // left as its own window set it.
            foreach (var pane in new Control[] { _inspector, _listPanel })
                if (pane.Parent is SplitterPanel)
                    pane.Dock = DockStyle.Fill;

            // The properties pane keeps its height when the column resizes.
            _rightSplit.FixedPanel = propertiesFirst ? FixedPanel.Panel1 : FixedPanel.Panel2;
            // The slide is bound to a panel, and these panes do not stay on one.
            _inspectorSectionSlide.Dispose();
            _listSectionSlide.Dispose();
            // The new slides are bound to the new halves: the inspector's slide to Panel1 when
            // properties are on top, and the list's to the other half.
            _inspectorSectionSlide = new PanelSlide(_rightSplit, propertiesFirst);
            _listSectionSlide = new PanelSlide(_rightSplit, !propertiesFirst);
        }
        finally
        {
            _movingPanels = wasMoving;
        }

        ApplyColumnSections();
        // Before the first layout the split has no real height, so the divider is set only once
        // _laidOut is true.
        if (_laidOut) SetDistance(_rightSplit, DividerDistance());
        PositionPins();
    }

    // Two open panes share the divider; one pane takes all of it; none collapses the host and the
    // snap bar with it.
    void ApplyColumnSections()
    {
        bool props = ColumnHasProperties;
        bool list = ColumnHasList;
        // When neither section is open, both halves are left as they are; the whole column is
        // hidden by the column slide instead.
        if (props && list)
        {
            _rightSplit.Panel1Collapsed = false;
            _rightSplit.Panel2Collapsed = false;
        }
        else if (props)
        {
            SetPanelCollapsed(inspector: true, collapsed: false);
            SetPanelCollapsed(inspector: false, collapsed: true);
        }
        else if (list)
        {
            SetPanelCollapsed(inspector: false, collapsed: false);
            SetPanelCollapsed(inspector: true, collapsed: true);
        }
    }

    void ApplyRightColumn()
    {
        if (!_laidOut)
            return;

        bool host = RightHostShown;
        // A rebuild is a detach state that differs from the one last placed. Reorder and pitch are
        // compared the same way, so a settings change with none of these is ignored.
        bool rebuild = _propsDetachedPlaced != AppSettings.PropertiesDetached
            || _listDetachedPlaced != AppSettings.ListDetached;
        bool reorder = RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder) != _propsFirstPlaced;
        bool pitch = AppSettings.RowPitch != _pitchPlaced;
        if (!rebuild && !reorder && !pitch)
            return;
        if (rebuild)
        {
            // A section that was popped out or docked back opens to show what the settings say.
            _propertiesShown = AppSettings.PropertiesVisible;
            _listShown = AppSettings.MarkupsListVisible;
            _propsDetachedPlaced = AppSettings.PropertiesDetached;
            _listDetachedPlaced = AppSettings.ListDetached;
        }

        // The order is checked again rather than reusing reorder, so an order already applied by
        // another path doesn't place the column twice.
        if (RightColumnRules.PropertiesOnTop(AppSettings.RightColumnOrder) != _propsFirstPlaced)
            PlaceRightColumn();

        bool isOpen = ColumnOpen;
        if (isOpen)
            ApplyColumnSections();
        // The column slides only when its open state differs from whether the host is shown.
        // Otherwise only the divider inside the column is reset.
        if (isOpen != host)
        {
            if (_floating.Contains(PanelSide.Right))
                SlideFloating(PanelSide.Right, isOpen);
            else
            {
                int width = LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth));
                _columnSlide.Run(isOpen, width, () =>
                {
                    if (isOpen)
                        SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - width);
                });
            }
        }
        else if (isOpen && _rightSplit.Height > 0
            && !PanelCollapsed(inspector: true) && !PanelCollapsed(inspector: false))
        {
            SetDistance(_rightSplit, DividerDistance());
        }

        if (pitch)
        {
            _pitchPlaced = AppSettings.RowPitch;
            ApplyRowPitch();
        }
        if (rebuild || reorder)
        {
            if (ColumnHasList)
                RefreshList();
            UpdateInspector();
        }
        UpdatePanelToggles();
    }

    void ToggleProperties() => SetSectionShown(ColumnSection.Properties, !_propertiesShown);
    void ToggleMarkupsList() => SetSectionShown(ColumnSection.List, !_listShown);

    // Shows or hides a section. A popped-out section follows through its own window; a docked
    // one slides in or out of the column.
    void SetSectionShown(ColumnSection section, bool shown)
    {
        bool inspector = section == ColumnSection.Properties;
        // Captured before either flag changes, so the slide can tell whether the whole column is
        // opening or closing.
        bool wasOpen = ColumnOpen;
        if (inspector)
        {
            _propertiesShown = shown;
            AppSettings.PropertiesVisible = shown;
        }
        else
        {
            _listShown = shown;
            AppSettings.MarkupsListVisible = shown;
        }

        // A popped-out section is shown or hidden by the detached window. Sliding it here would
        // move a pane the column no longer holds.
        if (inspector ? AppSettings.PropertiesDetached : AppSettings.ListDetached)
            DetachedPanels.Sync();
        else
            SlideRightSection(inspector, shown, wasOpen);

        // Hidden lists aren't kept current, so the list is refilled each time it is shown.
        if (!inspector && shown)
            RefreshList();
        UpdatePanelToggles();
    }

    // The whole column slides when it opens or closes; otherwise only the one section does.
    void SlideRightSection(bool inspector, bool show, bool wasAny)
    {
        bool isAny = ColumnOpen;
        if (wasAny != isAny)
        {
            _inspectorSectionSlide.Finish();
            _listSectionSlide.Finish();
            // On opening, the other half is collapsed first, so only the section being shown
            // appears while the column slides in.
            if (show)
            {
                SetPanelCollapsed(inspector, false);
                SetPanelCollapsed(!inspector, true);
            }
            if (_floating.Contains(PanelSide.Right))
            {
                SlideFloating(PanelSide.Right, isAny);
                return;
            }

            int width = LogicalToDeviceUnits(RightColumnRules.ClampWidth(AppSettings.PropertiesWidth));
            _columnSlide.Run(isAny, width, () =>
            {
                if (isAny)
                    SetDistance(_docSplit, _docSplit.Width - _docSplit.SplitterWidth - width);
            });
            return;
        }

        (inspector ? _listSectionSlide : _inspectorSectionSlide).Finish();
        int inspectorHeight = LogicalToDeviceUnits(AppSettings.InspectorHeight);
        // The list's slide height is whatever the inspector leaves, with a floor of 120 logical
        // units. Example: a 600-high split with a 4-pixel splitter and a 250 inspector gives 346.
        int listHeight = Math.Max(LogicalToDeviceUnits(120), _rightSplit.Height - _rightSplit.SplitterWidth - inspectorHeight);
        if (inspector)
        {
            _inspectorSectionSlide.Run(show, inspectorHeight, () =>
            {
                if (show)
                    SetDistance(_rightSplit, DividerDistance());
            });
            return;
        }

        _listSectionSlide.Run(show, listHeight, () =>
        {
            if (show)
                SetDistance(_rightSplit, DividerDistance());
        });
    }

    internal Control SectionControl(ColumnSection section) =>
        section == ColumnSection.Properties ? _inspector : _listPanel;

    internal bool SectionShown(ColumnSection section) =>
        section == ColumnSection.Properties ? _propertiesShown : _listShown;

    // Takes a popped-out section back into its half of the column, or disposes of it when this
    // window has already gone.
    internal void ReturnSection(ColumnSection section, Control control)
    {
        if (control.IsDisposed)
            return;
        // Once this window is gone there is no column to return to, so the control is disposed
        // here rather than left without an owner.
        if (IsDisposed)
        {
            control.Parent?.Controls.Remove(control);
            control.Dispose();
            return;
        }

        var host = section == ColumnSection.Properties ? InspectorSplitPanel : ListSplitPanel;
        // The control is removed from its old parent first, so it is never held by two containers.
        control.Parent?.Controls.Remove(control);
        control.Dock = DockStyle.Fill;
        host.Controls.Add(control);
    }

    void ApplyRowPitch()
    {
        ApplyInspectorPitch();
        // An empty list has no rows to re-lay at the new pitch.
        if (_list.Items.Count > 0)
            FillList();
    }

    void AddDetachMenuItems(ToolStripMenuItem view, int index)
    {
        var catalog = KeyCatalog.Shared;
        Keys KeysFor(ColumnSection s) =>
            catalog.Command(PopOutRules.CatalogId(s))?.DefaultKey is { } key ? ToKeys(key) : Keys.None;
        _detachPropertiesItem = Item(
            "Pop Out Pro&perties", KeysFor(ColumnSection.Properties),
            (_, _) => DetachedPanels.SetDetached(
                ColumnSection.Properties, !AppSettings.PropertiesDetached));
        _detachListItem = Item(
            "Pop Out Markups &List", KeysFor(ColumnSection.List),
            (_, _) => DetachedPanels.SetDetached(
                ColumnSection.List, !AppSettings.ListDetached));
        view.DropDownItems.Insert(index, _detachPropertiesItem);
        view.DropDownItems.Insert(index + 1, _detachListItem);
        UpdateDetachMenu();
    }

    // The list's own menu gets the pop-out command too.
    void AddDetachListMoreItem(ToolStripDropDownButton menu)
    {
        menu.DropDownItems.Add(new ToolStripSeparator());
        _detachListMoreItem = new ToolStripMenuItem("Pop Out Markups List", null,
            (_, _) => DetachedPanels.SetDetached(
                ColumnSection.List, !AppSettings.ListDetached));
        menu.DropDownItems.Add(_detachListMoreItem);
        UpdateDetachMenu();
    }

    void UpdateDetachMenu()
    {
        // Both detach items are created together, so checking one covers both. Until
        // AddDetachMenuItems has run there is nothing to update.
        if (_detachPropertiesItem == null) return;

        // Both are always available.
        foreach (var (item, section) in new (ToolStripMenuItem, ColumnSection)[]
            { (_detachPropertiesItem, ColumnSection.Properties), (_detachListItem!, ColumnSection.List) })
        {
            bool detached = section == ColumnSection.Properties
                ? AppSettings.PropertiesDetached : AppSettings.ListDetached;
            item.Text = DetachedPanelRules.MenuText(section, detached)
                .Replace("Properties", "Pro&perties").Replace("Markups List", "Markups &List");
            item.ToolTipText = DetachedPanelRules.MenuTip(section, detached);
            item.Enabled = true;
        }

        if (_detachListMoreItem != null)
        {
            _detachListMoreItem.Text = DetachedPanelRules.MenuText(ColumnSection.List, AppSettings.ListDetached);
            _detachListMoreItem.ToolTipText = DetachedPanelRules.MenuTip(ColumnSection.List, AppSettings.ListDetached);
        }
    }

    // ── Markups across a folder (ListScope.Set) ───────────────────────────

    /// <summary>Whether search covers the folder's drawings rather than this one.
    ///
    /// Only while the list shows the set and the folder has drawings in it.</summary>
    SearchScope SearchScopeNow =>
        _setFolder != null && _setFiles.Count > 0 && _listScope == ListScope.Set
            ? SearchScope.Set : SearchScope.File;
}
