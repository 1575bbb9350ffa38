using Adw;
using Gdk;
using Gio;
using GLib;
using Gtk;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The Markups List: the right panel's table of markups, with its head, filter,
/// menu, rows and totals.
/// </summary>
sealed partial class MainWindow
{
    private const uint KeyDelete = (uint)Gdk.Constants.KEY_Delete;
    private Box _listHead;
    private Box? _listHeadSlot;
    private Label _listCaption;
    private MenuButton _listMenu;
    private MultiSelection _listSelection;
    private ListView _listView;
    private int _listWidth;
    // The Markups List panel's widgets and actions, and what its menu was last built for.
    private SimpleActionGroup _listActions;
    private SimpleAction _sortAction, _groupHeadersAction;
    private MenuButton _listFilterButton;
    private MenuButton? _listViewsButton;
    private PullDownGlyph _listFilterGlyph;
    private Box _listEmpty;
    private ScrolledWindow _listScroll;
    private DrawingArea _listSizer;
    private int _listViewportHeight;
    private bool _listShowSheet, _listFitQueued, _pullDownsQueued;
    private bool? _listMenuPro, _listMenuDetached;
    private (bool menu, ListScope scope)? _listMenuScope;
    private DateTimeOffset? _listMenuSince;

    /// <summary>
    /// The Markups List: a one-line head (caption, filter and view pull-downs, the
    /// actions menu, pop-out), the row filter, the single-column markup list with its
    /// empty state, then the totals line.
    /// </summary>
    void BuildMarkupsList()
    {
        _markupsPanel.AddCssClass("rs-markups");
        // A minimum height of 120px keeps the panel from collapsing.
        _markupsPanel.SetSizeRequest(-1, 120);
        // A one-line head; TOOLS takes the pull-downs below it when the panel is
        // too narrow.
        var listHead = Box.New(Orientation.Horizontal, 6);
        listHead.AddCssClass("rs-list-head");
        var headCaption = Chrome.Caption("Markups");
        headCaption.SetHexpand(true);
        headCaption.SetEllipsize(Pango.EllipsizeMode.End);
        _listCaption = headCaption;
        _listHead = listHead;
        listHead.Append(headCaption);
        AddListFilterButton(listHead);
        AddListViewsButton(listHead);
        _listMenu = MenuButton.New();
        _listMenu.SetTooltipText("Sort, group, custom columns, export");
        var listGlyph = new PullDownGlyph(PullDownGlyph.Kind.More);
        PullDownGlyph.Apply(_listMenu, listGlyph);
        listGlyph.Area.SetContentHeight(FormStyle.Pane.ButtonHeight);
        _listFilterGlyph.Area.SetContentHeight(FormStyle.Pane.ButtonHeight);
        A11y.Label(_listMenu, "Markups List actions");
        listHead.Append(_listMenu);
        AddListPopOut(listHead);
        _markupsPanel.Append(listHead);
        // The lambda picks the end widget at call time. It follows the menu out to the tools row,
        // where the pop-out takes its place.
        CapLine.Caption(_listCaption, listHead, () =>
            !SameWidget(_listMenu!.GetParent(), _listHead) ? _listPopOut : _listMenu,
            _listFilter, _listMenu);
        // Pop-outs come and go: re-place the pull-downs on map and unmap.
        _listPinSlot.OnMap += (_, _) => { QueuePlaceListPullDowns(); };
        _listPinSlot.OnUnmap += (_, _) => { QueuePlaceListPullDowns(); };
        var listActions = SimpleActionGroup.New();
        _sortAction = SimpleAction.NewStateful("sort",
            VariantType.New("s"), Variant.NewString(_list.Sort));
        _sortAction.OnActivate += (_, e) =>
        {
            if (e.Parameter?.GetString(out var _) is { } id) SetListSort(id);
        };
        listActions.AddAction(_sortAction);
        _groupHeadersAction = SimpleAction.NewStateful("group-headers", null,
            Variant.NewBoolean(_list.ShowGroups));
        _groupHeadersAction.OnActivate += (_, _) => ToggleGroupHeaders();
        listActions.AddAction(_groupHeadersAction);
        AddHistoryListActions(listActions);
        AddScopeAction(listActions);
        AddListViewActions(listActions);
        _markupsPanel.InsertActionGroup("list", listActions);
        _listActions = listActions;
        BuildListMenu();

        _listFilter.SetPlaceholderText("Filter markups");
        _listFilter.AddCssClass("rs-list-filter");
        _listFilter.SetValign(Align.Center);
        _listFilter.OnSearchChanged += (_, _) => RefreshMarkupsList();
        _listFilter.SetHexpand(true);
        _listTools.AddCssClass("rs-list-head");
        _listTools.AddCssClass("rs-list-tools");
        _listTools.SetMarginStart(8);
        _listTools.SetMarginEnd(2);
        _listTools.SetMarginBottom(5);
        _listTools.Append(_listFilter);
        _markupsPanel.Append(_listTools);

        // A zero-height strip across the panel that reports its width.
        var sizer = DrawingArea.New();
        // Zero height: it only reports the panel's width to place the filter and pull-downs.
        sizer.SetContentHeight(0);
        sizer.SetHexpand(true);
        sizer.SetCanTarget(false);
        A11y.Role(sizer, AccessibleRole.Presentation);
        sizer.OnResize += (_, e) =>
        {
            _listWidth = e.Width;
            QueuePlaceListFilter();
            QueuePlaceListPullDowns();
        };
        _markupsPanel.Prepend(sizer);
        _listSizer = sizer;

        _listSelection = MultiSelection.New(_markupStore);
        _listSelection.OnSelectionChanged += (_, _) =>
        {
            // Skipped while _listSyncing is set, so a selection pushed into the list does not
            // report back as a user change.
            if (!_listSyncing) OnListSelectionChanged();
        };
        var factory = SignalListItemFactory.New();
        factory.OnSetup += (_, e) => SetupListRow((ListItem)e.Object);
        factory.OnBind += (_, e) => BindListRow((ListItem)e.Object);
        factory.OnTeardown += (_, e) =>
        {
            // Drops the row's entry from _listRows, keyed by the same native child handle that
            // SetupListRow stored. BindListRow finds nothing for a torn-down row.
            if (((ListItem)e.Object).GetChild() is { } child) _listRows.Remove(child.Handle.DangerousGetHandle());
        };
        _listView = ListView.New(_listSelection, factory);
        _listView.AddCssClass("rs-markup-list");
        _listView.OnActivate += (view, e) =>
        {
            if (RowAt((int)e.Position) is { } row)
            {
                if (IsRfiRow(row)) ShowRfiDetailsAsync(row.Id);
                else EditMarkupAsync(row);
            }
        };
        // Selected markups can be deleted from the list as from the document: the
        // same deleteSelection() the Delete key's JS handler runs, gated on an open
        // file and on the selection being file markups alone (the same rule as the
        // view's own Delete).
        var listKeys = EventControllerKey.New();
        listKeys.OnKeyPressed += (_, e) =>
        {
            // Returning false lets other keys, and Delete with no file loaded, go on to other
            // handlers.
            if (e.Keyval != KeyDelete || !_loaded) return false;
            if (SelectedListIds().Count == 0 || !SelectionIsOpenFileOnly()) return false;
            if (Allowed(Command.Delete)) Call("deleteSelection()");
            // Delete is consumed once the selection qualifies, even when Allowed refuses it.
            return true;
        };
        _listView.AddController(listKeys);
        var scroller = ScrolledWindow.New();
        // No horizontal scrolling: row labels ellipsize instead.
        scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroller.SetChild(_listView);
        scroller.SetVexpand(true);
        scroller.AddCssClass("rs-markup-scroll");
        _listScroll = scroller;
        var empty = Box.New(Orientation.Vertical, 3);
        _listEmptyTitle.AddCssClass("rs-empty-title");
        _listEmptyNote.AddCssClass("rs-empty-note");
        foreach (var label in new[] { _listEmptyTitle, _listEmptyNote })
        {
            label.SetJustify(Justification.Center);
            label.SetWrap(true);
            label.SetMaxWidthChars(30);
            empty.Append(label);
        }
        _listEmptyAction.AddCssClass("flat");
        _listEmptyAction.AddCssClass("rs-empty-action");
        _listEmptyAction.SetHalign(Align.Center);
        _listEmptyAction.SetVisible(false);
        _listEmptyAction.OnClicked += (_, _) => ActivateToolAsync("rect", false);
        empty.Append(_listEmptyAction);
        empty.SetHalign(Align.Center);
        empty.SetValign(Align.Start);
        empty.SetMarginTop(28);
        empty.SetMarginStart(12);
        empty.SetMarginEnd(12);
        _listEmptyTitle.SetCanTarget(false);
        _listEmptyNote.SetCanTarget(false);
        empty.SetVisible(false);
        _listEmpty = empty;
        var listOverlay = Overlay.New();
        listOverlay.SetChild(scroller);
        // The fitting drawing area is a guest of the overlay, measured beside the
        // scroller so it cannot push the panel's width.
        var rowFit = DrawingArea.New();
        rowFit.SetHalign(Align.Start);
        rowFit.SetValign(Align.Fill);
        rowFit.SetCanTarget(false);
        A11y.Role(rowFit, AccessibleRole.Presentation);
        rowFit.OnResize += (_, e) =>
        {
            // rowFit fills the overlay, so its height does not follow the scroller's margin and
            // cannot loop back here. Equal heights are dropped so one size refits only once.
            if (e.Height == _listViewportHeight) return;
            _listViewportHeight = e.Height;
            QueueFitListRows();
        };
        listOverlay.AddOverlay(rowFit);
        listOverlay.AddOverlay(empty);
        // The empty state counts toward the overlay's size so its text is not clipped. rowFit is
        // not measured.
        listOverlay.SetMeasureOverlay(empty, true);
        listOverlay.SetVexpand(true);
        _markupsPanel.Append(listOverlay);
        _listTotals.AddCssClass("rs-dim");
        _listTotals.AddCssClass("rs-list-totals");
        _listTotals.SetXalign(0);
        _listTotals.SetWrap(true);
        _listTotals.SetWrapMode(Pango.WrapMode.WordChar);
        _listTotals.SetNaturalWrapMode(Gtk.NaturalWrapMode.Word);
        _listTotals.SetTooltipText("Totals of the measurements listed: filter the list to total a subject or a sheet");
        _listTotals.SetVisible(false);
        _markupsPanel.Append(_listTotals);
    }

