using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using GLib;
using Gtk;
using WebKit;
using Window = Gtk.Window;

namespace Allelin
{
// The Markups Table docks below the stage in a Paned; a second copy sits in the Markups panel.
internal sealed partial class MainWindow
{
	// The docked and popped-out Markups Tables and their head.
	private MarkupsTableView _dockTable, _popTable;
	private Label _tableCaption;
	private MenuButton _tableFilterButton, _tableViewsButton;
	private PullDownGlyph _tableFilterGlyph;
	private bool _tablePlaced;
	private Action? _tableSlideCancel;

	private Widget WrapStageWithTable(Widget stage)
	{
		// A detached list and a visible table don't start together: the table starts hidden.
		if (AppSettings.ListDetached && AppSettings.MarkupsTableVisible)
		{ AppSettings.MarkupsTableVisible = false; AppSettings.MarkupsTableHidList = false; }
		_dockTable = new MarkupsTableView(_tableState);
		_popTable = new MarkupsTableView(_tableState);
		// Both copies share one table state and the same handlers.
		foreach (var table in new[] { _dockTable, _popTable })
		{
			table.RowsChosen += OnTableRowsChosen;
			table.RowActivated += row => _ = EditMarkupAsync(row);
			table.DeleteRequested += DeleteTableRows;
			// Each handler captures its own table, so the menu opens on the table that asked.
			table.RowMenuRequested += (rows, x, y) => ShowTableRowMenu(table, rows, x, y);
			// In-place edits need a loaded, editable markup of the open file.
			table.EditsInPlace = (row, id) => _loaded && Allowed(Command.EditListComments) && SetRows.IsOpenFile(row, OpenKey)
				&& MarkupsTable.EditsInPlace(row, id);
			table.CommentEdited += (row, text) => _ = EditCellsAsync(row.Id, [("comments", text)]);
			// The Status cell's menu.
			table.StatusEditRequested += (rows, x, y) => ShowTableStatusMenu(table, rows, x, y);
		}
		// Only the docked copy drives the caption.
		_dockTable.RowsChanged += UpdateTableCaption;

		// A bar above the table holds the caption, the filter and views menus and a close button.
		var bar = Box.New(Orientation.Horizontal, 4);
		bar.AddCssClass("rs-table-dock-bar");
		_tableCaption = Chrome.Caption("Markups Table");
		_tableCaption.SetHexpand(true);
		_tableCaption.SetValign(Align.Center);
		_tableCaption.SetEllipsize(Pango.EllipsizeMode.End);
		var closeButton = Button.NewFromIconName("window-close-symbolic");
		closeButton.AddCssClass("flat");
		closeButton.AddCssClass("rs-pin");
		closeButton.SetFocusOnClick(false);
		closeButton.SetTooltipText("Hide the Markups Table (Ctrl+Shift+M)");
		A11y.Label(closeButton, "Hide the Markups Table (Ctrl+Shift+M)");
		closeButton.OnClicked += (_, _) => SetTableShown(false);
		bar.Append(_tableCaption);
		// The bar's menus act on the list's filter and list actions.
		bar.InsertActionGroup("lf", _filterActions);
		bar.InsertActionGroup("list", _listActions);
		// The filter and views buttons mirror the list's own.
		_tableFilterButton = MenuButton.New();
		_tableFilterGlyph = new PullDownGlyph(PullDownGlyph.Kind.Filter);
		PullDownGlyph.Apply(_tableFilterButton, _tableFilterGlyph);
		_tableFilterButton.SetTooltipText(ListFilter.ButtonTip(0));
		A11y.Label(_tableFilterButton, "Filter the Markups Table", "off");
		// Reuse the list's filter menu model.
		if (_listFilterButton?.GetMenuModel() is { } filterMenu) { _tableFilterButton.SetMenuModel(filterMenu); }
		bar.Append(_tableFilterButton);
		_tableViewsButton = MenuButton.New();
		_tableViewsButton.SetLabel("Views");
		_tableViewsButton.AddCssClass("flat");
		_tableViewsButton.SetHasFrame(false);
		_tableViewsButton.SetValign(Align.Center);
		_tableViewsButton.SetTooltipText("Saved arrangements of the list: columns, grouping, sort and filters");
		A11y.Label(_tableViewsButton, "Markups Table views");
		_tableViewsButton.SetMenuModel(ListViewsMenu());
		bar.Append(_tableViewsButton);
		bar.Append(closeButton);
		_tableDock.Append(bar);
		_tableDock.Append(_dockTable.Widget);
		_tableDock.SetVisible(_tableShown);
		A11y.Label(_tableDock, "Markups Table");

		_tablePaned.AddCssClass("rs-paned");
		_tablePaned.SetStartChild(stage);
		_tablePaned.SetEndChild(_tableDock);
		_tablePaned.SetResizeStartChild(true);
		// Window resizes go to the stage while the table keeps its height, and neither side
		// shrinks below its minimum.
		_tablePaned.SetResizeEndChild(false);
		_tablePaned.SetShrinkStartChild(false);
		_tablePaned.SetShrinkEndChild(false);
		_tablePaned.SetVexpand(true);
		_tablePaned.OnNotify += (_, e) =>
		{
			var name = e.Pspec.GetName();
			// The height is only known once a size is allocated, so the split is placed then.
			if (name == "max-position" && _tableShown && !_tablePlaced && _tableSlideCancel is null && _tablePaned.GetHeight() > 0)
				PlaceTable();
			else if (name == "position" && _tablePlaced && _tableShown && _tableSlideCancel is null && _tablePaned.GetHeight() > 0)
				// Remember the height the user is dragging to.
				AppSettings.MarkupsTableHeight = Math.Max(120, _tablePaned.GetHeight() - _tablePaned.GetPosition());
		};

		// The panel's copy starts hidden, just after the list's empty-state area.
		_popTable.Widget.SetVisible(false);
		_markupsPanel.InsertChildAfter(_popTable.Widget, _listEmpty.GetParent());
		_markupsPanel.OnNotify += (_, e) => { if (e.Pspec.GetName() == "parent") UpdateListBody(); };

		// On close, stop any slide and detach both tables.
		Closed += () => { _tableSlideCancel?.Invoke(); _dockTable.Detach(); _popTable.Detach(); };
		return _tablePaned;
	}

