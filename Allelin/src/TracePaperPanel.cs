namespace Allelin;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cairo;
using Gdk;
using Gtk;
using Pango;

/// <summary>The Trace Paper panel: pinned sheets it lays over the page.
/// Its own window in the right column like Preflight and Batch Redaction, with the
/// tool's slim titlebar.
///
/// It is a panel, not a form: nothing in it says Apply or Cancel, just like the Layers
/// panel. Everything happens as you act, and Close puts the window away.
///
/// It never runs a script. It says what the user asked for and the host runs it, the way
/// the Layers panel does; that keeps the panel testable headless and keeps every sheet
/// change going through one set of scripts.
///
/// What the numbers mean, the specs and the scripts: <see cref="TracePaper"/>. It says
/// <b>paper</b> in the panel, where the command says trace paper.</summary>
internal sealed class TracePaperPanel
{
    private readonly Window _window = Window.New();
    private readonly Window _parent;
    private TraceState _state = TraceState.Empty;
    private readonly System.Action<string> _run;
    private readonly System.Action _refocus;

    /// <summary>Whether the window is up. The tool button reads it, so the two cannot
    /// disagree.</summary>
    public bool Shown => _window.GetVisible();

    /// <summary>Raised whenever the window comes up or goes away by any route, so the tool
    /// button never disagrees with the window.</summary>
    public event System.Action? ShownChanged;

    /// <summary>The file menu's commands on the chosen sheet, the way the panel's own
    /// buttons send them.</summary>
    public System.Action<TraceSheetCommand>? Command { get; init; }

    /// <summary>Whether the clipboard clip holds a page for <c>Paste as Trace Paper</c> to
    /// land, asked when the Sheet or page menu opens.</summary>
    public Func<bool>? ClipboardHasSheet { get; init; }

    /// <summary>Whether a command may be used (the licence gate).</summary>
    public Func<TraceSheetCommand, bool>? Allowed { get; init; }
    /// <summary>
    /// Set while Apply or a programmatic toggle writes into the controls. Every handler checks it,
    /// so values the panel sets itself are never sent back to the host as requests.
    /// </summary>
    private bool _syncing;

    /// <summary>Runs a script for a display answer (reading the folders) and waits; null
    /// outside a session and in tests.</summary>
    public Func<string, Task<string>>? Exec { get; init; }

    /// <summary>Whether the document accepts changes (the licence gate); null reads as true.</summary>
    public Func<bool>? CanEdit { get; init; }

    /// <summary>
    /// Folders need both the document's support and Exec, because every folder edit waits on the
    /// host's answer. Without Exec the folder button stays hidden and rows use the plain drag.
    /// </summary>
    private bool FoldersOn => _state.Folders.Supported && Exec != null;
    private bool CanEditNow => CanEdit?.Invoke() ?? true;

    // The header is the tool's slim bar; the titlebar is its only closer.
    // Buttons the size of the layer tools' rows and buttons ("Add Folder") so the panels
    // read as one family.
    private readonly Button _add = Button.NewWithLabel("+ Add Trace Paper");
    private readonly Button _addFolder = Button.NewWithLabel("New Folder");
    // The trace tints.
    private readonly ToggleButton _white = ToggleButton.NewWithLabel("White");
    private readonly ToggleButton _yellow = ToggleButton.NewWithLabel("Yellow");
    private readonly Gtk.Scale _opacity = Gtk.Scale.NewWithRange(Orientation.Horizontal, 10, 100, 1);
    private readonly Label _percent = Label.New("");
    private readonly CheckButton _dim = CheckButton.NewWithLabel("Dim the drawing");
    private readonly ToggleButton _adjust = ToggleButton.NewWithLabel("Move / Turn");
    private readonly Button _reset = Button.NewWithLabel("Reset");
    private readonly MenuButton _clip = MenuButton.New();
    private readonly DropDown _export =
        DropDown.NewFromStrings(TracePaper.ExportModes.Select(e => e.Label).ToArray());
    // Every control the sheet commands use, in one list, so they all grey out together when
    // there is no sheet to aim them at.
    private readonly List<Widget> _sheetControls = new();
    // The lists of layers, the way the Layers panel's lists are built: one
    // ListBoxRow per sheet in bottom-first order and, under them, the drawing itself at the
    // bottom; the row for a sheet is the sheet's id, the drawing's row is null.
    private readonly ListBox _list = ListBox.New();
    // The rows in order with the item each is built from, so a folder drag can hit-test a
    // row.
    private readonly List<(ListBoxRow row, FolderRow item)> _rowItems = new();
    /// <summary>
    /// Only sheet rows and the drawing row are keys here. Folder rows are absent, so selecting one
    /// sends nothing. The drawing row maps to null, which selects the drawing itself.
    /// </summary>
    private readonly Dictionary<ListBoxRow, string?> _rowIds = new();
    // The rows the slide class applies to, with their folder ids.
    private readonly List<(ListBoxRow row, Revealer body, string folder)> _sliders = new();
    // The collapsed folders by id (a double-click toggles; the disclosure sets this).
    private readonly Dictionary<string, bool> _collapsed = new();
    private readonly Dictionary<string, Button> _chevrons = new();
    private readonly FolderGtk.DragState _drag = new();
    /// <summary>
    /// The signature of the last rows built. An unchanged signature skips the rebuild.
    /// </summary>
    private string _rowsKey = "";
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    private readonly Label _empty = Label.New("No trace paper on this page.");
    private readonly Button _up = Button.NewWithLabel("Move Up");
    private readonly Button _down = Button.NewWithLabel("Move Down");
    private readonly Button _rename = Button.NewWithLabel("Rename…");
    private readonly Button _remove = Button.NewWithLabel("Remove");
    private readonly MenuButton _sheet = MenuButton.New();
    private readonly Popover _sheetPopover = Popover.New();
    private readonly Label _drawingOn = Label.New("");
    // The note under the controls: a locked sheet's say-so or a folder-edit error.
    private readonly Label _hint = Label.New("");
    private string? _note;                     // a folder-edit error, shown until the next tick
    private readonly UiTimer _noteTimer;
    private readonly UiTimer _opacityTimer;

