using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gdk;
using Gio;
using Gtk;
using Graphene;
using Cairo;
using Adw;
using GLib;
using GObject;
using WebKit;
using Task = System.Threading.Tasks.Task;
using Box = Gtk.Box;
using GLibMarkup = GLib.Markup;
using Rect = Graphene.Rect;
using TextWriter = System.IO.TextWriter;
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace Allelin;

internal sealed partial class MainWindow
{
    private ColorDialogButton _inspLinkColour;
    private Button _inspLinkEdit, _inspLinkFollow, _inspLinkRemove;
    private SimpleAction _viewAction;
    // What the filter and views menus were last built from; null builds them again.
    private string? _listFilterMenuKey, _listMenuViews;

    private void BuildLinkGroup()
    {
        // Wrap what the raw row keeps on one line each: an address or a note is neither
        // truncatable nor omittable, and would otherwise widen the inspector unbounded.
        _inspLinkTarget.SetSubtitleLines(0);
        _inspLinkNote.SetSubtitleLines(0);

        _inspLinkBorder.SetTooltipText("How the link is drawn on the sheet");
        _inspLinkColourRow.SetTitle("Colour");
        _inspLinkColour = A11y.Named(
            ColorDialogButton.New(ColorDialog.New()), "Link colour");
        _inspLinkColour.SetValign(Align.Center);
        _inspLinkColourRow.AddSuffix(_inspLinkColour);
        _inspLinkEdit = Button.NewWithLabel("Edit Link…");
        _inspLinkFollow = Button.NewWithLabel("Follow");
        _inspLinkRemove = Button.NewWithLabel("Remove");
        foreach (var b in new[] { _inspLinkEdit, _inspLinkFollow, _inspLinkRemove })
        {
            b.SetValign(Align.Center);
            b.AddCssClass("flat");
            _inspLinkButtons.AddSuffix(b);
        }
        _inspLinkButtons.SetTitle("");
        _linkGroup = Group("Link", _inspLinkTarget, _inspLinkNote, _inspLinkBorder,
            _inspLinkColourRow, _inspLinkButtons);
        _linkGroup.SetVisible(false);

        OnInspector(_inspLinkBorder, "selected", () =>
        {
            // Clamped to the last entry so that a position past the end of Borders still picks a
            // border.
            var border = Links.Borders[Math.Min((int) _inspLinkBorder.GetSelected(),
                Links.Borders.Count - 1)].Border;
            // The colour on show goes with the new border, so changing the border leaves the
            // colour as it is.
            UpdateSelectedLink(Links.BorderPatch(border, _linkColourShown));
        });
        _inspLinkColour.OnNotify += (_, e) =>
        {
            // Only the rgba property counts. Loading a link sets the button's colour with
            // _inspLoading on, so the loaded value is not written back to the sheet.
            if (e.Pspec.GetName() != "rgba" || _inspLoading || _selectedLink == null) return;
            var hex = Hex(_inspLinkColour.GetRgba());
            // Setting the colour already shown sends nothing. The link's current border goes with
            // the colour patch.
            if (hex != _linkColourShown)
                UpdateSelectedLink(Links.ColourPatch(hex, Links.BorderOf(_selectedLink)));
        };
        _inspLinkEdit.OnClicked += (_, _) => EditSelectedLink();
        _inspLinkFollow.OnClicked += (_, _) => FollowSelectedLink();
        _inspLinkRemove.OnClicked += (_, _) => RemoveSelectedLink();
    }

