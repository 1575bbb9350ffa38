using System.Globalization;
using System.Text.RegularExpressions;
using Gtk;
using Pango;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>The Layers Options Panel (SHELL-UI.md ▸ The Layers Options Panel): the markup layers, drawn by
/// <c>MarkupLayersView</c>: one row per layer, in the order the drawing has them, top first (not
/// alphabetically), each with a visible checkbox, the name with its marked-up element count, and a lock that freezes the layer against the palette and the
/// eraser. The row the programme is currently drawing on wears the same pen the Mac's row wears (The Current Marker). The selected row drives Rename / Delete / Draw
/// on This Layer / Move Selected Here; the whole list is MarkupLayers.js, run here (the markup's half of the ADR-016
/// render carve-up).</summary>
internal sealed class LayersPanel
{
    /// <summary>The panel's own CSS: rows and checkboxes one 26 px line (the title, with New Layer,
    /// above the list, the buttons below it), caption+value with its choice's sentence underneath:
    /// notes and counts at 11 px, dimmed (the Mac's Type ▸ SwiftUI font roles).
    /// The row label is one register in every panel smaller than the window shell's
    /// 16 (the Mac's UI.Font.rowLabel mono 11 there): .rs-layer-name here, the Sheets and Grid panels' likewise.</summary>
    public const string Css = """
        .rs-layers list.rs-layer-list > row { min-height: 26px; padding: 0; margin: 0; border-radius: $SM; }
        .rs-layers checkbutton.rs-layer-check { padding: 0; margin: 0; min-width: 22px; min-height: 22px; }
        .rs-layers checkbutton.rs-layer-check > check { min-width: 14px; min-height: 14px; margin: 4px; padding: 0; }
        .rs-layers button.rs-layer-cell { min-width: 22px; min-height: 22px; padding: 0; margin: 0; }
        .rs-layers button.rs-layer-chevron { min-width: 16px; min-height: 22px; padding: 0; margin: 0; }
        .rs-layers .rs-layer-name { font-size: 12px; font-weight: 400; }
        .rs-layers .rs-layer-name.rs-folder-name, .rs-layers list.rs-layer-list > row:selected .rs-layer-name { font-weight: 600; }
        .rs-layers .rs-layer-count { font-size: 11px; font-feature-settings: "tnum"; }
        .rs-layers .rs-solo-tag { font-size: 10px; }
        .rs-layers button.rs-pane-button { min-height: 20px; min-width: 0; padding: 0 8px; margin: 0; font-size: 11px; font-weight: 400; }
        /* The caption row fits the default column whole: "LAYERS", New Folder, New Layer and the
           pop-out needed about 10 px more than the column's ~282, so the caption read "LA…". The buttons' sides are 9 (the
           Mac's 12: this font is wider) and the caption gives up its 4 px end margin (the row's 6 px spacing stays): 16 px back. */
        .rs-layers .rs-list-head .rs-caption { margin-right: 0; }
        .rs-layers button.rs-head-button { min-height: 24px; min-width: 0; padding: 0 9px; margin: 0; border: none; border-radius: $MD;
            font-size: 11px; font-weight: 600; background: @rs_accent; color: @rs_accent_fg; box-shadow: none; outline-offset: 1px; }
        .rs-layers button.rs-head-button:hover { background: @rs_accent; }
        .rs-layers button.rs-head-button:active { background: mix(@rs_accent, black, 0.15); }
        .rs-layers button.rs-head-button.rs-quiet { background: @rs_surface; color: @rs_text; box-shadow: inset 0 0 0 1px @rs_border_strong; }
        .rs-layers button.rs-head-button.rs-quiet:hover { background: @rs_surface; }
        .rs-layers button.rs-head-button.rs-quiet:active { background: @rs_border; }
        .rs-layers button.rs-head-button:disabled, .rs-layers button.rs-head-button:disabled > label { filter: none; opacity: 1; }
        .rs-layers button.rs-head-button.rs-quiet:disabled { color: @rs_text_muted; }
        /* The footer's lines of buttons: each button its words' width (8 each side), 4 apart, from the column's edge (the flow box's
           cells had Adwaita's 3 px of padding, and the cells shared out the line, so Rename… was half the column wide). */
        .rs-layers flowbox.rs-pane-buttons > flowboxchild { padding: 0; margin: 0; min-width: 0; min-height: 0; }
        /* The tokens, not libadwaita's .dim-label (an opacity; SHELL-UI ▸ Type ▸ Colours, as the Mac's LayersPanel): counts, notes and
           No layer textMuted, a hidden layer's or sheet's name textFaint, at their own 11 and 12 px. */
        .rs-layers .rs-layer-count, .rs-layers .rs-layer-note { color: @rs_text_muted; }
        .rs-layers .rs-layer-note { font-size: 11px; }
        .rs-layers .rs-layer-name.rs-layer-muted { color: @rs_text_muted; }
        .rs-layers .rs-layer-name.rs-layer-hidden { color: @rs_text_faint; }
        /* The Trace Paper panel's form (MainWindow.TracePaper.cs): its pull-downs (Sheet, Clip) and In exports' list are the pane's
           22 px controls in regular 11 px words, not Adwaita's bold; "Drawing on …" 11 px semibold, the accent on a sheet. */
        .rs-layers menubutton > button, .rs-layers dropdown > button { min-height: 22px; padding-top: 0; padding-bottom: 0; font-size: 11px; font-weight: 400; }
        .rs-layers label.rs-trace-drawing-on { font-size: 11px; font-weight: 600; color: @rs_text_muted; }
        .rs-layers label.rs-trace-drawing-on.rs-on-sheet { color: @rs_accent; }
        """;
    /// <summary>The row pitch, as the panel's full measure puts it: the least height the column asks for.</summary>
    private const int RowPitch = 26;
    /// <summary>The least rows the Sheets-Grid Convention's
    /// least-three-row rule leaves the list, so a third layer always shows half (2.0 px; Sheets' constant).</summary>
    private const int LeastRows = 3;
    private bool _fitQueued, _stopped;
    /// <summary>The row slide's settle, deferred with the other panel's:
    /// the fit waits for the body's own settle, 180 ms, about a frame past its 150 ms reveal (the Mac times
    /// its regroup to land at the slide's end, 0.15s).</summary>
    private UiTimer? _slideFit;
    private Label _caption = null!;
    /// <summary>The column inside the scrolled body: the list, the button lines and the note.</summary>
    private Box _column = null!;
    /// <summary>The panel's scrolled body, below the header.</summary>
    private ScrolledWindow _body = null!;
    public Box Root { get; } = Box.New(Orientation.Vertical, 0);
    public Box Header { get; } = Box.New(Orientation.Horizontal, 6);
    private readonly Button _add = Button.NewWithLabel("New Layer");
    /// <summary>New Folder, beside New Layer: the sheet's New Folder's
    /// markup twin, hidden until the script and its folders ride along in LAYERED.</summary>
    private readonly Button _addFolder = Button.NewWithLabel("New Folder");
    private readonly Label _empty = Label.New(MarkupLayers.Empty); // the markup has no default
    private readonly ListBox _list = ListBox.New();
    /// <summary>PANEL-PARITY ▸ markup layers: the floating-scrollbar contract (Sheets-Grid Convention rows 1-2).
    /// Fixed-position rows with the desired-size-following width budget, scrolled-window inset radius,
    /// fit-room gating, and the tree's own LeastRows rule.
    /// about the overlay-list fit and measured inset.</summary>
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    private readonly DrawingArea _listRoom = DrawingArea.New();
    private int _listInset = 6;
    private int _roomHeight = -1;
    private readonly Button _rename = Button.NewWithLabel("Rename…");
    private readonly Button _delete = Button.NewWithLabel("Delete…");
    private readonly Button _drawHere = Button.NewWithLabel("Draw on This Layer");
    private readonly Button _moveHere = Button.NewWithLabel("Move Selected Here");
    private readonly Label _hint = Label.New("");
    private readonly Func<Window> _parent;
    private readonly Func<string, Task<string>> _exec;
    private readonly Action _refocus;
    private readonly Func<bool> _allowed;
    /// <summary>The markup's measured least height (row-pitch law).</summary>
    private int _leastHeight = 120;
    /// <summary>Mounted under the overlay, the column takes the send-splits
    /// minimum instead (the dock rule).</summary>
    private bool _relaxed;
    private readonly Dictionary<ListBoxRow, string> _rowNames = [];
    private IReadOnlyList<LayerInfo> _layers = [];
    /// <summary>The group state riding in LAYERED.</summary>
    private LayerFolderState _folders = LayerFolderState.None;
    private string _rowsKey = "";
    /// <summary>The rebuilt rows and their folder rows: the drag reads the latter, the widget the former.</summary>
    private readonly List<(ListBoxRow widget, FolderRow item)> _rowItems = [];
    /// <summary>Each row's Revealer and its parent's id, for the slide (the sheets panel's shape).</summary>
    private readonly List<(ListBoxRow row, Revealer slider, string folder)> _sliders = [];
    /// <summary>Each folder's chevron, by id.</summary>
    private readonly Dictionary<string, Button> _chevrons = [];
    /// <summary>Kept across a rebuild, so a folder's open or closed state survives; dropped with its group.</summary>
    private readonly Dictionary<string, bool> _collapsed = [];
    private readonly FolderGtk.DragState _drag = new();
    private readonly UiTimer _noteTimer;
    /// <summary>The palette's shape: the panel's every action region: a collapsed folder is an Editing Boundary too (RuleLab.md ▸ Reveal Is a Seam), so reaching a
    /// layer inside one means opening the folder first.</summary>
    public LayersPanel(Func<Window> parent, Func<string, Task<string>> exec, Action refocus, Func<bool> allowed)
    {
        _parent = parent; _exec = exec; _refocus = refocus; _allowed = allowed;
        // The outcome note clears itself six seconds after the last Note call and re-renders to
        // drop it.
        _noteTimer = new UiTimer(TimeSpan.FromSeconds(6), () => { _note = null; Render(); });

        // SHELL-UI ▸ Right Pane: the palette's vertical fill below the opaque spacer (PANEL-PARITY ▸ SW ▸ Appkit
        // (rule b): the rows list the layers, the buttons act on the selection below them.
        Root.AddCssClass("rs-layers");
        // PANEL-PARITY ▸ Column widths: the column's Builder min-width="282" (the shell's own floor), the least
        // width Window.GetPreferredWidth stacks down to (Gtk.Window's content can't honour a request past its own least).
        Root.SetSizeRequest(-1, 120);
        // "Layers" above "New Layer": the title and buttons LEAD, above the scrolled list: the caption with New Layer at
        // its end, the panel's own header row, stretching with the column (marginStart 8 Layers"; the title there while expanded, the dock's Caption).
        Header.AddCssClass("rs-list-head");
        // The caption's width (the Mac's smooth Group-2 min-width: label+8+list-btn+4+new-btn, here):
        // it holds its own width under Window.applyColumnWidth's measured least-width rule (PANEL-PARITY ▸ Word-Free Panel Least Widths /
        // the dock rule: +4 +28+4 beside), SW ▸ Motion).
        Label cap = _caption = Chrome.Caption("Layers");
        cap.SetHexpand(true);
        cap.SetEllipsize(EllipsizeMode.End);
        Header.Append(cap);
        // The caption's line stretching with the column: one CapLine yard's rule (the panel's own floor).
        var capSpacer = Box.New(Orientation.Horizontal, 0);
        capSpacer.SetHexpand(true);
        Header.Append(capSpacer);
        // The tray icons are world buttons (ADR-025): the spec's "New Folder / New Layer" order, New Folder left of New Layer.
        foreach (var b in new[] { _addFolder, _add })
        {
            b.AddCssClass("rs-head-button");
            b.SetValign(Align.Center);
            Header.Append(b);
        }
        _addFolder.AddCssClass("rs-quiet"); // the secondary tonal button; New Layer is the prominent one
        _add.SetTooltipText("Add a markup layer; what you draw next goes on it");
        A11y.Label(_add, "New Layer");
        _add.OnClicked += (_, _) => _ = AskNewLayerAsync();
        _addFolder.SetTooltipText(LayerFolders.NewTip("markup"));
        A11y.Label(_addFolder, "New Folder");
        _addFolder.OnClicked += (_, _) => _ = AskNewFolderAsync();
        _addFolder.SetVisible(false); // the actions' gate (Apply)
        Root.Append(Header);
        {
            // The caption's native handle is kept so the callback can tell whether the header's
            // last child is the caption itself. It compares native handles, not managed
            // references.
            nint cPtr = cap.Handle.DangerousGetHandle();
            CapLine.Caption(cap, Header, () =>
            {
                var c = Header.GetLastChild(); // the caption's own line ends
                return c is not null && c.Handle.DangerousGetHandle() != cPtr ? c : null;
            });
        }

        // The column's own gutter = one reading inset at every boundary: 8 above the title row and 8 under the last button. The documents pane's
        // scrolled window clipped the body it wrapped, body before boundaries (2026-07-08). The column in its scrolled window; the inset stays under
        // PANEL-PARITY ▸ Flat Document Rows (2026-07-10): the two icon columns keep the 22x22 cells and the 4 px button gap, the rows their output glyphs.
        var body = _column = Box.New(Orientation.Vertical, 4);
        body.AddCssClass("rs-palette-column");
        body.SetVexpand(true);
        body.SetMarginTop(8);
        body.SetMarginBottom(8);
        // MainWindow.cs: the column's start inset is the markup's own +8 (its left rail sits at the
        // shared rail 14), its end 8: the outer is the Max of model Root+pane -- pane 6 PANEL-PARITY ▸ Column Insets (2026-07-06).
        body.SetMarginStart(14);
        body.SetMarginEnd(8);
        foreach (var b in new[] { _rename, _delete, _drawHere, _moveHere })
        {
            // MainWindow.cs: every pane button is minHeight=20 minWidth=0, Align.fill (wrapping lines
            // stretch to the tallest cell, SW ▸ Motion the Mac's HStack cross-centres its buttons).
            b.AddCssClass("rs-pane-button");
            b.SetValign(Align.Center);
        }
        // empty state note sits flush-left at the list's top (.help-label: small, dim, like Tidy Errors).
        _empty.SetXalign(0); _empty.SetWrap(true); _empty.SetMaxWidthChars(40);
        _empty.AddCssClass("rs-layer-note");
        body.Append(_empty);
        // rs-header fade under the layer header: the fade the lists gave a dragged column, both views
        // (PANEL-PARITY ▸ SW ▸ Appkit: the layer list sets no drag fade, and with no folders the same layers are one flat list).
        _list.SetSelectionMode(SelectionMode.Single);
        _list.AddCssClass("navigation-sidebar");
        _list.AddCssClass("rs-layer-list");
        A11y.Label(_list, "Markup layers");
        _list.OnRowSelected += (_, e) =>
        {
            // PANEL single-select parity: no row selected => nothing chosen (SW ▸ Motion).
            if (_syncing || e.Row is null || !_rowNames.TryGetValue(e.Row, out string? n)) return;
            _chosen = n;
            Render(); // the actions' sensitivity
        };
        // Overlaid scrolled list with the fixed-position row floor and the adaptive collapsed band.
        // SW ▸ Motion: the system's overlay scrollbars only.
        _scroll.SetChild(_list);
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scroll.SetValign(Align.Start);
        // This is the starting height before the first fit: inset 6 plus three 26 px rows, 84 px.
        // FitList replaces it.
        _scroll.SetSizeRequest(-1, _listInset + 3 * RowPitch);
        _listRoom.SetHexpand(true);
        _listRoom.SetVexpand(true);
        _listRoom.SetCanTarget(false);
        _listRoom.SetCanFocus(false);
        _listRoom.SetContentHeight(_listInset + 3 * RowPitch);
        A11y.Role(_listRoom, AccessibleRole.Presentation);
        _listRoom.OnResize += (_, e) => { _roomHeight = e.Height; QueueFitList(); };
        // _listRoom is the base child and takes whatever height the column gives it. The list's
        // scroll is laid over it at Align.Start and clipped. The room's resize reports the
        // available height without the list's own request feeding back into it.
        var listOverlay = Overlay.New();
        listOverlay.SetChild(_listRoom);
        listOverlay.AddOverlay(_scroll);
        listOverlay.SetVexpand(true);
        listOverlay.SetOverflow(Overflow.Hidden);
        body.Append(listOverlay);
        // The two lines of buttons (SW ▸ Motion: one line when it fits, the Mac's wrapping HStacks): the row under the list: Rename… Delete…;
        // Draw on This Layer Move Selected Here (Rename/Delete show when a layer is selected).
        body.Append(ButtonRow(_rename, _delete));
        _rename.OnClicked += (_, _) => { if (!string.IsNullOrEmpty(_chosen)) _ = RenameAsync(_chosen); };
        _delete.OnClicked += (_, _) => { if (!string.IsNullOrEmpty(_chosen)) _ = DeleteAsync(_chosen); };
        body.Append(ButtonRow(_drawHere, _moveHere));
        _drawHere.SetTooltipText("New markups go on the chosen layer (No layer: on none)");
        _drawHere.OnClicked += (_, _) => { if (_chosen is not null) _ = SetCurrentAsync(_chosen); };
        _moveHere.OnClicked += (_, _) => { if (_chosen is not null) _ = MoveSelectedAsync(_chosen); };
        // overflow between Delete… and the Draw button: the line-spacing note and the help note (MainWindow.cs, minHeight=30).
        _hint.SetXalign(0); _hint.SetWrap(true); _hint.SetMaxWidthChars(40);
        _hint.AddCssClass("rs-layer-note");
        body.Append(_hint);
        // The Layers panel's body scrolled only above its least height: the column's real measure plus the two insets, its
        // measured least height (a wrap note growing it, SW ▸ Motion); never the pane's width.
        // The column's own ScrolledWindow's measure follows its child's content width (PANEL-PARITY ▸ Overlay-List Fit V2 / markup layers):
        // the overlay row floor's wrapping labels (the empty note) make HForce mid-settle propositions
        // ride to them, cleared as USER-PREFS ▸ Scrolled Measure Must Follow Content Width says.
        var scroller = _body = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetVexpand(true);
        scroller.SetChild(body);
        Root.Append(scroller);
        A11y.LabelTree(body);
        Render();
    }