	// Clamped first: a saved height taller than this window would land above the accepted range.
	private void PlaceTable()
	{
		var total = _tablePaned.GetHeight();
		var height = MarkupsTable.ClampHeight(AppSettings.MarkupsTableHeight, total);
		// Total 700 and height 250 put the split at 450, never below 0.
		_tablePaned.SetPosition(Math.Max(0, total - height));
		_tablePlaced = true;
	}

	private bool TableShowing => MarkupsTableRules.Showing(_tableShown, _listOn, AppSettings.ListDetached);

	private void ToggleMarkupsTable() => SetTableShown(!TableShowing);

	private void SetTableShown(bool shown)
	{
		if (AppSettings.ListDetached)
		{
			// With the list out there's nothing for the table to replace: the keystroke shows
			// or hides the list window, and the menu's checkbox tracks it.
			if (shown != _listOn) { ToggleMarkupsList(); }
			SyncActionStates();
			return;
		}
		_tableShown = shown;
		AppSettings.MarkupsTableVisible = shown;
		SlideTable(shown);
		if (shown)
		{
			// Either panel swaps for the other: opening the table closes a visible list
			// (remembered in HidList for coming back).
			if (ColumnHasList)
			{
				SetTableHidList(true);
				ToggleMarkupsList();
			}
			RefreshTables();
			_dockTable.GrabFocus();
		}
		else if (_tableHidList)
		{
			SetTableHidList(false);
			// The list comes back only when it is off and still docked.
			if (!_listOn && !AppSettings.ListDetached) { ToggleMarkupsList(); }
		}
		SyncActionStates();
	}

	// Records whether showing the table hid the list, so hiding the table brings the list back.
	private void SetTableHidList(bool hid) { _tableHidList = hid; AppSettings.MarkupsTableHidList = hid; }

	// The list came back: drop the swap record and hide the table.
	private void ListCameBack()
	{
		if (_tableHidList)
		{
			// Cleared before hiding, so hiding the table doesn't toggle the list that just came
			// back.
			SetTableHidList(false);
		}
		if (_tableShown) { SetTableShown(false); }
	}

	// Hides the table; a list it replaced comes back.
	internal void HideTablePanel() => SetTableShown(false);

	// The list went out: drop the swap record, and hide the table when a pop-out closes it.
	private void ListWentOut()
	{
		if (_tableHidList) { SetTableHidList(false); }
		if (!MarkupsTableRules.PopOutClosesTable(_tableShown, AppSettings.ListDetached)) { return; }
		// Hidden directly rather than through SetTableShown, so no swapped list comes back.
		_tableShown = false;
		AppSettings.MarkupsTableVisible = false;
		SlideTable(false);
		SyncActionStates();
	}
}
}