    void SetListCaption(string text)
    {
        _listCaptionText = text;
        _listCaption.SetLabel(
            (_listHeadSlot != null ? MarkupsTableText.PanelCaption(text) : text).ToUpperInvariant());
        QueuePlaceListPullDowns();
    }

    void QueuePlaceListPullDowns()
    {
        if (_pullDownsQueued || _closed) return;
        _pullDownsQueued = true;
        // Priority 100 is GLib's high idle priority. The flag merges any number of requests into
        // one pass. Returning false runs the callback once. _closed is checked again because the
        // window can close before the idle runs.
        GLib.Functions.IdleAdd(100, () =>
        {
            _pullDownsQueued = false;
            if (!_closed) PlaceListPullDowns();
            return false;
        });
    }

    void PlaceListPullDowns()
    {
        if (_listMenu == null || _listFilterButton == null) return;
        var underCaption = SameWidget(_listFilter.GetParent(), _listHead);
        // Folds only when the filter is in the tools row, the head is not lent to a slot, and a
        // width has been reported. Before the first resize (_listWidth 0) nothing folds.
        var fold = !underCaption
            && _listHeadSlot == null
            && _listWidth > 0
            && ListHeadNeeds() > _listWidth;
        // The menu's parent stands for all three pull-downs, which always move together.
        var folded = SameWidget(_listMenu.GetParent(), _listTools);
        if (fold != folded)
        {
            // All three leave their current parent first, so none is appended while still
            // parented.
            foreach (var widget in ListPullDowns()) (widget.GetParent() as Box)?.Remove(widget);
            if (fold)
            {
                foreach (var widget in ListPullDowns()) _listTools.Append(widget);
            }
            else
            {
                // Un-folding re-inserts them in order, after the caption or, when the filter is in
                // the head, after the filter. Each one then anchors the next.
                Widget? after = !underCaption ? _listCaption : _listFilter;
                foreach (var widget in ListPullDowns())
                {
                    _listHead.InsertChildAfter(widget, after);
                    after = widget;
                }
            }
        }
        // The tools row shows whenever the filter is not beside the caption.
        _listTools.SetVisible(!underCaption);
    }