    /// <summary>Shows or hides the "Layers" caption; without it, New Layer keeps 2 px from the column's end.</summary>
    public void ShowCaption(bool shown)
    {
        _caption.SetVisible(shown);
        // With the caption hidden, New Layer is the header's last widget and keeps a 2 px margin
        // from the column's end.
        _add.SetMarginEnd(shown ? 0 : 2);
    }

    /// <summary>The two rows of buttons the panel's every action region necks into (SW ▸ Motion): buttons packed to their
    /// widths (Gtk.FlowBox: the line shrinks by dropping boundaries). Its column keeps padding-4 gutters (its markup's own
    /// +8/-8 insets), so the rows keep their left rail: start-anchored, buttons their widths (a stretching row left uneven gaps).
    /// Runs before wiring: no cell is visited.</summary>
    private static Gtk.FlowBox ButtonRow(params Button[] buttons)
    {
        var flow = Gtk.FlowBox.New();
        flow.AddCssClass("rs-pane-buttons");
        flow.SetHalign(Align.Start);
        flow.SetSelectionMode(SelectionMode.None);
        flow.SetHomogeneous(false);
        flow.SetColumnSpacing(4);
        flow.SetRowSpacing(4);
        flow.SetMinChildrenPerLine(1);
        // There are as many cells per line as buttons, so the pair share one line when the width
        // allows and wrap one per line otherwise.
        flow.SetMaxChildrenPerLine((uint)buttons.Length);
        foreach (var b in buttons)
        {
            b.SetHalign(Align.Start); // each button its words' width: don't stretch into its cell
            flow.Append(b);
            // The flow box's selection machinery would still take a focusable cell: the panel's buttons were never focusable.
            if (b.GetParent() is Gtk.FlowBoxChild cell) cell.SetCanFocus(false);
        }
        return flow;
    }

