/*
 * Shows markup rows in a GTK column view whose layout (column order, widths, hidden flags, sort
 * and per-column filters) lives in a shared MarkupsTableState and is computed by MarkupsTable. The
 * list store holds only index strings into _rows, the filtered and sorted copy of the full row
 * set, so each cell bind looks its row up by position. Header clicks, column drags and resizes,
 * filter entries and header menu actions write a new layout into the state. The state's Changed
 * event then flows back through ApplyLayout and, when filters or sort changed, through Reapply.
 * The _applying flag marks these programmatic updates so the GTK signal handlers do not write them
 * back into the state, and an open comment edit defers SetRows until its popover closes.
 */
namespace Allelin;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// The markups table: a GtkColumnView with reorderable, resizable, sortable columns, a strip of per-column
/// filter entries above it, and a layout kept in <see cref="MarkupsTableState"/>.
/// </summary>
internal sealed class MarkupsTableView
{
    /// <summary>
    /// Static so the CSS provider is added once per process, and only once a default display
    /// exists.
    /// </summary>
    private static bool _cssInstalled;
    private readonly MarkupsTableState _state;
    private readonly Gtk.MultiSelection _selection;
    private readonly Gtk.ColumnView _view;
    private readonly UiTimer _filterTimer;
    private readonly Gtk.Box _root = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
    /// <summary>
    /// Each item is a StringObject holding the decimal index of a row in _rows, not the row itself,
    /// so a Splice of new indices is enough to redraw after filtering or sorting.
    /// </summary>
    private readonly Gio.ListStore _store = Gio.ListStore.New(Gtk.StringObject.GetGType());
    private readonly Gtk.ScrolledWindow _scroll = Gtk.ScrolledWindow.New();
    private readonly Gtk.ScrolledWindow _filterScroll = Gtk.ScrolledWindow.New();
    private readonly Gtk.Fixed _filterStrip = Gtk.Fixed.New();
    private readonly Dictionary<string, Gtk.Entry> _filters = new(StringComparer.Ordinal);
    private readonly Gtk.Label _empty = Gtk.Label.New("No markups match the column filters");
    private readonly Gio.SimpleActionGroup _actions = Gio.SimpleActionGroup.New();
    private readonly Dictionary<string, Gtk.ColumnViewColumn> _columns = new(StringComparer.Ordinal);
    /// <summary>
    /// Stroke and fill for each live swatch cell, keyed by the native handle of its DrawingArea.
    /// Bind writes an entry, the draw function reads it, and teardown removes it.
    /// </summary>
    private readonly Dictionary<nint, (string? Stroke, string? Fill)> _swatches = new();
    private IReadOnlyList<MarkupRow> _all = Array.Empty<MarkupRow>();
    private List<MarkupRow> _rows = new();
    private List<MarkupsTableColumn> _available = MarkupsTable.FixedColumns.ToList();
    /// <summary>
    /// The sort column and direction last pushed to the header indicators by ShowSort;
    /// OnHeaderSorted uses them to tell a click on the sorted column from a click on a new one.
    /// </summary>
    private string _sortShown = "";
    private string _dirShown = "asc";
    /// <summary>
    /// RowsKey of the layout that produced _rows; OnStateChanged compares against it to skip
    /// refiltering when only widths, order or visibility changed.
    /// </summary>
    private string _rowsKey = "";
    /// <summary>
    /// True while this class changes selection, columns or sort itself; the selection, sorter,
    /// items-changed, notify and entry handlers return early while it is set.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// Set while the comment popover is open; SetRows then stores its arguments in _pendingRows
    /// instead of replacing the rows under the edit, and only the latest call is kept.
    /// </summary>
    private bool _editing;
    private (IReadOnlyList<MarkupRow> Rows, IReadOnlyList<MarkupColumn> Columns)? _pendingRows;
    private Gtk.PopoverMenu? _menu;
    private UiTimer? _widthsTimerField;

    /// <summary>
    /// Asked on a left double-click with the row and column id; only a true result starts an inline
    /// edit, and a null delegate disables editing.
    /// </summary>
    public Func<MarkupRow, string, bool>? EditsInPlace;

    public event Action<IReadOnlyList<MarkupRow>>? RowsChosen;
    public event Action<MarkupRow>? RowActivated;
    public event Action<IReadOnlyList<MarkupRow>>? DeleteRequested;
    public event Action? RowsChanged;
    public event Action<IReadOnlyList<MarkupRow>, double, double>? RowMenuRequested;
    public event Action<IReadOnlyList<MarkupRow>, double, double>? StatusEditRequested;
    public event Action<MarkupRow, string>? CommentEdited;

    public Gtk.Widget Widget => _root;

    public int ShownCount => _rows.Count;

    public int TotalCount => _all.Count;

