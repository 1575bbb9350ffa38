/*
 * Edits the tool chest held in the application settings. A list on the left shows each set
 * followed by its tools, with `_items` holding the matching object for every row index. A form on
 * the right edits whichever item is selected. Every change goes through `ChestEditor` and then
 * `Commit`, which writes the flattened chest back to settings, and the settings-changed handler
 * skips the echo of that write. Field edits are stored when focus leaves a field, on Enter, on a
 * selection change and before every other action; `_loading` stops writes while the code itself
 * fills widgets. Exports, imports and Project Tools run scripts through the `PageRunner` delegate
 * and report the outcome in message dialogs.
 */
using Cairo;
using Gdk;
using Gtk;
using Pango;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Application = Gtk.Application;
using File = System.IO.File;
using Path = System.IO.Path;

namespace Allelin;

/// <summary>
/// Tool Chest ▸ Manage…: the sets and their tools listed on the left, the Name, Subject, Comment, Type and Set
/// fields of the selection on the right, Import…, Export All Sets…, Export Tool Chest… and Project Tools under
/// the form. Every edit is stored in the application settings' tool chest entries.
/// </summary>
internal sealed class ToolChestManagerDialog
{
    /// <summary>
    /// The single open instance. `Show` raises it instead of building another, and the close
    /// handler clears it only while it still points at that instance.
    /// </summary>
    private static ToolChestManagerDialog? _open;
    /// <summary>
    /// The CSS provider is registered on the default display, not per dialog, so it is added once
    /// for the whole process.
    /// </summary>
    private static bool _cssAdded;

    /// <summary>Present it, or raise the one already open. <paramref name="page"/> runs scripts in the drawing view;
    /// <paramref name="canExport"/>/<paramref name="canImportSets"/> say whether it can export or import Revu sets;
    /// <paramref name="project"/> is the document's sync project, where Project Tools can be shared.</summary>
    public static void Show(
        Gtk.Window owner,
        PageRunner page,
        bool canExport,
        bool canImportSets,
        string folder,
        Func<ProjectToolsContext>? project = null)
    {
        // Already open: the existing dialog is presented over the new owner and the new arguments
        // are dropped, so it keeps the page, folder and project it was built with.
        if (_open is not null) { A11y.Present(_open._dialog, owner); return; }
        // Stored before presenting, so a second `Show` during presentation finds it.
        _open = new ToolChestManagerDialog(owner, page, canExport, canImportSets, folder, project);
        A11y.Present(_open._dialog, owner);
    }

    private readonly Gtk.Window _owner;
    private readonly PageRunner _page;
    private readonly bool _canExport;
    private readonly bool _canImportSets;
    private readonly string _folder;
    /// <summary>
    /// Called every time the Project Tools menu fills or a share is confirmed, so the sync state is
    /// read fresh each time rather than captured once.
    /// </summary>
    private readonly Func<ProjectToolsContext> _project;
    // Project Tools ▸ …: a document without a sync project explains that instead of sharing.
    private readonly MenuButton _projectButton = MenuButton.New();
    private readonly Popover _projectPopover = Popover.New();
    private readonly Box _projectBox = Box.New(Orientation.Vertical, 2);
    /// <summary>
    /// The in-memory chest, loaded from the stored entries; every edit changes it first, and
    /// `Commit` then writes its `Flatten()` result to the settings.
    /// </summary>
    private readonly ChestEditor _editor = new(AppSettings.ToolChestEntries);
    /// <summary>
    /// `Rebuild` and `MakeRow` append to this list and to `_list` together, so row index i is
    /// `_items[i]`; `Selected`, `RefreshRow` and the drag handlers look items up by that index.
    /// </summary>
    private readonly List<object> _items = [];                   // parallel to the list rows: ChestSet or ChestTool
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly ListBox _list = ListBox.New();
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    private readonly Label _detailTitle = Label.New("");
    private readonly DrawingArea _preview = DrawingArea.New();
    private readonly Entry _name = Entry.New();
    private readonly Entry _subject = A11y.Named(Entry.New(), "Subject");
    private readonly TextView _comment = A11y.Named(TextView.New(), "Comment");
    private readonly Label _type = Label.New("");
    private readonly Label _setLabel = Label.New("");
    private readonly List<Widget> _toolRows = [];                // rows/controls that only apply to a selected tool
    private readonly Button _duplicate = Button.NewWithLabel("Duplicate");
    private readonly Button _delete = Button.NewWithLabel("Delete");
    private readonly MenuButton _move = MenuButton.New();
    private readonly Popover _movePopover = Popover.New();
    private readonly Box _moveBox = Box.New(Orientation.Vertical, 2);
    private readonly Button _exportSet = Button.NewWithLabel("Export Tool Set…");
    /// <summary>
    /// True while the code itself fills the list or the fields. Row-selection handling and
    /// `ApplyFieldsFor` return at once, so a programmatic `SetText` is never stored back as an
    /// edit.
    /// </summary>
    private bool _loading;
    private bool _writing;      // our own SetToolChestEntries, whose echo comes back
    /// <summary>
    /// Set by the close handler; every continuation after an await checks it, so no commit, rebuild
    /// or report happens once the dialog is gone.
    /// </summary>
    private bool _closed;
    private object? _dragItem;  // ChestSet or ChestTool being dragged
    /// <summary>
    /// On a selection change, `Selected` already names the new row, so the fields, which still hold
    /// the old values, are stored against this item instead.
    /// </summary>
    private object? _selectedBefore;            // what the detail panel shows
    /// <summary>
    /// The preview's current shapes; `_pictures` maps each image shape to its decoded surface,
    /// owned here and disposed by `SetShapes` and on close.
    /// </summary>
    private IReadOnlyList<PreviewShape> _shapes = Array.Empty<PreviewShape>();
    private readonly Dictionary<PreviewShape, Cairo.ImageSurface> _pictures = new();
    /// <summary>
    /// Index of the row carrying the drop highlight, or -1 for none; `MarkDrop` clears that row
    /// before marking another.
    /// </summary>
    private int _dropMarkRow = -1;

    private ToolChestManagerDialog(Gtk.Window owner, PageRunner page, bool canExport, bool canImportSets, string folder,
        Func<ProjectToolsContext>? project)
    {
        // A null factory becomes one returning `ProjectToolsContext.None`, so `_project()` can
        // always be called.
        _project = project ?? (() => ProjectToolsContext.None);
        _owner = owner;
        _page = page;
        _canExport = canExport;
        _canImportSets = canImportSets;
        _folder = folder;
        AddStyle();
        Build();
        // `Rebuild(null)` fills the rows with nothing selected. `SelectFirstTool` then selects the
        // first tool, or the first set row when no set has tools.
        Rebuild(null);
        SelectFirstTool();
        // Subscribed only after the first build, and removed again in the close handler.
        AppSettings.Changed += OnSettingsChanged;
        _dialog.OnClosed += (_, _) =>
        {
            // Applied while `_closed` is still false, so an edit that still has focus at close is
            // stored; after the flag is set, `ApplyFieldsFor` ignores every call.
            ApplyFields();
            _closed = true;
            AppSettings.Changed -= OnSettingsChanged;
            // The surfaces are Cairo objects owned by this dialog, released here rather than left
            // for finalization.
            foreach (var surface in _pictures.Values) surface.Dispose();
            _pictures.Clear();
            // Clears the static slot only if it still refers to this instance.
            if (ReferenceEquals(_open, this)) _open = null;
        };
    }