    /// <summary>
    /// Dialogs belong to the window the panel is actually in, and fall back to the supplied parent
    /// while it is not in one.
    /// </summary>
    private Window Owner => Root.GetRoot() as Window ?? _parent();

    /// <summary>MainWindow.cs's rileRight flag (the markup's pane column).</summary>
    public void SetVisible(bool visible) => Root.SetVisible(visible);

    /// <summary>The panel's torn-down gate (MainWindow.Panels.cs: every action region's Stop, the settle's parallel): each
    /// exits once the adaptive Overlay-List Floor is the send's last.</summary>
    public void Stop() { _stopped = true; _noteTimer.Stop(); _slideFit?.Stop(); }
    /// <summary>The fit coalesced to at most one measure per drawn frame.</summary>
    private void QueueFitList()
    {
        // At most one fit is pending at a time. The idle source returns false, so it runs once.
        // _stopped is checked both when queuing and when running, so a fit queued just before Stop
        // does nothing.
        if (_fitQueued || _stopped) return;
        _fitQueued = true;
        GLib.Functions.IdleAdd(100, () =>
        {
            _fitQueued = false;
            if (!_stopped) FitList();
            return false;
        });
    }

    /// <summary>PANEL-PARITY ▸ Overlay-List Fit V2 / markup layers: base fit + the few gate: 2 rows when they fit, 3 when they don't (least-three-row rule).</summary>
    private void FitList()
    {
        // The indent read live from the row (21 on the Mac); the panel owns the inset.
        for (var w = _list.GetFirstChild(); w is not null; w = w.GetNextSibling())
        {
            if (!w.GetVisible() || w.GetHeight() <= 0) continue;
            if (w.TranslateCoordinates(_list, 0, 0, out _, out double vy) && vy >= 0 && vy < RowPitch)
                _listInset = (int)Math.Round(vy);
            break;
        }
        // Before the scroll has a width, the list is measured without a width limit (−1).
        int wCap = _scroll.GetWidth() > 0 ? _scroll.GetWidth() : -1;
        _list.Measure(Orientation.Vertical, wCap, out _, out int natH, out _, out _);
        _scroll.Measure(Orientation.Horizontal, -1, out int natW, out _, out _, out _);
        int rows = 0;
        for (var w = _list.GetFirstChild(); w is not null; w = w.GetNextSibling()) if (w.GetVisible()) rows++;
        // Three rows or fewer ask for their natural height, but never less than one row: with
        // inset 6 that is at least 32. More rows ask for exactly three: 6 + 3 × 26 = 84, and the
        // rest scroll.
        int least = rows <= LeastRows
            ? Math.Max(natH, _listInset + RowPitch)
            : _listInset + LeastRows * RowPitch;
        // Each size is set only when it differs. Setting it every time would queue another resize,
        // which would fire OnResize and then queue another fit.
        if (_listRoom.GetContentHeight() != least) _listRoom.SetContentHeight(least);
        if (_listRoom.GetContentWidth() != natW) _listRoom.SetContentWidth(natW);
        // The room is never taken as smaller than the least height, including before the first
        // resize, when _roomHeight is still −1.
        int room = Math.Max(_roomHeight, least);
        // When the natural list height fits the room, the scroll fills the room. Otherwise it
        // snaps to whole rows below the inset, never fewer than LeastRows. For example, inset 6
        // and room 200 give (200 − 6) / 26 = 7 rows, so 6 + 182 = 188 px.
        int collapsed = natH <= room ? room : _listInset + Math.Max(LeastRows, (room - _listInset) / RowPitch) * RowPitch;
        _scroll.GetSizeRequest(out _, out int curH);
        if (curH != collapsed) _scroll.SetSizeRequest(-1, collapsed);
        FitLeastHeight();
    }