    public MarkupsTableView(MarkupsTableState state)
    {
        _state = state;
        InstallCss();
        _root.AddCssClass("rs-markups-table");
        _root.SetVexpand(true);
        _root.SetHexpand(true);

        _selection = Gtk.MultiSelection.New(_store);
        // Fires for user selection changes; programmatic selection inside Reapply and Select is
        // masked by _applying, and an empty selection raises nothing.
        _selection.OnSelectionChanged += (_, _) =>
        {
            if (_applying)
                return;
            IReadOnlyList<MarkupRow> chosen = SelectedRows;
            if (chosen.Count > 0)
                RowsChosen?.Invoke(chosen);
        };

        _view = Gtk.ColumnView.New(_selection);
        _view.AddCssClass("rs-table");
        _view.SetReorderable(true);
        _view.SetShowRowSeparators(false);
        _view.SetShowColumnSeparators(true);
        A11y.Label(_view, "Markups table", null);
        _view.OnActivate += (_, e) =>
        {
            // The bounds check guards against an activation position that no longer maps into
            // _rows.
            if ((int)e.Position < _rows.Count)
                RowActivated?.Invoke(_rows[(int)e.Position]);
        };

        Gtk.EventControllerKey key = Gtk.EventControllerKey.New();
        key.OnKeyPressed += (_, e) =>
        {
            // Only the Delete key is consumed, and only when rows are selected, so other keys and
            // Delete on an empty selection reach the rest of the widget.
            if (e.Keyval != Gdk.Constants.KEY_Delete)
                return false;
            IReadOnlyList<MarkupRow> chosen = SelectedRows;
            if (chosen.Count == 0)
                return false;
            DeleteRequested?.Invoke(chosen);
            return true;
        };
        _view.AddController(key);

        // The view's sorter only reports header clicks here; the store is not wrapped in a sort
        // model, so row order comes from MarkupsTable.Apply in Reapply.
        Gtk.Sorter? sorter = _view.GetSorter();
        if (sorter != null)
            sorter.OnChanged += (_, _) => OnHeaderSorted();
        // Column drags change the view's column model; OnColumnsMoved turns that into a stored
        // order.
        Gio.ListModelHelper.ItemsChangedSignal.Connect(_view.GetColumns(), (_, _) => OnColumnsMoved(), false, null);

        _scroll.SetPolicy(Gtk.PolicyType.Automatic, Gtk.PolicyType.Automatic);
        _scroll.SetChild(_view);
        _scroll.SetVexpand(true);
        // The filter strip has no scrollbar of its own, so it follows the table's horizontal
        // scroll to keep each entry above its column.
        _scroll.GetHadjustment().OnValueChanged += (adj, _) =>
            _filterScroll.GetHadjustment().SetValue(adj.GetValue());

        _filterScroll.SetPolicy(Gtk.PolicyType.External, Gtk.PolicyType.Never);
        _filterScroll.SetPropagateNaturalWidth(false);
        _filterScroll.SetChild(_filterStrip);
        _filterScroll.AddCssClass("rs-table-filters");
        A11y.Label(_filterScroll, "Column filters", null);

        // Debounces filter typing by 200 ms, then copies every entry whose text differs from the
        // stored filter into one new layout and sets it once, so a burst of keystrokes causes one
        // refilter.
        _filterTimer = new UiTimer(TimeSpan.FromMilliseconds(200), () =>
        {
            MarkupsTableLayout layout = _state.Layout;
            foreach ((string id, Gtk.Entry entry) in _filters)
            {
                if ((layout.Filters.GetValueOrDefault(id) ?? "") != entry.GetText())
                    layout = MarkupsTable.WithFilter(layout, id, entry.GetText());
            }
            _state.Set(layout);
        }, false);

        _empty.AddCssClass("rs-empty-title");
        _empty.SetHalign(Gtk.Align.Center);
        _empty.SetValign(Gtk.Align.Start);
        _empty.SetMarginTop(28);
        // The empty-state label sits over the table but must not take clicks from the rows beneath
        // it.
        _empty.SetCanTarget(false);
        _empty.SetVisible(false);

        Gtk.Overlay overlay = Gtk.Overlay.New();
        overlay.SetChild(_scroll);
        overlay.AddOverlay(_empty);
        overlay.SetVexpand(true);
        _root.Append(_filterScroll);
        _root.Append(overlay);

        BuildActions();
        _root.InsertActionGroup("table", _actions);
        _state.Changed += OnStateChanged;
        // Builds the columns and filter entries from the initial layout; rows appear only after
        // the first SetRows.
        ApplyLayout(true);
    }

    /// <summary>
    /// Unhooks from the shared state and stops both debounce timers, so no pending filter or width
    /// write reaches the state after the view is gone.
    /// </summary>
    public void Detach()
    {
        _state.Changed -= OnStateChanged;
        _filterTimer.Stop();
        _widthsTimerField?.Stop();
    }

    /// <summary>
    /// Serializes the layout with Columns and Order emptied, so two layouts share a key when they
    /// differ only in those parts and need no new filter or sort pass.
    /// </summary>
    private static string RowsKey(MarkupsTableLayout layout) =>
        MarkupsTable.Serialize(layout with
        {
            Columns = Array.Empty<MarkupsTableColumnState>(),
            Order = Array.Empty<string>()
        });

    private void OnStateChanged()
    {
        // Columns and widths are synced on every state change; the costlier row pass runs only
        // when the row-affecting part of the layout changed.
        ApplyLayout(false);
        if (RowsKey(_state.Layout) != _rowsKey)
            Reapply();
    }

    /// <summary>
    /// True when the window's focus widget is this widget or lies inside it, compared by native
    /// handle because wrapper objects may differ for the same widget.
    /// </summary>
    private static bool InFocus(Gtk.Widget widget)
    {
        Gtk.Widget? focus = widget.GetRoot()?.GetFocus();
        return focus != null
            && (focus.Handle.DangerousGetHandle() == widget.Handle.DangerousGetHandle() || focus.IsAncestor(widget));
    }