    /// <summary>
    /// The inspector's link view: the clicked link's address, note and drawing, plus Edit Link,
    /// Follow and Remove (Links.cs). Where nothing is selected and the spaces list applies, that
    /// list is shown instead.
    /// </summary>
    private void ShowLinkInspector()
    {
        // The link view applies only to a link picked with no markups selected.
        bool selected = _selectedLink != null && _selection.Length == 0;
        bool empty = Spaces.ShowsList(_tool, _selection.Length, _selectedLink != null);
        // Both groups are hidden first, so the early return leaves neither of them showing.
        _linkGroup.SetVisible(false);
        _spacesGroup.SetVisible(false);
        // The return comes before the other groups are hidden, so whatever inspector view is
        // showing stays up.
        if (!selected && !empty) return;
        foreach (var g in new Widget[] { _measureGroup, _markupGroup, _columnsGroup,
            _stampGroup, _legendGroup, _revisionGroup, _formGroup, _styleGroup })
            g.SetVisible(false);
        bool pro = EditionRules.InspectorEditable(Edition.IsPro);
        if (!selected) { ShowSpacesList(pro); return; }
        var link = _selectedLink;
        _inspTitle.SetLabel(Links.PanelTitle(link));
        _inspHint.SetLabel("");
        // The flag is saved and restored rather than cleared, so a load already in progress stays
        // marked as loading after this one ends.
        bool loading = _inspLoading;
        // While this is set, the border and colour handlers and UpdateSelectedLink ignore the
        // values being put into the rows.
        _inspLoading = true;
        try
        {
            // Row subtitles are read as markup, so an address with "<" or "&" is escaped to show
            // as typed.
            _inspLinkTarget.SetSubtitle(GLibMarkup.EscapeText(Links.TargetOf(link)));
            var note = Links.PanelNote(link, "Ctrl-click");
            _inspLinkNote.SetSubtitle(GLibMarkup.EscapeText(note));
            // The note row is hidden when there is no note.
            _inspLinkNote.SetVisible(note.Length > 0);
            _inspLinkBorder.SetSelected((uint) Links.BorderIndex(Links.BorderOf(link)));
            _linkColourShown = Links.ColourOf(link);
            _inspLinkColour.SetRgba(Rgba(_linkColourShown));
        }
        finally { _inspLoading = loading; }
        // A link judged "other" cannot be edited or followed. Its border, colour and removal still
        // depend only on edition and permission.
        var other = Links.IsOther(link);
        bool edit = pro && Allowed(Command.Links);
        _inspLinkBorder.SetSensitive(edit);
        _inspLinkColourRow.SetSensitive(edit);
        _inspLinkRemove.SetSensitive(edit);
        _inspLinkEdit.SetSensitive(pro && Allowed(Command.EditLink) && !other);
        _inspLinkFollow.SetSensitive(!other);
        _linkGroup.SetVisible(true);
    }

    /// <summary>
    /// The drawing change, applied to the selected link in the sheet by script.
    /// </summary>
    private void UpdateSelectedLink(JsonObject patch)
    {
        // A patch needs a selected link with a non-empty id and the Links permission. Otherwise
        // nothing is sent.
        if (_inspLoading || _selectedLink is not { } link
            || Markup.Text(link, "id") is not { Length: > 0 } id
            || !Allowed(Command.Links)) return;
        _ = RunScriptAsync(Links.UpdatePatchScript(id, patch));
    }

    private void EditSelectedLink()
    {
        if (_selectedLink is { } link && Allowed(Command.EditLink))
            _ = ShowLinkDialogAsync(LinkDraft.FromLink(link, AppSettings.LinkColour));
    }

    private void FollowSelectedLink()
    {
        // Following checks no permission; it needs only a non-empty id.
        if (_selectedLink is { } link && Markup.Text(link, "id") is { Length: > 0 } id)
            _ = RunScriptAsync(Links.FollowScript(id));
    }

    private void RemoveSelectedLink()
    {
        if (_selectedLink != null && Allowed(Command.RemoveLink))
            _ = RunScriptAsync(Links.RemoveScript());
    }

    /// <summary>
    /// Confirms a link open and opens the address through the system handler. Addresses that
    /// are not openable are ignored.
    /// </summary>
    private async Task OpenLinkAddressAsync(string href)
    {
        // Nothing opens once the window is closed or when the address is not openable, and nothing
        // opens without confirmation.
        if (_closed || !Links.IsOpenable(href)) return;
        if (await Dialogs.ConfirmAsync(Window, "Open link?", href, "Open", false))
            Xdg.Open(href);
    }