    /// <summary>Fit-least-height applied: the column's own ScrolledWindow minimum floors the pane.</summary>
    private void FitLeastHeight()
    {
        int width = _body.GetWidth();
        // Before the body is allocated, its width is 0 and a measure would be meaningless, so the
        // current least height is kept.
        if (width <= 0) return;
        Header.Measure(Orientation.Vertical, width, out int headH, out _, out _, out _);
        _column.Measure(Orientation.Vertical, width, out int boxH, out _, out _, out _); // the column alone, the inset included
        // The 120 floor is the same as the Root's starting size request, so the panel never asks
        // for less than it did before the first fit.
        int measured = Math.Max(120, headH + boxH); // the header plus the column (inset included)
        if (measured == _leastHeight) return;
        _leastHeight = measured;
        ApplyLeastHeight();
    }

    /// <summary>The dock's answer when content sits mounted under the overlay: yield the
    /// least width so the column takes the send-splits minimum.</summary>
    public void RelaxMinimum(bool relax)
    {
        _relaxed = relax;
        ApplyLeastHeight();
    }

    private void ApplyLeastHeight()
    {
        Root.GetSizeRequest(out _, out int cur);
        // −1 removes the height request entirely while relaxed. Turning relax off restores the
        // last measured least height.
        int least = _relaxed ? -1 : _leastHeight;
        if (cur != least) Root.SetSizeRequest(-1, least);
    }

    // The layer list this panel draws from: the open drawing's markup layers (the runtime's bridge) and whether
    // anything in it is selected (Move Selected Here needs one).
    public void Apply(IReadOnlyList<LayerInfo> layers, bool hasSelection, LayerFolderState? folders = null)
    {
        _layers = MarkupLayers.Rows(layers);
        _hasSelection = hasSelection;
        if (folders is not null) _folders = folders; // the actions' script state only: LayersRows applies both
        // The remembered pick is a layer's name; once that layer's gone (next drawing), nothing is selected.
        if (_chosen is { Length: > 0 } chosen && !_layers.Any(l => l.Name == chosen)) _chosen = null;
        Render();
    }