    public void SetRows(IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupColumn> listColumns)
    {
        // While the comment popover is open, replacing _rows would shift positions under the row
        // being edited, so the latest rows wait in _pendingRows.
        if (_editing)
        {
            _pendingRows = (rows, listColumns);
            return;
        }

        _all = rows;
        List<MarkupsTableColumn> available = MarkupsTable.Columns(listColumns);
        // Columns are compared as id plus title joined by a control character, so a rename or a
        // change in the set of list columns forces the columns to be rebuilt.
        bool changed = !available.Select(c => c.Id + "\u0001" + c.Title)
            .SequenceEqual(_available.Select(c => c.Id + "\u0001" + c.Title));
        _available = available;
        if (changed)
            ApplyLayout(true);
        Reapply();
    }

    private void Reapply()
    {
        // Selection is remembered by row Key before the store is rebuilt, then restored on
        // whichever positions those rows occupy after filtering and sorting; rows filtered out
        // lose their selection.
        HashSet<string> selectedKeys = new(SelectedRows.Select(r => r.Key), StringComparer.Ordinal);
        _rows = MarkupsTable.Apply(_all, _state.Layout, CultureInfo.CurrentCulture, _available);
        _rowsKey = RowsKey(_state.Layout);
        GObject.Object[] items = Enumerable.Range(0, _rows.Count)
            .Select(i => (GObject.Object)Gtk.StringObject.New(i.ToString(CultureInfo.InvariantCulture)))
            .ToArray();
        // The previous value is restored rather than cleared, so a nested call from ApplyLayout or
        // ShowSort keeps the outer guard.
        bool wasApplying = _applying;
        _applying = true;
        try
        {
            _selection.UnselectAll();
            // Replaces every item in one splice; with 3 rows the store becomes "0", "1", "2" and
            // each bound cell parses its index back into _rows.
            _store.Splice(0, _store.GetNItems(), items, (uint)items.Length);
            for (int i = 0; i < _rows.Count; i++)
            {
                if (selectedKeys.Contains(_rows[i].Key))
                    _selection.SelectItem((uint)i, false);
            }
        }
        finally
        {
            _applying = wasApplying;
        }

        // The no-match notice shows only when filters are active and hide every row of a non-empty
        // set; an empty source set shows nothing.
        _empty.SetVisible(_rows.Count == 0 && _all.Count > 0 && _state.Layout.HasFilters);
        ShowSort();
        RowsChanged?.Invoke();
    }

    public IReadOnlyList<MarkupRow> SelectedRows
    {
        get
        {
            List<MarkupRow> chosen = new();
            // Takes the smaller count because _rows and the store can briefly disagree in length
            // while Reapply is rebuilding.
            int count = Math.Min(_rows.Count, (int)_store.GetNItems());
            for (int i = 0; i < count; i++)
            {
                if (_selection.IsSelected((uint)i))
                    chosen.Add(_rows[i]);
            }
            return chosen;
        }
    }

    /// <summary>
    /// Replaces the selection with every shown row that pick accepts, without raising RowsChosen,
    /// and scrolls to the first match; with no match the selection ends up empty and nothing
    /// scrolls.
    /// </summary>
    public void Select(Func<MarkupRow, bool> pick)
    {
        int first = -1;
        bool wasApplying = _applying;
        _applying = true;
        try
        {
            _selection.UnselectAll();
            for (int i = 0; i < _rows.Count; i++)
            {
                if (pick(_rows[i]))
                {
                    _selection.SelectItem((uint)i, false);
                    if (first < 0)
                        first = i;
                }
            }
        }
        finally
        {
            _applying = wasApplying;
        }

        if (first >= 0)
            _view.ScrollTo((uint)first, null, Gtk.ListScrollFlags.None, null);
    }

    public bool HasFocus => InFocus(_view);

    public void GrabFocus() => _view.GrabFocus();

    /// <summary>
    /// Makes the view's columns, widths, visibility, order, header menus and filter entries match
    /// the stored layout. With force, or when the arranged ids differ from _columns, every column
    /// is discarded and rebuilt; otherwise existing columns are adjusted in place.
    /// </summary>
    private void ApplyLayout(bool force)
    {
        List<(MarkupsTableColumn Column, int Width, bool Hidden)> arranged = MarkupsTable.Arranged(_available, _state.Layout);
        bool wasApplying = _applying;
        _applying = true;
        try
        {
            // A rebuild is needed when the set of ids changed; a plain reorder or width change is
            // handled by the loop below without recreating cells.
            if (force || arranged.Count != _columns.Count || arranged.Any(a => !_columns.ContainsKey(a.Column.Id)))
            {
                foreach (Gtk.ColumnViewColumn column in _columns.Values)
                    _view.RemoveColumn(column);
                _columns.Clear();
                foreach ((MarkupsTableColumn column, _, _) in arranged)
                    _columns[column.Id] = MakeColumn(column);
                foreach ((MarkupsTableColumn column, _, _) in arranged)
                    _view.AppendColumn(_columns[column.Id]);
            }

            List<string> order = CurrentOrder();
            for (int i = 0; i < arranged.Count; i++)
            {
                (MarkupsTableColumn column, int width, bool hidden) = arranged[i];
                Gtk.ColumnViewColumn viewColumn = _columns[column.Id];
                if (viewColumn.GetFixedWidth() != width)
                    viewColumn.SetFixedWidth(width);
                // GetVisible equal to hidden means the two disagree, so visibility is flipped only
                // when it differs.
                if (viewColumn.GetVisible() == hidden)
                    viewColumn.SetVisible(!hidden);
                // Moves a column to position i only if another column sits there, then rereads the
                // order because the move shifts the columns after it.
                if (order.Count > i && order[i] != column.Id)
                {
                    _view.RemoveColumn(viewColumn);
                    _view.InsertColumn((uint)i, viewColumn);
                    order = CurrentOrder();
                }
                // The menu is rebuilt each pass so the check marks in its Columns submenu follow
                // the current hidden flags.
                viewColumn.SetHeaderMenu(HeaderMenu(column));
            }

            SyncFilters(arranged);
        }
        finally
        {
            _applying = wasApplying;
        }

        ShowSort();
        LayoutFilters();
    }

