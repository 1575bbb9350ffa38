/*
 * Drives the inspector for a selected link, the link context menu, and the markups list's filter
 * menu and saved views. Most link actions read _selectedLink and send a script for the web view
 * through ExecAsync. List filters live in _viewFilters, and each change goes through
 * SetListFilters to RefreshList. A view stores the filters together with the list's sort,
 * grouping, text filter, changed-since time and scope; views are kept in ListViews.Stored, and
 * AppSettings.ListView names the last one applied or saved. The filter and views menus are rebuilt
 * every time they open, so their checks and enabled states follow the current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Returns true when it has taken over the inspector. That happens either for a link with no
    /// markups selected, or for the spaces list when Spaces.ShowsList says so. Otherwise it hides
    /// only the link and space rows and returns false. When it takes over, every row is hidden
    /// first so only its own rows show. If both cases apply, the link wins.
    /// </summary>
    private bool ShowLinkInspector()
    {
        bool showLink = _selectedLink != null && _selection.Count == 0;
        bool showSpaces = Spaces.ShowsList(_tool, _selection.Count, _selectedLink != null);
        if (!showLink && !showSpaces)
        {
            foreach (var control in LinkRowControls.Concat(SpaceListRowControls))
                ShowRow(control, false);
            return false;
        }
        foreach (var control in _rowLabels.Keys.ToList())
            ShowRow(control, false);
        bool editable = EditionRules.InspectorEditable(Edition.IsPro);
        if (showSpaces && !showLink)
        {
            ShowSpacesList(editable);
            return true;
        }
        var link = _selectedLink!;
        _inspectorTitle.Text = Links.PanelTitle(link);
        _inspectorHint.Text = "";
        _inspectorHint.Visible = false;
        _linkTargetLabel.Text = Links.TargetOf(link);
        _linkNoteLabel.Text = Links.PanelNote(link, "Ctrl-click");
        _linkBorderBox.SelectedIndex = Links.BorderIndex(Links.BorderOf(link));
        _linkColourShown = Links.ColourOf(link);
        _linkColourButton.Text = _linkColourShown;
        _linkColourButton.Image = InspectorSwatch(_linkColourShown);
        // Links for which IsOther is true can still have their border and colour changed and be
        // removed, but they cannot be edited or followed.
        bool other = Links.IsOther(link);
        // Border, colour and remove share one rule: the inspector must be editable in this edition
        // and the Links command allowed.
        _linkBorderBox.Enabled = _linkColourButton.Enabled = _linkRemoveButton.Enabled =
            editable && Allowed(Command.Links);
        _linkEditButton.Enabled = editable && Allowed(Command.EditLink) && !other;
        _linkFollowButton.Enabled = !other;
        ShowRow(_linkTargetLabel, true);
        // The note row is shown only when PanelNote returned some text.
        ShowRow(_linkNoteLabel, _linkNoteLabel.Text.Length > 0);
        ShowRow(_linkBorderBox, true);
        ShowRow(_linkColourButton, true);
        ShowRow(_linkButtonsRow, true);
        UpdateInspectorSections();
        return true;
    }

    /// <summary>
    /// Sends the patch as a script keyed by the link's id. It does nothing without a selected link,
    /// without an id, or when the Links command is not allowed.
    /// </summary>
    private void UpdateSelectedLink(JsonObject patch)
    {
        var link = _selectedLink;
        if (link == null) return;
        var id = Markup.Text(link, "id");
        if (string.IsNullOrEmpty(id) || !Allowed(Command.Links)) return;
        ExecAsync(Links.UpdatePatchScript(id, patch));
    }

    private void EditSelectedLink()
    {
        var link = _selectedLink;
        if (link != null && Allowed(Command.EditLink))
            ShowLinkDialog(LinkDraft.FromLink(link, AppSettings.LinkColour));
    }

    /// <summary>
    /// No permission check here, unlike edit and remove; following needs only a link with an id.
    /// </summary>
    private void FollowSelectedLink()
    {
        var link = _selectedLink;
        if (link == null) return;
        var id = Markup.Text(link, "id");
        if (!string.IsNullOrEmpty(id)) ExecAsync(Links.FollowScript(id));
    }

    private void RemoveSelectedLink()
    {
        // The remove script carries no id, unlike the follow and update scripts.
        if (_selectedLink != null && Allowed(Command.RemoveLink))
            ExecAsync(Links.RemoveScript());
    }

    /// <summary>
    /// Claims the right-click only when it lands on no markup and a link is selected. It returns
    /// false otherwise so the caller can show another menu. Null entries from the edition's list
    /// become separators, and commands LinkContextItem has no item for are skipped.
    /// </summary>
    private bool ShowLinkContextMenu(ContextRequest request)
    {
        if (request.Ids.Count > 0 || _selectedLink == null)
            return false;
        var menu = new ContextMenuStrip();
        foreach (var command in EditionRules.LinkContextMenu(Edition.IsPro))
        {
            if (command == null) menu.Items.Add(new ToolStripSeparator());
            else if (LinkContextItem(command.Value, request, true) is { } item) menu.Items.Add(item);
        }
        // Disposal is posted to the message loop rather than done inside the menu's own Closed
        // event.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        // The request is in DIPs, the menu takes physical pixels.
        double scale = DeviceDpi / 96.0;
        // At 144 DPI the scale is 1.5, so a request at (100, 40) shows the menu at (150, 60).
        menu.Show(_webView, new Point(
            (int)Math.Round(request.X * scale), (int)Math.Round(request.Y * scale)));
        return true;
    }

    /// <summary>A context-menu command: runs <paramref name="run"/>, greyed out where not enabled.</summary>
    private static ToolStripMenuItem ActionItem(string text, Action run, bool enabled) =>
        new(text, null, (_, _) => run()) { Enabled = enabled };

    /// <summary>
    /// Returns null for any command it does not know, and the caller drops it. Add Link is enabled
    /// only when exactly one markup was under the click and links are available.
    /// </summary>
    private ToolStripItem? LinkContextItem(Command command, ContextRequest request, bool overLink)
    {
        switch (command)
        {
            case Command.FollowLink:
                return ActionItem("&Follow Link", FollowSelectedLink, _selectedLink != null && !Links.IsOther(_selectedLink));
            case Command.EditLink:
                return ActionItem("&Edit Link…", EditSelectedLink, _selectedLink != null && !Links.IsOther(_selectedLink));
            case Command.RemoveLink:
                return ActionItem("&Remove Link", RemoveSelectedLink, true);
            case Command.AddLink:
                return ActionItem("Add L&ink to Markup…", AddLinkToSelectedMarkup, request.Ids.Count == 1 && LinksAvailable);
            case Command.FitPage:
                return ActionItem("&Fit Page", () => Call("fit"), true);
            default:
                return null;
        }
    }

    private void OpenLinkAddress(string href)
    {
        // Nothing happens once the form is disposed or when Links rejects the address. Otherwise
        // the full address is shown for confirmation before it opens outside the app.
        if (IsDisposed || !Links.IsOpenable(href)) return;
        if (MessageBox.Show(this, "Open link?\n\n" + href, Edition.DisplayName,
            MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
        {
            OpenExternal(href);
        }
    }

    // A tip being read wins over what is selected; without one the count comes back.
    private string BandRightText() =>
        Links.Band(_linkHover, _selection.Count > 0 ? Look.BandRight(null, _selection.Count) : "");

    private void AddListViewItems(ToolStripDropDownButton menu)
    {
        _viewsItem = new ToolStripMenuItem("Views") { ToolTipText = "Saved arrangements of the list: columns, grouping, sort and filters" };
        // This placeholder gives the submenu an item so it can open; FillViewsMenu replaces it on
        // every opening.
        _viewsItem.DropDownItems.Add(new ToolStripMenuItem("Save View…"));
        _viewsItem.DropDownOpening += (_, _) => FillViewsMenu();
        // Both inserts go to index 0, so Views ends up at the top with the separator below it.
        menu.DropDownItems.Insert(0, new ToolStripSeparator());
        menu.DropDownItems.Insert(0, _viewsItem);
    }

    private List<MarkupRow> ListViewRows(List<MarkupRow> rows)
    {
        // The unfiltered rows are kept so the filter menu can offer authors, statuses and sheets
        // from every markup, not only the ones shown.
        _listUnfiltered = rows;
        return ListViews.FilterRows(rows, _viewFilters);
    }

    private void AddListFilterButton()
    {
        _listFilterButton = new FlatPullDownButton(FlatPullDownButton.GlyphKind.Filter)
        {
            Text = "Filter",
            ToolTipText = "Show only some markups: by status, author or sheet, only measurements, or changed since a time",
            AutoToolTip = false,
            AccessibleName = "Filter the Markups List",
        };
        // This is a placeholder so the drop-down can open; FillListFilterMenu rebuilds it each
        // time.
        _listFilterButton.DropDownItems.Add(new ToolStripMenuItem("Clear Filters"));
        _listFilterButton.DropDown.ShowItemToolTips = true;
        _listFilterButton.DropDownOpening += (_, _) => FillListFilterMenu();
        _listBar.Items.Add(_listFilterButton);
    }

    private void FillListFilterMenu()
    {
        // Every item's click builds its new arrangement from this snapshot taken when the menu
        // opened.
        var arrangement = _viewFilters;
        // A category is checked when it has any filter set; an empty category gets a disabled note
        // instead of an empty drop-down.
        ToolStripMenuItem Sub(string title, bool on, IEnumerable<ToolStripItem> children)
        {
            var item = new ToolStripMenuItem(title) { Checked = on };
            var items = children.ToList();
            if (items.Count == 0)
            {
                // A drop-down that opens on nothing; say what is missing instead.
                items.Add(new ToolStripMenuItem("None on these markups") { Enabled = false });
            }
            item.DropDownItems.AddRange(items.ToArray());
            return item;
        }

        ToolStripMenuItem ListOption(string title, bool on, Func<ListArrangement, ListArrangement> change)
        {
            var item = new ToolStripMenuItem(title) { Checked = on };
            item.Click += (_, _) => SetListFilters(change(arrangement));
            return item;
        }

        var items = _listFilterButton!.DropDownItems;
        items.Clear();

        items.Add(Sub("Status", arrangement.Statuses.Count > 0,
            ListFilter.StatusChoices(ProfileStatuses.Current, _listUnfiltered).Select(s =>
            {
                var item = new ToolStripMenuItem(s) { Checked = ListFilter.StatusShown(arrangement, s) };
                // Checked holds whether the status is shown now, so a click asks for the opposite.
                item.Click += (_, _) => SetListFilters(ListFilter.WithStatus(arrangement, s, !item.Checked));
                return item;
            })));

        items.Add(Sub("Author", arrangement.Authors.Count > 0,
            ListFilter.AuthorChoices(_listUnfiltered).Select(a =>
            {
                var item = new ToolStripMenuItem(a) { Checked = ListFilter.AuthorShown(arrangement, a) };
                item.Click += (_, _) => SetListFilters(ListFilter.WithAuthor(arrangement, a, !item.Checked));
                return item;
            })));

        var sheets = new List<ToolStripItem>();
        // "This Sheet" is offered only when the document has sheets, using the label of the
        // current page.
        if (SheetCount > 0)
        {
            var here = _model!.LabelFor(_pageIndex);
            sheets.Add(ListOption("This Sheet", ListFilter.IsThisSheet(arrangement, here),
                x => ListFilter.OnlySheet(x, here)));
        }
        // "All Sheets" is checked exactly when no sheet filter is set; choosing it clears that
        // filter.
        sheets.Add(ListOption("All Sheets", arrangement.Sheets.Count == 0, ListFilter.EverySheet));
        var sheetChoices = ListFilter.SheetChoices(_listUnfiltered);
        if (sheetChoices.Count > 0) sheets.Add(new ToolStripSeparator());
        sheets.AddRange(sheetChoices.Select(s =>
        {
            var item = new ToolStripMenuItem(s) { Checked = ListFilter.SheetShown(arrangement, s) };
            item.Click += (_, _) => SetListFilters(ListFilter.WithSheet(arrangement, s, !item.Checked));
            return item;
        }));
        items.Add(Sub("Sheet", arrangement.Sheets.Count > 0, sheets));

        items.Add(ListOption("Measurements Only", arrangement.MeasurementsOnly, ListFilter.ToggleMeasurements));

        items.Add(new ToolStripSeparator());
        // "&" is doubled so it shows as text rather than marking a menu mnemonic. The item works
        // only when the document is ready and has both an id and a path.
        var when = new ToolStripMenuItem(
            HistoryRows.ChangedSinceTitle(ChangedSince, System.Globalization.CultureInfo.CurrentCulture)
                .Replace("&", "&&"))
        {
            Checked = ChangedSince.HasValue,
            Enabled = _ready && _docId != null && _path != null,
            ToolTipText = "List only the markups created or modified after a time",
        };
        when.Click += (_, _) => AskChangesSinceAsync(true);
        items.Add(when);

        items.Add(new ToolStripSeparator());
        var clear = new ToolStripMenuItem("Clear Filters");
        // The count includes the changed-since filter, so a list filtered only by time can still
        // be cleared.
        clear.Enabled = ListFilter.Count(arrangement, ChangedSince.HasValue) > 0;
        clear.Click += (_, _) => ClearListFilters();
        items.Add(clear);
    }

    private void SetListFilters(ListArrangement arrangement)
    {
        _viewFilters = arrangement;
        RefreshList(true);
    }

    /// <summary>
    /// The changed-since filter is held apart from _viewFilters. When it is on, ClearChangedFilter
    /// is called instead of refreshing here.
    /// </summary>
    private void ClearListFilters()
    {
        _viewFilters = ListFilter.Cleared(_viewFilters);
        if (ChangedSince.HasValue)
        {
            ClearChangedFilter();
        }
        else RefreshList(true);
    }

    private void UpdateListFilterButton()
    {
        // This does nothing until AddListFilterButton has built the button. With two filters on,
        // for example, the accessible description reads "2 on".
        if (_listFilterButton == null) return;
        var count = ListFilter.Count(_viewFilters, ChangedSince.HasValue);
        _listFilterButton.Text = ListFilter.Title(count);
        _listFilterButton.ToolTipText = ListFilter.ButtonTip(count);
        _listFilterButton.AccessibleDescription = count > 0 ? $"{count} on" : "off";
        if (_listFilterButton is FlatPullDownButton flat) flat.Active = count > 0;
    }

    /// <summary>
    /// Combines the stored filters with the list's live state. WholeSet is true only while the list
    /// shows the whole set.
    /// </summary>
    private ListArrangement CaptureListArrangement() => _viewFilters with
    {
        Sort = _list.Sort,
        Groups = _list.ShowGroups,
        ModifiedBy = AppSettings.ListShowModifiedBy,
        Filter = _filterBox.Text.Trim(),
        ChangedSince = ChangedSince,
        WholeSet = _listScope == ListScope.Set,
    };

    /// <summary>
    /// Gives the name of the stored view that matches the list as it is now. The last used view
    /// name is passed as a hint, and so is whether a set folder exists. FillViewsMenu compares this
    /// name to decide which view is checked.
    /// </summary>
    private string CurrentListView() => ListViews.Current(
        ListViews.Stored, CaptureListArrangement(),
        AppSettings.ListView.Length > 0 ? AppSettings.ListView : null,
        _setFolder != null);
    private void FillViewsMenu()
    {
        var items = _viewsItem!.DropDownItems;
        items.Clear();
        var views = ListViews.Stored;
        var current = CurrentListView();
        foreach (var view in ListViews.Effective(views))
        {
            var captured = view;
            var item = new ToolStripMenuItem(view.Name.Replace("&", "&&"),
                null, (_, _) => ApplyListView(captured)) { Checked = view.Name == current };
            item.ToolTipText = ListViews.Describe(view);
            items.Add(item);
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Save View…", null, (_, _) => SaveListViewAs()));
        // The last used view gets extra items. Update is disabled while the list already matches
        // it. Your own views can be renamed and deleted, and a built-in view gets Reset only once
        // it has been changed.
        var last = AppSettings.ListView.Length > 0 ? ListViews.Find(views, AppSettings.ListView) : null;
        if (last != null)
        {
            var saveItem = new ToolStripMenuItem(ListViewText.Update(last.Name).Replace("&", "&&"),
                null, (_, _) => SaveListView(last.Name))
            { Enabled = current != last.Name };
            saveItem.ToolTipText = "Save the list as it is now under this view's name";
            items.Add(saveItem);
            if (!ListViews.IsBuiltin(last.Name))
            {
                items.Add(new ToolStripMenuItem("Rename View…", null, (_, _) => RenameListView(last.Name)));
                items.Add(new ToolStripMenuItem("Delete View", null, (_, _) => DeleteListView(last.Name)));
            }
            else if (ListViews.IsChanged(views, last.Name))
            {
                // Built-ins cannot be deleted; there is only to make them right again.
                var reset = new ToolStripMenuItem(ListViewText.Reset(last.Name), null, (_, _) => ResetListView(last.Name));
                reset.ToolTipText = "Back to the view as Allelin PDF ships it";
                items.Add(reset);
            }
        }
        items.Add(new ToolStripSeparator());
        items.Add(new ToolStripMenuItem("Manage Views…", null, (_, _) => ManageListViews()));
    }

    /// <summary>
    /// Applies every part of the view: filters, sort, grouping, the modified-by column, the text
    /// filter and changed-since. It then remembers the view's name.
    /// </summary>
    private void ApplyListView(SavedListView view)
    {
        var arrangement = view.Arrangement;
        _viewFilters = arrangement;
        _list.SetSort(arrangement.Sort);
        _list.ShowGroups = arrangement.Groups;
        AppSettings.ListGroupHeaders = arrangement.Groups;
        // The setting is written only when it actually changes.
        if (AppSettings.ListShowModifiedBy != arrangement.ModifiedBy) AppSettings.ListShowModifiedBy = arrangement.ModifiedBy;
        _modifiedByBuilt = arrangement.ModifiedBy;
        _filterBox.Text = arrangement.Filter;
        _filterTimer.Stop();     // pending refresh would overwrite this one
        // The changed-since time is tied to the current document's path.
        _changesPath = _path;
        _changedSince = arrangement.ChangedSince;
        AppSettings.ListView = view.Name;
        // A view may mean every markup of the work rather than this document's.
        var scope = arrangement.WholeSet && _setFolder != null && Edition.IsPro
            ? ListScope.Set : ListScope.File;
        // A change of scope refreshes through SetListScopeAsync; otherwise the list is refreshed
        // here.
        if (scope != _listScope) SetListScopeAsync(scope);
        else RefreshList(true);
    }

    private void SaveListViewAs()
    {
        // The last used view's name is offered as the default.
        var ask = InputDialog.Ask(this, "Save View",
            "Save the list's columns, grouping, sort and filters as a view. Views are for every document and travel in profiles.",
            AppSettings.ListView, false);
        // A null name means the dialog was cancelled or the name was unusable, so nothing is
        // saved.
        var name = ListViews.CleanName(ask);
        if (name == null) return;
        var existing = ListViews.Find(ListViews.Stored, name);
        // Confirmation is asked only when the name belongs to a view other than the last used one.
        // Saving over the current view asks nothing.
        if (existing != null && existing.Name != AppSettings.ListView &&
            MessageBox.Show(this, "A view with that name exists. Replacing it saves the list as it is now under that name.",
                ListViewText.ReplaceTitle(existing.Name), MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
            != DialogResult.OK) return;
        SaveListView(name);
    }

    private void SaveListView(string name)
    {
        var views = ListViews.Save(ListViews.Stored, name, CaptureListArrangement());
        ListViews.Stored = views;
        // Takes the name as ListViews stored it, falling back to the typed name, so the setting
        // matches the stored view.
        AppSettings.ListView = ListViews.Find(views, name)?.Name ?? name;
    }

    /// <summary>
    /// Returns true on success so the manage dialog knows to refill its list. A null from Rename
    /// means the name is taken or belongs to a built-in view.
    /// </summary>
    private bool RenameListView(string name)
    {
        var ask = InputDialog.Ask(this, "Rename View", ListViewText.RenamePrompt(name), name, false);
        if (ask == null) return false;
        var views = ListViews.Rename(ListViews.Stored, name, ask);
        if (views == null)
        {
            MessageBox.Show(this, "That name is taken, or belongs to a built-in view.", "Rename View",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }
        ListViews.Stored = views;
        // The last used view's name follows the rename; names are compared without regard to case.
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase))
            AppSettings.ListView = ListViews.CleanName(ask)!;
        return true;
    }

    /// <summary>
    /// Only the stored view is removed; the list keeps its current arrangement. If it was the last
    /// used view, that setting is emptied.
    /// </summary>
    private bool DeleteListView(string name)
    {
        if (MessageBox.Show(this, "The list stays as it is; only the saved view goes.",
            ListViewText.DeleteTitle(name), MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return false;
        ListViews.Stored = ListViews.Delete(ListViews.Stored, name);
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase)) AppSettings.ListView = "";
        return true;
    }

    private void ResetListView(string name)
    {
        // If the reset view is the one in use, the built-in is applied again so the list matches
        // it; otherwise the list is left alone.
        ListViews.Stored = ListViews.Reset(ListViews.Stored, name);
        if (string.Equals(AppSettings.ListView, name, StringComparison.OrdinalIgnoreCase)
            && ListViews.Builtin(name) is { } builtin)
        {
            ApplyListView(builtin);
        }
    }

    /// <summary>
    /// Opens a modal dialog over the stored views. Fill reloads `views` from ListViews.Stored, and
    /// the list box's indexes map into that list, so every handler checks its index against
    /// `views`.
    /// </summary>
    private void ManageListViews()
    {
        using var dialog = new SheetForm
        {
            Text = "Markups List Views",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new Size(LogicalToDeviceUnits(460), LogicalToDeviceUnits(300)),
        };
        var note = new Label
        {
            Text = "Built-in views can be changed (save over them) and reset; your own can be renamed and deleted.",
            Dock = DockStyle.Top, AutoSize = false, Height = LogicalToDeviceUnits(36),
        };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Views" };
        var detail = new Label
        {
            Dock = DockStyle.Bottom, AutoSize = false, Height = LogicalToDeviceUnits(36),
            ForeColor = SystemColors.GrayText, AutoEllipsis = true,
        };
        var row = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
        };
        var done = new Button { Text = "Done", DialogResult = DialogResult.OK, AutoSize = true };
        var apply = new Button { Text = "Apply", AutoSize = true };
        var rename = new Button { Text = "Rename…", AutoSize = true };
        var delete = new Button { Text = "Delete", AutoSize = true };
        var reset = new Button { Text = "Reset", AutoSize = true };
        // The row flows right to left, so Done sits at the far right, followed leftward by Apply,
        // Reset, Delete and Rename.
        row.Controls.AddRange(new Control[] { done, apply, reset, delete, rename });
        // The filling list is added first so the controls docked to the edges, added after it,
        // claim their edges before it takes the rest.
        dialog.Controls.Add(list);
        dialog.Controls.Add(detail);
        dialog.Controls.Add(row);
        dialog.Controls.Add(note);
        // Done is both accept and cancel, so Enter and Esc both close the dialog.
        dialog.AcceptButton = done; dialog.CancelButton = done;
        var views = new List<SavedListView>();
        // The index is checked because it is -1 when nothing is selected and can outrun `views`
        // while Fill is reloading.
        list.SelectedIndexChanged += (_, _) =>
        {
            var selected = list.SelectedIndex >= 0 && list.SelectedIndex < views.Count
                ? views[list.SelectedIndex] : null;
            apply.Enabled = selected != null;
            rename.Enabled = selected != null && !ListViews.IsBuiltin(selected.Name);
            delete.Enabled = selected != null && !ListViews.IsBuiltin(selected.Name);
            reset.Enabled = selected != null && ListViews.IsChanged(views, selected.Name);
            detail.Text = selected == null ? "" : (ListViews.Describe(selected) +
                (reset.Enabled ? "\nThis one has been changed since Allelin PDF shipped it: reset puts the original back." : ""))
                .Replace("&", "&&");
        };
        apply.Click += (_, _) =>
        {
            var view = list.SelectedIndex >= 0 && list.SelectedIndex < views.Count ? views[list.SelectedIndex] : null;
            if (view != null)
            {
                ApplyListView(view);
                // Setting DialogResult closes the modal dialog once the view is applied.
                dialog.DialogResult = DialogResult.OK;
            }
        };
        rename.Click += (_, _) =>
        {
            int at = list.SelectedIndex;
            if (at < 0 || at >= views.Count) return;
            var view = views[at];
            if (RenameListView(view.Name))
            {
                // The renamed view is the stored one whose name was not in the old list. If none
                // is found, the old entry is used.
                var renamed = ListViews.Stored.FirstOrDefault(v => !views.Any(b => b.Name == v.Name)) ?? view;
                Fill(renamed.Name);
                if (MessageBox.Show(this, $"Show the renamed view, \u201c{renamed.Name}\u201d, now?",
                    ListViewText.RenamedTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
                {
                    ApplyListView(renamed);
                    dialog.DialogResult = DialogResult.OK;
                }
            }
        };
        delete.Click += (_, _) =>
        {
            int at = list.SelectedIndex;
            // After a delete the list is refilled with nothing selected.
            if (at >= 0 && at < views.Count && DeleteListView(views[at].Name)) Fill("");
        };
        reset.Click += (_, _) =>
        {
            int at = list.SelectedIndex;
            if (at < 0 || at >= views.Count) return;
            ResetListView(views[at].Name);
            // `views[at]` is read before Fill replaces `views`, so this is the name from the old
            // list.
            Fill(views[at].Name);
        };
        void Fill(string select)
        {
            views = ListViews.Stored;
            // An Alt+letter would open another menu while the dialog holds its focus.
            static string Plain(string name) => name.Replace("&", "&&");
            list.Items.Clear();
            foreach (var view in views)
                list.Items.Add(Plain(ListViews.IsBuiltin(view.Name) ? $"{view.Name} (built-in)" : view.Name));
            // Reselects by name without regard to case. When the name is not found, the detail and
            // every button are reset here directly.
            int found = views.FindIndex(v => string.Equals(v.Name, select, StringComparison.OrdinalIgnoreCase));
            if (found >= 0) { list.SelectedIndex = found; return; }
            list.ClearSelected();
            detail.Text = "";
            apply.Enabled = rename.Enabled = delete.Enabled = reset.Enabled = false;
        }
        // Opens with the view that matches the list as it is now already selected.
        Fill(CurrentListView());
        dialog.ShowDialog(this);
    }
}