    /// <summary>The left checkbox: whether the layer shows in the drawing, drawn: a checkbutton per markup layer in
    /// the current order, its value taken from the drawing and a toggle re-draws it; the buttons then
    /// the selected row's name, count, pencil on the new-markup layer, the note beneath.</summary>
    private void Render()
    {
        // While _syncing is set, widget signals raised by the rebuild, such as toggles and row
        // selection, run no scripts. The finally clears the flag even if building the rows throws.
        // The fit is queued outside it.
        _syncing = true;
        try
        {
            // The empty note shows only when there are no layers and no folders, because a drawing
            // with empty folders still has rows.
            _empty.SetVisible(_layers.Count == 0 && _folders.Folders.Count == 0);
            RebuildRows();
            // The actions' gate (The Panel's Boundaries): every action region's disable, the cutover
            // mid-flight included; the panel's own Cutover Convention.
            bool allowed = _allowed();
            bool haveSelection = !string.IsNullOrEmpty(_chosen);
            _add.SetSensitive(allowed);
            _addFolder.SetVisible(_folders.Supported);
            _addFolder.SetSensitive(allowed);
            _rename.SetSensitive(allowed && haveSelection);
            _delete.SetSensitive(allowed && haveSelection);
            // Draw on This Layer takes the "No layer" row too, which is why it tests for null
            // while Rename and Delete need a non-empty name.
            _drawHere.SetSensitive(allowed && _chosen is not null);
            _moveHere.SetSensitive(allowed && _chosen is not null && _hasSelection);
            _moveHere.SetTooltipText(_hasSelection ? "Put the selected markups on the chosen layer" : "Select markups on the drawing first");
            // A pending outcome note wins over the hint. The "Choose a layer" hint shows only when
            // nothing is chosen and there are layers to choose from.
            var note = _note ?? (_chosen is null && _layers.Count > 0 ? "Choose a layer to rename, delete or draw on it." : "");
            _hint.SetLabel(note);
            _hint.SetVisible(note.Length > 0);
        }
        finally { _syncing = false; }
        QueueFitList();
    }

    private void RebuildRows()
    {
        var rows = LayerFolders.MarkupRows(_layers, _folders);
        // The rows are rebuilt only when what they show changed; otherwise the folders' open state is synced.
        string rowsKey = string.Join("\n", rows.Select(r => $"{r.Type}\t{r.Key}\t{r.Depth}"))
            + "\n" + string.Join("\n", _layers.Select(l => $"{l.Name}\t{l.Visible}\t{l.Locked}\t{l.Current}\t{l.Count}\t{l.HiddenBy}"))
            + "\n" + string.Join("\n", _folders.Folders.Select(fo => $"{fo.Id}\t{fo.Name}\t{fo.Visible}\t{fo.Shown}\t{fo.Locked}\t{fo.Solo}\t{fo.Layers}"))
            + "\n" + _allowed();
        if (rowsKey == _rowsKey)
        {
            // The key is unchanged, so the rows stay as they are and only the folders' open or
            // closed state and the chosen row's selection are brought in line.
            SyncCollapsed();
            SyncSelection();
            return;
        }
        _rowsKey = rowsKey;
        _rowNames.Clear();
        _rowItems.Clear();
        _sliders.Clear();
        _chevrons.Clear();
        _list.RemoveAll();
        // Folders seen for the first time take their open or closed state from the drawing.
        // Folders already known keep the view's state. Entries for folders that no longer exist
        // are dropped, and ToList copies the keys before any are removed.
        foreach (var f in _folders.Folders)
            if (!_collapsed.ContainsKey(f.Id)) _collapsed[f.Id] = f.Collapsed;
        foreach (var id in _collapsed.Keys.Where(id => _folders.Folder(id) is null).ToList())
            _collapsed.Remove(id);
        ListBoxRow? preview = null;
        foreach (var item in rows)
        {
            // A row whose key no longer resolves to a folder or layer in the current state is
            // skipped, not drawn empty.
            ListBoxRow? row = item.Type == "none"
                ? Row(null, item)
                : item.Type == "folder"
                    ? _folders.Folder(item.Key) is { } f ? FolderRowFor(f, item) : null
                    : _layers.FirstOrDefault(l => l.Name == item.Key) is { } layer
                        ? Row(layer, item)
                        : null;
            if (row is null) continue;
            _list.Append(row);
            _rowItems.Add((row, item));
            // Only layer rows and the "No layer" row, whose key is the empty string, can be
            // chosen. Folder rows are left out of _rowNames.
            if (!item.IsFolder)
            {
                _rowNames[row] = item.Key;
                if (_chosen == item.Key) preview = row;
            }
        }
        // The chosen layer's row is selected again after the rebuild.
        if (preview is not null) _list.SelectRow(preview);
        SyncCollapsed();
    }

    /// <summary>The chosen layer's row is selected on the kept rows; nothing chosen, nothing selected.</summary>
    private void SyncSelection()
    {
        var want = _rowNames.FirstOrDefault(p => p.Value == _chosen).Key;
        if (want is null) _list.UnselectAll();
        else _list.SelectRow(want);
    }

    /// <summary>Folders whose collapsed state in the drawing differs from the view's are brought in line.</summary>
    private void SyncCollapsed()
    {
        // Only folders the view already tracks are brought in line, and only when the drawing's
        // state differs.
        foreach (var f in _folders.Folders)
            if (_collapsed.TryGetValue(f.Id, out bool v) && v != f.Collapsed)
                SetCollapsedView(f.Id, f.Collapsed);
    }

    /// <summary>One group, shown: the cleared panel's shape: chevron, slide, one settle
    /// after.</summary>
    private void SetCollapsedView(string id, bool collapsed)
    {
        _collapsed[id] = collapsed;
        if (_chevrons.TryGetValue(id, out var chev))
            FolderGtk.SetChevron(chev, collapsed);
        foreach (var (row, slider, folder) in _sliders)
            if (folder == id) FolderGtk.Slide(row, slider, !collapsed);
        // A single timer is shared by every slide. It is started again on each call, so a fit
        // follows 180 ms after the slides begin.
        _slideFit ??= new UiTimer(TimeSpan.FromMilliseconds(180), QueueFitList);
        _slideFit.Start();
    }