    /// <summary>
    /// Reads the view's column model and maps each column back to its id by native handle; columns
    /// not in _columns are skipped, so the list can be shorter than the model.
    /// </summary>
    private List<string> CurrentOrder()
    {
        Gio.ListModel model = _view.GetColumns();
        List<string> order = new();
        for (uint i = 0; i < model.GetNItems(); i++)
        {
            if (model.GetObject(i) is not Gtk.ColumnViewColumn column)
                continue;
            string? id = _columns.FirstOrDefault(kv =>
                kv.Value.Handle.DangerousGetHandle() == column.Handle.DangerousGetHandle()).Key;
            if (id != null)
                order.Add(id);
        }
        return order;
    }

    /// <summary>
    /// Creates one view column for a table column. The "colour" column gets a drawn swatch and
    /// every other column gets an ellipsized label; cells are created in setup, filled in bind, and
    /// swatch state is dropped in teardown.
    /// </summary>
    private Gtk.ColumnViewColumn MakeColumn(MarkupsTableColumn c)
    {
        string id = c.Id;
        bool swatch = id == "colour";
        bool right = MarkupsTable.RightAligned(c);
        Gtk.SignalListItemFactory factory = Gtk.SignalListItemFactory.New();
        factory.OnSetup += (_, e) =>
        {
            Gtk.ListItem item = (Gtk.ListItem)e.Object;
            if (swatch)
            {
                Gtk.DrawingArea area = Gtk.DrawingArea.New();
                area.SetContentWidth(14);
                area.SetContentHeight(14);
                area.SetHalign(Gtk.Align.Start);
                area.SetValign(Gtk.Align.Center);
                area.SetMarginStart(10);
                // The handle is captured once at setup because the draw function must find this
                // cell's colours in _swatches after any rebind.
                nint key = area.Handle.DangerousGetHandle();
                area.SetDrawFunc((_, cr, width, height) =>
                {
                    (string? stroke, string? fill) = _swatches.GetValueOrDefault(key);
                    DrawSwatch(cr, width, height, stroke, fill);
                });
                item.SetChild(area);
                CellClicks(area, item, id);
                return;
            }

            Gtk.Label label = Gtk.Label.New("");
            label.SetXalign(right ? 1 : 0);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.AddCssClass("rs-table-cell");
            if (id == "subject")
                label.AddCssClass("rs-table-subject");
            item.SetChild(label);
            CellClicks(label, item, id);
        };
        factory.OnBind += (_, e) =>
        {
            Gtk.ListItem item = (Gtk.ListItem)e.Object;
            // Parses the item's index string; anything unparsable or outside _rows leaves the cell
            // as it was.
            int index = item.GetItem() is Gtk.StringObject text
                && int.TryParse(text.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsed)
                    ? parsed
                    : -1;
            if (index < 0 || index >= _rows.Count)
                return;

            MarkupRow row = _rows[index];
            string value = MarkupsTable.CellText(row, id, CultureInfo.CurrentCulture, _available);
            if (item.GetChild() is Gtk.DrawingArea area)
            {
                _swatches[area.Handle.DangerousGetHandle()] = (row.Stroke, row.Fill);
                area.SetTooltipText(value.Length > 0 ? value : null);
                A11y.Label(area, MarkupsTableText.HeaderName(c.Title, _state.Layout, "") + " " + value, null);
                area.QueueDraw();
            }
            else if (item.GetChild() is Gtk.Label label)
            {
                label.SetLabel(value);
                // A tooltip is added only for values longer than 24 characters, as shorter ones
                // are assumed to fit; a 30-character value gets one, a 10-character value clears
                // it.
                label.SetTooltipText(value.Length > 24 ? value : null);
                // Cells are reused across rows, so the error class has to be removed as well as
                // added or an overdue style would carry over to the next row bound here.
                if (id == "rfiDue" && RfiRules.IsOverdue(row, RfiRules.Today))
                    label.AddCssClass("error");
                else
                    label.RemoveCssClass("error");
            }

            // The row's accessible label is set once, from the subject column's bind, and names
            // the row from all shown columns.
            if (id == "subject")
                item.SetAccessibleLabel(MarkupsTableText.RowName(row, ShownColumns(), CultureInfo.CurrentCulture));
        };
        factory.OnTeardown += (_, e) =>
        {
            if (((Gtk.ListItem)e.Object).GetChild() is Gtk.DrawingArea area)
                _swatches.Remove(area.Handle.DangerousGetHandle());
        };

        Gtk.ColumnViewColumn column = Gtk.ColumnViewColumn.New(c.Title, factory);
        column.SetResizable(true);
        // A sorter with no expression is set only so the header is clickable and shows an
        // indicator; OnHeaderSorted reads the clicked column and the real sort is done elsewhere.
        column.SetSorter(Gtk.StringSorter.New(null));
        column.OnNotify += (_, e) =>
        {
            // A fixed-width change not caused by ApplyLayout is a user resize: the filter strip is
            // relaid at once and the width is saved after a 150 ms pause.
            if (_applying || e.Pspec.GetName() != "fixed-width")
                return;
            LayoutFilters();
            WidthsTimer.Start();
        };
        return column;
    }