    System.Collections.Generic.IEnumerable<Widget> ListPullDowns() =>
        new Widget?[] { _listFilterButton, _listViewsButton, _listMenu }.OfType<Widget>();

    /// <summary>
    /// What the un-folded head asks for: the head's own natural width, the folded
    /// pull-downs when they sit in the tools row, and the caption's pending growth.
    /// </summary>
    int ListHeadNeeds()
    {
        _listHead.Measure(Orientation.Horizontal, -1, out _, out var needed, out _, out _);
        // While folded, the head's own measure lacks the pull-downs, so their widths and the
        // head's spacing are added back. The unfold test then asks for the full un-folded width.
        // Hidden pull-downs add nothing.
        if (SameWidget(_listMenu!.GetParent(), _listTools))
        {
            foreach (var widget in ListPullDowns())
            {
                if (!widget.GetVisible()) continue;
                widget.Measure(Orientation.Horizontal, -1, out _, out var width, out _, out _);
                needed += width + _listHead.GetSpacing();
            }
        }

        return needed + CaptionProbeExtra();
    }

    /// <summary>
    /// How much wider the caption's pending label measures than its current one, for
    /// the document scope outside Since Your Last Close; zero when it is no longer.
    /// </summary>
    int CaptionProbeExtra()
    {
        if (_listScope != ListScope.File) return 0;
        if (ChangedSince.HasValue) return 0;
        var total = ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters);
        // Measures the caption as if one more markup were counted, so the head folds before a
        // longer count would overflow it, not after. Only a longer probe counts. If it is 2
        // characters longer and 14px wider, the extra is 14 + ceil(2.4) = 17.
        var probed = MarkupList.Caption(total, total + 1, Culture).ToUpperInvariant();
        var current = _listCaption.GetLabel();
        if (probed.Length <= current.Length) return 0;
        _listCaption.CreatePangoLayout(probed).GetPixelSize(out var probedWidth, out _);
        _listCaption.CreatePangoLayout(current).GetPixelSize(out var currentWidth, out _);
        // ~1.2px per character at this size.
        return Math.Max(0, probedWidth - currentWidth) + (int)Math.Ceiling(1.2 * (probed.Length - current.Length));
    }

    /// <summary>
    /// Fits the list rows on an idle pass once the viewport's height has changed.
    /// </summary>
    void QueueFitListRows()
    {
        if (_listFitQueued || _closed) return;
        _listFitQueued = true;
        // Same single idle pass as the pull-downs. Several height changes before it runs fit only
        // once.
        GLib.Functions.IdleAdd(100, () =>
        {
            _listFitQueued = false;
            if (!_closed) FitListRows();
            return false;
        });
    }

    /// <summary>
    /// The markup list's bottom rides into the last full row, freeing a full
    /// row's height when a sliver would only hang below the cut.
    /// </summary>
    void FitListRows()
    {
        if (_listScroll == null || _listViewportHeight <= 0) return;
        var row = (int)RightColumnRules.ListRowHeight(AppSettings.RowPitch);
        var viewport = _listViewportHeight;
        // The scroller keeps a whole number of rows and gives the rest to its bottom margin, never
        // less than 4px. With rows of 30 and a viewport of 200: (200 - 4) / 30 = 6 rows, 6 * 30 =
        // 180, so the margin is 20. The margin stays between 4 and row + 3. Below two rows plus
        // 4px it stays at a flat 4, with no fitting.
        var margin = viewport >= 2 * row + 4
            ? viewport - (viewport - 4) / row * row
            : 4;
        // Set only on a change, so an unchanged margin queues no new layout.
        if (_listScroll.GetMarginBottom() != margin) _listScroll.SetMarginBottom(margin);
    }

    /// <summary>
    /// Home-row arrangement (<see cref="Behaviors.PanelHome"/>): the list head takes its
    /// slot in MARKUPS, under the tabs, with the same chrome height.
    /// </summary>
    void LendListHead(Box slot)
    {
        // Lending to the slot that already holds the head does nothing.
        if (_listHeadSlot != null && SameWidget(_listHead.GetParent(), slot)) return;
        (_listHead.GetParent() as Box)?.Remove(_listHead);
        // The head lives outside _markupsPanel while lent, so its pull-downs
        // reach the actions from here.
        _listHead.InsertActionGroup("list", _listActions);
        _listHead.InsertActionGroup("lf", _filterActions);
        _listHead.InsertActionGroup("win", _actionGroup);
        _listHead.AddCssClass("rs-panel-head");
        _listHead.SetHexpand(true);
        slot.Append(_listHead);
        // Set before SetListCaption, which reads _listHeadSlot to choose the panel caption.
        _listHeadSlot = slot;
        SetListCaption(_listCaptionText);
        PlaceListFilter();
    }

    /// <summary>
    /// The list head, back in the markups panel.
    /// </summary>
    void TakeListHeadBack()
    {
        var slot = _listHeadSlot;
        if (slot == null) return;
        // Cleared before SetListCaption so the caption goes back to its plain text.
        _listHeadSlot = null;
        if (SameWidget(_listHead.GetParent(), slot)) slot.Remove(_listHead);
        _listHead.RemoveCssClass("rs-panel-head");
        // The sizer was prepended, so the head returns to the top, just below the zero-height
        // strip.
        _markupsPanel.InsertChildAfter(_listHead, _listSizer!);
        SetListCaption(_listCaptionText);
        PlaceListFilter();
    }

    /// <summary>
    /// The Markups List's emptiness text (see <see cref="MarkupList.EmptyState"/>), with
    /// the draw-a-rectangle action when there are no markups at all.
    /// </summary>
    void UpdateListEmptyState()
    {
        if (_listEmpty == null) return;
        var totalMarkups = ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters);
        var state = MarkupList.EmptyState(
            _list.Items.Count, totalMarkups,
            _listScope == ListScope.Set,
            _model.Loading.HasValue || _setLoading.HasValue);
        _listEmpty.SetVisible(state.HasValue);
        if (state is not { } shown) return;

        _listEmptyTitle.SetLabel(shown.Item1);
        _listEmptyNote.SetLabel(shown.Item2);
        // The draw-a-rectangle action needs no markups at all, a scope other than Set, the pro
        // edition, a ready page and a loaded file.
        _listEmptyAction.SetVisible(totalMarkups == 0 && _listScope != ListScope.Set && Edition.IsPro && _pageReady && _loaded);
    }

    /// <summary>
    /// List toolbar menu: views, scope, sort, group headers, history, custom columns
    /// and exports (captioned "Buy Allelin PDF to use this" on the basic edition), and
    /// detach. Rebuilt only when the edition, scope, close-changes date or detached
    /// state changed.
    /// </summary>
    void BuildListMenu()
    {
        var pro = Edition.IsPro;
        SyncListViewsMenu();
        // SyncListViewsMenu above runs on every call. The menu itself is rebuilt only when one of
        // these inputs differs from the last build.
        if (_listMenuPro == pro
            && _listMenuScope == ListMenuScope()
            && _listMenuSince == ChangedSince
            && _listMenuDetached == AppSettings.ListDetached) return;

        _listMenuPro = pro;
        _listMenuDetached = AppSettings.ListDetached;
        _listMenuScope = ListMenuScope();
        var menu = Menu.New();
        var viewsMenu = ListViewsMenu();
        menu.AppendSubmenu("Views", viewsMenu);
        _tableViewsButton?.SetMenuModel(viewsMenu);
        _listViewsButton?.SetMenuModel(viewsMenu);
        AppendScopeSection(menu);
        var sortSection = Menu.New();
        foreach (var (id, suffix) in MarkupList.Sorts)
        {
            var item = MenuItem.New(SortTitle(id, suffix), null);
            item.SetActionAndTargetValue("list.sort", Variant.NewString(id));
            sortSection.AppendItem(item);
        }

        menu.AppendSection(null, sortSection);
        var groupSection = Menu.New();
        groupSection.Append("Show Group Headers", "list.group-headers");
        menu.AppendSection(null, groupSection);
        menu.AppendSection(null, HistoryListSection());
        var ioSection = Menu.New();
        ioSection.Append("Custom Columns…", "win.manage-columns");
        ioSection.Append("Export CSV…", "win.export-csv");
        ioSection.Append("Export to Excel…", "win.export-excel");
        AppendRfiListItems(ioSection);
        // On the basic edition the custom columns and export items sit under the purchase caption.
        menu.AppendSection(pro ? null : "Buy Allelin PDF to use this", ioSection);
        var detachSection = Menu.New();
        detachSection.AppendItem(DetachItem(DetachedPanels.Section.List));
        menu.AppendSection(null, detachSection);
        _listMenu.SetMenuModel(menu);
    }

    /// <summary>
    /// Builds a list row: a group header (chevron, title, count button, totals) and a
    /// markup row (swatch, title, detail, trailing), one of them shown per bind.
    /// </summary>
    void SetupListRow(ListItem item)
    {
        var wrap = Box.New(Orientation.Vertical, 0);
        var header = Box.New(Orientation.Horizontal, 4);
        header.AddCssClass("rs-group-header");
        var chevron = Image.NewFromIconName("pan-down-symbolic");
        chevron.SetPixelSize(8);
        chevron.AddCssClass("rs-group-chevron");
        var headerTitle = Label.New("");
        headerTitle.AddCssClass("rs-group-title");
        headerTitle.SetEllipsize(Pango.EllipsizeMode.End);
        headerTitle.SetXalign(0);
        var count = Label.New("");
        count.AddCssClass("rs-group-count");
        // The count selects the markups in its group.
        var countButton = Button.New();
        countButton.SetChild(count);
        countButton.AddCssClass("flat");
        countButton.AddCssClass("rs-group-count-button");
        countButton.SetFocusOnClick(false);
        countButton.SetValign(Align.Center);
        A11y.Label(countButton, "Select the markups in this group");
        var headerTotals = Label.New("");
        headerTotals.AddCssClass("rs-dim");
        headerTotals.AddCssClass("rs-group-totals");
        headerTotals.SetHexpand(true);
        headerTotals.SetXalign(1);
        headerTotals.SetEllipsize(Pango.EllipsizeMode.End);
        headerTotals.SetMarginStart(6);
        header.Append(chevron);
        header.Append(headerTitle);
        header.Append(countButton);
        header.Append(headerTotals);
        OneBaseline(header, headerTitle, countButton, headerTotals);
        var row = Box.New(Orientation.Horizontal, 6);
        row.AddCssClass("rs-markup-row");
        var swatch = DrawingArea.New();
        swatch.SetContentWidth(14);
        swatch.SetContentHeight(14);
        swatch.SetValign(Align.Center);
        swatch.SetMarginTop(2);
        var title = Label.New("");
        title.AddCssClass("rs-markup-title");
        title.SetEllipsize(Pango.EllipsizeMode.End);
        title.SetXalign(0);
        var detail = Label.New("");
        detail.AddCssClass("rs-dim");
        detail.SetEllipsize(Pango.EllipsizeMode.End);
        detail.SetXalign(0);
        detail.SetHexpand(true);
        var trailing = Label.New("");
        trailing.AddCssClass("rs-markup-trailing");
        trailing.SetEllipsize(Pango.EllipsizeMode.End);
        trailing.SetXalign(1);
        row.Append(swatch);
        row.Append(title);
        row.Append(detail);
        row.Append(trailing);
        OneBaseline(row, title, detail, trailing);
        wrap.Append(header);
        wrap.Append(row);
        var widgets = new ListRowWidgets
        {
            Header = header, Row = row, Chevron = chevron, HeaderTitle = headerTitle,
            Count = count, HeaderTotals = headerTotals,
            Title = title, Detail = detail, Trailing = trailing, Swatch = swatch
        };
        swatch.SetDrawFunc((_, cr, w, h) =>
        {
            DrawSwatch(cr, w, h, widgets.Stroke, widgets.Fill);
            DrawPresenceDot(cr, w, widgets.Dot);
        });
        var press = GestureClick.New();
        // Claiming the press keeps the list view from also selecting or activating the header.
        press.OnPressed += (g, _) => g.SetState(EventSequenceState.Claimed);
        press.OnReleased += (_, e) =>
        {
            // One press is one toggle.
            if (e.NPress == 1) ToggleGroupAt(widgets.Index);
        };
        header.AddController(press);
        // An RFI row opens its own menu on a right click.
        var rowClick = GestureClick.New();
        // Button 3 is the secondary button.
        rowClick.SetButton(3);
        rowClick.OnPressed += (_, e) =>
        {
            if (RowAt(widgets.Index) is { } rfi && IsRfiRow(rfi))
                ShowRfiRowMenu(row, rfi, e.X, e.Y);
        };
        row.AddController(rowClick);
        countButton.OnClicked += (_, _) => SelectGroupAt(widgets.Index);
        _listRows[wrap.Handle.DangerousGetHandle()] = widgets;
        item.SetChild(wrap);
    }

    /// <summary>
    /// Puts a row's words on one shared baseline, so the mixed fonts of the header
    /// and the detail row line up.
    /// </summary>
    static void OneBaseline(Box row, params Widget[] words)
    {
        row.SetBaselinePosition(BaselinePosition.Center);
        foreach (var word in words) word.SetValign(Align.Baseline);
    }

    void BindListRow(ListItem item)
    {
        if (item.GetChild() is not { } child || !_listRows.TryGetValue(child.Handle.DangerousGetHandle(), out var widgets)) return;
        // Each store item is a StringObject holding an index into _list.Items. NumberStyles.None
        // takes digits only, and anything else gives -1.
        var index = item.GetItem() is StringObject id && int.TryParse(id.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out var i) ? i : -1;
        widgets.Index = index;
        // Index is stored before this check, so an out-of-range row keeps -1 or its stale index
        // and its old widgets.
        if (index < 0 || index >= _list.Items.Count) return;
        var entry = _list.Items[index];
        var isHeader = entry.IsHeader;
        // Header rows are display-only: not selectable, not activatable, not
        // focusable.
        item.SetSelectable(!isHeader);
        item.SetActivatable(!isHeader);
        item.SetFocusable(!isHeader);
        widgets.Header.SetVisible(isHeader);
        widgets.Row.SetVisible(!isHeader);
        if (entry.Row is { } markup)
        {
            widgets.Stroke = markup.Stroke;
            widgets.Fill = markup.Fill;
            SetRowPresenceDot(widgets, markup.Id);
            widgets.Swatch.QueueDraw();
            widgets.Title.SetLabel(MarkupList.Title(markup));
            var detailText = MarkupList.Detail(markup, _listColumns);
            // An overdue RFI row's detail carries "Overdue" as marked-up text.
            if (markup.Rfi is not null && RfiDetailMarkup(markup, detailText) is { } bandMarkup)
            {
                widgets.Detail.SetMarkup(bandMarkup);
                // The shown text is the marked-up band. The plain detailText gains "Overdue" only
                // for the visibility test and the accessible label below.
                detailText = detailText + (detailText.Length > 0 ? " · " : "") + "Overdue";
            }
            else
            {
                widgets.Detail.SetText(detailText);
            }

            widgets.Detail.SetVisible(detailText.Length > 0);
            widgets.Trailing.SetLabel(MarkupList.Trailing(markup, _listShowSheet));
            // Null clears a tooltip left by the markup this recycled row showed before.
            widgets.Trailing.SetTooltipText(markup.Author.Length > 0 ? markup.Author : null);
            item.SetAccessibleLabel(string.Join(", ",
                new[] { MarkupList.Title(markup), detailText, MarkupList.Trailing(markup, _listShowSheet) }
                    .Where(t => t.Length > 0)));
            return;
        }

        var group = _list.Groups[entry.Group];
        var open = _list.IsOpen(entry.Group);
        // Rows are recycled, so the first-row class must be removed as well as added.
        if (index == 0) widgets.Header.AddCssClass("rs-first");
        else widgets.Header.RemoveCssClass("rs-first");
        widgets.Chevron.SetFromIconName(open ? "pan-down-symbolic" : "pan-end-symbolic");
        widgets.HeaderTitle.SetLabel(group.Title.ToUpperInvariant());
        widgets.HeaderTitle.SetTooltipText(MarkupList.HeaderTip(group, open));
        widgets.Count.SetLabel(MarkupList.CountText(group, Culture));
        widgets.Count.GetParent()?.SetTooltipText(MarkupList.CountTip(group));
        var headerLine = MeasureTotals.Line(_list.GroupTotals(entry.Group));
        widgets.HeaderTotals.SetLabel(headerLine);
        widgets.HeaderTotals.SetTooltipText(headerLine.Length > 0 ? headerLine : null);
        item.SetAccessibleLabel(group.Title + ", " + MeasureTotals.CountText(group.Count) +
            (headerLine.Length > 0 ? ", " + headerLine : ""));
    }
}