    /// <summary>One folder row: the layer row's shape (chevron after the grip), the folder's two flip cells.</summary>
    private ListBoxRow FolderRowFor(LayerFolder f, FolderRow item)
    {
        // The menu callback needs the row, which does not exist until FolderRow returns. The
        // callback reads self, which is filled in afterwards and is null only if it runs before
        // then.
        ListBoxRow? self = null;
        var holder = FolderGtk.FolderRow(f, "markup", _allowed(),
            _collapsed.TryGetValue(f.Id, out bool c) && c,
            new FolderGtk.Actions(
                () => ToggleCollapsed(f.Id),
                v => { if (!_syncing) _ = RunAsync(LayerFolders.SetVisibleScript(f.Id, v)); },
                () => { if (!_syncing) _ = RunAsync(LayerFolders.SetLockedScript(f.Id, !f.Locked)); },
                () => RenameFolderAsync(f),
                (x, y) => // the flip cell's wrapper, up to the shared menu's coordinate space
                {
                    if (self is null) return;
                    // When the translation fails, the menu opens at the row-local point rather
                    // than not opening at all.
                    if (self.TranslateCoordinates(Root, x, y, out double cx, out double cy)) { x = cx; y = cy; }
                    FolderGtk.Popup(Root, FolderMenu(f), x, y);
                }),
            out var chevron);
        self = holder;
        _chevrons[f.Id] = chevron;
        if (holder.GetChild() is Box h)
        {
            h.SetSpacing(4); // the legible gap in the one-reading-inset bar (SW ▸ Motion): between the chevron and the name
            h.SetMarginEnd(8);
            chevron.AddCssClass("rs-layer-chevron"); // right after the grip (the cleared panel's order)
        }
        FolderGtk.Attach(holder, item, _drag, _allowed, () => _rowItems, (d, to) => _ = DropAsync(d, to));
        return holder;
    }

    private IReadOnlyList<FolderGtk.Item> FolderMenu(LayerFolder f) => FolderGtk.FolderMenu(f, _allowed(),
        () => RenameFolderAsync(f),
        v => _ = RunAsync(LayerFolders.SetVisibleScript(f.Id, v)),
        v => _ = RunAsync(LayerFolders.SetLockedScript(f.Id, v)),
        v => _ = RunAsync(LayerFolders.SetSoloScript(f.Id, v)),
        () => DeleteFolderAsync(f),
        () => AskNewFolderAsync());

    /// <summary>
    /// This is the widest count in characters, at least 1, and 1 on an empty list. For example,
    /// counts 7, 12 and 305 give 3. Every row reserves that width, so the right-aligned counts line
    /// up.
    /// </summary>
    private int CountChars() =>
        Math.Max(1, _layers.Select(l => l.Count.ToString(CultureInfo.CurrentCulture).Length).DefaultIfEmpty(1).Max());

    private IReadOnlyList<FolderGtk.Item> RowMenu(LayerInfo? layer, FolderRow item)
    {
        bool allowed = _allowed();
        // The "No layer" row has the empty key, so its Draw on This Layer sets markups to go on no
        // layer.
        string key = layer?.Name ?? "";
        var items = new List<FolderGtk.Item>
        {
            new("Draw on This Layer", allowed, false, () => _ = SetCurrentAsync(key), null),
            new("Move Selected Here", allowed && _hasSelection, false, () => _ = MoveSelectedAsync(key), null),
        };
        if (layer is not null)
        {
            items.Add(new(layer.Visible ? "Hide" : "Show", true, false, () => _ = RunAsync(MarkupLayers.SetVisibleScript(layer.Name, !layer.Visible)), null));
            // An empty layer offers no lock, to match the disabled lock cell on its row.
            items.Add(new(layer.Locked ? "Unlock Markups" : "Lock Markups", allowed && layer.Count > 0, false,
                () => _ = SetLockedAsync(layer.Name, !layer.Locked), null));
            if (_folders.Folders.Count > 0)
                items.Add(FolderGtk.MoveTo(_folders.Folders, item.Folder, allowed, id => _ = MoveAsync(item, layer.Name, new FolderDrop(id, null))));
            items.Add(new("Rename…", allowed, false, () => _ = RenameAsync(layer.Name), null));
            items.Add(new("Delete…", allowed, false, () => _ = DeleteAsync(layer.Name), null));
        }
        return items;
    }