    private void CellClicks(Gtk.Widget cell, Gtk.ListItem item, string id)
    {
        Gtk.GestureClick click = Gtk.GestureClick.New();
        // Button 0 makes the gesture see every mouse button, and the handler picks between
        // right-click and left double-click itself.
        click.SetButton(0);
        click.OnPressed += (gesture, e) =>
        {
            // The position is read at press time because the list item is reused for different
            // rows as the view scrolls.
            uint position = item.GetPosition();
            if (position >= (uint)_rows.Count)
                return;

            MarkupRow row = _rows[(int)position];
            uint button = gesture.GetCurrentButton();
            if (button == 3)
            {
                gesture.SetState(Gtk.EventSequenceState.Claimed);
                // Right-clicking an unselected row makes it the only selection, while
                // right-clicking inside a selection keeps it, so the menu acts on what was
                // clicked.
                if (!_selection.IsSelected(position))
                    _selection.SelectItem(position, true);
                // Converts the press point into _root coordinates, which ShowMenu later uses as
                // its anchor.
                if (cell.TranslateCoordinates(_root, e.X, e.Y, out double x, out double y))
                {
                    IReadOnlyList<MarkupRow> chosen = SelectedRows;
                    if (chosen.Count > 0)
                        RowMenuRequested?.Invoke(chosen, x, y);
                }
            }
            else if (button == 1 && e.NPress == 2 && (EditsInPlace?.Invoke(row, id) ?? false))
            {
                gesture.SetState(Gtk.EventSequenceState.Claimed);
                if (id == "comments")
                {
                    BeginCommentEdit(row, cell);
                    return;
                }

                if (id == "status"
                    && cell.TranslateCoordinates(_root, 0, cell.GetHeight(), out double x, out double y)
                    && StatusEditRequested is { } handler)
                {
                    // A double-click on a selected row edits the whole selection; on an unselected
                    // row it edits just that row. The handler is anchored at the cell's
                    // bottom-left corner.
                    handler(_selection.IsSelected(position) ? SelectedRows : new MarkupRow[] { row }, x, y);
                }
            }
        };
        cell.AddController(click);
    }

    /// <summary>
    /// Reuses one popover menu parented to _root, swapping its model on later calls, and points it
    /// at a 1×1 rectangle at the given _root coordinates.
    /// </summary>
    public void ShowMenu(Gio.MenuModel model, double x, double y)
    {
        if (_menu == null)
        {
            _menu = Gtk.PopoverMenu.NewFromModel(model);
            _menu.SetParent(_root);
            _menu.SetHasArrow(false);
            _menu.SetHalign(Gtk.Align.Start);
        }
        else
        {
            _menu.SetMenuModel(model);
        }

        _menu.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        _menu.Popup();
    }