    /// <summary>
    /// The view pull-down's actions: "view" carries the view's name as its target and its state
    /// marks the current view; the others act on the view last chosen.
    /// </summary>
    private void AddListViewActions(SimpleActionGroup actions)
    {
        // The state "" means no view is current. The parameter type is a string holding the view's
        // name.
        _viewAction = SimpleAction.NewStateful("view", VariantType.New("s"),
            Variant.NewString(""));
        _viewAction.OnActivate += (a, p) =>
        {
            // A missing parameter or a name that matches no stored view does nothing.
            if (p.Parameter == null) return;
            var v = ListViews.Find(ListViews.Stored, p.Parameter.GetString(out _));
            if (v != null) ApplyListView(v);
        };
        actions.AddAction(_viewAction);

        void Act(string name, System.Action run)
        {
            var a = SimpleAction.New(name, null);
            a.OnActivate += (_, _) => run();
            actions.AddAction(a);
        }
        Act("view-save", () => _ = SaveListViewAsAsync());
        // These four act on the view last chosen, and do nothing when there is none.
        Act("view-update", () => { if (LastListView() is { } v) SaveListView(v.Name); });
        Act("view-rename", () => { if (LastListView() is { } v) _ = RenameListViewAsync(v.Name); });
        Act("view-delete", () => { if (LastListView() is { } v) _ = DeleteListViewAsync(v.Name); });
        Act("view-reset", () => { if (LastListView() is { } v) ResetListView(v.Name); });
        Act("view-manage", () => _ = ManageListViewsAsync());
    }

    /// <summary>The view the list was last changed by choosing, stored or built in.</summary>
    private SavedListView LastListView() =>
        AppSettings.ListView.Length > 0 ? ListViews.Find(ListViews.Stored, AppSettings.ListView) : null;

    /// <summary>Rows for the list: the filtered ones, with the unfiltered ones kept for the filter menu.</summary>
    private List<MarkupRow> ListViewRows(List<MarkupRow> rows)
    {
        // The unfiltered rows are kept so the filter menu offers choices from every markup, not
        // only those still listed.
        _listUnfiltered = rows;
        return ListViews.FilterRows(rows, _viewFilters);
    }

    /// <summary>The list's filter button, a funnel that fills while any filter is on.</summary>
    private void AddListFilterButton(Box header)
    {
        void Add(SimpleAction a) => _filterActions.AddAction(a);
        _listFilterButton = MenuButton.New();
        _listFilterGlyph = new PullDownGlyph(PullDownGlyph.Kind.Filter);
        _listFilterButton.SetTooltipText("Show only some markups: by status, author, sheet or layer, only measurements, or changed since a time");
        PullDownGlyph.Apply(_listFilterButton, _listFilterGlyph);
        A11y.Label(_listFilterButton, "Filter the Markups List", "off");
        header.Append(_listFilterButton);
        Add(Toggle("measures", 
            on: () => _viewFilters.MeasurementsOnly, change: ListFilter.ToggleMeasurements));
        Add(Toggle("photos", 
            on: () => _viewFilters.PhotosOnly, change: ListFilter.TogglePhotos));
        Add(Toggle("rfi", 
            on: () => _viewFilters.RfiOnly, change: ListFilter.ToggleRfi));
        // This Sheet follows the open sheet, by the label the list gives it.
        Add(Toggle("this-sheet", 
            on: () => ListFilter.IsThisSheet(_viewFilters, CurrentSheetLabel()),
            change: a => ListFilter.OnlySheet(a, CurrentSheetLabel())));
        // All Sheets is on exactly when no sheet is filtered.
        Add(Toggle("all-sheets", 
            on: () => _viewFilters.Sheets.Count == 0, change: ListFilter.EverySheet));
        var clear = SimpleAction.New("clear", null);
        clear.OnActivate += (_, _) => ClearListFilters();
        Add(clear);
        // The filter actions are reached from the panel under the "lf." prefix.
        _markupsPanel.InsertActionGroup("lf", _filterActions);
    }

