namespace Allelin;

using System.Runtime.InteropServices;
using System.Text.Json;
using Adw;
using Gdk;
using Gio;
using GLib;
using Gtk;
using Pango;
using Task = System.Threading.Tasks.Task;
using Array = System.Array;

/// <summary>The in-app file browser for Save To the Cloud and Open From the Cloud: every account in a left
/// sidebar with its folder places beneath, the current folder in a list beside it — Name, Modified, Size — a
/// click-through path, and either a Save As field and Save button (above a matching Cancel) for Save To the
/// Cloud or a count and Open button for Open From the Cloud.</summary>
/// <remarks>Accounts and their session calls come from <see cref="CloudAccounts.Shared"/>: a sign-in or
/// disconnect made elsewhere shows in an open dialog through <see cref="CloudAccounts.Changed"/>, and the
/// sidebar's "Add Account…" opens the same dialog as the Cloud Accounts page. Errors show in a note inside
/// the dialog: a folder listing or an upload can fail while the dialog is open above whatever called it.</remarks>
sealed class CloudPickerDialog
{
	/// <summary>Run the picker for a mode and return what it chose, or null if cancelled or there are no
	/// shared accounts. <paramref name="saveName"/> pre-fills the file name in Save mode.</summary>
	public static async Task<CloudPick?> RunAsync(Gtk.Window window, Widget parent, CloudPickerMode mode, string saveName = "")
	{
		var shared = CloudAccounts.Shared;
		if (shared == null)
			return null;
		var dialog = new CloudPickerDialog(window, mode, shared, saveName);
		A11y.Present(dialog._dialog, parent);
		// Rendered before StartAsync so the dialog shows its controls before the first listing
		// arrives.
		dialog.Render();
		// The task is not awaited: the caller's result comes from _done, which completes only on a
		// pick or a close, not when loading finishes.
		dialog.StartAsync();
		return await dialog._done.Task;
	}

	private readonly Gtk.Window _window;
	private readonly CloudPickerModel _model;

	/// <summary>The file list: a column view over a plain list of indices into <see cref="_rows"/>.</summary>
	private readonly Gtk.SingleSelection _selection;
	private readonly Gtk.ColumnView _view;

	/// <summary>While true, a signal handler is being called to reflect the model rather than to report
	/// something the user did — Render putting the selection back must not set the model again.</summary>
	private bool _rendering;

	private readonly Adw.Dialog _dialog = Adw.Dialog.New();
	private readonly Gtk.ListBox _places = Gtk.ListBox.New();
	private readonly Gtk.Button _addAccount = Gtk.Button.NewWithLabel("Add Account…");
	private readonly List<(CloudAccount, CloudItem?)> _placeRows = new();
	private string _placesSignature = "";
	private readonly Gtk.Box _crumbs = Gtk.Box.New(Gtk.Orientation.Horizontal, 2);// One crumb per folder on the path.
	private string _crumbSignature = "";
	private readonly Gtk.SearchEntry _search = Gtk.SearchEntry.New();// Filters the current folder's listing only.
	private IReadOnlyList<CloudItem> _rows = Array.Empty<CloudItem>();
	private readonly Gio.ListStore _store = Gio.ListStore.New(Gtk.StringObject.GetGType());// The table speaks in indices, not CloudItems: the factory
		// reads each StringObject back as an index into the one list the dialog already owns.
	private string _rowsSignature = "";
	private readonly Gtk.Stack _stack = Gtk.Stack.New();
	private readonly Gtk.Label _note = Gtk.Label.New("");
	private readonly Gtk.Button _tryAgain = Gtk.Button.NewWithLabel("Try Again");
	private readonly Gtk.Button _emptyAdd = Gtk.Button.NewWithLabel("Add Account…");
	private readonly Gtk.Entry _name = Gtk.Entry.New();
	private readonly Gtk.Box _nameRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
	private readonly Gtk.Button _newFolder = Gtk.Button.NewWithLabel("New Folder…");
	private readonly Gtk.Label _count = Gtk.Label.New("");
	private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
	private readonly Gtk.Button _main = Gtk.Button.NewWithLabel("Open");
	private readonly TaskCompletionSource<CloudPick?> _done = new();