    private ListBoxRow Row(LayerInfo? layer, FolderRow item)
    {
        var row = ListBoxRow.New();
        // the legible inset: markup layer names sat one char left of the sheets' rows, so they ride 4 px deeper and end 4 px shallower --
        // rows the gutter asymmetry says so, the cleared panel's own Inked Swatch of our markup").
        var hbox = Box.New(Orientation.Horizontal, 4);
        hbox.SetMarginStart(4); hbox.SetMarginEnd(8);

        // The per row: the markup's checkbutton+check+8 (2026-07-08): each appended from the box's own margin-start (the shared rail 14): the CHECK
        // square's left edge at the rail, as the panel's own Inked Swatch of our markup".
        // On the named row only: No layer's stays muted, except the pencil.
        bool isCurrent = layer?.Current ?? MarkupLayers.CurrentName(_layers) is null;

        if (layer is not null)
        {
            var visible = CheckButton.New();
            visible.AddCssClass("rs-layer-check");
            visible.SetActive(layer.Visible);
            visible.SetValign(Align.Center);
            visible.SetTooltipText(MarkupLayers.ShowTip(layer.Name, layer.Visible));
            A11y.Label(visible, MarkupLayers.ShowTip(layer.Name, layer.Visible));
            visible.OnToggled += (_, _) =>
            {
                if (!_syncing) _ = RunAsync(MarkupLayers.SetVisibleScript(layer.Name, visible.GetActive()));
            };
            hbox.Append(visible);
            // Like the sheets panel's lock-pinch, with the screen's own padlock symbols: the glyph names the value and a
            // click changes it; a fresh, empty layer carries no lock (the reducer: ghosting an empty layer is a no-op).
            var lockBtn = ToggleButton.New();
            lockBtn.SetIconName(layer.Locked ? "changes-prevent-symbolic" : "changes-allow-symbolic");
            lockBtn.AddCssClass("flat");
            lockBtn.AddCssClass("rs-layer-cell");
            lockBtn.SetActive(layer.Locked);
            lockBtn.SetValign(Align.Center);
            lockBtn.SetSensitive(layer.Count > 0 && _allowed()); // an empty layer carries no lock (the reducer), mid-flight passes grey
            lockBtn.SetTooltipText(MarkupLayers.LockTip(layer.Name, layer.Locked));
            A11y.Label(lockBtn, MarkupLayers.LockTip(layer.Name, layer.Locked));
            // The toggle asks for the opposite of the drawing's state when the row was built, not
            // the button's own state. A rebuild after the script then redraws the button from the
            // drawing.
            lockBtn.OnToggled += (_, _) => { if (!_syncing) _ = SetLockedAsync(layer.Name, !layer.Locked); };
            hbox.Append(lockBtn);
        }
        var nameLabel = Label.New(layer?.Name ?? "No layer");
        nameLabel.AddCssClass("rs-layer-name");
        nameLabel.SetXalign(0);
        nameLabel.SetHexpand(true);
        nameLabel.SetEllipsize(EllipsizeMode.End);
        nameLabel.SetValign(Align.Baseline);
        // The "No layer" row has no check or lock cell. 52 px stands in for them: check 22, gap 4,
        // lock 22, gap 4. This keeps its name on the same line as the layer names.
        if (layer is null) nameLabel.SetMarginStart(52); // +4 inset, the legible grip shift (2026-07-08; SW ▸ Motion): the Mac's gutter kept at the real window
        if (layer is null) nameLabel.AddCssClass("rs-layer-muted"); // the markup's dim310 Color.textMuted
        else if (!layer.Visible || layer.HiddenByFolder) nameLabel.AddCssClass("rs-layer-hidden"); // the markup's dim390, legible grey (Inked Swatch of our markup;
        hbox.Append(nameLabel);
        // The current-markup pencil beside its layer; an empty image holds the same width on the other rows.
        var badge = isCurrent ? Image.NewFromIconName("document-edit-symbolic") : Image.New();
        badge.SetSizeRequest(22, 22);
        badge.SetValign(Align.Center);
        if (isCurrent) badge.SetTooltipText("New markups go here");
        hbox.Append(badge);
        // The count: Int(44), Body (the markup's own token, aligned with its rows). One digit's width reserved,
        // then trail matches other rows).
        var count = Label.New(layer is null ? "" : layer.Count.ToString(CultureInfo.CurrentCulture));
        count.AddCssClass("rs-layer-count");
        count.SetXalign(1);
        count.SetWidthChars(CountChars());
        count.SetValign(Align.Baseline); // on the name's baseline
        hbox.Append(count);

        // Rows inside a folder are wrapped in a slider that starts open unless that folder is
        // collapsed. They are recorded so SetCollapsedView can slide them. Top-level rows hold
        // their box directly.
        if (item.Depth > 0 && item.Folder is { } fId)
            _sliders.Add((row, FolderGtk.Slider(row, hbox,
                !(_collapsed.TryGetValue(fId, out bool co) && co)), fId));
        else row.SetChild(hbox);
        row.SetTooltipText(layer is null
            ? "Markups on no layer. Choose it, then Draw on This Layer, to draw on no layer."
            : "Double-click to rename. Right-click for more.");
        A11y.Label(row, layer is null ? "No layer" + (isCurrent ? ", new markups go here" : "") : MarkupLayers.RowName(layer));

        // double-click renames the layer (the Mac's inline TextField, as the sheets panel right-click for the markup actions too (the cleared
        // single-select rows highlight under the mouse even when deselected (hover parity).
        string key = layer?.Name ?? "";
        var dbl = GestureClick.New();
        // Only a real layer renames on double-click. The "No layer" row has no name to change.
        dbl.OnPressed += (gesture, e) => { if (e.NPress == 2 && layer is not null) _ = RenameAsync(layer.Name); };
        row.AddController(dbl);
        // a row menu = the Draw on This Layer / Move Selected Here / Hide / Lock / Rename / Delete actions, each the button does
        // (a pane popover). (Contextual popovers do NOT select the row.)
        var menu = GestureClick.New();
        menu.SetButton(3);
        menu.OnPressed += (_, e) =>
        {
            // The panel's shape exactly: the right-clicked row becomes the chosen row, whatever was selected before.
            var items = RowMenu(layer, item);
            double mx = e.X, my = e.Y;
            if (row.TranslateCoordinates(Root, e.X, e.Y, out double rootX, out double rootY)) { mx = rootX; my = rootY; }
            // Where the menu pops up is worked out before Render, because Render may rebuild the
            // list, which removes this row, so translating its coordinates afterwards would have
            // no row to translate from.
            _chosen = key;
            Render();
            FolderGtk.Popup(Root, items, mx, my);
        };
        row.AddController(menu);
        // Only real layer rows drag, and only while actions are allowed.
        FolderGtk.Attach(row, item, _drag, () => layer is not null && _allowed(), () => _rowItems, (d, to) => _ = DropAsync(d, to));
        return row;
    }

    private string? _note; private bool _hasSelection; private string? _chosen; private bool _syncing;

    /// <summary>Show a one-line outcome under the footer; it fades after a few seconds (like a The Palette's floating toast,
    /// in /tap from a control: the panel spec keeps the footer's rendering as is).</summary>
    private void Note(string text) { _note = text; _noteTimer.Start(); Render(); }

    /// <summary>Run one generated markup script (SHEETLAYERS; no ⌘Z line, the design), or null after an error toast in
    /// RuleLab.md ▸ Storage) and the note under the footer.</summary>
    private async Task<LayerResult?> RunAsync(string script)
    {
        // Every script goes through here. A failure beeps, shows the message as the note and
        // returns null, so callers treat null as "nothing happened".
        var result = LayerResult.Parse(await _exec(script));
        if (!result.Ok)
        {
            Root.GetDisplay().Beep();
            Note(result.Message);
            return null;
        }
        return result;
    }