    /// <summary>The open sheet's label, "" when the document has no pages.</summary>
    private string CurrentSheetLabel() =>
        _pageCount > 0 ? _model.LabelFor(_pageIndex) : "";

    private SimpleAction Toggle(string name, Func<bool> on, Func<ListArrangement, ListArrangement> change)
    {
        // The initial state comes from on() at creation. Later states are set by
        // SyncListFilterMenu.
        var a = SimpleAction.NewStateful(name, null, Variant.NewBoolean(on()));
        // Activating only changes the filters. The checked state is not flipped here.
        a.OnActivate += (_, _) => SetListFilters(change(_viewFilters));
        return a;
    }

    /// <summary>The menu and the glyph: which conditions are on, what there are choices for.</summary>
    private void SyncListFilterMenu()
    {
        void State(string name, bool on)
        {
            if (_filterActions.LookupAction(name) is SimpleAction s)
                s.SetState(Variant.NewBoolean(on));
        }
        // Does nothing before the filter button is built.
        if (_listFilterButton == null) return;
        var args = _viewFilters;
        // The count includes the changed-since time when one is set.
        int on = ListFilter.Count(args, ChangedSince.HasValue);
        _listFilterGlyph.Active = on > 0;
        _listFilterButton.SetTooltipText(ListFilter.ButtonTip(on));
        // The state in words, for assistive technology.
        A11y.Label(_listFilterButton, "Filter the Markups List",
            on > 0 ? $"{on} on" : "off");
        // The table's filter button, when it exists, mirrors the list's.
        if (_tableFilterButton != null && _tableFilterGlyph != null)
        {
            _tableFilterGlyph.Active = on > 0;
            _tableFilterButton.SetTooltipText(ListFilter.ButtonTip(on));
            A11y.Label(_tableFilterButton, "Filter the Markups Table",
                on > 0 ? $"{on} on" : "off");
        }
        // The choices track the markups; the menu is rebuilt only when the set of them changed.
        var statuses = ListFilter.StatusChoices(ProfileStatuses.Current, _listUnfiltered);
        var authors = ListFilter.AuthorChoices(_listUnfiltered);
        var sheets = ListFilter.SheetChoices(_listUnfiltered);
        var layers = ListFilter.LayerChoices(_listUnfiltered);
        // The separators are control characters the choices do not hold.
        string key = string.Join("\x1", statuses) + "\x2" + string.Join("\x1", authors)
            + "\x2" + string.Join("\x1", sheets) + "\x2" + string.Join("\x1", layers)
            + "\x2" + ChangedSince;
        if (key != _listFilterMenuKey)
        {
            _listFilterMenuKey = key;
            _filterStatuses = statuses;
            _filterAuthors = authors;
            _filterSheets = sheets;
            _filterLayers = layers;
            BuildListFilterMenu();
        }
        // The indices match the action names BuildListFilterMenu gave. The choice lists are
        // replaced only together with a rebuild, so the two stay in step.
        for (int i = 0; i < _filterStatuses.Count; i++)
            State($"status-{i}", ListFilter.Has(args.Statuses, _filterStatuses[i], true));
        for (int i = 0; i < _filterAuthors.Count; i++)
            State($"author-{i}", ListFilter.Has(args.Authors, _filterAuthors[i], false));
        for (int i = 0; i < _filterSheets.Count; i++)
            State($"sheet-{i}", ListFilter.Has(args.Sheets, _filterSheets[i], false));
        for (int i = 0; i < _filterLayers.Count; i++)
            State($"layer-{i}", ListFilter.Has(args.Layers, _filterLayers[i], false));
        State("measures", args.MeasurementsOnly);
        State("photos", args.PhotosOnly);
        State("rfi", args.RfiOnly);
        State("this-sheet", ListFilter.IsThisSheet(args, CurrentSheetLabel()));
        State("all-sheets", args.Sheets.Count == 0);
        if (_filterActions.LookupAction("clear") is SimpleAction c)
            c.SetEnabled(ListFilter.Count(args, ChangedSince.HasValue) > 0);
    }