	private CloudPickerDialog(Gtk.Window window, CloudPickerMode mode, CloudAccounts accounts, string saveName)
	{
		_window = window;
		_model = new CloudPickerModel(
			mode,
			accounts,
			null,
			saveName,
			url =>
			{
				Xdg.Open(url);
		    },
			null);
		_selection = Gtk.SingleSelection.New(_store);
		// Off, so a new listing doesn't select its first row and tell the model about a choice the
		// user didn't make.
		_selection.SetAutoselect(false);
		// An empty selection is allowed, so the model can be told null.
		_selection.SetCanUnselect(true);
		_view = Gtk.ColumnView.New(_selection);
		Build(mode, saveName);

		_model.Changed += Render;
		// A sign-in or disconnect with the picker open: the sidebar and the crumb paths are stale, so rebuild them.
		// Captured rather than an anonymous lambda so closing the dialog can take it off the static event.
		CloudAccounts.Changed += OnAccountsChanged;
		_dialog.OnClosed += (_, _) =>
		{
			CloudAccounts.Changed -= OnAccountsChanged;
			_model.CancelGoogle();
			// TrySetResult, so a pick already set just before Close stands and this null is
			// ignored.
			_done.TrySetResult(null);
		};
	}


	private async Task StartAsync()
	{
		await _model.StartAsync();
		// Save mode: the name field is the thing left to do once a folder's chosen — Open gets the file
		// list instead, since opening is a click and saving is not.
		if (_model.Mode == CloudPickerMode.Save)
			_name.GrabFocus();
		else
			_view.GrabFocus();
		// If the dialog closed while StartAsync was loading, the Google chooser is not opened for
		// a finished dialog.
		if (_model.StraightToGoogle is { } google && !_done.Task.IsCompleted)
			await PickGoogleAsync(google);
	}

	/// <summary>The editable part of "name.pdf", for a field Save As names without the extension.</summary>
	private static string NameWithoutExtension(string name) =>
		name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
			? name[..^".pdf".Length]
			: name;

	// --- Build

	/// <summary>Build left sidebar, right browse area, and the Save/Cancel button footer.</summary>
	private void Build(CloudPickerMode mode, string saveName)
	{
		SheetRows.EnsureCss();
		_places.SetSelectionMode(SelectionMode.Single);
		_places.AddCssClass("navigation-sidebar");
		A11y.Label(_places, "Accounts and places");
		// Row-activated as well as row-selected; the _rendering guard keeps our own SelectRow calls from
		// reading as a click.
		_places.OnRowActivated += (_, e) => PlacePickedAsync(e.Row.GetIndex(), activated: true);
		_places.OnRowSelected += (_, e) =>
		{
			if (!_rendering && e.Row is { } row) PlacePickedAsync(row.GetIndex());
		};
		// Right-click on a sidebar account row offers Sign Out.
		var rightClick = GestureClick.New();
		rightClick.SetButton(3);
		rightClick.OnPressed += (_, e) => AccountMenu(e.X, e.Y);
		_places.AddController(rightClick);
		var sidebarScroll = Gtk.ScrolledWindow.New();
		sidebarScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		sidebarScroll.SetVexpand(true);
		sidebarScroll.SetChild(_places);
		// The accessible name drops the trailing ellipsis: "Add Account".
		A11y.Label(_addAccount, "Add Account…".TrimEnd('…'));
		_addAccount.OnClicked += (_, _) => AddAccount();
		var sidebar = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.RowSpacing);
		sidebar.SetSizeRequest(200, -1);
		sidebar.Append(sidebarScroll);
		sidebar.Append(_addAccount);