    /// <summary>
    /// Opens an inline entry below the comment cell. Enter commits and closes; Escape closes
    /// without committing; closing by any other way, such as clicking away, still commits.
    /// CommentEdited fires only when the text differs from the row's current comments.
    /// </summary>
    private void BeginCommentEdit(MarkupRow row, Gtk.Widget cell)
    {
        if (!cell.TranslateCoordinates(_root, 0, 0, out double x, out double y))
            return;

        Gtk.Entry entry = Gtk.Entry.New();
        entry.SetText(row.Comments);
        // The entry is at least 240 pixels wide and grows to the cell's width when the cell is
        // wider.
        entry.SetSizeRequest(Math.Max(240, cell.GetWidth()), -1);
        A11y.Label(entry, "Edit comments", null);
        Gtk.Popover popover = Gtk.Popover.New();
        popover.SetChild(entry);
        popover.SetParent(_root);
        popover.SetHasArrow(false);
        popover.SetPosition(Gtk.PositionType.Bottom);
        popover.SetPointingTo(new Gdk.Rectangle
        {
            X = (int)x,
            Y = (int)y,
            Width = Math.Max(1, cell.GetWidth()),
            Height = 1
        });
        bool cancelled = false;
        bool done = false;

        // Runs at most once; Enter calls it before closing and the closed handler calls it again,
        // and the done flag drops the second call.
        void Commit()
        {
            if (done)
                return;
            done = true;
            string text = entry.GetText();
            if (!cancelled && text != row.Comments)
                CommentEdited?.Invoke(row, text);
        }

        entry.OnActivate += (_, _) =>
        {
            Commit();
            popover.Popdown();
        };
        Gtk.EventControllerKey keys = Gtk.EventControllerKey.New();
        // Capture phase lets this handler see Escape before the entry or popover act on it, so the
        // cancelled flag is set before Closed fires.
        keys.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape)
                return false;
            cancelled = true;
            popover.Popdown();
            return true;
        };
        entry.AddController(keys);
        popover.OnClosed += (_, _) =>
        {
            Commit();
            // Cleanup waits for an idle pass so the popover is not unparented from inside its own
            // Closed signal; _editing stays true until then, and any rows that arrived meanwhile
            // are applied afterwards.
            GLib.Functions.IdleAdd(200, () =>
            {
                if (popover.GetParent() != null)
                    popover.Unparent();
                _editing = false;
                if (_pendingRows is { } pending)
                {
                    _pendingRows = null;
                    SetRows(pending.Rows, pending.Columns);
                }
                _view.GrabFocus();
                return false;
            });
        };
        _editing = true;
        popover.Popup();
        entry.GrabFocus();
    }

    /// <summary>
    /// Created on first resize; after 150 ms without further resizes it stores every column's
    /// positive fixed width in one layout update.
    /// </summary>
    private UiTimer WidthsTimer => _widthsTimerField ??= new UiTimer(TimeSpan.FromMilliseconds(150), () =>
    {
        MarkupsTableLayout layout = _state.Layout;
        foreach ((string id, Gtk.ColumnViewColumn column) in _columns)
        {
            if (column.GetFixedWidth() > 0)
                layout = MarkupsTable.WithWidth(layout, id, column.GetFixedWidth());
        }
        _state.Set(layout);
    }, false);

    /// <summary>
    /// Arranged columns whose hidden flag is false, in layout order.
    /// </summary>
    private IEnumerable<MarkupsTableColumn> ShownColumns() =>
        MarkupsTable.Arranged(_available, _state.Layout).Where(a => !a.Item3).Select(a => a.Item1);

    private void OnColumnsMoved()
    {
        if (_applying)
            return;
        List<string> order = CurrentOrder();
        // Skips partial column models whose count differs from _columns, so only a complete order
        // is stored.
        if (order.Count != _columns.Count)
            return;
        _state.Set(MarkupsTable.WithOrder(_state.Layout, order));
        LayoutFilters();
    }

    /// <summary>
    /// Pushes the layout's sort column and direction to the header indicators under _applying, so
    /// the sorter's change signal does not come back as a new user sort; an unknown or empty sort
    /// id clears the indicator.
    /// </summary>
    private void ShowSort()
    {
        MarkupsTableLayout layout = _state.Layout;
        bool wasApplying = _applying;
        _applying = true;
        try
        {
            if (layout.Sorted && _columns.TryGetValue(layout.SortId, out Gtk.ColumnViewColumn? column))
                _view.SortByColumn(column, layout.Descending ? Gtk.SortType.Descending : Gtk.SortType.Ascending);
            else
                _view.SortByColumn(null, Gtk.SortType.Ascending);
            _sortShown = layout.Sorted ? layout.SortId : "";
            _dirShown = layout.SortDir;
        }
        finally
        {
            _applying = wasApplying;
        }
    }

    /// <summary>
    /// Turns a header click into a layout sort. No primary column means unsorted; a click on the
    /// column already shown as sorted steps from the shown direction with NextSort; any other
    /// column starts ascending. ShowSort then resets the headers to the stored layout, overriding
    /// GTK's own toggle.
    /// </summary>
    private void OnHeaderSorted()
    {
        if (_applying || _view.GetSorter() is not Gtk.ColumnViewSorter sorter)
            return;

        Gtk.ColumnViewColumn? column = sorter.GetPrimarySortColumn();
        string id = column != null
            ? _columns.FirstOrDefault(kv =>
                kv.Value.Handle.DangerousGetHandle() == column.Handle.DangerousGetHandle()).Key ?? ""
            : "";
        MarkupsTableLayout layout;
        if (id.Length == 0)
            layout = _state.Layout with { SortId = "" };
        else if (id == _sortShown)
            layout = MarkupsTable.NextSort(_state.Layout with { SortId = _sortShown, SortDir = _dirShown }, id);
        else
            layout = _state.Layout with { SortId = id, SortDir = "asc" };
        _state.Set(layout);
        ShowSort();
    }

    /// <summary>
    /// Keeps one filter entry per arranged column. New entries are placed at the strip origin and
    /// positioned later by LayoutFilters, hidden columns hide their entry, and entries for columns
    /// no longer arranged are removed.
    /// </summary>
    private void SyncFilters(List<(MarkupsTableColumn Column, int Width, bool Hidden)> arranged)
    {
        foreach ((MarkupsTableColumn column, _, bool hidden) in arranged)
        {
            if (!_filters.TryGetValue(column.Id, out Gtk.Entry? entry))
            {
                entry = Gtk.Entry.New();
                entry.SetPlaceholderText(MarkupsTableText.FilterPlaceholder(column.Title));
                entry.AddCssClass("rs-table-filter");
                A11y.Label(entry, MarkupsTableText.FilterName(column.Title), null);
                entry.OnChanged += (_, _) =>
                {
                    // Text set from the layout runs under _applying and does not restart the
                    // timer; only typing does.
                    if (!_applying)
                        _filterTimer.Start();
                };
                _filters[column.Id] = entry;
                _filterStrip.Put(entry, 0, 0);
            }

            entry.SetVisible(!hidden);
            string filter = _state.Layout.Filters.GetValueOrDefault(column.Id) ?? "";
            // A focused entry keeps the user's text, so a state change arriving mid-typing does
            // not overwrite what is being entered.
            if (entry.GetText() != filter && !InFocus(entry))
                entry.SetText(filter);
        }

        foreach (string id in _filters.Keys.Where(id => arranged.All(a => a.Column.Id != id)).ToList())
        {
            _filterStrip.Remove(_filters[id]);
            _filters.Remove(id);
        }
    }

    /// <summary>
    /// Places each visible column's entry under it, in the view's current order. Each column counts
    /// as at least 30 pixels and its entry is inset 4 pixels per side: widths 120 and 80 put
    /// entries at x=4 width 112 and x=124 width 72, with a 200-pixel strip.
    /// </summary>
    private void LayoutFilters()
    {
        const int inset = 4;
        double x = 0;
        foreach (string id in CurrentOrder())
        {
            Gtk.ColumnViewColumn column = _columns[id];
            // Hidden columns take no space, so the entries after them move left to stay under
            // their columns.
            if (!_filters.TryGetValue(id, out Gtk.Entry? entry) || !column.GetVisible())
                continue;
            int width = Math.Max(30, column.GetFixedWidth());
            entry.SetSizeRequest(Math.Max(16, width - 2 * inset), 22);
            _filterStrip.Move(entry, x + inset, 2);
            x += width;
        }
        _filterStrip.SetSizeRequest((int)x, 28);
    }

    private void FocusFilter(string id)
    {
        if (_filters.TryGetValue(id, out Gtk.Entry? entry))
            entry.GrabFocus();
    }

    /// <summary>
    /// Registers string-parameter actions under the "table" group; each header menu item passes its
    /// column id as the target, and an activation without a string parameter does nothing.
    /// </summary>
    private void BuildActions()
    {
        void Add(string name, Action<string> run)
        {
            Gio.SimpleAction action = Gio.SimpleAction.New(name, GLib.VariantType.New("s"));
            action.OnActivate += (_, e) =>
            {
                string? id = e.Parameter?.GetString(out var _);
                if (id != null)
                    run(id);
            };
            _actions.AddAction(action);
        }

        Add("sort-asc", id => _state.Set(_state.Layout with { SortId = id, SortDir = "asc" }));
        Add("sort-desc", id => _state.Set(_state.Layout with { SortId = id, SortDir = "desc" }));
        Add("sort-none", _ => _state.Set(_state.Layout with { SortId = "" }));
        Add("filter", FocusFilter);
        Add("hide", id => _state.Set(MarkupsTable.WithHidden(_state.Layout, _available, id, true)));
        Add("toggle", id =>
        {
            // The current hidden flag is read from the arranged list; an id not found there yields
            // the default tuple, so it counts as visible and is hidden.
            bool hidden = MarkupsTable.Arranged(_available, _state.Layout).FirstOrDefault(a => a.Item1.Id == id).Item3;
            _state.Set(MarkupsTable.WithHidden(_state.Layout, _available, id, !hidden));
        });
        Add("clear-filters", _ => _state.Set(MarkupsTable.ClearedFilters(_state.Layout)));
        Add("reset", _ => _state.Set(MarkupsTable.ResetColumns(_state.Layout)));
    }

    private static Gio.MenuItem Item(string label, string action, string id)
    {
        Gio.MenuItem item = Gio.MenuItem.New(label, null);
        item.SetActionAndTargetValue("table." + action, GLib.Variant.NewString(id));
        return item;
    }

    /// <summary>
    /// Builds one column's header menu in three sections: sorting, column tools with a Columns
    /// submenu that toggles each arranged column, and reset items. The submenu shows a check mark
    /// before visible columns.
    /// </summary>
    private Gio.Menu HeaderMenu(MarkupsTableColumn c)
    {
        Gio.Menu menu = Gio.Menu.New();
        Gio.Menu sorting = Gio.Menu.New();
        sorting.AppendItem(Item("Sort Ascending", "sort-asc", c.Id));
        sorting.AppendItem(Item("Sort Descending", "sort-desc", c.Id));
        sorting.AppendItem(Item("Not Sorted", "sort-none", c.Id));
        menu.AppendSection(null, sorting);

        Gio.Menu column = Gio.Menu.New();
        column.AppendItem(Item("Filter…", "filter", c.Id));
        column.AppendItem(Item("Hide Column", "hide", c.Id));
        Gio.Menu columns = Gio.Menu.New();
        foreach ((MarkupsTableColumn other, _, bool hidden) in MarkupsTable.Arranged(_available, _state.Layout))
            columns.AppendItem(Item((hidden ? "" : "✓ ") + other.Title.Replace("_", "__"), "toggle", other.Id));
        column.AppendSubmenu("Columns", columns);
        menu.AppendSection(null, column);

        Gio.Menu reset = Gio.Menu.New();
        reset.AppendItem(Item("Clear All Filters", "clear-filters", c.Id));
        reset.AppendItem(Item("Reset Columns", "reset", c.Id));
        menu.AppendSection(null, reset);
        return menu;
    }

    /// <summary>
    /// Traces a rounded rectangle inset 0.75 pixels so the 1.5-pixel stroke stays inside the area,
    /// fills it at 60% opacity when the fill colour parses, then strokes the outline.
    /// </summary>
    private static void DrawSwatch(Cairo.Context cr, int width, int height, string? stroke, string? fill)
    {
        double x = 0.75;
        double y = 0.75;
        double w = width - 1.5;
        double h = height - 1.5;
        double radius = 3.25;
        cr.NewPath();
        cr.Arc(x + w - radius, y + radius, radius, -Math.PI / 2, 0);
        cr.Arc(x + w - radius, y + h - radius, radius, 0, Math.PI / 2);
        cr.Arc(x + radius, y + h - radius, radius, Math.PI / 2, Math.PI);
        cr.Arc(x + radius, y + radius, radius, Math.PI, 3 * Math.PI / 2);
        cr.ClosePath();

        if (fill != null && Theme.Rgb(fill) is { } fillRgb)
        {
            cr.SetSourceRgba(fillRgb.Item1 / 255d, fillRgb.Item2 / 255d, fillRgb.Item3 / 255d, 0.6);
            cr.FillPreserve();
        }

        (byte r, byte g, byte b) = Theme.Rgb(stroke ?? Theme.For(Chrome.IsDark).BorderStrong) ?? ((byte)128, (byte)128, (byte)128);
        cr.SetSourceRgb(r / 255d, g / 255d, b / 255d);
        cr.LineWidth = 1.5;
        cr.Stroke();
    }

    /// <summary>
    /// Loads the table's stylesheet for the default display. With no display yet, nothing is
    /// recorded and the next construction tries again.
    /// </summary>
    private static void InstallCss()
    {
        if (_cssInstalled)
            return;
        Gdk.Display? display = Gdk.Display.GetDefault();
        if (display == null)
            return;

        _cssInstalled = true;
        Gtk.CssProvider provider = Gtk.CssProvider.New();
        provider.LoadFromString("""
            .rs-markups-table { background-color: @rs_canvas; }
            .rs-markups-table columnview.rs-table { background-color: @rs_surface; font-size: 11px; }
            .rs-markups-table columnview.rs-table > header > button { background: @rs_canvas; color: @rs_text_muted; font-size: 11px;
                font-weight: 500; min-height: 24px; padding: 0 6px 0 10px; border-bottom: none;
                box-shadow: inset 0 -1px @rs_border_subtle; }
            .rs-markups-table columnview.rs-table > header > button > box,
            .rs-markups-table columnview.rs-table > header > button > box > label { font-size: 11px; font-weight: 500;
                color: @rs_text_muted; opacity: 1; }
            .rs-markups-table columnview.rs-table > listview > row { min-height: 24px; padding-top: 0; padding-bottom: 0; }
            .rs-markups-table columnview.rs-table > listview > row:selected { background-color: @rs_accent_tint; color: @rs_text; }
            .rs-markups-table columnview.rs-table > listview > row:selected .rs-table-cell { color: @rs_text; }
            .rs-markups-table columnview.rs-table > listview > row > cell { padding: 0; }
            .rs-markups-table .rs-table-cell { padding: 0 10px 0 10px; font-feature-settings: "tnum"; }
            .rs-markups-table .rs-table-cell.rs-table-subject { font-weight: 500; }
            .rs-markups-table .rs-table-filters { background-color: @rs_canvas; border-bottom: 1px solid @rs_border_subtle; }
            .rs-markups-table entry.rs-table-filter { min-height: 20px; padding: 0 5px; margin: 0; font-size: 11px;
                background-color: @rs_surface; background-image: none; border: 1px solid @rs_border_strong; border-radius: 4px;
                box-shadow: none; outline: none; }
            .rs-markups-table entry.rs-table-filter:focus-within { border-color: @rs_accent; outline: none; box-shadow: none; }
            .rs-markups-table entry.rs-table-filter > text { min-height: 0; padding: 0; margin: 0; }
            .rs-table-dock-bar { min-height: 24px; padding: 0 8px 0 0; background-color: @rs_canvas; border-top: 1px solid @rs_border; }
            .rs-table-dock-bar .rs-caption { margin: 0 4px 0 10px; }
            .rs-table-dock-bar menubutton > button { min-height: 22px; min-width: 22px; padding: 0 6px; margin: 0; font-size: 11px;
                font-weight: 500; border-radius: 6px; }
            .rs-table-dock-bar menubutton.rs-pulldown > button { min-width: 34px; min-height: 22px; padding: 0; margin: 0;
                background: none; box-shadow: none; border: none; }
            .rs-table-dock-bar menubutton.rs-pulldown > button:hover { background-color: alpha(@rs_border, 0.75); }
            .rs-table-dock-bar menubutton.rs-pulldown > button:active,
            .rs-table-dock-bar menubutton.rs-pulldown > button:checked { background-color: @rs_border; }
            .rs-table-dock-bar button.rs-pin { min-width: 22px; min-height: 22px; padding: 0; margin: 0; }
            .rs-list-head.rs-panel-head .rs-list-filter { min-height: 22px; padding-top: 0; padding-bottom: 0; font-size: 11px; }
            .rs-list-head.rs-panel-head .rs-list-filter > text { min-height: 0; font-size: 11px; }
            .rs-list-head.rs-panel-head menubutton:not(.rs-pulldown) > button { min-height: 22px; padding: 0 6px; margin: 0;
                font-size: 11px; font-weight: 500; }
            """);
        Gtk.StyleContext.AddProviderForDisplay(display, provider, 600);
    }
}