    /// <summary>The choices rebuilt as menu items, one action per choice under an "lf." prefix.</summary>
    private void BuildListFilterMenu()
    {
        // Actions for the previous choices are removed so that stale indices do not linger. The
        // fixed actions are not in this list and survive.
        foreach (var n in _filterActionNames) _filterActions.RemoveAction(n);
        _filterActionNames.Clear();
        Menu Choices(string prefix, List<string> values, Func<ListArrangement, string, ListArrangement> toggle)
        {
            var section = Menu.New();
            for (int i = 0; i < values.Count; i++)
            {
                string v = values[i], name = prefix + "-" + i.ToString(CultureInfo.InvariantCulture);
                _filterActions.AddAction(Toggle(name,
                    on: () => false, change: a => toggle(a, v)));
                _filterActionNames.Add(name);
                // Underscores are doubled so the menu does not take them as mnemonics.
                section.Append(v.Replace("_", "__"), "lf." + name);
            }
            // No action named "none" is added to the group.
            if (values.Count == 0) section.Append("None on these markups", "lf.none");
            return section;
        }
        var menu = Menu.New();
        var fields = Menu.New();
        fields.AppendSubmenu("Status", Choices("status", _filterStatuses,
            (a, v) => ListFilter.ToggleStatus(a, v)));
        fields.AppendSubmenu("Author", Choices("author", _filterAuthors,
            (a, v) => ListFilter.ToggleAuthor(a, v)));
        var sheets = Menu.New();
        var place = Menu.New();
        place.Append("This Sheet", "lf.this-sheet");
        place.Append("All Sheets", "lf.all-sheets");
        sheets.AppendSection(null, place);
        // The This Sheet and All Sheets items are always shown. The per-sheet section appears only
        // when there are sheets to pick from.
        if (_filterSheets.Count > 0)
            sheets.AppendSection(null, Choices("sheet", _filterSheets,
                (a, v) => ListFilter.ToggleSheet(a, v)));
        fields.AppendSubmenu("Sheet", sheets);
        fields.AppendSubmenu("Layer", Choices("layer", _filterLayers,
            (a, v) => ListFilter.ToggleLayer(a, v)));
        fields.Append("Measurements Only", "lf.measures");
        fields.Append("Has Photos", "lf.photos");
        fields.Append("RFIs and Submittals Only", "lf.rfi");
        menu.AppendSection(null, fields);
        var since = Menu.New();
        since.Append(HistoryRows.ChangedSinceTitle(ChangedSince, CultureInfo.CurrentCulture)
            .Replace("_", "__"), "list.changed-since");
        menu.AppendSection(null, since);
        var clear = Menu.New();
        clear.Append("Clear Filters", "lf.clear");
        menu.AppendSection(null, clear);
        _listFilterButton.SetMenuModel(menu);
        // Both buttons share one menu model.
        _tableFilterButton?.SetMenuModel(menu);
    }

    /// <summary>Applies a new set of filters and refreshes the rows.</summary>
    private void SetListFilters(ListArrangement a)
    {
        // The columns stay as arranged: filtering changes what is listed, not how.
        _viewFilters = a;
        RefreshMarkupsList();
    }

    /// <summary>Turns every filter off, the removal of the changed-since time included.</summary>
    private void ClearListFilters()
    {
        _viewFilters = ListFilter.Cleared(_viewFilters);
        // This document's mark goes with the conditions. A view's mark is another document's:
        // clearing here must not erase it and mark this one as changed.
        if (ChangedSince == null) { RefreshMarkupsList(); return; }
        // The changed-since mark is removed by ClearChangesAsync when HaloSince is set, and by
        // SetChangedFilter(null) otherwise.
        if (HaloSince != null) ClearChangesAsync(); else SetChangedFilter(null);
    }