		// The folder bar and its search: navigation on the left, filtering on the right. The crumbs scroll
		// horizontally when they overflow; search sits outside, on the same row.
		var crumbScroll = Gtk.ScrolledWindow.New();
		crumbScroll.SetPolicy(PolicyType.Automatic, PolicyType.Never);
		crumbScroll.SetHexpand(true);
		crumbScroll.SetChild(_crumbs);
		A11y.Label(crumbScroll, "Folder path");
		_search.SetPlaceholderText("Search");
		_search.SetWidthChars(18);
		A11y.Label(_search, "Filter this folder by name");
		// Muted while rendering, so RenderRows putting the filter text back doesn't set the
		// model's filter again.
		_search.OnSearchChanged += (_, _) => { if (!_rendering) _model.SetFilter(_search.GetText()); };
		var header = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);// Between the path box and its search.
		header.Append(crumbScroll);
		header.Append(_search);

		// The table: a column view over a list of index strings, one column per CloudItem field; the factory
		// parses the index once per bind.
		_view.AddCssClass("rs-table");
		_view.SetShowRowSeparators(false);
		_view.SetShowColumnSeparators(false);
		A11y.Label(_view, "Files and folders");
		_view.AppendColumn(Column("Name", 0, expand: true));
		_view.AppendColumn(Column("Modified", 1, expand: false));
		_view.AppendColumn(Column("Size", 2, expand: false));
		_view.OnActivate += (_, e) => ActivateAsync((int)e.Position);// Return or double-click: into a folder,
			// or accept
		_selection.OnSelectionChanged += (_, _) =>
		{
			if (_rendering) return;// Render putting the selection back is not the user choosing
			// GetSelected gives uint.MaxValue when nothing is selected, which casts to -1, hence
			// the range check.
			var i = (int)_selection.GetSelected();
			_ = _model.SelectAsync(i >= 0 && i < _rows.Count ? _rows[i] : null);// Unselect (nothing) is a
			// valid answer
		};
		var scroll = Gtk.ScrolledWindow.New();
		scroll.SetPolicy(PolicyType.Automatic, PolicyType.Automatic);
		scroll.SetVexpand(true);
		scroll.SetHexpand(true);
		scroll.SetChild(_view);
		scroll.AddCssClass("card");

		// The note says what's wrong; the button is the way out.
		_note.SetWrap(true);
		_note.SetJustify(Justification.Center);
		_note.AddCssClass("rs-form-lead");
		A11y.Label(_tryAgain, "Try Again");
		_tryAgain.SetHalign(Align.Center);
		_tryAgain.OnClicked += (_, _) =>
		{
			// A failed Google pick is retried through the chooser; any other error through the
			// model.
			if (_model.RetryGoogle is { } google) PickGoogleAsync(google);
			else _model.TryAgainAsync();
		};
		var noteBox = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.RowSpacing);
		noteBox.SetValign(Align.Center);
		noteBox.Append(_note);
		noteBox.Append(_tryAgain);

		// No account yet: the empty state offers "Add Account…" too, so it doesn't dead-end.
		var empty = Gtk.Label.New("Sign in to a service to see its files.");
		empty.SetWrap(true);
		empty.AddCssClass("rs-form-lead");
		A11y.Label(_emptyAdd, "Add Account…".TrimEnd('…'));
		_emptyAdd.SetHalign(Align.Center);
		_emptyAdd.OnClicked += (_, _) => AddAccount();
		var emptyBox = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.RowSpacing);
		emptyBox.SetValign(Align.Center);
		emptyBox.Append(empty);
		emptyBox.Append(_emptyAdd);

		// These names must match the ones RenderRows passes to SetVisibleChildName.
		_stack.AddNamed(scroll, "list");
		_stack.AddNamed(noteBox, "note");
		_stack.AddNamed(emptyBox, "empty");
		_stack.SetVexpand(true);

		// The Save As row: shown only in Save mode.
		_name.SetText(NameWithoutExtension(saveName));
		_name.SetHexpand(true);
		_name.SetActivatesDefault(false);// Enter in the name is handled by OnActivate below.
		A11y.Label(_name, "File name");
		// RenderButtons runs on each keystroke so the main button's label and sensitivity follow
		// the name.
		_name.OnChanged += (_, _) => { if (!_rendering) { _model.SaveName = _name.GetText(); RenderButtons(); } };
		_name.OnActivate += (_, _) => Accept();
		var label = Gtk.Label.New("Save As:");
		label.AddCssClass("rs-form-label");
		label.SetValign(Align.Center);
		_nameRow.Append(label);
		_nameRow.Append(_name);
		_nameRow.SetVisible(mode == CloudPickerMode.Save);// Open: the file list is the way to choose, and
			// there is no name to give.
		A11y.Label(_newFolder, "New Folder");
		_newFolder.SetVisible(mode == CloudPickerMode.Save);
		_newFolder.OnClicked += (_, _) => NewFolderAsync();
		_count.AddCssClass("rs-dim");
		A11y.Label(_cancel, "Cancel");
		_cancel.OnClicked += (_, _) => _dialog.Close();
		_main.AddCssClass("suggested-action");
		A11y.Label(_main, "Open");
		_main.OnClicked += (_, _) => Accept();

		// Bottom row: New Folder at the start, the count, Cancel and the main button at the end.
		var actionRow = FormGrid.ButtonRow(FormStyle.Sheet,
			new Widget[] { _newFolder },
			new Widget[] { _count, _cancel, _main });
		_count.SetSizeRequest(-1, -1);
		actionRow.SetBaselinePosition(BaselinePosition.Center);
		foreach (var w in new Widget[] { _count, _cancel, _main })
			w.SetValign(Align.Baseline);

		// Folder bar, then the file list, then the name field and the button row below it.
		var right = Gtk.Box.New(Gtk.Orientation.Vertical, 8);// Between folder bar and file list.
		right.SetHexpand(true);
		right.Append(header);
		right.Append(_stack);
		right.Append(_nameRow);
		right.Append(actionRow);

		// Gap between sidebar and browse area.
		var content = Gtk.Box.New(Gtk.Orientation.Horizontal, 12);
		content.Append(sidebar);
		content.Append(right);
		var form = FormGrid.SheetContent(content);
		form.SetVexpand(true);

		// Ctrl+F focuses the search, F5 or Ctrl+R refreshes, Alt+Up or Backspace goes up a folder.
		var keys = EventControllerKey.New();
		keys.SetPropagationPhase(PropagationPhase.Capture);// Checked before the SearchEntry and table see the
			// key; while a text field has focus Backspace deletes text instead of navigating up.
		keys.OnKeyPressed += (_, e) =>
		{
			// An Entry or SearchEntry keeps focus in its inner Text child, so that is what
			// GetFocus returns while typing.
			var typing = _dialog.GetFocus() is Text;
			var ctrl = (e.State & ModifierType.ControlMask) != 0;
			var alt = (e.State & ModifierType.AltMask) != 0;
			// Both cases are checked because Shift held with Ctrl reports the upper-case keyval.
			if (ctrl && e.Keyval is ('f' or 'F'))
			{
				_search.GrabFocus();
				// Returning true stops the key here, before the focused widget sees it.
				return true;
			}
			if (e.Keyval == Gdk.Constants.KEY_F5 || (ctrl && e.Keyval is ('r' or 'R')))
			{
				_model.RefreshAsync();
				return true;
			}
			if ((alt && e.Keyval == Gdk.Constants.KEY_Up) || (!typing && e.Keyval == Gdk.Constants.KEY_BackSpace))
			{
				_model.UpAsync();
				return true;
			}
			return false;
		};
		_dialog.AddController(keys);

		_dialog.SetTitle(_model.Title);
		_dialog.AddCssClass(FormStyle.Sheet.CssClass);
		_dialog.SetChild(form);
		_dialog.SetContentWidth(760);
		_dialog.SetContentHeight(520);
	}

	/// <summary>One named text column over the string list, built with a signal factory.</summary>
	private Gtk.ColumnViewColumn Column(string title, int field, bool expand)
	{
		var factory = Gtk.SignalListItemFactory.New();
		factory.OnSetup += (_, e) =>
		{
			var item = (Gtk.ListItem)e.Object;
			var cell = Gtk.Label.New("");
			cell.SetXalign(field == 2 ? 1f : 0f);// Size right-aligned.
			cell.SetEllipsize(EllipsizeMode.End);
			cell.AddCssClass("rs-table-cell");
			if (field == 0)
			{
				var box = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
				box.Append(Gtk.Image.New());
				box.Append(cell);
				item.SetChild(box);
			}
			else item.SetChild(cell);
		};
		factory.OnBind += (_, e) =>
		{
			var item = (Gtk.ListItem)e.Object;
			// NumberStyles.None accepts digits only; anything else gives -1 and the cell is not
			// bound.
			var i = item.GetItem() is Gtk.StringObject s
				&& int.TryParse(s.GetString(), System.Globalization.NumberStyles.None,
					System.Globalization.CultureInfo.InvariantCulture, out var index) ? index : -1;
			// Guards an index that doesn't fit the current _rows.
			if (i < 0 || i >= _rows.Count)
				return;
			var row = _rows[i];
			var culture = System.Globalization.CultureInfo.CurrentCulture;
			var text = field switch
			{
				0 => row.Name,
				1 => CloudFormat.Modified(row.Modified, culture),
				_ => row.IsFolder || row.Size is not { } size ? "" : CloudFormat.Size(size, culture),
			};
			// Only the Name column's child is a Box, so this branch binds field 0.
			if (item.GetChild() is Gtk.Box box && box.GetFirstChild() is Gtk.Image icon && box.GetLastChild() is Gtk.Label l)
			{
				icon.SetFromIconName(row.IsFolder ? "folder-symbolic" : "x-office-document-symbolic");
				l.SetLabel(text);
				l.SetTooltipText(text);
				// Name the row once rather than labelling each cell.
				item.SetAccessibleLabel(row.Name + (row.IsFolder ? ", folder" : ""));
			}
			else if (item.GetChild() is Gtk.Label cell)
				cell.SetLabel(text);
		};
		var column = Gtk.ColumnViewColumn.New(title, factory);
		column.SetResizable(true);
		if (expand) column.SetExpand(true);
		else column.SetFixedWidth(field == 1 ? 150 : 90);
		return column;
	}

	private void OnAccountsChanged()
	{
		// May arrive on a background thread: render on the main loop.
		GLib.Functions.IdleAdd(0, () =>
		{
			Render();
			return false;
		});
	}

	// --- Render

	/// <summary>Rebuild every control from the model — the sidebar, crumb bar, file listing, note/empty
	/// stack, the Save As name field, and the button row.</summary>
	/// <remarks>Rendering is muted while controls update, otherwise selection signals would report the
	/// model's own changes back to it as user choices.</remarks>
	private void Render()
	{
		// The finally below clears the flag even if a render step throws, so signals are never
		// left muted.
		_rendering = true;
		try
		{
			RenderPlaces();
			RenderCrumbs();
			RenderRows();
			RenderButtons();
		}
		finally
		{
			_rendering = false;
		}
	}

	private void RenderPlaces()
	{
		// Diffed so that a re-render with nothing changed doesn't rebuild the rows and reselect. Rows are
		// (account, place) pairs.
		IReadOnlyList<CloudAccount> accounts = _model.Accounts;
		// Example: account key "a1", signed out, with places r1 and r2 and no error gives
		// "a1!:r1,r2"; a sign-out, a new place or a new error changes it.
		var signature = string.Join("\n", accounts.Select(a =>
			$"{a.Key}{(a.SignedOut ? "!" : "")}:{string.Join(",", _model.Roots(a)?.Select(r => r.Id) ?? Array.Empty<string>())}{_model.RootsError(a)}"));
		if (signature != _placesSignature)
		{
			_placesSignature = signature;
			// _places rows and _placeRows entries are appended in pairs, so a ListBox row index is
			// also an index into _placeRows.
			_places.RemoveAll();
			_placeRows.Clear();
			foreach (var account in accounts)
			{
				var destination = CloudWords.AccountRow(account.ProviderName, account.Who)
					+ (account.SignedOut ? " · Signed out" : "");
				var label = Gtk.Label.New(destination);
				label.SetXalign(0);
				label.SetEllipsize(EllipsizeMode.End);
				label.SetTooltipText(destination);
				label.AddCssClass(account.SignedOut ? "rs-form-sublabel" : "rs-strong");
				_places.Append(label);
				// An account's own row has no place; picking it goes to sign-in or to the first
				// place.
				_placeRows.Add((account, null));
				foreach (var root in _model.Roots(account) ?? Array.Empty<CloudItem>())
				{
					var button = Gtk.Label.New(root.Name);
					button.SetXalign(0);
					button.SetMarginStart(16);
					button.SetEllipsize(EllipsizeMode.End);
					button.SetTooltipText(root.Name);
					_places.Append(button);
					_placeRows.Add((account, root));
				}
				if (_model.RootsError(account) is { } rootError && !account.SignedOut)
				{
					// A dimmed row explaining why that account's places couldn't be listed.
					var note = Gtk.Label.New(rootError);
					note.SetXalign(0);
					note.SetMarginStart(16);
					note.SetWrap(true);
					note.AddCssClass("rs-dim");
					_places.Append(note);
					// The error row also carries a null place, so picking it or right-clicking it
					// acts as its account row.
					_placeRows.Add((account, null));
				}
			}
		}
		// Highlight the place the current path starts from.
		if (_model.Account is { } current && _model.Crumbs.FirstOrDefault() is { } crumb)
		{
			var row = _placeRows.FindIndex(r => r.Item1.Key == current.Key && r.Item2?.Id == crumb.Id);
			// SelectRow only when the row differs, so an unchanged render doesn't emit
			// row-selected again.
			if (row >= 0 && _places.GetRowAtIndex(row) is { } target
				&& _places.GetSelectedRow()?.GetIndex() != row)
				_places.SelectRow(target);
		}
	}

	/// <summary>Crumb bar for the current account's folder path, rebuilt only when the path actually changed.</summary>
	private void RenderCrumbs()
	{
		IReadOnlyList<CloudItem> crumbs = _model.Crumbs;
		// Id and name both count, so a renamed folder on the path rebuilds its crumb.
		var signature = string.Join("\n", crumbs.Select(c => c.Id + "\t" + c.Name));
		if (signature == _crumbSignature) return;
		_crumbSignature = signature;
		while (_crumbs.GetFirstChild() is { } first)
			_crumbs.Remove(first);
		for (var i = 0; i < crumbs.Count; i++)
		{
			// A per-iteration copy: the lambda below would otherwise capture the shared loop
			// variable and see its final value.
			var index = i;
			if (i > 0)
			{
				var sep = Gtk.Label.New("▸");
				sep.AddCssClass("rs-form-sublabel");
				A11y.Role(sep, AccessibleRole.Presentation);
				_crumbs.Append(sep);
			}
			var button = Gtk.Button.NewWithLabel(crumbs[i].Name);
			button.AddCssClass("flat");// Flat, with the current folder heavier than the links above it.
			if (i == crumbs.Count - 1) button.AddCssClass("rs-strong");
			if (button.GetChild() is Gtk.Label crumbLabel) crumbLabel.SetUseUnderline(false);// Underscores in a
			// folder name would otherwise turn the next character into an accelerator.
			button.SetTooltipText(i == 0 ? "Refresh" : crumbs[i].Name);
			button.OnClicked += (_, _) => _model.GoToCrumbAsync(index);
			_crumbs.Append(button);
		}
	}

	/// <summary>The current folder's rows under the search filter, with the store and selection kept in
	/// step. The store is rebuilt only when the folder, its rows' versions, or the filter change.</summary>
	private void RenderRows()
	{
		IReadOnlyList<CloudItem> rows = _model.Rows;
		var signature = _model.Folder?.Id + "\n" + _model.Filter + "\n"
			+ string.Join("\n", rows.Select(r => r.Id + r.VersionId));
		if (signature != _rowsSignature)
		{
			_rowsSignature = signature;
			_rows = rows;
			// Example: three rows give the strings "0", "1" and "2", each read back in Column's
			// bind.
			var indexes = Enumerable.Range(0, rows.Count)
				.Select(i => (GObject.Object)Gtk.StringObject.New(i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
				.ToArray();
			// One Splice swaps every item at once, in a single change to the list.
			_store.Splice(0, _store.GetNItems(), indexes, (uint)indexes.Length);
		}
		var selected = _model.Selected;
		// Matched by Id rather than reference, so the selection carries over to a reloaded row for
		// the same item.
		var index = selected is null ? -1
			: _rows.ToList().FindIndex(r => r.Id == selected.Id);
		if (index >= 0)
		{
			if ((int)_selection.GetSelected() != index)// Only when it differs, so setting it doesn't
				// emit OnSelectionChanged for a row that is already selected.
				_selection.SetSelected((uint)index);
		}
		else if (_selection.GetSelected() != uint.MaxValue)
			_selection.UnselectAll();

		// No accounts outranks a status note, which outranks the list.
		_stack.SetVisibleChildName(
			_model.NoAccounts ? "empty" :
			_model.Status.Length > 0 ? "note" : "list");
		_note.SetLabel(_model.Status);
		// A status with no error is shown without Try Again.
		_tryAgain.SetVisible(_model.Error != null);
		// Compare the trimmed text so a trailing space the user is still typing isn't overwritten.
		if (_search.GetText().Trim() != _model.Filter)
			_search.SetText(_model.Filter);
		// Selecting a .pdf in Save mode fills the name with it.
		if (_model.Mode == CloudPickerMode.Save && _model.Selected is { IsPdf: true } pdf
			&& !string.Equals(CloudPickerModel.NormalizeName(_name.GetText()), pdf.Name, StringComparison.OrdinalIgnoreCase))
			_name.SetText(NameWithoutExtension(pdf.Name));
	}

	private void RenderButtons()
	{
		_main.SetLabel(_model.MainTitle);
		A11y.Label(_main, _model.MainTitle);
		_main.SetSensitive(_model.MainEnabled);
		_count.SetLabel(_model.CountText);
		_count.SetVisible(_model.CountText.Length > 0);
		_newFolder.SetSensitive(_model.CanMakeFolder);
		_search.SetSensitive(_model.Listing != null);
	}

	// --- Actions

	/// <summary>Pick a sidebar row: an account's place, a signed-out account's sign-in, or an account's
	/// first place.</summary>
	private async Task PlacePickedAsync(int index, bool activated = false)
	{
		if (!(index >= 0 && index < _placeRows.Count))
			return;
		var (account, root) = _placeRows[index];
		if (root is { } well)
		{
			await _model.OpenRootAsync(account, well);
			return;
		}
		if (CloudPickerModel.UsesGooglePicker(account))
		{
			if (activated) await PickGoogleAsync(account);
			return;
		}
		if (account.SignedOut)
		{
			if (!await Dialogs.ConfirmAsync(_dialog,
				CloudWords.SignInAgainQuestion(account.ProviderName, account.Who),
				"The sign-in has ended. Sign in again to see this account's files.",
				"Sign In Again", destructive: false))
			return;

			await CloudAccountsPage.ShowDialogAsync(_window, _dialog, added => _model.AccountAddedAsync(added),
				account.Provider);
			return;
		}
		var roots = _model.Roots(account);
		// Picking the account already being browsed does not jump back to its first place.
		if (roots is { Count: > 0 } && _model.Account?.Key != account.Key)
			await _model.OpenRootAsync(account, roots[0]);
	}

	private void AccountMenu(double x, double y)
	{
		var row = _places.GetRowAtY((int)y);
		if (row == null)
			return;
		var index = row.GetIndex();
		// Place rows offer no menu; account rows and their error rows do.
		if (index < 0 || index >= _placeRows.Count || _placeRows[index].Item2 is not null)

			return;
		var account = _placeRows[index].Item1;

		var popover = Gtk.Popover.New();
		var signOut = Gtk.Button.NewWithLabel("Sign Out");
		signOut.AddCssClass("flat");
		A11y.Label(signOut, $"Sign Out, {account.ProviderName} {account.Who}");
		signOut.OnClicked += (_, _) =>
		{
			popover.Popdown();
			_ = SignOutAsync(account);
		};
		popover.SetChild(signOut);
		popover.SetParent(_places);
		popover.SetPointingTo(new Gdk.Rectangle
		{
			X = (int)x,
			Y = (int)y,
			Width = 1,
			Height = 1,
		});
		popover.OnClosed += (_, _) => GLib.Functions.IdleAdd(0, () =>
		{
			popover.Unparent();
			return false;
		}); // Defer unparent until after closed handler returns.
		popover.Popup();
	}

	/// <summary>Confirm, sign the account out through the shared call, and drop its rows from the picker.</summary>
	private async Task SignOutAsync(CloudAccount account)
	{
		var shared = CloudAccounts.Shared;
		if (shared == null)
			return;
		if (!await Dialogs.ConfirmAsync(_dialog,
			CloudWords.SignOutQuestion(account.ProviderName, account.Who),
			"Documents already open stay open. Their next Save asks you to sign in again before it uploads.",
			"Sign Out", destructive: false))
			return;
		await CloudSignIn.SignOutAsync(shared, account, null);
		// The account is dropped from the picker after the shared sign-out returns.
		_model.AccountRemoved(account);
	}

	/// <summary>Run the Google picker for an account and, if it chose something, close with that choice.
	/// Cancelling the chooser leaves the dialog where it was.</summary>
	private async Task PickGoogleAsync(CloudAccount account)
	{
		// In Save mode a name must come first; the chooser opens only once the field has one.
		if (_model.NeedsName)
		{
			// A name is needed first: point at the field instead of opening the picker.
			_name.ErrorBell();
			_name.GrabFocus();
			return;
		}
		var picked = await _model.GoogleAsync(account);
		if (picked is null) return;

		// The result is set before Close; the other way round, OnClosed would set null first and
		// the pick would be lost.
		_done.TrySetResult(picked);
		_dialog.Close();
	}

	private void AddAccount() => CloudAccountsPage.ShowDialogAsync(_window, _dialog, added => _model.AccountAddedAsync(added));

	private async Task ActivateAsync(int index)
	{
		if (index < 0 || index >= _rows.Count)
			return;
		if (await _model.ActivateAsync(_rows[index]))
			Accept();
	}

	/// <summary>The main button: in Save mode, ask before replacing an existing file, then hand the
	/// choice back.</summary>
	private async void Accept()
	{
		var pick = _model.Pick();
		if (pick is null)
			return;
		// In Save mode a pick carrying a File means an existing file would be replaced, so this
		// asks first.
		var replaced = _model.Mode == CloudPickerMode.Save ? pick.File : null;
		if (replaced is not null && !await Dialogs.ConfirmAsync(_dialog,
			CloudWords.ReplaceQuestion(replaced.Name),
			"Replace uploads your copy as a new version of that file; the earlier versions stay in the service's history.",
			"Replace", destructive: true))
			return;
		// Same order as PickGoogleAsync: result first, then Close, or OnClosed's null wins.
		_done.TrySetResult(pick);
		_dialog.Close();
	}

	private async Task NewFolderAsync()
	{
		if (!_model.CanMakeFolder)
			return;
		var name = await Dialogs.AskTextAsync(_dialog, "New Folder", "Name:",
			"New Folder", "Create");
		// A cancelled prompt or a blank name creates nothing; the name is passed on as entered,
		// untrimmed.
		if (name is null || name.Trim().Length == 0)
			return;
		try
		{
			await _model.NewFolderAsync(name);
		}
		catch (CloudException e)
		{
			// Only CloudException is shown here; with no current account the provider name is
			// empty.
			await Dialogs.InfoAsync(_dialog, CloudWords.ListFailed(_model.Account?.ProviderName ?? "", e.Message), "");
		}
	}
}