    private static void AddStyle()
    {
        if (_cssAdded) return;
        _cssAdded = true;
        var css = CssProvider.New();
        css.LoadFromString("""
            list.rs-chest > row.rs-chest-drop { background-color: alpha(@accent_bg_color, 0.28); }
            list.rs-chest > row.rs-chest-set label { font-weight: 600; }
            """);
        // 600 is GTK's application style priority, so these rules win over theme defaults.
        Gtk.StyleContext.AddProviderForDisplay(Gdk.Display.GetDefault()!, css, 600);
    }

    private void Build()
    {
        // -- The chest, on the left --
        _list.SetSelectionMode(SelectionMode.Single);
        // The CSS rules in `AddStyle` target `list.rs-chest`: the drop highlight and the bold set
        // rows.
        _list.AddCssClass("rs-chest");
        _list.AddCssClass("navigation-sidebar");
        A11y.Label(_list, "Tool Chest");
        _scroll.SetChild(_list);
        _scroll.SetVexpand(true);
        _scroll.SetSizeRequest(300, 260);
        _scroll.AddCssClass("card");
        // The fields still show the previously selected item, so they are stored against
        // `_selectedBefore` before `UpdateDetail` refills them; skipped while `Rebuild` or
        // `UpdateDetail` selects rows itself.
        _list.OnRowSelected += (_, _) => { if (!_loading) { ApplyFieldsFor(_selectedBefore); UpdateDetail(); } };
        BuildDrag();

        _duplicate.OnClicked += (_, _) => DuplicateSelected();
        // Fire and forget; the method checks `_closed` after its confirm dialog.
        _delete.OnClicked += (_, _) => _ = DeleteSelectedAsync();
        _move.SetLabel("Move to Set");
        _movePopover.SetChild(_moveBox);
        // Filled each time the popover opens, so the targets match the current sets and selection.
        _movePopover.OnShow += (_, _) => FillMoveMenu();
        _move.SetPopover(_movePopover);

        var chestButtons = Box.New(Orientation.Horizontal, 6);
        chestButtons.Append(_duplicate);
        chestButtons.Append(_delete);
        chestButtons.Append(_move);

        var listHint = Label.New("Drag tools to reorder them or onto another set.");
        listHint.SetXalign(0);
        listHint.AddCssClass("rs-dim");

        var left = Box.New(Orientation.Vertical, 8);
        left.SetSizeRequest(300, -1);
        left.Append(_scroll);
        left.Append(chestButtons);
        left.Append(listHint);

        // -- The detail fields, one grid (FormStyle.Sheet): Name, Subject, Comment, Type and Set. The comment
        //     is two field rows tall plus the row spacing. --
        _detailTitle.SetXalign(0);
        _detailTitle.SetEllipsize(EllipsizeMode.End);
        _detailTitle.AddCssClass("rs-form-title");

        // The selected tool's shape, drawn on a white frame.
        _preview.SetContentWidth(160);
        _preview.SetContentHeight(96);
        _preview.SetHalign(Align.Start);
        _preview.AddCssClass("card");
        _preview.SetOverflow(Overflow.Hidden);
        _preview.SetDrawFunc((_, cr, w, h) => DrawPreview(cr, w, h));
        A11y.Label(_preview, "Preview");

        _name.SetPlaceholderText("Tool name");
        _subject.SetPlaceholderText("Subject in the Markups List");
        _comment.SetWrapMode(Gtk.WrapMode.WordChar);
        _comment.SetTopMargin(4);
        _comment.SetBottomMargin(4);
        _comment.SetLeftMargin(6);
        _comment.SetRightMargin(6);
        var commentScroll = ScrolledWindow.New();
        commentScroll.SetChild(_comment);
        commentScroll.SetSizeRequest(FormStyle.Sheet.Wide,
            2 * FormStyle.Sheet.FieldHeight + FormStyle.Sheet.RowSpacing);
        commentScroll.AddCssClass("card");
        FormGrid.FixWidth(_name, FormStyle.Sheet.Wide);
        FormGrid.FixWidth(_subject, FormStyle.Sheet.Wide);
        _type.SetXalign(0);
        _setLabel.SetXalign(0);
        _type.AddCssClass("rs-form-sublabel");
        _setLabel.AddCssClass("rs-form-sublabel");
        foreach (Widget stored in new Widget[] { _name, _subject, _comment })
        {   // stored when the field loses focus, and before the list moves on — never per keystroke (undo)
            var leave = EventControllerFocus.New();
            // Stores the fields as soon as a field loses focus; typing alone never commits.
            leave.OnLeave += (_, _) => ApplyFields();
            stored.AddController(leave);
        }
        // Enter in Name or Subject stores at once as well; the multi-line Comment has no activate
        // signal and relies on focus leaving.
        _name.OnActivate += (_, _) => ApplyFields();
        _subject.OnActivate += (_, _) => ApplyFields();

        // One row per field. Comment is taller than the other rows, so its label sits at the top instead
        // of the middle.
        var form = new FormGrid(FormStyle.Sheet);
        var grid = form.Grid;
        // Adds one form row; a tool-only row registers its caption and its control in `_toolRows`,
        // so `UpdateDetail` hides both while a set is selected.
        Label Row(string label, Widget control, bool toolOnly, FormWidth width = FormWidth.Natural, bool tall = false)
        {
            var caption = form.Row(label, control, width, tall: tall);
            if (toolOnly) { _toolRows.Add(caption); _toolRows.Add(control); }
            return caption;
        }
        // Name is not tool-only: with a set selected it edits the set's name.
        Row("Name:", _name, false, FormWidth.Wide);
        Row("Subject:", _subject, true, FormWidth.Wide);
        Row("Comment:", commentScroll, true, FormWidth.Wide, tall: true)
                .SetTooltipText("Default comment: the text each new markup starts with");
        Row("Type:", _type, true);
        Row("Set:", _setLabel, true);
        _toolRows.Add(_preview);   // the drawing is the tool's shape, not a set's

        _exportSet.SetHalign(Align.Start);
        // Fire and forget; `ExportSetAsync` checks `_closed` after every await.
        _exportSet.OnClicked += (_, _) => _ = ExportSetAsync();

        var detail = Box.New(Orientation.Vertical, 12);
        detail.SetHexpand(true);
        detail.Append(_detailTitle);
        detail.Append(_preview);
        detail.Append(grid);
        detail.Append(_exportSet);

        // -- Import…, Export All Sets… and Export Tool Chest…, under the form, with Project Tools ▸ last --
        var import = Button.NewWithLabel("Import…");
        var exportAll = Button.NewWithLabel("Export All Sets…");
        var exportChest = Button.NewWithLabel("Export Tool Chest…");
        import.OnClicked += (_, _) => _ = ImportAsync();
        exportAll.OnClicked += (_, _) => _ = ExportAllSetsAsync();
        exportChest.OnClicked += (_, _) => _ = ExportChestFileAsync();
        var transfer = Box.New(Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        transfer.Append(import);
        transfer.Append(exportAll);
        transfer.Append(exportChest);
        _projectButton.SetLabel("Project Tools");
        _projectButton.SetTooltipText("Share the selected tool or set with this document's sync project, or take tools off the project's list");
        _projectPopover.SetChild(_projectBox);
        // Rebuilt on every show, so the sync state and the shared list are current.
        _projectPopover.OnShow += (_, _) => FillProjectMenu();
        _projectButton.SetPopover(_projectPopover);
        transfer.Append(_projectButton);

        var body = Box.New(Orientation.Horizontal, FormStyle.Sheet.SectionSpacing + FormStyle.Sheet.Gutter);
        body.Append(left);
        body.Append(detail);

        var content = Box.New(Orientation.Vertical, FormStyle.Sheet.SectionSpacing);
        content.SetMarginTop(FormStyle.Sheet.MarginTop);
        content.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        content.SetMarginStart(FormStyle.Sheet.MarginStart);
        content.SetMarginEnd(FormStyle.Sheet.MarginEnd);
        content.Append(body);
        content.Append(transfer);

        var done = Button.NewWithLabel("Done");
        done.AddCssClass("suggested-action");
        // Pending edits are stored before closing; the close handler calls `ApplyFields` once
        // more.
        done.OnClicked += (_, _) => { ApplyFields(); _dialog.Close(); };
        var header = Adw.HeaderBar.New();
        header.SetShowEndTitleButtons(false);
        header.SetShowStartTitleButtons(false);
        header.SetTitleWidget(Adw.WindowTitle.New("Tool Chest", ""));
        header.PackEnd(done);

        var toolbar = Adw.ToolbarView.New();
        toolbar.AddTopBar(header);
        toolbar.SetContent(content);

        _dialog.SetTitle("Tool Chest");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(toolbar);
        _dialog.SetContentWidth(780);
        _dialog.SetContentHeight(520);
        _dialog.SetDefaultWidget(done);
    }

    private object? Selected
    {
        get
        {
            var row = _list.GetSelectedRow();
            // Maps the selected row's index into `_items`; null when nothing is selected or the
            // index falls outside the list.
            return row is not null && row.GetIndex() is var i && i >= 0 && i < _items.Count ? _items[i] : null;
        }
    }
    private ChestSet? SelectedSet => Selected as ChestSet;
    private ChestTool? SelectedTool => Selected as ChestTool;
    /// <summary>
    /// The set itself for a set row, the set holding the tool for a tool row, otherwise null.
    /// </summary>
    private ChestSet? SetOfSelection => (SelectedSet as ChestSet) ?? (SelectedTool is { } t ? _editor.SetOf(t) : null);

    /// <summary>Rebuild the rows from the model and select <paramref name="select"/> (or nothing).</summary>
    private void Rebuild(object? select)
    {
        // Held for the whole rebuild, because removing and selecting rows raise `OnRowSelected`,
        // which must not store fields into items being redrawn.
        _loading = true;
        try
        {
            // Removes every row; `_items` is cleared next to keep the index pairing.
            for (Widget? child; (child = _list.GetFirstChild()) is not null;) _list.Remove(child);
            _items.Clear();
            ListBoxRow? selected = null;
            foreach (var set in _editor.Sets)
            {
                var setRow = MakeRow(set);
                // Matched by reference, so `select` must be the very object inside `_editor.Sets`;
                // an equal copy leaves nothing selected.
                if (ReferenceEquals(set, select)) selected = setRow;
                foreach (var tool in set.Tools)
                {
                    var row = MakeRow(tool);
                    if (ReferenceEquals(tool, select)) selected = row;
                }
            }
            if (selected is not null) { _list.SelectRow(selected); }
            else _list.UnselectAll();
            // Recorded inside the `_loading` block, so the next real selection change stores the
            // fields into this item.
            _selectedBefore = Selected;
        }
        finally { _loading = false; }
        // Runs after `_loading` is reset; `UpdateDetail` sets and clears the flag itself.
        UpdateDetail();
    }

    private ListBoxRow MakeRow(object item)
    {
        var box = Box.New(Orientation.Horizontal, 8);
        box.SetMarginTop(5);
        box.SetMarginBottom(5);
        box.SetMarginStart(6);
        box.SetMarginEnd(6);
        var name = Label.New("");
        name.SetXalign(0);
        name.SetHexpand(true);
        name.SetEllipsize(EllipsizeMode.End);
        var row = ListBoxRow.New();
        if (item is ChestSet set)
        {
            // The set row shows its title together with its tool count, so `RefreshRow` must
            // recompute it whenever the count or title changes.
            name.SetLabel(ChestText.SetRow(set.Title, set.Tools.Count));
            row.AddCssClass("rs-chest-set");
            A11y.Label(row, ChestText.SetRow(set.Title, set.Tools.Count));
        }
        else if (item is ChestTool tool)
        {
            // Tool rows are indented 24 against 6 for set rows, so tools read as children of the
            // set above them.
            box.SetMarginStart(24);
            // The swatch comes before the name, so the name label is always the last child;
            // `RefreshRow` depends on that.
            if (tool.Preset is { } preset) box.Append(Swatch(preset));
            name.SetLabel(tool.Name);
            A11y.Label(row, tool.Name);
        }
        box.Append(name);
        row.SetChild(box);
        _list.Append(row);
        // Appended together with the row, keeping `_items[i]` paired with row i.
        _items.Add(item);
        return row;
    }

    /// <summary>A tool's stroke/fill swatch from its preset, on a background that follows the dark or light theme.</summary>
    internal static Widget Swatch(ToolPreset preset)
    {
        // The tuple is (230, 230, 230) under the dark theme and (36, 36, 36) otherwise; it is
        // passed to `SwatchRgba` as the background.
        var lightBackground = Chrome.IsDark ? (230, 230, 230) : (36, 36, 36);
        // 16×16 RGBA with a stride of 16 × 4 = 64 bytes per row, so `SwatchRgba(16, …)` must
        // return 16 × 16 × 4 = 1024 bytes.
        var texture = MemoryTexture.New(16, 16, MemoryFormat.R8g8b8a8,
            GLib.Bytes.New(preset.SwatchRgba(16, lightBackground)), 16 * 4);
        var image = Image.NewFromPaintable(texture);
        image.SetPixelSize(16);
        return image;
    }

    private void SelectFirstTool()
    {
        // The first tool in set order, selected through a full rebuild.
        if (_editor.Sets.SelectMany(s => s.Tools).FirstOrDefault() is { } tool) { Rebuild(tool); return; }
        // no tools: park the selection on the first set row so the detail panel isn't showing a stale tool
        if (_list.GetRowAtIndex(0) is { } row)
        {
            // The row is selected under `_loading`, so `OnRowSelected` does not store the empty
            // fields into it; `UpdateDetail` then fills them.
            _loading = true;
            _list.SelectRow(row);
            _selectedBefore = Selected;
            _loading = false;
            UpdateDetail();
        }
    }

    /// <summary>Store the chest in the settings (SetToolChestEntries).</summary>
    private void Commit()
    {
        // While the flag is up, a `Changed` event raised by this write finds `_writing` and
        // returns without reloading.
        _writing = true;
        try { AppSettings.SetToolChestEntries(_editor.Flatten()); }
        finally { _writing = false; }
    }

    // Our own SetToolChestEntries comes back as Changed too; ignore the echo, and reload only when the stored
    // chest differs from the one shown.
    private void OnSettingsChanged()
    {
        // Skips this dialog's own write, changes after close, and notifications whose stored chest
        // matches the one shown.
        if (_writing || _closed || _editor.SameAs(AppSettings.ToolChestEntries)) return;
        _editor.Load(AppSettings.ToolChestEntries);
        // The reload puts no row back into selection, so the panel falls to its empty state.
        Rebuild(null);
    }

    /// <summary>Detail panel for the selection (title, Name, Subject, Comment, Type, Set); the Type /
    /// Subject / Comment rows and the preview only while a tool is selected.</summary>
    private void UpdateDetail()
    {
        var tool = SelectedTool;
        var set = SetOfSelection;
        bool any = Selected is not null;
        // Subject, Comment, Type, Set and the preview show only for a tool.
        foreach (var row in _toolRows) row.SetVisible(tool is not null);
        _duplicate.SetSensitive(any);
        // The `IsMine` set cannot be deleted; its tools still can.
        _delete.SetSensitive(any && SelectedSet is not { IsMine: true });
        _move.SetSensitive(tool is not null);
        // Needs export support and a set with at least one tool; with a tool selected, its
        // containing set is the one exported.
        _exportSet.SetSensitive(_canExport && set is { Tools.Count: > 0 });
        _exportSet.SetLabel(set is null ? "Export Tool Set…" : ChestText.ExportSetTitle(set.Title));

        // Filling the fields below must not be taken for user edits.
        _loading = true;
        try
        {
            if (tool is not null)
            {
                _detailTitle.SetLabel(tool.Name);
                _name.SetText(tool.Name);
                _name.SetSensitive(true);
                _name.SetPlaceholderText("Tool name");
                _subject.SetText(tool.Subject);
                _comment.GetBuffer().SetText(tool.Comment, -1);
                // Shows the registered tool's title and falls back to the raw `TypeName` when
                // `Tools.Find` returns null.
                _type.SetLabel(Tools.Find(tool.TypeName)?.Title ?? tool.TypeName);
                _setLabel.SetLabel(set?.Title ?? "");
                // The layout is computed for the drawing area's content size, 160 × 96, which
                // `DrawPreview` then scales to the actual width.
                SetShapes(ToolPreview.Layout(tool.Entry, _preview.GetContentWidth(), _preview.GetContentHeight()));
            }
            else if (set is not null)
            {
                _detailTitle.SetLabel(set.Title);
                _name.SetText(set.Name);
                // The `IsMine` set keeps its name; the field is disabled, and its placeholder
                // explains it.
                _name.SetSensitive(!set.IsMine);
                _name.SetPlaceholderText(set.IsMine ? "My Tools (tools saved by hand)" : "Set name");
                SetShapes([]);
            }
            else
            {
                // Nothing selected, for example after `Rebuild(null)`; the name field is emptied
                // and disabled.
                _detailTitle.SetLabel("No tools yet");
                _name.SetText("");
                _name.SetSensitive(false);
                SetShapes([]);
            }
        }
        finally { _loading = false; }
        // Recorded after filling, so the following selection change stores the fields into this
        // item.
        _selectedBefore = Selected;
    }

    private string CommentText()
    {
        var buffer = _comment.GetBuffer();
        // Takes the whole buffer; `false` leaves hidden characters out.
        buffer.GetBounds(out var start, out var end);
        return buffer.GetText(start, end, false);
    }

    /// <summary>Store the detail fields into the currently selected tool (Name/Subject/Comment are stored — one
    /// undo step — when they lose focus or when the list moves on, never per keystroke).</summary>
    private void ApplyFields() => ApplyFieldsFor(Selected);

    /// <summary>
    /// Takes the item explicitly because, during a selection change, `Selected` already names the
    /// new row.
    /// </summary>
    private void ApplyFieldsFor(object? item)
    {
        if (_loading || _closed) return;
        // Acts on the tool only while it still belongs to a set in the editor; a tool deleted or
        // dropped by a reload is skipped.
        if (item is ChestTool tool && _editor.SetOf(tool) is not null)
        {
            // `SetFields` returning false ends here, without a commit or a row refresh.
            if (!_editor.SetFields(tool, _name.GetText(), _subject.GetText(), CommentText())) return;
            Commit();
            RefreshRow(tool);
            // The title changes only if that tool is still selected; during a selection change it
            // is the previous item.
            if (Selected == (object)tool) _detailTitle.SetLabel(tool.Name);
        }
        else if (item is ChestSet set && !set.IsMine && _editor.Sets.Contains(set))
        {
            string name = _name.GetText().Trim();
            // An empty name or an unchanged one stores nothing, so a set name can never be
            // cleared.
            if (name.Length == 0 || name == set.Name) return;
            var moved = _editor.RenameSet(set, name);
            Commit();
            // A non-null result is rebuilt and selected, since the set order may have changed;
            // otherwise only the row label and title update.
            if (moved is not null) Rebuild(moved);           // the set order may change; the renamed set stays selected
            else { RefreshRow(set); if (Selected == (object)set) _detailTitle.SetLabel(set.Title); }
        }
    }

    private void RefreshRow(object item)
    {
        int index = _items.IndexOf(item);
        // Finds the row through `_items` and expects `MakeRow`'s layout: a box whose last child is
        // the name label. Any other shape returns without a change.
        if (index < 0 || _list.GetRowAtIndex(index) is not { } row || row.GetChild() is not Box box
            || box.GetLastChild() is not Label label) return;
        label.SetLabel(item is ChestSet set ? ChestText.SetRow(set.Title, set.Tools.Count) : ((ChestTool)item).Name);
    }

    private void DuplicateSelected()
    {
        // Stored first, so the copy carries text typed but not yet stored.
        ApplyFields();
        // `Duplicate` returns the new item, and `Rebuild` selects it.
        if (SelectedTool is { } tool) Rebuild(_editor.Duplicate(tool));
        else if (SelectedSet is { } set) Rebuild(_editor.Duplicate(set));
        else return;
        Commit();
    }

    private async Task DeleteSelectedAsync()
    {
        ApplyFields();
        if (SelectedTool is { } tool)
        {
            // Tools are deleted without asking; a whole set goes through the confirmation below.
            _editor.Delete(tool);
            Rebuild(null);
            Commit();
            return;
        }
        if (SelectedSet is not { } set) return;
        if (!await Dialogs.ConfirmAsync(_owner, ChestText.DeleteSetTitle(set.Title), ChestText.DeleteSetBody(set.Tools.Count), "Delete", true)
            || _closed) return;
        _editor.Delete(set);
        Rebuild(null);
        Commit();
    }

    // -- ▸ Move to Set… --------------------------------------------------------------------

    private void FillMoveMenu()
    {
        // Stored before the menu opens, so a move keeps the typed text.
        ApplyFields();
        for (Widget? child; (child = _moveBox.GetFirstChild()) is not null;) _moveBox.Remove(child);
        // Only a tool selection gets targets; the button is insensitive otherwise.
        if (SelectedTool is not { } tool || _editor.SetOf(tool) is not { } current) return;
        // Every set except the tool's current one becomes a target.
        foreach (var target in _editor.Sets.Where(s => !ReferenceEquals(s, current)))
            _moveBox.Append(PopoverButton(target.Title, () => MoveTo(tool, target)));
        _moveBox.Append(Separator.New(Orientation.Horizontal));
        _moveBox.Append(PopoverButton("New Set…", () => _ = MoveToNewSetAsync(tool)));
    }

    // -- ▸ Project Tools ▸ … ------------------------------------------------------------------

    private void FillProjectMenu()
    {
        ApplyFields();
        for (Widget? child; (child = _projectBox.GetFirstChild()) is not null;) _projectBox.Remove(child);
        // Read once per menu fill; the buttons below reflect this snapshot.
        var context = _project();
        // A tool's name takes precedence over a set's title; null when nothing is selected.
        string? target = SelectedTool?.Name ?? SelectedSet?.Title;
        var share = PopoverButton(ProjectTools.ShareLabel(target),
            () => _ = ShareWithProjectAsync(), _projectPopover);
        // Sharing needs a synced document, a selection, and at least one entry from
        // `ShareEntries`.
        share.SetSensitive(context.Synced && target is not null && ProjectTools.ShareEntries(SetOfSelection, SelectedTool).Count > 0);
        _projectBox.Append(share);
        if (!context.Synced)
        {
            var hint = Label.New("Connect this document to a sync project to share tools");
            hint.AddCssClass("rs-dim");
            hint.SetXalign(0);
            hint.SetWrap(true);
            hint.SetMaxWidthChars(34);
            _projectBox.Append(hint);
        }
        // With nothing shared, the removal section is left out.
        if (context.Shared.Count == 0) return;
        _projectBox.Append(Separator.New(Orientation.Horizontal));
        var heading = Label.New("Remove from Project Tools");
        heading.AddCssClass("rs-dim");
        heading.SetXalign(0);
        _projectBox.Append(heading);
        foreach (var preset in context.Shared)
        {
            _projectBox.Append(PopoverButton(ProjectTools.Label(preset),
                () => _ = SendProjectAsync("return await window.allelin.projectTools.remove(arg)",
                    ProjectTools.RemoveArgs(preset), "Project Tools weren't changed"), _projectPopover));
        }
        // The count is captured when the menu fills and passed to `RemoveAllArgs` at click time.
        int count = context.Shared.Count;
        _projectBox.Append(Separator.New(Orientation.Horizontal));
        _projectBox.Append(PopoverButton("Remove All Project Tools",
            () => _ = SendProjectAsync("return await window.allelin.projectTools.remove(arg)",
                ProjectTools.RemoveAllArgs(count), "Project Tools weren't changed"), _projectPopover));
    }

    private async Task ShareWithProjectAsync()
    {
        ApplyFields();
        var entries = ProjectTools.ShareEntries(SetOfSelection, SelectedTool);
        // Nothing to share: no dialog at all.
        if (entries.Count == 0) return;
        if (!await Dialogs.ConfirmAsync(_owner, ProjectTools.ShareTitle(entries, _project().Project),
                "Everyone in the project sees them under Tool Chest ▸ Project Tools while a document of the project is open. A tool there with the same name and set is replaced.",
                "Share", destructive: false) || _closed) return;
        await SendProjectAsync("return await window.allelin.projectTools.share(arg)", ProjectTools.ShareArgs(entries),
            "The tools weren't shared");
    }

    /// <summary>Runs a Project Tools script in the drawing view; failures are reported here.</summary>
    private async Task SendProjectAsync(string body, JsonObject args, string failedTitle)
    {
        // A null timeout leaves the time limit to the runner.
        var result = await _page(body, args, null);
        // Failures are reported only while the dialog is still open.
        if (!_closed && !result.Ok) await Report(failedTitle, result.Error);
    }

    private Button PopoverButton(string text, Action run, Popover? popover = null)
    {
        var label = Label.New(text);
        label.SetXalign(0);
        label.SetEllipsize(EllipsizeMode.End);
        label.SetMaxWidthChars(32);
        var button = Button.New();
        button.SetChild(label);
        button.AddCssClass("flat");
        // The popover closes before `run`, so a dialog that `run` opens is not covered by it; the
        // Move menu passes no popover and falls back to `_movePopover`.
        button.OnClicked += (_, _) => { (popover ?? _movePopover).Popdown(); run(); };
        return button;
    }

    private void MoveTo(ChestTool tool, ChestSet target)
    {
        // A false result means nothing moved, so there is no rebuild and no commit.
        if (!_editor.MoveToSet(tool, target)) return;
        Rebuild(tool);
        Commit();
    }

    private async Task MoveToNewSetAsync(ChestTool tool)
    {
        // A cancelled prompt gives null; the answer is trimmed before testing.
        string? name = (await Dialogs.AskTextAsync(_owner, "New Set", ChestText.NewSetPrompt(tool.Name), "", "Move"))?.Trim();
        if (name is null || _closed) return;
        // A blank name beeps and moves nothing.
        if (name.Length == 0) { _owner.GetDisplay().Beep(); return; }
        MoveTo(tool, _editor.SetNamed(name));
    }

    // -- drag-to-reorder ---------------------------------------------------------------------

    private void BuildDrag()
    {
        var source = DragSource.New();
        source.SetActions(DragAction.Move);
        source.OnPrepare += (s, e) =>
        {
            // Returning null cancels the drag: no row under the pointer, or an index outside
            // `_items`.
            if (_list.GetRowAtY((int)e.Y) is not { } row || row.GetIndex() is var i && (i < 0 || i >= _items.Count))
                return null;
            object dragged = _items[row.GetIndex()];
            if (dragged is ChestSet s2 && s2.IsMine) return null;       // "My Tools" never moves
            ApplyFields();                                              // a half-typed field is part of the move
            _dragItem = dragged;
            // The row snapshot serves as the drag icon; if it fails, the drag goes on without one.
            try { s.SetIcon(WidgetPaintable.New(row), 0, 0); }
            catch (Exception ex) when (ex is GLib.GException or InvalidOperationException) { }
            // The payload is only the string "chest"; the real item stays in `_dragItem`, and the
            // drop target accepts only while that is set, so drags from elsewhere are refused.
            return ContentProvider.NewForValue(new GObject.Value("chest"));
        };
        source.OnDragEnd += (_, _) => { _dragItem = null; MarkDrop(-1); };
        _list.AddController(source);

        var target = DropTarget.New(GObject.Type.String, DragAction.Move);
        // Accepts only drags that started in this list.
        target.OnEnter += (_, e) => _dragItem is null ? default(DragAction) : DragAction.Move;
        target.OnMotion += (_, e) =>
        {
            if (_dragItem is null) return default;
            var row = _list.GetRowAtY((int)e.Y);
            // Highlights the row under the pointer, or clears the highlight below the last row.
            MarkDrop(row?.GetIndex() ?? -1);
            ScrollForDrag(e.Y);
            return DragAction.Move;
        };
        // No row marker once the drag leaves — a marker the drag stopped below the list would linger.
        target.OnLeave += (_, _) => MarkDrop(-1);
        target.OnDrop += (_, e) =>
        {
            if (_dragItem is null) return false;
            var dragged = _dragItem;
            // A drop below the last row gives -1, and `over` becomes null.
            int at = _list.GetRowAtY((int)e.Y)?.GetIndex() ?? -1;
            object? over = at >= 0 && at < _items.Count ? _items[at] : null;
            MarkDrop(-1);
            // `dragged` and `over` are captured now because `OnDragEnd` clears `_dragItem`; `Drop`
            // rebuilds rows, which must wait until the gesture is over.
            GLib.Functions.IdleAdd(0, () => { Drop(dragged, over); return false; });   // after the gesture ends
            return true;
        };
        _list.AddController(target);
    }

    private void Drop(object dragged, object? over)
    {
        // The idle callback can run after the dialog has closed.
        if (_closed) return;
        bool changed;
        if (dragged is ChestTool tool)
        {
            // A tool dropped on a set goes to the end of it; a tool dropped on another tool goes
            // to that tool's index in its set; a drop below the rows is ignored.
            changed = over switch
            {
                ChestSet set => _editor.MoveTool(tool, set, -1),                // onto a set's row: appended to its end
                ChestTool other when _editor.SetOf(other) is { } set => _editor.MoveTool(tool, set, set.Tools.IndexOf(other)),
                _ => false,
            };
            if (!changed) return;
            // Rebuilt with the dragged tool kept selected.
            Rebuild(tool);
        }
        else if (dragged is ChestSet srcSet)
        {
            // dropped on a tool, the set goes by that tool's set
            ChestSet? target = over as ChestSet ?? (over is ChestTool t ? _editor.SetOf(t) : null);
            // `target` is null for a drop below the rows; `MoveSet` decides the outcome, and false
            // leaves the chest unchanged.
            if (!_editor.MoveSet(srcSet, target)) return;
            Rebuild(srcSet);       // keep the dragged set selected
        }
        else return;
        Commit();
    }

    private void MarkDrop(int row)
    {
        // The old row may no longer exist after a rebuild; the index lookup then returns null and
        // nothing is removed.
        if (_dropMarkRow >= 0 && _list.GetRowAtIndex(_dropMarkRow) is { } old) old.RemoveCssClass("rs-chest-drop");
        _dropMarkRow = row;
        if (row >= 0 && _list.GetRowAtIndex(row) is { } now) now.AddCssClass("rs-chest-drop");
    }

    /// <summary>Scroll a step while the drag hovers near the list's top/bottom edge.</summary>
    private void ScrollForDrag(double y)
    {
        // A 28-pixel band at the top and bottom edges; each motion event inside a band scrolls by
        // 24.
        const double margin = 28, step = 24;
        var adj = _scroll.GetVadjustment();
        // Converts list coordinates to viewport coordinates; for example, with the view scrolled
        // to 100 and y = 110, relative is 10 (< 28), so the value becomes max(lower, 76).
        double relative = y - adj.GetValue();
        if (relative < margin) adj.SetValue(Math.Max(adj.GetLower(), adj.GetValue() - step));
        else if (relative > _scroll.GetHeight() - margin) adj.SetValue(Math.Min(adj.GetUpper() - adj.GetPageSize(), adj.GetValue() + step));
    }

    // -- Import / exports --------------------------------------------------------------------

    private Task Report(string title, string body) => Dialogs.InfoAsync(_owner, title, body);

    /// <summary>Ask before a transfer takes a tool's signature picture with it. True = go ahead.</summary>
    private async Task<bool> ConfirmSignaturePictures(IEnumerable<JsonObject> entries)
        => SignatureVault.ExportWarning(entries) is not { } warning
           || await Dialogs.ConfirmAsync(_owner, "Tool Chest", warning, "Export", destructive: false);

    private async Task<(int tools, IReadOnlyList<SkippedTool> skipped, string? error)> WriteBtxAsync(ChestSet set, string path)
    {
        // The drawing view builds the tool set file from the set's export entries, with a
        // five-minute limit.
        var result = ToolSetExport.Parse(await _page("return await window.allelin.exportToolSet(entries, { title });",
            ToolSetExport.Args(ChestEditor.ExportEntries(set), set.Title), TimeSpan.FromMinutes(5)));
        // On failure the tool count is 0, with the script's skipped tools and error.
        if (!result.Ok) return (0, result.Skipped, result.Error);
        // A write failure also reports 0 tools, with the exception message as the error.
        try { await System.IO.File.WriteAllBytesAsync(path, result.FileBytes()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        { return (0, result.Skipped, ex.Message); }
        return (result.Tools, result.Skipped, null);
    }

    private async Task ExportSetAsync()
    {
        ApplyFields();
        // With a tool selected, its containing set is exported; an empty set returns silently.
        if (!_canExport || SetOfSelection is not { Tools.Count: > 0 } set) return;
        // Ends here if the user declines to export signature pictures.
        if (!await ConfirmSignaturePictures(ChestEditor.ExportEntries(set)) || _closed) return;
        string? path = await Dialogs.SaveFileAsync(_owner, "Export Tool Set", _folder,
            ToolSetExport.FileName(set.Title) + ".btx",
            Dialogs.Filter("Revu tool sets (.btx)", "*.btx", "*.BTX"));
        if (path is null || _closed) return;
        // If the name has no extension, `.btx` is appended; `ReplaceAddedAsync` then decides about
        // the new path, and a false answer stops the export.
        if (Path.GetExtension(path).Length == 0)
        {
            path += ".btx";
            if (!await Dialogs.ReplaceAddedAsync(_owner, path) || _closed) return;
        }
        var (tools, skipped, error) = await WriteBtxAsync(set, path);
        if (_closed) return;
        await Report(ToolSetExport.ReportTitle(tools, $"“{Path.GetFileName(path)}”"), ToolSetExport.ReportBody(tools, skipped, error));
    }

    private async Task ExportAllSetsAsync()
    {
        ApplyFields();
        // Empty sets are left out and produce no file.
        var sets = _editor.Sets.Where(s => s.Tools.Count > 0).ToList();
        // Beeps when there is nothing to export or export is unsupported.
        if (sets.Count == 0 || !_canExport) { _owner.GetDisplay().Beep(); return; }
        if (!await ConfirmSignaturePictures(sets.SelectMany(ChestEditor.ExportEntries)) || _closed) return;
        string? folder = await Dialogs.SelectFolderAsync(_owner,
            "Choose a folder: each set is written as its own Revu tool set (.btx).", _folder);
        if (folder is null || _closed) return;
        // Names follow the order of `sets`, so `names[i]` belongs to `sets[i]`.
        var names = ToolSetExport.FileNames(sets.Select(s => s.Title));
        int total = 0;
        List<SkippedTool> skippedAll = [];
        var errors = new List<string>();
        for (int i = 0; i < sets.Count; i++)
        {
            // Sets are written one after another, with a `_closed` check after each.
            var (tools, skipped, error) = await WriteBtxAsync(sets[i], Path.Combine(folder, names[i]));
            if (_closed) return;
            total += tools;
            skippedAll.AddRange(skipped);
            // Each error is prefixed with its set's title, so one combined report can tell them
            // apart.
            if (error != null) errors.Add($"{sets[i].Title}: {error}");
        }
        // For example, two sets in "a/b/Exports/" read "2 tool sets in “Exports”"; `TrimEnd` keeps
        // a trailing slash from yielding an empty name.
        string where = $"{sets.Count} tool set{(sets.Count == 1 ? "" : "s")} in “{Path.GetFileName(folder.TrimEnd('/'))}”";
        await Report(ToolSetExport.ReportTitle(total, where), ToolSetExport.ReportBody(total, skippedAll, errors.Count == 0 ? null : string.Join("\n", errors)));
    }

    private async Task ExportChestFileAsync()
    {
        ApplyFields();
        // The whole chest is checked for signature pictures before a path is asked for.
        if (!await ConfirmSignaturePictures(_editor.FlattenEntries()) || _closed) return;
        string? path = await Dialogs.SaveFileAsync(_owner,
            "The whole Tool Chest, for another Allelin PDF user or another computer.", _folder,
            "Tool Chest.allelin-tools.json",
            Dialogs.Filter("Allelin PDF Tool Chest (.json)", "*.json", "*.JSON"));
        if (path is null || _closed) return;
        try
        {
            // The file is written on a worker thread, keeping the UI responsive.
            await Task.Run(() => ChestFile.Write(path, _editor.FlattenEntries()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only I/O, access and unsupported-path errors are reported; others propagate.
            await Report("Couldn't export the Tool Chest", ex.Message);
        }
    }

    private async Task ImportAsync()
    {
        ApplyFields();
        List<string> files = await Dialogs.OpenFilesAsync(_owner,
            "Choose a Allelin PDF Tool Chest (.allelin-tools.json), a Revu tool set (.btx, or a .zip holding some) "
            + "or a Revu profile (.bpx, for its tool sets).",
            _folder, Dialogs.Filter("Tool chests and tool sets", "*.json", "*.JSON", "*.btx", "*.BTX", "*.zip", "*.ZIP", "*.xml", "*.XML", "*.bpx", "*.BPX"),
            Dialogs.Filter("All files", "*"));
        // Cancelled or empty choice: nothing happens.
        if (files.Count == 0 || _closed) return;
        var incoming = new List<JsonObject>();
        var errors = new List<string>();
        // Allelin chest files are read here; every other file goes through the Revu import below.
        foreach (var file in files.Where(ChestFile.IsChestFile))
        {
            try { incoming.AddRange(await Task.Run(() => ChestFile.Read(file))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or NotSupportedException)
            {
                // An `InvalidDataException` message is shown as is; other read failures name the
                // file.
                errors.Add(ex is InvalidDataException ? ex.Message : $"Couldn't read {Path.GetFileName(file)}.");
            }
        }
        // Revu's own sets are converted by the drawing view (importToolSet)
        var sets = files.Where(f => !ChestFile.IsChestFile(f)).ToList();
        if (sets.Count > 0)
        {
            // Without import support, all such files produce this one error.
            if (!_canImportSets)
                errors.Add("Importing Revu tool sets needs the drawing view's importToolSet(), which this version doesn't have yet.");
            else
            {
                // The files are read on a worker thread; each readable one yields a name and its
                // text.
                var (texts, readErrors) = await Task.Run(() => ToolSetFiles.Read(sets));
                var import = new ToolSetImport();
                // Read errors come first, so they precede per-file script errors in the report.
                foreach (var error in readErrors) import.AddError(error);
                foreach (var (name, text) in texts)
                {
                    // Checked before each script call, since each call awaits the drawing view.
                    if (_closed) return;
                    import.AddAnswer(name, await _page("return await window.allelin.importToolSet(text, name);",
                        ToolChest.ImportArgs(text, name), null));
                }
                foreach (string json in import.Tools)
                    if (JsonNode.Parse(json) is JsonObject entry) incoming.Add(entry);
                errors.AddRange(import.Errors);
                if (import.Skipped.Count > 0) errors.Add(ChestText.NotImported(import.Skipped));
            }
        }
        if (_closed) return;
        // `Import` returns how many entries were added; the report compares that with
        // `incoming.Count`.
        int added = _editor.Import(incoming);
        Rebuild(null);
        // Committed even when nothing was added, and the report is shown in every case.
        Commit();
        var (title, message) = ChestText.ImportReport(incoming.Count, added, errors);
        await Report(title, message);
    }

    // -- Preview -------------------------------------------------------------------------

    /// <summary>Set the stroke/fill shapes to draw; loads any image content once, up front.</summary>
    private void SetShapes(IReadOnlyList<PreviewShape> shapes)
    {
        // Surfaces from the previous selection are released before new ones are loaded.
        foreach (var surface in _pictures.Values) surface.Dispose();
        _pictures.Clear();
        _shapes = shapes;
        foreach (var shape in shapes.Where(s => s is { Kind: PreviewKind.Image, ImageBytes: not null }))
        {
            // The image bytes go through a temporary file because this `ImageSurface` constructor
            // reads a PNG path; the GUID's "N" form (32 hex digits) keeps the name unique.
            string temp = Path.Combine(Path.GetTempPath(), "allelin-preview-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                File.WriteAllBytes(temp, shape.ImageBytes!);
                // Keyed by the shape instance, which `DrawShape` later looks up.
                _pictures[shape] = new Cairo.ImageSurface(temp);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                // unreadable image: leave unmapped, nothing drawn for it
            }
            finally
            {
                // The temporary file is removed whether loading worked or not; errors deleting it
                // are ignored.
                try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        // Redraws with the new shapes.
        _preview.QueueDraw();
    }

    private static (double r, double g, double b) Rgb(string hex)
        => Styles.Rgb(hex) is var (r, g, b) ? (r / 255d, g / 255d, b / 255d) : (0, 0, 0);

    private void DrawPreview(Cairo.Context cr, int width, int height)
    {
        // The white frame is painted before scaling.
        cr.SetSourceRgb(1, 1, 1);
        cr.Paint();
        // The layout is built for a 160-pixel width, so at 320 pixels every coordinate is doubled.
        double scale = width / 160d;      // the layout is in frame pixels
        cr.Save();
        cr.Scale(scale, scale);
        foreach (var shape in _shapes) DrawShape(cr, shape);
        cr.Restore();
    }

    private void DrawShape(Cairo.Context cr, PreviewShape s)
    {
        // Rebuilds the path on each call because `Fill` and `Stroke` consume it, and a shape can
        // be both filled and stroked.
        void Path()
        {
            cr.NewPath();
            switch (s.Kind)
            {
                case PreviewKind.Rect:
                    cr.Rectangle(s.X, s.Y, s.Width, s.Height);
                    break;
                case PreviewKind.RoundRect:
                    // The corner radius is at most 4 and at most half the shorter side; a 6 × 20
                    // box gets radius 3.
                    double radius = Math.Min(4, Math.Min(s.Width, s.Height) / 2);
                    // Four quarter arcs, clockwise from the top-right corner; each arc's start
                    // joins the previous arc's end with a straight edge.
                    cr.Arc(s.X + s.Width - radius, s.Y + radius, radius, -Math.PI / 2, 0);
                    cr.Arc(s.X + s.Width - radius, s.Y + s.Height - radius, radius, 0, Math.PI / 2);
                    cr.Arc(s.X + radius, s.Y + s.Height - radius, radius, Math.PI / 2, Math.PI);
                    cr.Arc(s.X + radius, s.Y + radius, radius, Math.PI, 3 * Math.PI / 2);
                    cr.ClosePath();
                    break;
                case PreviewKind.Ellipse:
                    // A unit circle under a scale turns into the ellipse; restoring the matrix
                    // before stroking keeps the line width even. The 0.01 minimum avoids a zero
                    // scale, which Cairo rejects as a non-invertible matrix.
                    cr.Save();
                    cr.Translate(s.X + s.Width / 2, s.Y + s.Height / 2);
                    cr.Scale(Math.Max(s.Width, 0.01) / 2, Math.Max(s.Height, 0.01) / 2);
                    cr.Arc(0, 0, 1, 0, 2 * Math.PI);
                    cr.Restore();
                    break;
                case PreviewKind.Polyline:
                    for (int i = 0; i < s.Points.Count; i++)
                    { if (i == 0) cr.MoveTo(s.Points[i].x, s.Points[i].y); else cr.LineTo(s.Points[i].x, s.Points[i].y); }
                    if (s.Closed) cr.ClosePath();
                    break;
            }
        }
        switch (s.Kind)
        {
            // A polyline needs at least two points; other kinds always draw.
            case PreviewKind.Polyline or PreviewKind.Rect or PreviewKind.RoundRect or PreviewKind.Ellipse
                when s.Kind != PreviewKind.Polyline || s.Points.Count >= 2:
                if (s.Fill is not null && (s.Kind != PreviewKind.Polyline || s.Closed))
                {
                    Path();
                    var (r, g, b) = Rgb(s.Fill);
                    cr.SetSourceRgba(r, g, b, s.FillOpacity);
                    cr.Fill();
                }
                if (s.Stroke is not null)
                {
                    Path();
                    var (r, g, b) = Rgb(s.Stroke);
                    cr.SetSourceRgb(r, g, b);
                    cr.LineWidth = s.LineWidth;
                    cr.LineCap = Cairo.LineCap.Round;
                    cr.LineJoin = Cairo.LineJoin.Round;
                    // Only a two-value dash pattern is applied, and the dash is cleared after the
                    // stroke so the next shape starts solid.
                    if (s.Dash is { Length: 2 } dash) cr.SetDash(dash, 0);
                    cr.Stroke();
                    cr.SetDash([], 0);
                }
                break;
            case PreviewKind.Text:
                DrawText(cr, s);
                break;
            // Drawn only when the image decoded to a non-empty surface; otherwise nothing appears
            // for it.
            case PreviewKind.Image when _pictures.TryGetValue(s, out var picture) && picture.Width > 0 && picture.Height > 0:
                cr.Save();
                cr.Translate(s.X, s.Y);
                // Stretches the picture to the shape's box; for example, a 200 × 100 picture in a
                // 40 × 20 box is scaled by 0.2.
                cr.Scale(s.Width / picture.Width, s.Height / picture.Height);
                cr.SetSourceSurface(picture, 0, 0);
                cr.Paint();
                cr.Restore();
                break;
        }
    }

    /// <summary>One text element, clipped to its box and ellipsized the way Label.SetEllipsize draws it.</summary>
    private static void DrawText(Cairo.Context cr, PreviewShape s)
    {
        // Empty text or an empty box draws nothing.
        if (s.Text.Length == 0 || s.Width <= 0 || s.Height <= 0) return;
        cr.Save();
        cr.Rectangle(s.X, s.Y, s.Width, s.Height);
        // The clip keeps glyphs inside the box, even when a single remaining character is wider
        // than it.
        cr.Clip();
        cr.SelectFontFace("Sans", Cairo.FontSlant.Normal,
            s.Bold ? Cairo.FontWeight.Bold : Cairo.FontWeight.Normal);
        cr.SetFontSize(s.FontSize);
        // Newlines become spaces, so the text is laid out on a single line.
        var text = s.Text.Replace('\n', ' ');
        cr.TextExtents(text, out var e);
        // Drops one character plus any trailing spaces, then measures again with the ellipsis,
        // until it fits or one character is left; "Revision cloud" in a narrow box might end as
        // "Revis…".
        while (e.XAdvance > s.Width && text.Length > 1)
        {
            text = text[..^1].TrimEnd();
            cr.TextExtents(text + "…", out e);
        }
        // The ellipsis is added only when the text was shortened; `e` already measures the final
        // string, ellipsis included.
        if (text != s.Text.Replace('\n', ' ')) text += "…";
        cr.FontExtents(out var f);
        // Horizontal placement uses the advance width of the final text: centred, right-aligned,
        // or at the left edge by default.
        double x = s.Align == "center" ? s.X + (s.Width - e.XAdvance) / 2
            : s.Align == "right" ? s.X + s.Width - e.XAdvance : s.X;
        // "middle" centres ascent plus descent in the box: Y = 0, height 20, ascent 10 and descent
        // 2 give (20 − 12) / 2 + 10 = 14; "bottom" keeps the descent above the bottom edge.
        double baseline = s.VAlign == "middle" ? s.Y + (s.Height - (f.Ascent + f.Descent)) / 2 + f.Ascent
            : s.VAlign == "bottom" ? s.Y + s.Height - f.Descent : s.Y + f.Ascent;
        var (r, g, b) = Rgb(s.Color);
        cr.SetSourceRgb(r, g, b);
        cr.MoveTo(x, baseline);
        cr.ShowText(text);
        cr.Restore();
    }

    /// <summary>
    /// Runs a script `body` in the drawing view with `args`; a null timeout leaves the limit to the
    /// runner.
    /// </summary>
    public delegate Task<PageCallResult> PageRunner(string body, JsonObject args, TimeSpan? timeout);
}