    /// <summary>
    /// What the next saved view would remember of how the list stands: the filters, plus the
    /// sort, grouping, modified-by column, search text, changed-since time, scope and table
    /// layout.
    /// </summary>
    private ListArrangement CaptureListArrangement() => _viewFilters with
    {
        Sort = _list.Sort,
        Groups = _list.ShowGroups,
        ModifiedBy = AppSettings.ListShowModifiedBy,
        Filter = _listFilter.GetText().Trim(),
        ChangedSince = ChangedSince,
        WholeSet = _listScope == ListScope.Set,
        Table = _tableState.Layout,
    };

    /// <summary>
    /// The View pull-down's mark and contents, for the list as they stand now. The highlighted
    /// item is the view the list currently matches; when the menu's contents would differ,
    /// it is marked for a rebuild.
    /// </summary>
    private void SyncListViewsMenu()
    {
        var stored = ListViews.Stored;
        // The last chosen view's name is passed only when there is one.
        var current = ListViews.Current(stored, CaptureListArrangement(),
            AppSettings.ListView.Length > 0 ? AppSettings.ListView : null, _setFolder != null);
        _viewAction.SetState(Variant.NewString(current ?? ""));
        // This key must be built exactly as in ListViewsMenu. It changes when the stored views
        // change, when the last view changes, or when the list starts or stops matching that view.
        string key = ListViews.Serialize(stored) + "\x1" + AppSettings.ListView + "\x1"
            + (current == AppSettings.ListView);
        // Setting _listMenuPro to null marks the menu for a rebuild.
        if (key != _listMenuViews) _listMenuPro = null;
    }

    /// <summary>
    /// The View pull-down: the saved views, then saving, and updating, renaming, deleting or
    /// resetting the one the list was last set to, then managing them all.
    /// </summary>
    private Menu ListViewsMenu()
    {
        var stored = ListViews.Stored;
        var current = ListViews.Current(stored, CaptureListArrangement(),
            AppSettings.ListView.Length > 0 ? AppSettings.ListView : null, _setFolder != null);
        // Recorded so that SyncListViewsMenu can tell whether this menu is out of date.
        _listMenuViews = ListViews.Serialize(stored) + "\x1" + AppSettings.ListView + "\x1"
            + (current == AppSettings.ListView);
        var model = Menu.New();
        var views = Menu.New();
        foreach (var v in ListViews.Effective(stored))
        {
            var item = MenuItem.New(v.Name.Replace("_", "__"), null);
            item.SetActionAndTargetValue("list.view", Variant.NewString(v.Name));
            views.AppendItem(item);
        }
        model.AppendSection(null, views);
        var acts = Menu.New();
        acts.Append("Save View…", "list.view-save");
        if (LastListView() is { } last)
        {
            // Update appears only when the list no longer matches that view.
            if (current != last.Name)
                acts.Append(ListViewText.Update(last.Name).Replace("_", "__"), "list.view-update");
            // User views can be renamed and deleted. A built-in view offers Reset, and only once
            // it has been saved over.
            if (!ListViews.IsBuiltin(last.Name))
            {
                acts.Append("Rename View…", "list.view-rename");
                acts.Append("Delete View", "list.view-delete");
            }
            else if (ListViews.IsChanged(stored, last.Name))
                acts.Append(ListViewText.Reset(last.Name).Replace("_", "__"), "list.view-reset");
        }
        model.AppendSection(null, acts);
        var manage = Menu.New();
        manage.Append("Manage Views…", "list.view-manage");
        model.AppendSection(null, manage);
        return model;
    }