    public TracePaperPanel(Window parent, System.Action<string> run, System.Action refocus)
    {
        _parent = parent;
        _run = run;
        _refocus = refocus;
        // A folder note stays up for six seconds. The panel is then reapplied so the hint falls
        // back to the locked text or nothing.
        _noteTimer = new UiTimer(TimeSpan.FromSeconds(6), () => { _note = null; Apply(_state); });
        // The slider fires its notify on each tick while it is moved (set_value with the
        // sheet, and every drag tick), so the message going out is waited on, the way an
        // entry's edits are: the page shows each change as it lands without compiling one
        // per tick.
        _opacityTimer = new UiTimer(TimeSpan.FromMilliseconds(300), SendOpacity);
        _window.SetTitle("Trace Paper");
        _window.SetIconName("com.eldenor.Allelin");
        _window.SetResizable(false);
        _window.AddCssClass("rs-palette");
        _window.SetTransientFor(parent);
        _window.SetDestroyWithParent(true);
        // Returning true keeps GTK from destroying the window. Closing only hides it, so the panel
        // and its state outlive the close.
        _window.OnCloseRequest += (_, __) => { Hide(); return true; };
        _window.SetTitlebar(ToolPalette.SlimBar("Trace Paper", null, ""));
        var column = Box.New(Orientation.Vertical, 4);
        column.AddCssClass("rs-palette-column");
        column.AddCssClass("rs-layers");
        column.AddCssClass(FormStyle.Pane.CssClass);
        column.SetMarginTop(4); column.SetMarginBottom(8);
        column.SetMarginStart(8); column.SetMarginEnd(8);
        column.SetSizeRequest(300, -1); // one width however the layers run

        // The add row, top.
        foreach (var b in new Widget[] { _add, _addFolder, _up, _down, _rename, _remove, _white, _yellow, _adjust, _reset })
            { b.AddCssClass("rs-pane-button"); b.SetValign(Align.Center); }
        _add.SetHalign(Align.Start);
        _add.SetTooltipText("Add trace paper over this page");
        A11y.Label(_add, "Add Trace Paper");
        _add.OnClicked += (_, __) => { _run(TracePaper.Add()); _refocus(); };
        var addRow = Box.New(Orientation.Horizontal, 4);
        addRow.SetHalign(Align.Start);
        addRow.Append(_add);
        _addFolder.SetTooltipText(LayerFolders.NewTip("trace"));
        A11y.Label(_addFolder, "New Folder");
        _addFolder.OnClicked += (_, _) => _ = AskNewFolderAsync();
        _addFolder.SetVisible(false);
        addRow.Append(_addFolder);
        column.Append(addRow);
        _empty.SetXalign(0);
        _empty.AddCssClass("rs-layer-note");
        column.Append(_empty);
        _list.SetSelectionMode(SelectionMode.Single);
        _list.AddCssClass("navigation-sidebar");
        _list.AddCssClass("rs-layer-list");
        A11y.Label(_list, "Trace sheets");
        _list.OnRowSelected += (_, e) =>
        {
            // Skips echoes from Apply's own SelectRow, a cleared selection, and folder rows, which
            // have no entry in the map.
            if (_syncing || e.Row == null || !_rowIds.TryGetValue(e.Row, out var id)) return;
            // Nothing is sent when the row is already the active one.
            if (id == _state.Active) return;
            _run(TracePaper.SetActive(id));
            _refocus();
        };
        _scroll.SetChild(_list);
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetPropagateNaturalHeight(true);
        _scroll.SetMaxContentHeight(170);
        column.Append(_scroll);
        _drawingOn.SetXalign(0);
        _drawingOn.AddCssClass("rs-trace-drawing-on");
        A11y.Label(_drawingOn, "Drawing on");
        column.Append(_drawingOn);

        // The sheet commands: move, rename, delete; the insert, merge, copy, lock and export
        // commands are the Sheet ▾ menu, every one through the host.
        var order = Box.New(Orientation.Horizontal, 4);
        foreach (var b in new[] { _up, _down, _rename, _remove }) order.Append(b);
        column.Append(order);
        _sheet.SetLabel("Sheet");
        _sheet.SetTooltipText("Merge, copy, move, lock or export the chosen sheet");
        A11y.Label(_sheet, "Sheet");
        _sheet.SetPopover(_sheetPopover);
        _sheet.SetHalign(Align.Start);
        _sheetPopover.OnShow += (_, __) => FillSheetMenu(_sheetPopover);
        column.Append(_sheet);
        _up.OnClicked += (_, __) => WithActive(s => _run(TracePaper.Reorder(s.Id, "up")));
        _down.OnClicked += (_, __) => WithActive(s => _run(TracePaper.Reorder(s.Id, "down")));
        _rename.OnClicked += (_, _) => WithActive(s => _ = AskRenameAsync(s));
        _remove.OnClicked += (_, _) => WithActive(s => _ = RemoveSheetAsync(s));

        // The tint: one of the two is always on.
        var tintLine = Line();
        tintLine.SetMarginTop(8);
        tintLine.Append(Lab("Tint"));
        var tints = Box.New(Orientation.Horizontal, 0);
        tints.AddCssClass("linked");
        tints.Append(_white);
        tints.Append(_yellow);
        tints.SetValign(Align.Center);
        tintLine.Append(tints);
        column.Append(tintLine);
        _white.OnToggled += (_, __) => TintToggled(_white, "white");
        _yellow.OnToggled += (_, __) => TintToggled(_yellow, "yellow");

        // The transparency.
        var op = Line();
        op.Append(Lab("Opacity"));
        _opacity.SetDrawValue(false);        // the number's own row shows it (no doubling)
        _opacity.SetHexpand(true);
        _opacity.SetValign(Align.Center);
        A11y.Label(_opacity, "Opacity");
        _percent.SetWidthChars(5);
        _percent.SetXalign(1);
        _percent.SetValign(Align.Center);
        _percent.AddCssClass("rs-layer-count");
        op.Append(_opacity);
        op.Append(_percent);
        column.Append(op);
        _opacity.OnValueChanged += (_, __) =>
        {
            // The label follows the slider even while syncing, so it shows the value Apply wrote.
            _percent.SetLabel($"{(int)System.Math.Round(_opacity.GetValue())} %");
            if (_syncing) return;
            _opacityTimer.Start();
        };
        // Dim: whether the sheet also dims the drawing under it.
        _dim.SetTooltipText("Off: the tint multiplies and the drawing stays at full strength");
        _dim.SetHalign(Align.Start);
        _dim.SetMarginStart(FormStyle.Pane.LabelWidth + FormStyle.Pane.Gutter);
        column.Append(_dim);
        _dim.OnToggled += (_, __) =>
        {
            if (!_syncing) WithActive(s => _run(TracePaper.SetDim(s.Id, _dim.GetActive())));
        };

        // Position: move in place, or back where it was added.
        var pos = Line();
        pos.Append(Lab("Position"));
        _adjust.SetTooltipText("Drag the sheet with its markups; the round handle above it turns it (Shift snaps to 15°); the arrow keys nudge; Return finishes");
        _reset.SetTooltipText("Put the sheet back where it was added");
        pos.Append(_adjust);
        pos.Append(_reset);
        column.Append(pos);
        _adjust.OnToggled += (_, __) =>
        {
            if (_syncing) return;
            WithActive(s => _run(TracePaper.Adjust(_adjust.GetActive() ? s.Id : null)));
            _refocus();
        };
        _reset.OnClicked += (_, __) => WithActive(s => _run(TracePaper.ResetPosition(s.Id)));

        // The crop, as one menu button.
        var cropLine = Line();
        cropLine.Append(Lab("Clip"));
        _clip.SetLabel("Clip");
        A11y.Label(_clip, "Clip");
        var menu = Box.New(Orientation.Vertical, 0);
        var popover = Popover.New();
        void item(string title, System.Action act)
        {
            var b = Button.NewWithLabel(title);
            b.AddCssClass("flat");
            b.OnClicked += (_, __) => { popover.Popdown(); act(); _refocus(); };
            menu.Append(b);
        }
        // Draw, Select and Whole page: a plain command, not a mode.
        item("Clip to Rectangle", () => WithActive(s => _run(TracePaper.ClipDraw(s.Id, false))));
        item("Clip to Polygon", () => WithActive(s => _run(TracePaper.ClipDraw(s.Id, true))));
        item("Clip to Selection", () => WithActive(s => _run(TracePaper.ClipSelectionScript(s.Id))));
        item("Whole Page", () => WithActive(s => _run(TracePaper.ClipPageScript(s.Id))));
        popover.SetChild(menu);
        _clip.SetPopover(popover);
        _clip.SetValign(Align.Center);
        cropLine.Append(_clip);
        column.Append(cropLine);

        // In exports.
        var exLine = Line();
        exLine.SetMarginTop(8);
        exLine.Append(Lab("In exports:"));
        A11y.Label(_export, "In exports");
        _export.SetValign(Align.Center);
        exLine.Append(_export);
        column.Append(exLine);
        _export.OnNotify += (_, e) =>
        {
            // Only a change of the "selected" property is a choice. Other notifications on the
            // dropdown are ignored.
            if (_syncing || e.Pspec.GetName() != "selected") return;
            // An invalid GTK list position is the largest uint, which reads as -1 here. The range
            // check drops it.
            var i = (int)_export.GetSelected();
            if (i >= 0 && i < TracePaper.ExportModes.Count) _run(TracePaper.SetExportMode(TracePaper.ExportModes[i].Id));
        };

        // What the controls refer to.
        _hint.SetXalign(0);
        _hint.SetWrap(true);
        _hint.SetMaxWidthChars(40);
        _hint.AddCssClass("rs-layer-note");
        column.Append(_hint);

        // The add, folder and export controls are left out: they work with no sheet chosen.
        _sheetControls.AddRange(new Widget[] { _up, _down, _rename, _remove, _white, _yellow,
            _opacity, _dim, _adjust, _reset, _clip });

        _window.SetChild(column);
        A11y.LabelTree(column);
        // Starts with the empty state so every sheet control is greyed until the host sends one.
        Apply(TraceState.Empty);
    }