    // The Add dialog's body and its default text.
    public async Task AskNewLayerAsync()
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped toolbar tap passes -- the ask included
        // the Add dialog's default text: the next free "Layer N" at clean time, so a one-tap default collides with nothing
        var name = MarkupLayers.Clean(await Dialogs.AskTextAsync(Owner, "New Layer",
            "What you draw next goes on this layer. Draw on This Layer in the Layers panel changes that.",
            MarkupLayers.NextName(_layers), "Add"));
        // A null from Clean means the ask was cancelled, and nothing runs.
        if (name is null) return;
        // A blank name: the runtime fills in the first free "Layer N" (the default above);
        // the default name is what the confirmation reports.
        var result = await RunAsync(MarkupLayers.AddScript(name));
        if (result is not null)
        {
            // The name the runtime reports wins over the typed one, because a blank or clashing
            // name may have been replaced.
            _chosen = result.Name.Length > 0 ? result.Name : name;
            Note(MarkupLayers.CurrentNote(_chosen));
        }
        _refocus(); // the palette returns focus to the drawing after a panel action (a listbox keeps focus, PALETTE ▸ fallback)
    }

    // Rename sets the chosen layer's name, and its markups follow it.
    private async Task RenameAsync(string from)
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped button tap passes -- the ask included
        var to = MarkupLayers.Clean(await Dialogs.AskTextAsync(Owner, "Rename Layer", MarkupLayers.RenameBody(from), from, "Rename"));
        // An unchanged name runs no script.
        if (to is null || to == from) return;
        var result = await RunAsync(MarkupLayers.RenameScript(from, to));
        if (result is not null)
        {
            // The runtime's own dedupe said which name the layer took (the markup's "(2)" contract):
            _chosen = result.Name.Length > 0 ? result.Name : to;
            Render();
        }
    }

    // Delete removes a layer; its markups go with it only on the three-way ask (the design): Cancel, Keep Markups, Delete Markups.
    private async Task DeleteAsync(string name)
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped button tap passes -- the ask included; deleting a layer is the hardest-to-undo marker action
        // The count comes from the last applied layer list. An unknown name counts as 0 and is
        // removed without asking.
        var count = _layers.FirstOrDefault(l => l.Name == name)?.Count ?? 0;
        bool deleteMarkups = false;
        if (count > 0) // an empty layer dies with no ask (the markup's own reducer, nothing to defend)
        {
            var choice = await Dialogs.ChooseAsync(Owner, MarkupLayers.DeleteTitle(name), MarkupLayers.DeleteBody(count),
                [("cancel", "Cancel"), ("keep", "Keep Markups"), ("delete", "Delete Markups")],
                "keep", "delete");
            // Cancel, or closing the dialog without a choice, removes nothing.
            if (choice is not ("keep" or "delete")) return;
            deleteMarkups = choice == "delete";
        }
        var result = await RunAsync(MarkupLayers.RemoveScript(name, deleteMarkups));
        if (result is not null)
        {
            _chosen = null;
            // The removal note appears only when there were markups to keep or delete. Otherwise a
            // plain Render drops the row.
            if (count > 0) Note(MarkupLayers.DeleteNote(result)); // "Markups Removed by Deleting" six seconds (TextReader's role text)
            else Render();
        }
        _refocus(); // palette focus returns to the drawing after a panel action (the Panel Special Cases)
    }

    /// <summary>Lock or unlock one layer: ghosting, the reducer's gate (no visible locked+empty layer).</summary>
    private async Task SetLockedAsync(string name, bool locked)
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped lock-pinch tap passes, as the markup's gate does
        var result = await RunAsync(MarkupLayers.SetLockedScript(name, locked));
        // The lock note appears only when the script reports markups changed.
        if (result is not null && result.Changed > 0) Note(MarkupLayers.LockNote(name, locked, result.Changed));
    }

    private async Task SetCurrentAsync(string name)
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped button tap passes
        if (await RunAsync(MarkupLayers.SetCurrentScript(name)) is not null) Note(MarkupLayers.CurrentNote(name));
        _refocus(); // the palette returns focus to the drawing after a panel action (SW ▸ Win ▸ GTK: a listbox keeps focus, PALETTE ▸ fallback)
    }

    /// <summary>Put the drawing's selected markups on a layer (SketchDocument.js's moveSelection): placement, not
    /// draw mode (SW ▸ Win ▸ GTK ▸ After Color: the canvas's when the drawing is empty).</summary>
    private async Task MoveSelectedAsync(string name)
    {
        if (!_allowed()) return; // mid-flight (ADR-002): a dropped button tap passes
        // The runtime's own report: move what's selected (SW ▸ Win ▸ GTK ▸ After Color: beep
        // when nothing was selected).
        var result = await RunAsync(MarkupLayers.MoveSelectionScript(name));
        if (result is not null)
        {
            // Nothing selected still gives the runtime's note, with a beep added.
            if (result.Selected == 0) Root.GetDisplay().Beep();
            Note(MarkupLayers.MoveNote(name, result));
        }
        _refocus(); // the palette returns focus to the drawing after a panel action (the Panel Special Cases), as SetCurrentAsync does
    }

    // The group actions: the scripts in LayerFolders (RuleLab.md ▸ Storage).
    public async Task AskNewFolderAsync()
    {
        if (!_allowed() || !_folders.Supported) return;
        // The suggestion comes from _exec directly, not RunAsync, so a failure there shows no note
        // or beep.
        string suggested = LayerFolders.Suggested(await _exec(LayerFolders.SuggestScript("markup")));
        // The one yard's action-mode sizing (PANEL-PARITY ▸ Dialog Yardstick / SW ▸ Motion).
        string? typed = await Dialogs.AskTextAsync(Owner, "New Folder", LayerFolders.NewBody("markup"), suggested, "Add");
        string? name = MarkupLayers.Clean(typed);
        if (name is null) return;
        LayerResult? r = await RunAsync(LayerFolders.AddScript("markup", name));
        if (r is not null) Note(LayerFolders.NewNote(r.Name.Length > 0 ? r.Name : name));
        _refocus();
    }

    private async Task RenameFolderAsync(LayerFolder f)
    {
        if (!_allowed()) return;
        var to = MarkupLayers.Clean(await Dialogs.AskTextAsync(Owner, "Rename Folder", LayerFolders.RenameBody(f.Name), f.Name, "Rename"));
        if (to is null || to == f.Name) return;
        await RunAsync(LayerFolders.RenameScript(f.Id, to));
    }

    /// <summary>Delete a folder: its layers go to No Folder, no Remove ask, as the spec names it,
    /// with the fading confirmation it names.</summary>
    private async Task DeleteFolderAsync(LayerFolder f)
    {
        if (!_allowed()) return;
        LayerResult? r = await RunAsync(LayerFolders.RemoveScript(f.Id));
        if (r is not null) Note(LayerFolders.DeleteNote(f.Name));
        _refocus();
    }

    /// <summary>The flip cell: one script, the same pair the pins' cell fires (LayerFolders.SetCollapsedScript).</summary>
    private void ToggleCollapsed(string id)
    {
        // A folder the view does not track counts as open, so the first toggle collapses it. The
        // view slides before the script's answer arrives.
        bool now = !(_collapsed.TryGetValue(id, out bool c) && c);
        SetCollapsedView(id, now);
        _ = RunAsync(LayerFolders.SetCollapsedScript(id, now));
    }

    /// <summary>A row dropped: to ride along. The one predicate; folders drag too
    /// then folderMove's own cycle answer.</summary>
    private async Task DropAsync(FolderRow item, FolderDrop to)
    {
        // A layer dropped into the folder it is already in runs no script.
        bool noop = item.Type == "layer" && item.Folder == to.Folder; // the order drop inside the folder the layer's in
        if (noop) return;
        // the layer (the folder) the move answer names (revealMoveNotes)
        string name = item.IsFolder ? _folders.Folder(item.Key)?.Name ?? "" : item.Key;
        await MoveAsync(item, name, to);
    }

    private async Task MoveAsync(FolderRow item, string name, FolderDrop to)
    {
        if (!_allowed()) return;
        var r = await RunAsync(LayerFolders.MoveScript("markup", item, to));
        // No note follows a failed move or a folder move.
        if (r is null || item.IsFolder) return; // a cycle refused, or a folder moved (its children go along)
        // The note appears only when the layer actually changed folder.
        if (item.Folder != to.Folder)
        {
            string? text = LayerFolders.MoveNote(name, _folders.Folder(item.Folder)?.Name, _folders.Folder(to.Folder)?.Name);
            if (text is not null) Note(text);
        }
    }
}