    /// <summary>
    /// Chooses a view: its filters, table layout, sort, grouping, modified-by column, search
    /// text and changed-since time are put on the list, it becomes the current view, and the
    /// list takes the scope it saved.
    /// </summary>
    private void ApplyListView(SavedListView view)
    {
        var a = view.Arrangement;
        _viewFilters = a;
        // The table layout is applied only when the view saved one.
        if (a.Table != null) _tableState.Set(a.Table);
        _list.SetSort(a.Sort);
        _list.ShowGroups = a.Groups;
        // The grouping is kept as the setting too.
        AppSettings.ListGroupHeaders = a.Groups;
        // The setting is written only when it differs.
        if (AppSettings.ListShowModifiedBy != a.ModifiedBy)
            AppSettings.ListShowModifiedBy = a.ModifiedBy;
        _modifiedByBuilt = a.ModifiedBy;
        _modifiedByAction.SetState(Variant.NewBoolean(a.ModifiedBy));
        _listFilter.SetText(a.Filter);
        // The view's changed-since time is recorded against the open document's path.
        _changesPath = _path;
        _changedSince = a.ChangedSince;
        AppSettings.ListView = view.Name;
        // The whole set is used only when the view saved it, a set folder is open and the edition
        // is Pro. Otherwise the scope is the document.
        var scope = a.WholeSet && _setFolder != null && Edition.IsPro
            ? ListScope.Set : ListScope.File;
        // A scope change goes through SetListScopeAsync. Otherwise the list is refreshed here.
        if (scope != _listScope) SetListScopeAsync(scope);
        else RefreshMarkupsList();
    }

    /// <summary>Names a view after the current columns and filters and puts it on the list.</summary>
    private async Task SaveListViewAsAsync()
    {
        var name = ListViews.CleanName(await Dialogs.AskTextAsync(Window, "Save View",
            "Save the list's columns, grouping, sort and filters as a view. Views are for "
                + "every document and travel in profiles.", AppSettings.ListView, "Save"));
        if (name == null || _closed) return;
        var existing = ListViews.Find(ListViews.Stored, name);
        // Saving under the current view's name asks nothing. Taking another existing view's name
        // must be confirmed.
        if (existing != null && existing.Name != AppSettings.ListView
            && !await Dialogs.ConfirmAsync(Window, ListViewText.ReplaceTitle(existing.Name),
                "A view with that name exists. Replacing it saves the list as it is "
                    + "now under that name.",
                "Replace", false))
            return;
        SaveListView(name);
    }

    /// <summary>Saves the current columns and filters under the name and makes it the current view.</summary>
    private void SaveListView(string name)
    {
        var stored = ListViews.Save(ListViews.Stored, name, CaptureListArrangement());
        ListViews.Stored = stored;
        // A stored name the save merged into (case differs) is the one that applies.
        AppSettings.ListView = ListViews.Find(stored, name)?.Name ?? name;
        BuildListMenu();
    }