    private static Label Lab(string text)
    {
        var l = Label.New(text);
        l.SetXalign(1);
        l.SetSizeRequest(FormStyle.Pane.LabelWidth, -1);
        l.SetValign(Align.Center);
        l.AddCssClass("rs-form-label");
        return l;
    }

    private static Box Line()
    {
        var b = Box.New(Orientation.Horizontal, FormStyle.Pane.Gutter);
        b.SetSizeRequest(-1, FormStyle.Pane.FieldHeight);
        return b;
    }

    public void Show()
    {
        // The transient parent is set again on every show, as well as in the constructor.
        _window.SetTransientFor(_parent);
        _window.SetVisible(true);
        ShownChanged?.Invoke();
    }

    public void Hide()
    {
        _window.SetVisible(false);
        ShownChanged?.Invoke();
    }

    /// <summary>Tears the window down for good (the session closing), cancelling its pending
    /// timers first so none fire against a destroyed window.</summary>
    public void Destroy()
    {
        _opacityTimer.Stop();
        _noteTimer.Stop();
        _window.Destroy();
    }

    /// <summary>Puts the session's state into the controls. Idle while one is empty.</summary>
    public void Apply(TraceState state)
    {
        _state = state;
        // The try/finally clears the flag even if a step throws. Otherwise every handler would
        // stay deaf.
        _syncing = true;
        try
        {
            // Folders with no sheets still need the list, so "has" counts both.
            var has = state.Sheets.Count > 0 || state.Folders.Folders.Count > 0;
            _empty.SetVisible(state.Sheets.Count == 0);
            _scroll.SetVisible(has);
            _addFolder.SetVisible(FoldersOn);
            _addFolder.SetSensitive(CanEditNow);
            _addFolder.SetTooltipText(CanEditNow ? LayerFolders.NewTip("trace")
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            RebuildRows();
            var sheet = state.ActiveSheet;
            // All sheet controls are greyed first. Move Up and Move Down are then narrowed to what
            // the order allows.
            foreach (var w in _sheetControls) w.SetSensitive(sheet != null);
            _up.SetSensitive(sheet != null && state.CanMoveUp(sheet.Id));
            _down.SetSensitive(sheet != null && state.CanMoveDown(sheet.Id));
            _white.SetActive(sheet?.IsWhite == true);
            _yellow.SetActive(sheet?.IsYellow == true);
            // With no sheet the slider keeps its last value, and only the readout is blanked.
            if (sheet != null) _opacity.SetValue(sheet.Percent);
            else _percent.SetLabel("");
            _dim.SetActive(sheet?.Dim == true);
            _adjust.SetActive(state.Adjusting && sheet != null);
            // A mode id not in the list gives -1, which clamps to the first export mode.
            _export.SetSelected((uint)System.Math.Max(0, TracePaper.ExportModes.ToList().FindIndex(e => e.Id == state.ExportMode)));
            _drawingOn.SetLabel(TraceSheets.DrawingOnText(state));
            if (sheet != null) _drawingOn.AddCssClass("rs-on-sheet");
            else _drawingOn.RemoveCssClass("rs-on-sheet");
            _drawingOn.SetVisible(has);
            // A folder-edit error outranks the locked sheet's note until the note timer clears it.
            var note = _note ?? (sheet?.Locked == true ? TraceSheets.LockedText(sheet.Name) : "");
            _hint.SetLabel(note);
            _hint.SetVisible(note.Length > 0);
        }
        finally
        {
            _syncing = false;
        }
    }

    private void RebuildRows()
    {
        var rows = LayerFolders.TraceRows(_state);
        var folders = _state.Folders;
        // The signature holds everything a row shows, plus the edit gate and FoldersOn, which
        // change how rows are built. Collapsed state is not in it, so a collapse alone never
        // rebuilds the list.
        var key = string.Join("\n", rows.Select(r => $"{r.Type}\t{r.Key}\t{r.Depth}"))
            + "\n" + string.Join("\n", _state.Sheets.Select(s => $"{s.Id}\t{s.Name}\t{s.Own}\t{s.HiddenBy}\t{s.Colour}\t{s.Markups}\t{s.Locked}"))
            + "\n" + string.Join("\n", folders.Folders.Select(f => $"{f.Id}\t{f.Name}\t{f.Visible}\t{f.Shown}\t{f.Locked}\t{f.Solo}\t{f.Sheets}"))
            + "\n" + _state.Active
            + "\n" + CanEditNow + "\n" + FoldersOn;
        // With unchanged rows, only the collapsed state is lined up with the record.
        if (key == _rowsKey) { SyncCollapsed(); return; }
        _rowsKey = key;
        _rowIds.Clear();
        _rowItems.Clear();
        _sliders.Clear();
        _chevrons.Clear();
        _list.RemoveAll();
        // The saved value seeds only folders not seen before. A folder already known keeps the
        // state the panel gave it.
        foreach (var f in folders.Folders)
            if (!_collapsed.ContainsKey(f.Id)) _collapsed[f.Id] = f.Collapsed;
        // The ids are copied with ToList first; removing from the dictionary while enumerating its
        // keys would throw.
        foreach (var gone in _collapsed.Keys.Where(id => folders.Folder(id) is null).ToList())
            _collapsed.Remove(gone);
        ListBoxRow? selected = null;
        foreach (var item in rows)
        {
            if (item.IsFolder)
            {
                // A row whose folder record is missing is skipped rather than built from nothing.
                if (folders.Folder(item.Key!) is { } fold)
                {
                    var fr = FolderRowFor(fold, item);
                    _list.Append(fr);
                    _rowItems.Add((fr, item));
                }
                continue;
            }
            var sheet = _state.Sheets.FirstOrDefault(s => s.Id == item.Key);
            // A row naming a sheet not in the state is skipped.
            if (sheet is null) continue;
            var row = SheetRow(sheet, item);
            _list.Append(row);
            _rowIds[row] = sheet.Id;
            _rowItems.Add((row, item));
            if (sheet.Id == _state.Active) selected = row;
        }
        // Rows were built from the panel's collapsed values. Where the saved record now differs,
        // the record wins.
        SyncCollapsed();
        var drawing = DrawingRow();
        _list.Append(drawing);
        _rowIds[drawing] = null;
        // With no active sheet, the drawing row is the selection.
        if (_state.Active == null) selected = drawing;
        // Apply has _syncing set, so this selection does not send SetActive back to the host.
        if (selected != null) _list.SelectRow(selected);
    }

    /// <summary>Lines the rows up with the panel's own state (a resident window turned to
    /// another page with its folders collapsed).</summary>
    private void SyncCollapsed()
    {
        foreach (var f in _state.Folders.Folders)
            if (_collapsed.TryGetValue(f.Id, out var was) && was != f.Collapsed)
                SetCollapsedView(f.Id, f.Collapsed);
    }

    /// <summary>Sets a folder's collapsed state on the chevron and on each of its rows now;
    /// the saved value follows through the host session.</summary>
    private void SetCollapsedView(string id, bool collapsed)
    {
        // The map is updated first, so a rebuild before the host answers builds the rows with the
        // new state.
        _collapsed[id] = collapsed;
        if (_chevrons.TryGetValue(id, out var chev)) FolderGtk.SetChevron(chev, collapsed);
        foreach (var s in _sliders)
            if (s.folder == id) FolderGtk.Slide(s.row, s.body, !collapsed);
    }

    /// <summary>One row of a folder, built from its saved record. A folder
    /// row turns its children off and on.</summary>
    private ListBoxRow FolderRowFor(LayerFolder f, FolderRow item)
    {
        // The popup handler reads self, which is only assigned once the row exists. A popup before
        // then does nothing.
        ListBoxRow? self = null;
        var row = FolderGtk.FolderRow(f, "trace", CanEditNow, _collapsed.TryGetValue(f.Id, out var c) && c,
            new FolderGtk.Actions(
                Toggle: () => ToggleCollapsed(f.Id),
                SetVisible: v => { if (!_syncing) _ = RunFolderAsync(LayerFolders.SetVisibleScript(f.Id, v)); },
                // Clicking the lock flips the folder's own lock.
                SetLocked: () => { if (!_syncing) _ = RunFolderAsync(LayerFolders.SetLockedScript(f.Id, !f.Locked)); },
                Rename: () => _ = RenameFolderAsync(f),
                Menu: (x, y) =>
                {
                    if (self is null) return;
                    FolderGtk.Popup(self, FolderGtk.FolderMenu(f, CanEditNow,
                        rename: () => _ = RenameFolderAsync(f),
                        setVisible: v => _ = RunFolderAsync(LayerFolders.SetVisibleScript(f.Id, v)),
                        setLocked: v => _ = RunFolderAsync(LayerFolders.SetLockedScript(f.Id, v)),
                        setSolo: v => _ = RunFolderAsync(LayerFolders.SetSoloScript(f.Id, v)),
                        delete: () => _ = DeleteFolderAsync(f),
                        newFolder: () => _ = AskNewFolderAsync()), x, y);
                }), out var chev);
        self = row;
        _chevrons[f.Id] = chev;
        FolderGtk.Attach(row, item, _drag, () => CanEditNow, () => _rowItems, (d, to) => _ = MoveAsync(d, to));
        return row;
    }

    /// <summary>One sheet's row: the on check (the sheet's own flag, like a layer's own
    /// visibility), a swatch of the sheet's tint, the name, then the command count as the
    /// row's description. Double-clicking the row asks for a new name; dragging it
    /// reorders it.</summary>
    private ListBoxRow SheetRow(TraceSheet sheet, FolderRow item)
    {
        var row = ListBoxRow.New();
        var inner = Box.New(Orientation.Horizontal, 4);
        inner.SetMarginStart(4); inner.SetMarginEnd(8);
        var visible = CheckButton.New();
        visible.AddCssClass("rs-layer-check");
        visible.SetActive(sheet.Own);
        visible.SetValign(Align.Center);
        visible.SetTooltipText($"Show {sheet.Name}");
        A11y.Label(visible, $"Show {sheet.Name}");
        visible.OnToggled += (_, __) => { if (!_syncing) _run(TracePaper.SetVisible(sheet.Id, visible.GetActive())); };
        inner.Append(visible);
        var swatch = DrawingArea.New();
        swatch.SetContentWidth(14);
        swatch.SetContentHeight(14);
        swatch.SetValign(Align.Center);
        swatch.SetMarginStart(4); swatch.SetMarginEnd(4);
        // Falls back to a fixed colour when the sheet's colour cannot be read.
        var rgb = Styles.Rgb(sheet.Colour) ?? (r: 255, g: 243, b: 176);
        swatch.SetDrawFunc((_, cr, w, h) =>
        {
            // The half-pixel offset and the one-pixel shrink put the 1-px stroke on pixel centres
            // inside the area, so it draws sharp and unclipped.
            cr.Rectangle(0.5, 0.5, w - 1, h - 1);
            // Cairo takes channels from 0 to 1, so 255 becomes 1.0 and 128 becomes about 0.5.
            cr.SetSourceRgb(rgb.r / 255.0, rgb.g / 255.0, rgb.b / 255.0);
            cr.FillPreserve();
            cr.SetSourceRgba(0.5, 0.5, 0.5, 0.8);
            cr.LineWidth = 1;
            cr.Stroke();
        });
        inner.Append(swatch);
        var name = Label.New(TraceSheets.RowName(sheet));
        name.AddCssClass("rs-layer-name");
        name.SetXalign(0);
        name.SetHexpand(true);
        name.SetEllipsize(EllipsizeMode.End);
        name.SetValign(Align.Baseline);
        // Greyed when the sheet's own flag is off or a folder hides it. The check box still shows
        // only the sheet's own flag.
        if (!sheet.Own || sheet.HiddenByFolder) name.AddCssClass("rs-layer-hidden");
        inner.Append(name);
        var count = Label.New(TracePaper.CountText(sheet.Markups));
        count.AddCssClass("rs-layer-count");
        count.SetXalign(1);
        count.SetValign(Align.Baseline);
        inner.Append(count);
        // A sheet inside a folder sits in a slider and is recorded, so collapsing that folder can
        // slide it shut.
        if (item.Depth > 0 && item.Folder is { } slideFolder)
            _sliders.Add((row, FolderGtk.Slider(row, inner, !(_collapsed.TryGetValue(slideFolder, out var sc) && sc)), slideFolder));
        else
            row.SetChild(inner);
        A11y.Label(row, $"{sheet.Name}, {TracePaper.CountText(sheet.Markups)}");
        var dbl = GestureClick.New();
        dbl.OnPressed += (g, e) =>
        {
            if (e.NPress == 2) _ = AskRenameAsync(sheet);
        };
        row.AddController(dbl);
        // The right click selects the sheet under it and opens the sheet menu on it: the
        // same one the Sheet ▾ button opens, so the merge, copy, move, lock and export
        // commands reach the sheet the user clicked.
        var rc = GestureClick.New();
        rc.SetButton(3);
        rc.OnPressed += (a, e) =>
        {
            // The selection goes to the host before the menu is built, and only when the sheet is
            // not already active.
            if (sheet.Id != _state.Active) _run(TracePaper.SetActive(sheet.Id));
            var pop = Popover.New();
            pop.SetParent(row);
            pop.SetPointingTo(new Gdk.Rectangle { X = (int)e.X, Y = (int)e.Y, Width = 1, Height = 1 });
            FillSheetMenu(pop, item, row, e.X, e.Y);
            // The popover is unparented on an idle pass after it closes, not inside its own closed
            // handler. Returning false runs that once.
            pop.OnClosed += (_, __) => GLib.Functions.IdleAdd(200, () => { pop.Unparent(); return false; });
            pop.Popup();
        };
        row.AddController(rc);
        row.SetTooltipText("Drag to reorder; double-click to rename");
        // With folders on, the folder drag handles reordering and moving into folders, so the
        // plain drag below is not attached.
        if (FoldersOn)
        {
            FolderGtk.Attach(row, item, _drag, () => CanEditNow, () => _rowItems, (d, to) => _ = MoveAsync(d, to));
            return row;
        }
        var drag = GestureDrag.New();
        drag.OnDragEnd += (_, e) =>
        {
            // A row height of at least 1 keeps the division below from dividing by zero.
            var rowHeight = System.Math.Max(1, row.GetHeight());
            // Less than 6 px of travel counts as a click. With fewer than two sheets there is
            // nothing to reorder.
            if (System.Math.Abs(e.OffsetY) < 6 || _state.Sheets.Count < 2) return;
            var from = _state.Sheets.ToList().FindIndex(s => s.Id == sheet.Id);
            // One row's height of drag moves the sheet one place in the list.
            var to = System.Math.Max(0, System.Math.Min(_state.Sheets.Count - 1,
                from + (int)System.Math.Round(e.OffsetY / rowHeight)));
            if (to != from)
            {
                // The list index is turned into the host's bottom-first position before it is
                // sent.
                _run(TraceSheets.ReorderTo(sheet.Id, TraceSheets.BottomFirst(to, _state.Sheets.Count)));
                _refocus();
            }
        };
        row.AddController(drag);
        row.SetTooltipText("Drag to reorder; double-click to rename");
        return row;
    }

    private ListBoxRow DrawingRow()
    {
        var row = ListBoxRow.New();
        var label = Label.New("Drawing");
        label.AddCssClass("rs-layer-name");
        label.SetXalign(0);
        label.SetMarginStart(56);
        row.SetChild(label);
        row.SetTooltipText("Draw on the drawing itself");
        A11y.Label(row, "Drawing");
        return row;
    }

    // -- actions the panel owns ---------------------------------------------

    /// <summary>Fills a sheet menu: the commands, and on a row (when the document keeps
    /// folders) a Move to ▸ that opens the list of folders.</summary>
    private void FillSheetMenu(Popover pop, FolderRow? item = null, Widget? anchor = null, double x = 0, double y = 0)
    {
        // Choosing a sheet on right-click changes the active id, which is in the row signature, so
        // that row can be rebuilt away. The submenu is anchored on the scrolled window instead. If
        // the point cannot be translated, the row stays the anchor.
        if (item != null && anchor != null && FoldersOn && _state.Folders.Folders.Count > 0
            && anchor.TranslateCoordinates(_scroll, x, y, out var sx, out var sy))
        {
            anchor = _scroll;
            x = sx; y = sy;
        }
        if (item != null && anchor != null && FoldersOn && _state.Folders.Folders.Count > 0)
        {
            var move = FolderGtk.MoveTo(_state.Folders.Folders, item.Folder, CanEditNow,
                id => _ = MoveAsync(item, new FolderDrop(id, null)));
            FillSheetCommands(pop, () =>
            {
                var b = Button.NewWithLabel(move.Title + "  ▸");
                b.AddCssClass("flat");
                if (b.GetChild() is Label l) l.SetXalign(0);
                b.SetSensitive(move.Enabled);
                if (move.Tip is { } mt) b.SetTooltipText(mt);
                A11y.Label(b, move.Title);
                b.OnClicked += (_, __) =>
                {
                    pop.Popdown();
                    // The submenu opens on a later idle pass, after the first popover has gone
                    // down.
                    GLib.Functions.IdleAdd(200, () => { FolderGtk.Popup(anchor, move.Sub, x, y); return false; });
                };
                return b;
            });
            return;
        }
        FillSheetCommands(pop, null);
    }

    private async Task<LayerResult?> RunFolderAsync(string script)
    {
        // Without Exec nothing runs, and null reads as a failure to every caller.
        if (Exec is null) return null;
        var r = LayerResult.Parse(await Exec(script));
        if (!r.Ok)
        {
            // A failed edit beeps and shows the host's message in the hint.
            _window.GetDisplay().Beep();
            Note(r.Message);
            return null;
        }
        return r;
    }

    private void Note(string text)
    {
        _note = text;
        _noteTimer.Start();
        Apply(_state);
    }

    private async Task AskNewFolderAsync()
    {
        if (!CanEditNow || Exec is null) return;
        var suggested = LayerFolders.Suggested(await Exec(LayerFolders.SuggestScript("trace")));
        var name = MarkupLayers.Clean(await Dialogs.AskTextAsync(_window, "New Folder",
            LayerFolders.NewBody("trace"), suggested, "Add"));
        if (name is null) return;
        var r = await RunFolderAsync(LayerFolders.AddScript("trace", name));
        // The name the host reports is preferred. The typed name is used only when the host
        // returns none.
        if (r is not null) Note(LayerFolders.NewNote(r.Name.Length > 0 ? r.Name : name));
        _refocus();
    }

    private async Task RenameFolderAsync(LayerFolder f)
    {
        if (!CanEditNow) return;
        var name = MarkupLayers.Clean(await Dialogs.AskTextAsync(_window, "Rename Folder",
            LayerFolders.RenameBody(f.Name), f.Name, "Rename"));
        // A cancelled dialog or an unchanged name sends nothing.
        if (name is null || name == f.Name) return;
        await RunFolderAsync(LayerFolders.RenameScript(f.Id, name));
    }

    private async Task DeleteFolderAsync(LayerFolder f)
    {
        if (!CanEditNow) return;
        var r = await RunFolderAsync(LayerFolders.RemoveScript(f.Id));
        if (r is not null) Note(LayerFolders.DeleteNote(f.Name));
        _refocus();
    }

    private void ToggleCollapsed(string id)
    {
        // A folder with no entry counts as expanded, so the first toggle collapses it.
        var n = !(_collapsed.TryGetValue(id, out var c) && c);
        // The view changes at once; the host saves the value afterwards.
        SetCollapsedView(id, n);
        _ = RunFolderAsync(LayerFolders.SetCollapsedScript(id, n));
    }

    private async Task MoveAsync(FolderRow item, FolderDrop to)
    {
        if (!CanEditNow) return;
        var r = await RunFolderAsync(LayerFolders.MoveScript("trace", item, to));
        // A note is shown only for a sheet that changed folder. Folder moves and moves within one
        // folder pass silently.
        if (r is null || item.IsFolder || item.Folder == to.Folder) return;
        var sheet = _state.Sheets.FirstOrDefault(s => s.Id == item.Key);
        var note = LayerFolders.MoveNote(sheet?.Name ?? "",
            _state.Folders.Folder(item.Folder)?.Name, _state.Folders.Folder(to.Folder)?.Name);
        if (note is not null) Note(note);
    }

    /// <summary>The sheet commands as plain flat buttons, each greyed when it cannot be
    /// used.</summary>
    private void FillSheetCommands(Popover pop, System.Func<Button>? extra)
    {
        var menu = Box.New(Orientation.Vertical, 0);
        // The clipboard is asked once per menu fill, not once per command.
        var hasClip = ClipboardHasSheet?.Invoke() ?? false;
        foreach (var cmd in TraceSheets.Commands)
        {
            // A null entry in the command list marks a separator.
            if (cmd is null) { menu.Append(Separator.New(Orientation.Horizontal)); continue; }
            // With no Allowed gate, every command is allowed.
            var allowed = Allowed?.Invoke(cmd) != false;
            var b = Button.NewWithLabel(TraceSheets.Title(cmd, _state) + (TraceSheets.Checked(cmd, _state) ? "  ✓" : ""));
            b.AddCssClass("flat");
            if (b.GetChild() is Label l) l.SetXalign(0);
            b.SetTooltipText(allowed ? cmd.Tip
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            b.SetSensitive(allowed && TraceSheets.Enabled(cmd, _state, hasClip));
            // The popover goes down before the command runs.
            b.OnClicked += (_, __) => { pop.Popdown(); Command?.Invoke(cmd); };
            menu.Append(b);
        }
        if (extra != null)
        {
            menu.Append(Separator.New(Orientation.Horizontal));
            menu.Append(extra());
        }
        pop.SetChild(menu);
    }

    private void WithActive(System.Action<TraceSheet> act)
    {
        if (_state.ActiveSheet is { } s) act(s);
    }

    private void TintToggled(ToggleButton button, string tint)
    {
        if (_syncing) return;
        // Keep one on: a group's choice is never empty, so the button just turned off is
        // switched back (and that echo is not read as a new request).
        _syncing = true;
        // Whether it was turned on or off, the clicked button ends up on. The flag stops that set
        // from coming back here as a second request.
        try { button.SetActive(true); } finally { _syncing = false; }
        WithActive(s => _run(TracePaper.SetTint(s.Id, tint)));
    }

    private void SendOpacity() => WithActive(s =>
    {
        var p = (int)System.Math.Round(_opacity.GetValue());
        // Nothing is sent when the rounded slider value already matches the sheet.
        if (p != s.Percent) _run(TracePaper.SetOpacity(s.Id, TracePaper.OpacityOf(p)));
    });

    private async Task AskRenameAsync(TraceSheet sheet)
    {
        var name = TracePaper.CleanName(await Dialogs.AskTextAsync(_window, "Rename Trace Paper",
            "The name of this sheet (it is also its layer's name).", sheet.Name, "OK"));
        // A cancelled dialog or an unchanged name sends nothing.
        if (name is null || name == sheet.Name) return;
        _run(TracePaper.RenameScript(sheet.Id, name));
    }

    private async Task RemoveSheetAsync(TraceSheet sheet)
    {
        var keep = false;
        // Only sheets that need confirming ask. Any answer other than Keep Markups or Remove,
        // including closing the dialog, leaves the sheet.
        if (TracePaper.NeedsConfirm(sheet))
        {
            var choice = await Dialogs.ChooseAsync(_window, TracePaper.RemoveTitle(sheet.Markups), "",
                new[] { ("cancel", "Cancel"), ("keep", "Keep Markups"), ("remove", "Remove") }, null, "remove");
            if (choice != "keep" && choice != "remove") return;
            keep = choice == "keep";
        }
        // The host clears first: the controls follow the state it sends back.
        _run(TracePaper.RemoveScript(sheet.Id, keep));
        _refocus();
    }
}
