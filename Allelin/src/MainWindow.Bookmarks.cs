/*
 * Builds and drives the bookmarks sidebar: a toolbar, a filter entry, an empty-state column and a
 * tree list of outline nodes. Nodes never enter the GTK model directly; each rebuild gives the
 * nodes it reaches string keys, and the TreeListModel carries those keys as StringObjects that
 * NodeAt maps back to nodes. Row widgets are made once per list item, registered under the
 * expander's native handle, and rebound to whichever node the row currently shows. The outline is
 * queried from the page once per load, replaced through the outline session, and every change ends
 * in RebuildBookmarkModel, which carries selection and expanded state across the new model. Drags
 * keep the moving nodes in a field rather than in the payload, and moves run on idle.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GLib;
using Gio;
using Gdk;
using Gtk;
using GObject;
using Pango;
using static Allelin.Program;

namespace Allelin;

internal sealed partial class MainWindow
{
    private Button _bookmarkAddButton, _bookmarkChildButton, _bookmarkDeleteButton, _bookmarksEmptyAction;
    private Box _bookmarksEmpty;
    private ScrolledWindow _bookmarkScroll;
    private TreeListModel? _bookmarkTreeModel;
    private MultiSelection? _bookmarkSelection;
    /// <summary>
    /// Nodes being dragged, set when a row drag is prepared and cleared when it ends; drop targets
    /// accept a drop only while this is non-null.
    /// </summary>
    private List<OutlineNode>? _dragBookmarks;
    private BookmarkWidgets? _dropRow;
    /// <summary>
    /// _bookmarkBinding blocks title commits during a bind, _bookmarkFiltering is true while the
    /// filter text is non-blank, _bookmarkKeyNav lasts from a navigation key press to the next
    /// release, _bookmarkRebuilding guards rebuild re-entry, and _outlineRequested limits the page
    /// query to one per load.
    /// </summary>
    private bool _bookmarkBinding, _bookmarkFiltering, _bookmarkKeyNav, _bookmarkRebuilding, _outlineRequested;
    // What the page offers for the outline, read when it is ready.
    private bool _hasOutline, _hasOutlineTree, _hasGoToOutline, _hasSetOutline, _hasBookmarkHere, _hasBookmarkMarkup, _hasSheetBookmarks;

    private Gtk.Widget BuildBookmarksPage()
    {
        // Reports false when the page has no setOutline command, and true once the call has been
        // issued with the tree's JSON text inlined as the argument.
        _outlineSession.Send = json =>
        {
            if (!_hasSetOutline)
                return false;
            Call($"setOutline({json.ToJsonString()})");
            return true;
        };
        var box = Box.New(Orientation.Vertical, 4);
        _bookmarkAddButton    = ToolButton("+", "Add Bookmark", () => AddBookmarkAsync(false));
        _bookmarkChildButton  = ToolButton("↳", "Add Child Bookmark", () => AddBookmarkAsync(true));
        _bookmarkDeleteButton = ToolButton("−", BookmarkText.DeleteItem(1), DeleteBookmarks);
        _bookmarkMoreButton.SetLabel("⋯");
        _bookmarkMoreButton.AddCssClass("flat");
        _bookmarkMoreButton.SetTooltipText("More");
        _bookmarkMoreButton.SetMenuModel(_bookmarkMoreModel);
        _bookmarkMoreButton.Hexpand = true;
        _bookmarkMoreButton.Halign = Align.End;
        A11y.Label(_bookmarkMoreButton, "More");
        _bookmarkTools.AddCssClass("rs-bookmark-tools");
        _bookmarkTools.MarginStart = _bookmarkTools.MarginEnd = 6;
        _bookmarkTools.Append(_bookmarkAddButton);
        _bookmarkTools.Append(_bookmarkChildButton);
        _bookmarkTools.Append(_bookmarkDeleteButton);
        _bookmarkTools.Append(_bookmarkMoreButton);
        box.Append(_bookmarkTools);
        _bookmarkFilter.SetPlaceholderText("Filter bookmarks");
        _bookmarkFilter.AddCssClass("rs-sidebar-filter");
        _bookmarkFilter.MarginStart = _bookmarkFilter.MarginEnd = 6;
        // Every change to the filter text rebuilds the whole model instead of filtering the
        // existing one.
        _bookmarkFilter.OnSearchChanged += (_, _) => RebuildBookmarkModel();
        // Down from the filter moves into the tree, which sits right behind it.
        var bookmarkFilterKeys = EventControllerKey.New();
        bookmarkFilterKeys.OnKeyPressed += (_, args) =>
        {
            // Returning false leaves Down with the entry when there is no tree yet or it has no
            // rows.
            if (args.Keyval != (uint)Gdk.Constants.KEY_Down || _bookmarkTreeModel is null
                || _bookmarkTreeModel.GetNItems() == 0) return false;
            _bookmarkList.GrabFocus();
            return true;
        };
        _bookmarkFilter.AddController(bookmarkFilterKeys);
        box.Append(_bookmarkFilter);
        var bookmarkFactory = SignalListItemFactory.New();
        bookmarkFactory.OnSetup += (_, args) => SetupBookmarkRow((ListItem)args.Object);
        bookmarkFactory.OnBind += (_, args) => BindBookmarkRow((ListItem)args.Object);
        bookmarkFactory.OnTeardown += (_, args) =>
        {
            var item = (ListItem)args.Object;
            if (item.GetChild() is { } child)
            {
                // The registry entry is removed under the same handle key that SetupBookmarkRow
                // used, and the row's menu, if one was created, is unparented along with it.
                if (_bookmarkRows.Remove(child.Handle.DangerousGetHandle(), out var dropped))
                    dropped.Menu?.Unparent();
            }
        };
        _bookmarkList.SetFactory(bookmarkFactory);
        _bookmarkList.AddCssClass("rs-bookmark-tree");
        // A single click activates a row, and activation follows its position in the page.
        _bookmarkList.SetSingleClickActivate(true);
        _bookmarkList.OnActivate += (_, args) => FollowPosition(args.Position);
        // Captured, so navigation keys are noted before the list handles them.
        var bookmarkKeys = EventControllerKey.New();
        bookmarkKeys.SetPropagationPhase(PropagationPhase.Capture);
        bookmarkKeys.OnKeyPressed += (_, args) =>
        {
            // The flag is set for these keys only and is cleared on any key release;
            // OnBookmarkSelectionChanged reads it to follow the selection while the user moves.
            if (args.Keyval is (uint)Gdk.Constants.KEY_Home or (uint)Gdk.Constants.KEY_Up
                or (uint)Gdk.Constants.KEY_Down or (uint)Gdk.Constants.KEY_Page_Up
                or (uint)Gdk.Constants.KEY_Page_Down or (uint)Gdk.Constants.KEY_End) _bookmarkKeyNav = true;

            // F2 renames; Backspace and Delete remove the selection. Text fields keep their keys.
            if (FocusIsText() || !CanEditBookmarks || _bookmarkFiltering) return false;
            // With several rows selected, F2 renames the last one in visible order, that is the
            // lowest selected row.
            if (args.Keyval == (uint)Gdk.Constants.KEY_F2
                && SelectedBookmarks().LastOrDefault() is { } one)
            {
                BeginRename(one);
                return true;
            }
            if (args.Keyval is (uint)Gdk.Constants.KEY_BackSpace or (uint)Gdk.Constants.KEY_Delete
                && SelectedBookmarks().Count > 0)
            {
                DeleteBookmarks();
                return true;
            }
            return false;
        };
        bookmarkKeys.OnKeyReleased += (_, _) => _bookmarkKeyNav = false;
        _bookmarkList.AddController(bookmarkKeys);
        // A drop on the list outside any row moves the dragged bookmarks with no parent.
        var treeDrop = DropTarget.New(GObject.Type.String, DragAction.Move);
        treeDrop.OnEnter += (_, _) => _dragBookmarks is null ? DragAction.None : DragAction.Move;
        treeDrop.OnMotion += (_, _) => _dragBookmarks is null ? DragAction.None : DragAction.Move;
        treeDrop.OnDrop += (_, _) =>
        {
            // The list is copied into a local because drag end sets _dragBookmarks to null,
            // possibly before the idle callback runs.
            var moving = _dragBookmarks;
            if (moving is null || moving.Count == 0) return false;
            // A null parent with index -1 is the move used for a drop on empty list space; the
            // move itself runs on idle, after the drop signal has returned.
            GLib.Functions.IdleAdd(0, () => { MoveBookmarks(moving, null, -1); return false; });
            return true;
        };
        _bookmarkList.AddController(treeDrop);
        _bookmarkScroll = ScrolledWindow.New();
        _bookmarkScroll.SetChild(_bookmarkList);
        _bookmarkScroll.Vexpand = true;
        _bookmarkScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        box.Append(Chrome.Caption("Bookmarks"));
        // The empty-state column: two centred lines, then (Pro, page open) the CTA that adds one.
        var emptyText = TourGuide.Shared.Empty("bookmarks");
        _bookmarksEmpty = Box.New(Orientation.Vertical, 3);
        _bookmarksEmpty.MarginTop = 28;
        _bookmarksEmpty.MarginStart = _bookmarksEmpty.MarginEnd = 12;
        _bookmarksEmpty.Halign = Align.Center;
        // Missing tour text leaves both labels empty rather than failing.
        foreach (var (text, css) in new[] { (emptyText?.Item1 ?? "", "rs-empty-title"), (emptyText?.Item2 ?? "", "rs-empty-note") })
        {
            var label = Gtk.Label.New(text);
            label.AddCssClass(css);
            label.Justify = Justification.Center;
            label.SetWrap(true);
            label.MaxWidthChars = 30;
            _bookmarksEmpty.Append(label);
        }
        // Falls back to "Add Bookmark" when the tour text has no third item or it is empty.
        _bookmarksEmptyAction = Button.NewWithLabel(emptyText?.Item3 is { Length: > 0 } a ? a : "Add Bookmark");
        _bookmarksEmptyAction.AddCssClass("flat");
        _bookmarksEmptyAction.AddCssClass("rs-empty-action");
        _bookmarksEmptyAction.Halign = Align.Center;
        // The click still checks Allowed, even though UpdateBookmarksEmpty only shows the button
        // for Pro with a page loaded.
        _bookmarksEmptyAction.OnClicked += (_, _) => { if (Allowed(Command.Bookmarks)) AddBookmarkAsync(false); };
        _bookmarksEmpty.Append(_bookmarksEmptyAction);
        _bookmarksEmpty.Visible = false;
        box.Append(_bookmarksEmpty);
        box.Append(_bookmarkScroll);
        RebuildBookmarkModel();
        return box;
    }

    /// <summary>
    /// The empty state shows only when the outline has no roots and the filter is blank, so a
    /// filter that matches nothing shows an empty tree rather than this column; the action button
    /// further needs Pro, a ready page and a loaded file.
    /// </summary>
    private void UpdateBookmarksEmpty()
    {
        // Guards calls made before BuildBookmarksPage has created the column.
        if (_bookmarksEmpty is null) return;
        var show = _outline.Roots.Count == 0 && _bookmarkFilter.GetText().Trim().Length == 0;
        _bookmarksEmpty.Visible = show;
        _bookmarksEmptyAction?.SetVisible(show && Edition.IsPro && _pageReady && _loaded);
    }

    /// <summary>
    /// Makes a flat glyph button whose tooltip doubles as its accessible label.
    /// </summary>
    private static Button ToolButton(string glyph, string tip, System.Action run)
    {
        var button = Button.NewWithLabel(glyph);
        button.AddCssClass("flat");
        button.SetTooltipText(tip);
        A11y.Label(button, tip);
        button.OnClicked += (_, _) => run();
        return button;
    }

    // A tree row: an expander around the editable title and the dimmed sheet label. Renaming is
    // F2 or the menu, not a click - a click belongs to the tree.
    private void SetupBookmarkRow(ListItem item)
    {
        var title = EditableLabel.New("");
        title.Hexpand = true;
        title.SetFocusable(false);
        var sheet = Gtk.Label.New("");
        sheet.AddCssClass("rs-dim");
        var content = Box.New(Orientation.Horizontal, 6);
        content.AddCssClass("rs-sheet-row");
        content.SetBaselinePosition(BaselinePosition.Center);
        title.Valign = Align.Baseline;
        sheet.Valign = Align.Baseline;
        content.Append(title);
        content.Append(sheet);
        var expander = TreeExpander.New();
        expander.SetChild(content);
        expander.AddCssClass("rs-bm-row");
        var widgets = new BookmarkWidgets { Expander = expander, Title = title, Sheet = sheet };
        // Keyed by the expander's native handle, which is what ListItem.GetChild returns, so bind
        // and teardown find these widgets from the list item alone.
        _bookmarkRows[expander.Handle.DangerousGetHandle()] = widgets;
        item.SetChild(expander);
        // Committed only on leaving edit mode.
        title.OnNotify += (_, notify) =>
        {
            // Commits only when editing turns off outside a bind; BindBookmarkRow stops stale
            // edits with the flag set, so a recycled row never writes its old text into the newly
            // bound node.
            if (notify.Pspec.GetName() == "editing" && !title.Editing && !_bookmarkBinding) CommitTitle(widgets);
        };
        var menuClick = GestureClick.New();
        // Button 3 is the secondary (right) mouse button.
        menuClick.SetButton(3);
        menuClick.OnPressed += (_, args) =>
        {
            if (widgets.Node is not { } shown) return;
            var selected = SelectedBookmarks();
            // Right-clicking an unselected row makes it the only selection; on a selected row the
            // whole multi-selection is kept so the menu acts on all of it.
            if (!selected.Contains(shown)) SelectBookmarks([shown]);
            ShowBookmarkMenu(widgets, args.X, args.Y);
        };
        expander.AddController(menuClick);
        var rowDrag = DragSource.New();
        rowDrag.SetActions(DragAction.Move);
        // The payload is only a marker; the rows travel in `_dragBookmarks`.
        rowDrag.OnPrepare += (source, _) =>
        {
            // Returning null cancels the drag: there is no node, editing is not allowed, the tree
            // is filtered, or the title is being edited.
            if (widgets.Node is null || !CanEditBookmarks || _bookmarkFiltering || widgets.Title.Editing) return null;
            var selected = SelectedBookmarks();
            // Dragging a selected row moves the selection as reduced by OutlineTree.TopLevel;
            // dragging an unselected row moves that row alone and leaves the selection as it is.
            _dragBookmarks = selected.Contains(widgets.Node)
                ? OutlineTree.TopLevel(selected)
                : [widgets.Node];
            // The drag icon is a live paintable of the row; if creating it throws, the drag goes
            // ahead without an icon.
            try { source.SetIcon(WidgetPaintable.New(expander), 0, 0); }
            catch (Exception ex) when (ex is GException or InvalidOperationException) { }
            return ContentProvider.NewForValue(new GObject.Value("bookmark"));
        };
        // Runs whether or not a drop happened, clearing the drag list and any drop highlight.
        rowDrag.OnDragEnd += (_, _) =>
        {
            _dragBookmarks = null;
            MarkDrop(null, null);
        };
        expander.AddController(rowDrag);
        var rowDrop = DropTarget.New(GObject.Type.String, DragAction.Move);
        rowDrop.OnEnter += (_, _) => _dragBookmarks is null ? DragAction.None : DragAction.Move;
        rowDrop.OnMotion += (_, args) =>
        {
            if (_dragBookmarks is null || widgets.Node is null) return DragAction.None;
            // DropPlace turns the pointer's Y within the row into a target parent, index, validity
            // and zone; motion uses only validity and zone, to highlight the row and autoscroll.
            var (_, _, ok, zone) = DropPlace(widgets, args.Y);
            MarkDrop(ok ? widgets : null, zone);
            ScrollForDrag(widgets, args.Y);
            return ok ? DragAction.Move : DragAction.None;
        };
        rowDrop.OnLeave += (_, _) => MarkDrop(null, null);
        rowDrop.OnDrop += (_, args) =>
        {
            var moving = _dragBookmarks;
            if (moving is null || moving.Count == 0 || widgets.Node is null) return false;
            // The target is recomputed from the drop's own Y rather than reused from the last
            // motion event.
            var (parent, index, ok, _) = DropPlace(widgets, args.Y);
            MarkDrop(null, null);
            if (!ok) return false;
            GLib.Functions.IdleAdd(0, () => { MoveBookmarks(moving, parent, index); return false; });
            return true;
        };
        expander.AddController(rowDrop);
    }

    private void BindBookmarkRow(ListItem item)
    {
        // Rows that are not registered are left unbound.
        if (item.GetChild() is not { } child
            || !_bookmarkRows.TryGetValue(child.Handle.DangerousGetHandle(), out var widgets)) return;
        _bookmarkBinding = true;
        try
        {
            // An edit still open on a recycled row is cancelled without saving before the row
            // switches nodes.
            if (widgets.Title.Editing) widgets.Title.StopEditing(false);
            // Cleared first, so a row whose key is no longer mapped binds with no node and the
            // handlers that check Node do nothing for it.
            widgets.Node = null;
            widgets.Row = item.GetItem() as TreeListRow;
            if (widgets.Row?.GetItem() is StringObject entry && _bookmarkByKey.TryGetValue(entry.GetString(), out var node))
                widgets.Node = node;
            widgets.Expander.SetListRow(widgets.Row);
            // Filter results form a flat list, so expanders are hidden while filtering.
            widgets.Expander.SetHideExpander(_bookmarkFiltering);
            if (widgets.Node is not { } shown) return;
            var row = shown.Row;
            widgets.Title.SetText(shown.Title);
            widgets.Title.SetEditable(CanEditBookmarks && !_bookmarkFiltering);
            widgets.Title.SetTooltipText(shown.Title);
            if (Bookmarks.Emphasised(row)) widgets.Title.AddCssClass("rs-bookmark-top");
            else widgets.Title.RemoveCssClass("rs-bookmark-top");
            if (row.Dimmed) widgets.Title.AddCssClass("rs-dim"); else widgets.Title.RemoveCssClass("rs-dim");
            // Only the sheet label depends on _model.LabelFor; RefreshBookmarkSheets re-runs just
            // this step.
            widgets.Sheet.SetLabel(Bookmarks.SheetText(row, _model.LabelFor));
        }
        finally { _bookmarkBinding = false; }
    }

    /// <summary>
    /// Updates the sheet labels of currently bound rows in place, without rebuilding the model or
    /// touching titles.
    /// </summary>
    private void RefreshBookmarkSheets()
    {
        foreach (var widgets in _bookmarkRows.Values)
        {
            if (widgets.Node is { } shown)
                widgets.Sheet.SetLabel(Bookmarks.SheetText(shown.Row, _model.LabelFor));
        }
    }

    // Editing needs a loaded page, the Pro edition and the page's setOutline command.
    private bool CanEditBookmarks => _loaded && Edition.IsPro && _hasSetOutline;

    /// <summary>
    /// Takes the set of command names the page exposes; the outline and go-to flags are not set
    /// here.
    /// </summary>
    private void DetectBookmarkFeatures(HashSet<string> names)
    {
        _hasOutlineTree = names.Contains("outlineTree");
        _hasSetOutline = names.Contains("setOutline");
        _hasBookmarkHere = names.Contains("bookmarkHere");
        _hasBookmarkMarkup = names.Contains("bookmarkForMarkup");
        _hasSheetBookmarks = names.Contains("sheetBookmarks");
    }

    /// <summary>
    /// Keys are "b" plus the number of nodes keyed so far, so within one rebuild each node gets a
    /// distinct key: roots A and B become b0 and b1, and expanding A with child C later gives C b2.
    /// Both maps are cleared on rebuild, so keys never outlive a model.
    /// </summary>
    private string KeyOf(OutlineNode node)
    {
        if (_bookmarkKeys.TryGetValue(node, out var key)) return key;
        key = $"b{_bookmarkKeys.Count}";
        _bookmarkKeys[node] = key;
        _bookmarkByKey[key] = node;
        return key;
    }

    // The tree's disclosure triangles are its own expanded state; nodes reloaded as fresh objects
    // reopen per their `Open` flag, which is therefore read into every rebuild.
    private void RebuildBookmarkModel(IReadOnlyList<OutlineNode>? select = null)
    {
        // Re-entry guard: SetModel and the selection restore can raise signals that would
        // otherwise lead back into a rebuild.
        if (_bookmarkRebuilding) return;
        _bookmarkRebuilding = true;
        try
        {
            // The selection to restore is the caller's list, or else the current selection, read
            // from the old model before it is replaced.
            var keep = select ?? SelectedBookmarks();
            // Must run before the key maps are cleared, because NodeAt resolves the old rows
            // through them.
            CaptureOpen();
            _bookmarkFiltering = _bookmarkFilter.GetText().Trim().Length > 0;
            _bookmarkKeys.Clear();
            _bookmarkByKey.Clear();
            var roots = Gio.ListStore.New(StringObject.GetGType());
            // While filtering, the matches themselves become the roots of a flat list.
            IReadOnlyList<OutlineNode> top = _bookmarkFiltering ? _outline.Match(_bookmarkFilter.GetText()) : _outline.Roots;
            foreach (var node in top) roots.Append(StringObject.New(KeyOf(node)));
            // Rows are neither passed through nor auto-expanded; children are built on demand by
            // CreateBookmarkChildren.
            _bookmarkTreeModel = TreeListModel.New(roots, false, false, CreateBookmarkChildren);
            if (!_bookmarkFiltering)
            {
                // GetNItems is read on each pass, so children inserted by expanding a row are
                // visited later in the same loop and open descendants open too.
                for (uint i = 0; i < _bookmarkTreeModel.GetNItems(); i++)
                {
                    if (_bookmarkTreeModel.GetRow(i) is { } r && r.IsExpandable() && NodeAt(r) is { Open: true }) r.SetExpanded(true);
                }
            }
            _bookmarkSelection = MultiSelection.New(_bookmarkTreeModel);
            // Selection changes made while the model is being rebuilt are ignored.
            _bookmarkSelection.OnSelectionChanged += (_, _) => { if (!_bookmarkRebuilding) OnBookmarkSelectionChanged(); };
            _bookmarkList.SetModel(_bookmarkSelection);
            // Scrolls only when the caller asked for a specific selection, not when the existing
            // one is merely restored.
            SelectBookmarks(keep, scroll: select is not null);
        }
        finally { _bookmarkRebuilding = false; }
        // Runs after the flag is cleared, so these updates see the finished model.
        UpdateBookmarkActions();
        UpdateBookmarksEmpty();
    }

    private Gio.ListModel? CreateBookmarkChildren(GObject.Object item)
    {
        // Returning null makes the row a leaf: always while filtering, and for nodes with no
        // children or with keys no longer mapped.
        if (_bookmarkFiltering || item is not StringObject entry || !_bookmarkByKey.TryGetValue(entry.GetString(), out var node)
            || node.Children.Count == 0) return null;
        var children = Gio.ListStore.New(StringObject.GetGType());
        foreach (var child in node.Children) children.Append(StringObject.New(KeyOf(child)));
        return children;
    }

    private OutlineNode? NodeAt(TreeListRow row)
        => row.GetItem() is StringObject entry && _bookmarkByKey.TryGetValue(entry.GetString(), out var node) ? node : null;

    private void CaptureOpen()
    {
        // A filtered tree is flat and has no expanded state worth saving.
        if (_bookmarkTreeModel is null || _bookmarkFiltering) return;
        for (uint i = 0; i < _bookmarkTreeModel.GetNItems(); i++)
        {
            // Only rows currently in the model are read; nodes hidden under a closed parent keep
            // the Open value they already had.
            if (_bookmarkTreeModel.GetRow(i) is { } r && r.IsExpandable() && NodeAt(r) is { } owner) owner.Open = r.GetExpanded();
        }
    }

    /// <summary>
    /// Returns the selected nodes in visible order, top to bottom; an empty list when no model
    /// exists yet.
    /// </summary>
    private List<OutlineNode> SelectedBookmarks()
    {
        var list = new List<OutlineNode>();
        if (_bookmarkSelection is null || _bookmarkTreeModel is null) return list;
        for (uint i = 0; i < _bookmarkTreeModel.GetNItems(); i++)
        {
            if (!_bookmarkSelection.IsSelected(i)) continue;
            if (_bookmarkTreeModel.GetRow(i) is { } r && NodeAt(r) is { } node) list.Add(node);
        }
        return list;
    }

    // The flat position of a node's wrapper in the visible model; -1 while a closed ancestor hides it.
    private int PositionOf(OutlineNode node)
    {
        // A linear scan over the visible rows, so each call costs time proportional to the row
        // count.
        if (_bookmarkTreeModel is null) return -1;
        for (uint i = 0; i < _bookmarkTreeModel.GetNItems(); i++)
        {
            if (_bookmarkTreeModel.GetRow(i) is { } r && ReferenceEquals(NodeAt(r), node)) return (int)i;
        }
        return -1;
    }

    private void SelectBookmarks(IEnumerable<OutlineNode> nodes, bool scroll = false)
    {
        if (_bookmarkSelection is null) return;
        var list = nodes.ToList();
        if (list.Count > 0 && !_bookmarkFiltering)
        {
            foreach (var node in list)
            {
                // Outermost ancestor first, so each opened row reveals the next one down.
                var chain = new List<OutlineNode>();
                // For C under B under A this gives [A, B]: expanding A inserts B's row, so B's
                // position can then be found.
                for (var up = node.Parent; up is not null; up = up.Parent) chain.Insert(0, up);
                foreach (var owner in chain)
                {
                    var at = PositionOf(owner);
                    // A negative position means a still-closed ancestor hides this one, so it is
                    // skipped.
                    if (at >= 0 && _bookmarkTreeModel!.GetRow((uint)at) is { } r && !r.GetExpanded())
                    {
                        r.SetExpanded(true);
                        owner.Open = true;
                    }
                }
            }
        }
        // Nodes not visible after the expansions above, such as filtered-out ones, are skipped;
        // SelectItem with false adds to the selection instead of replacing it.
        _bookmarkSelection.UnselectAll();
        var first = -1;
        foreach (var node in list)
        {
            var at = PositionOf(node);
            if (at < 0) continue;
            _bookmarkSelection.SelectItem((uint)at, false);
            if (first < 0) first = at;
        }
        // Scrolls to the first node in the given order that was found, which need not be the
        // topmost row.
        if (first >= 0 && scroll) _bookmarkList.ScrollTo((uint)first, ListScrollFlags.None, null);
    }

    private void OnBookmarkSelectionChanged()
    {
        UpdateBookmarkActions();
        // While moving with the keys, a single selected bookmark is followed in the page.
        if (_bookmarkKeyNav && SelectedBookmarks() is [var one] && one is not null) FollowBookmark(one.Row);
    }

    // One page query per load. Engines without an outline leave the panel empty; a failed query
    // does too, with the reason logged in debug runs.
    private async System.Threading.Tasks.Task LoadOutlineAsync()
    {
        // Since && binds tighter than ||, this returns when nothing is loaded, when the page
        // offers neither outline command, or when the query was already made.
        if (!_loaded || !_hasOutline && !_hasOutlineTree || _outlineRequested) return;
        _outlineRequested = true;
        // The path is saved so a page closed or changed during the await discards the result.
        var opened = _path;
        // The tree form of the outline is preferred whenever the page offers it.
        var result = await PageAsync(_hasOutlineTree ? "return JSON.parse(await window.allelin.outlineTree());" : "return JSON.parse(await window.allelin.outline());", new JsonObject());
        if (_closed || _path != opened) return;
        if (!result.Ok && Program.Debug) Console.Error.WriteLine("[outline] " + result.Error);
        // A failed query installs an empty tree, so the panel shows empty rather than stale
        // bookmarks.
        SetOutline(result.Ok ? OutlineTree.Parse(result.Value!) : new OutlineTree());
    }

    // A new page: forget the outline so the next open of the panel reloads it.
    private void ClearOutline()
    {
        // Reset unconditionally so the next LoadOutlineAsync queries the new page.
        _outlineRequested = false;
        // Only clear when there's something to clear.
        if (_bookmarks.Count > 0 || _outline.Edited) SetOutline(new OutlineTree());
    }

    private void SetOutline(OutlineTree outline)
    {
        // The session takes the new outline first; ShowOutline then rebuilds from _outline with no
        // explicit selection to restore.
        _outlineSession.Show(outline);
        ShowOutline(null);
    }

    private void ShowOutline(IReadOnlyList<OutlineNode>? select)
    {
        // _bookmarks holds the outline's rows; an empty, unedited outline also clears the filter
        // text.
        _bookmarks = _outline.Rows();
        if (_bookmarks.Count == 0 && !_outline.Edited) _bookmarkFilter.SetText("");
        RebuildBookmarkModel(select);
        UpdateBookmarkTab();
    }

    // A change message from the page: one carrying its tree applies that tree, one without it
    // reloads the outline from the page.
    private async void OnOutlineChanged(OutlineChanged change)
    {
        // Changes arriving before the outline was first requested are ignored.
        if (!_loaded || !_outlineRequested) return;
        var opened = _path;
        // The ticket is taken before any await and handed to Reload; when Reload returns null,
        // nothing is shown.
        var ticket = _outlineSession.BeginReload();
        PageCallResult? remote = null;
        if (change.Tree is null)
        {
            // Without a tree in the message and without an outline command, there is nothing to
            // reload from.
            if (!_hasOutlineTree && !_hasOutline) return;
            remote = await PageAsync(_hasOutlineTree ? "return JSON.parse(await window.allelin.outlineTree());" : "return JSON.parse(await window.allelin.outline());", new JsonObject());
            if (_closed || _path != opened) return;
            if (!remote.Ok && Program.Debug) Console.Error.WriteLine("[outline] " + remote.Error);
        }
        // TreeFor picks the tree from the message or the page result; null means there is nothing
        // to apply.
        var tree = OutlineSession.TreeFor(change, remote);
        if (tree is null) return;
        // Expanded state is saved into the current nodes before the reload replaces them.
        CaptureOpen();
        if (_outlineSession.Reload(ticket, tree, SelectedBookmarks()) is { } reloaded) ShowOutline(reloaded.Selection);
    }
}