    /// <summary>
    /// Renames a user's view, keeping what it holds and pointing the list at the new name.
    /// Returns whether it happened; taken, built-in and empty names are refused with a note.
    /// </summary>
    private async Task<bool> RenameListViewAsync(string name)
    {
        var text = await Dialogs.AskTextAsync(Window, "Rename View",
            ListViewText.RenamePrompt(name), name, "Rename");
        if (text == null || _closed) return false;
        var stored = ListViews.Rename(ListViews.Stored, name, text);
        if (stored == null)
        {
            await Dialogs.InfoAsync(Window, "Rename View",
                "That name is taken, or belongs to a built-in view.");
            return false;
        }
        ListViews.Stored = stored;
        // View names match regardless of case, so the current view follows its rename. The new
        // name is cleaned the same way.
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase))
            AppSettings.ListView = ListViews.CleanName(text);
        BuildListMenu();
        return true;
    }

    /// <summary>Asks and, when confirmed, deletes a user's view; the list itself is unchanged.</summary>
    private async Task<bool> DeleteListViewAsync(string name)
    {
        if (!await Dialogs.ConfirmAsync(Window, ListViewText.DeleteTitle(name),
            "The list stays as it is; only the saved view goes.", "Delete", true))
            return false;
        ListViews.Stored = ListViews.Delete(ListViews.Stored, name);
        // Deleting the current view leaves no view chosen.
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase))
            AppSettings.ListView = "";
        BuildListMenu();
        return true;
    }

    /// <summary>
    /// Puts a user's overridden built-in back to what it ships as; if the view is the one
    /// applied, its arrangement is applied afresh.
    /// </summary>
    private void ResetListView(string name)
    {
        ListViews.Stored = ListViews.Reset(ListViews.Stored, name);
        // A reset view is applied afresh only when it is the current view and a built-in of that
        // name exists.
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase)
            && ListViews.Builtin(name) is { } built)
        {
            ApplyListView(built);
            return;
        }
        BuildListMenu();
    }

    /// <summary>
    /// A list of the views with their descriptions, built-ins and user's own alike, and the
    /// acts that differ: Apply, Rename (the user's), Reset (the built-ins') and Delete.
    /// </summary>
    private async Task ManageListViewsAsync()
    {
        string select = AppSettings.ListView;
        // The sheet opens again after each rename, delete or reset, so the list shows the change.
        // It ends on Done, Cancel, Apply, or when the window closes.
        while (!_closed)
        {
            var stored = ListViews.Stored;
            var views = ListViews.Effective(stored);
            string[] names = [.. views.Select(v => v.Name
                + (ListViews.IsChanged(stored, v.Name) ? " (built-in, changed)"
                    : ListViews.IsBuiltin(v.Name) ? " (built-in)" : ""))];
            var drop = A11y.Named(DropDown.NewFromStrings(names), "View");
            // A name that is not found gives -1, which selects the first view.
            drop.SetSelected((uint) Math.Max(0, views.FindIndex(v =>
                string.Equals(v.Name, select, StringComparison.OrdinalIgnoreCase))));
            var detail = FormGrid.Note(ListViews.Describe(views[(int) drop.GetSelected()]));
            detail.SetWrap(true);
            detail.SetMaxWidthChars(48);
            drop.OnNotify += (_, e) =>
            {
                // Selections past the end of the views are ignored.
                if (e.Pspec.GetName() != "selected" || drop.GetSelected() >= views.Count) return;
                detail.SetLabel(ListViews.Describe(views[(int) drop.GetSelected()]));
                // The description is hidden when it is empty.
                detail.SetVisible(detail.GetLabel().Length > 0);
            };
            drop.SetHalign(Align.Start);
            drop.SetSizeRequest(FormStyle.Sheet.Wide, -1);
            var content = Box.New(Orientation.Vertical, 0);
            content.Append(drop);
            content.Append(detail);
            var answer = await AskSheetAsync("Markups List Views",
                "Built-in views can be changed (save over them) and reset; "
                    + "your own can be renamed and deleted.", content,
                [("rename", "Rename…"), ("delete", "Delete"), ("reset", "Reset")],
                [
                    ("done", "Done"),
                    ("apply", "Apply"),
                ], "apply");
            if (_closed || answer is "done" or "cancel") return;
            // Clamped so that a selection past the end takes the last view.
            var view = views[(int) Math.Min(drop.GetSelected(), (uint) (views.Count - 1))];
            select = view.Name;
            switch (answer)
            {
                case "apply":
                    ApplyListView(view);
                    return;
                case "rename":
                    // A built-in is refused with the same note RenameListViewAsync gives for a
                    // taken name.
                    if (ListViews.IsBuiltin(view.Name))
                    {
                        await Dialogs.InfoAsync(Window, "Rename View",
                            "That name is taken, or belongs to a built-in view.");
                        continue;
                    }
                    if (!await RenameListViewAsync(view.Name)) continue;
                    // After a rename, null matches no name, so the next round selects the first
                    // view.
                    select = null;
                    continue;
                case "delete":
                    // Deleting a built-in is ignored without a note.
                    if (ListViews.IsBuiltin(view.Name)) continue;
                    await DeleteListViewAsync(view.Name);
                    continue;
                case "reset":
                    ResetListView(view.Name);
                    continue;
            }
        }
    }

    /// <summary>The culture the app formats in.</summary>
    private static CultureInfo Culture => CultureInfo.CurrentCulture;
}
