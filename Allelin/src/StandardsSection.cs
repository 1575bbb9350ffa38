using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The Standards page of the profile editor: the summary rows, with the profile's own editor, its capture from this computer, its
/// push onto the computer and its application to the open document.</summary>
internal sealed class StandardsSection {
	private readonly Gtk.Widget _parent;
	private readonly Func<MainWindow> _window;
	private string _path;
	private JsonObject _profile;
	private bool _filling;
	private const int StandardColumn = 182;
	private const int RowInset = 8;
	public Gtk.Widget Widget => _root;

	private readonly Gtk.Box _root = Gtk.Box.New(Gtk.Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
	private readonly Gtk.Label _info = Gtk.Label.New("");
	private readonly Gtk.ListBox _list = Gtk.ListBox.New();
	private readonly Gtk.Button _edit = Gtk.Button.NewWithLabel("Edit…");
	private readonly Gtk.Button _capture = Gtk.Button.NewWithLabel("Capture Current Defaults");
	private readonly Gtk.Button _remove = Gtk.Button.NewWithLabel("Remove Standards");
	private readonly Gtk.Button _toDocument = Gtk.Button.NewWithLabel("Apply to Document");
	private readonly Gtk.Button _toComputer = Gtk.Button.NewWithLabel(StandardsText.ApplyToComputer(false));
	/// <summary>The standard item of each data row, null for a caption, and for a tool-style row the tool's name.</summary>
	private readonly List<(StandardItem? Item, string Tool)> _rows = [];

	public StandardsSection(Gtk.Widget parent, Func<MainWindow> window) {
		_parent = parent;
		_window = window;
		var style = FormStyle.Sheet;

		var caption = Gtk.Label.New("STANDARDS");
		caption.AddCssClass("rs-section-caption");
		caption.Valign = Gtk.Align.BaselineFill;
		_info.AddCssClass("rs-form-note");
		_info.Xalign = 0;
		_info.Ellipsize = Pango.EllipsizeMode.End;
		_info.Valign = Gtk.Align.BaselineFill;
		var head = FormGrid.Line(style.SubGap, caption, _info);

		/// One grouped box, not one box per standard.
		_list.SelectionMode = Gtk.SelectionMode.Single;
		_list.AddCssClass("boxed-list");
		FormTable.Style(_list, style);
		A11y.Label(_list, "Standards");
		_list.OnRowActivated += (_, _) => { _ = EditAsync(); };
		var scroller = Gtk.ScrolledWindow.New();
		scroller.Child = _list;
		scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
		scroller.SetSizeRequest(-1, 260);
		scroller.Vexpand = true;

		_edit.TooltipText = "Change the selected item";
		_capture.TooltipText = "Put this computer's tool styles, colours, lists, scale, author rule and stamps into the profile's standards";
		_remove.TooltipText = "Take the standards out of this profile";
		_toDocument.TooltipText = "Add the profile's custom columns to the document and give sheets without a scale the default scale";
		_toComputer.TooltipText = StandardsText.ApplyToComputerTip;
		_edit.OnClicked += (_, _) => { _ = EditAsync(); };
		_capture.OnClicked += (_, _) => { _ = CaptureAsync(); };
		_remove.OnClicked += (_, _) => { _ = RemoveAsync(); };
		_toDocument.OnClicked += (_, _) => { _ = ToDocumentAsync(); };
		_toComputer.OnClicked += (_, _) => { _ = ToComputerAsync(); };

		/// The two apply buttons go flush right, side by side.
		var right = Gtk.Box.New(Gtk.Orientation.Horizontal, style.ButtonSpacing);
		right.Hexpand = true;
		right.Halign = Gtk.Align.End;
		right.Append(_toDocument);
		right.Append(_toComputer);
		var buttons = Gtk.Box.New(Gtk.Orientation.Horizontal, style.ButtonSpacing);
		buttons.AddCssClass("rs-form-buttons");
		foreach (var b in new[] { _edit, _capture, _remove }) {
			buttons.Append(b);
		}
		buttons.Append(right);
		/// The row gap is closed to the caption gap so the buttons read as one block with the table.
		buttons.MarginTop = style.RowSpacing - style.CaptionSpacing;

		_root.Append(head);
		_root.Append(scroller);
		_root.Append(buttons);
		ShowProfile(null);
	}

	private JsonObject Std => _profile?["standards"] as JsonObject;

	private string ProfileName => _profile == null ? "" : ProfileFile.Name(_profile);

	/// <summary>Shows the profile loaded from its file, or nothing (no path, or a file that no longer reads).</summary>
	public void ShowProfile(string path) {
		_path = path;
		_profile = null;
		if (path != null) {
			try {
				// A file that can't be read or parsed is shown as no profile, and the buttons are
				// disabled.
				_profile = ProfileFile.Read(path);
			} catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) {
				_profile = null;
			}
		}
		Fill();
	}

	private void Fill() {
		// The selection is restored by position, not by item. After the rebuild the same index may
		// hold a different item.
		int keep = _list.GetSelectedRow()?.GetIndex() ?? -1;
		_filling = true;
		try {
			Gtk.Widget child;
			while ((child = _list.GetFirstChild()) != null) {
				_list.Remove(child);
			}
			_rows.Clear();
			var std = Std;
			bool editing = _profile != null;
			bool pro = Edition.IsPro;
			_info.SetLabel(StandardsText.SectionInfo(editing ? ProfileName : null, std)
				+ (editing && Standards.SourceName == ProfileName && Standards.Installed != null ? " · in use here" : ""));

			foreach (var (group, items) in StandardItems.Groups) {
				AddCaption(group.ToUpperInvariant());
				foreach (var item in items) {
					if (item == StandardItem.ToolStyles) {
						/// One row per tool the profile styles. Locking one locks that tool while its siblings stay free.
						var tools = StandardRules.StyledTools(std);
						if (tools.Count == 0) {
							AddRow(item, null, "No tool styles", "", null, muted: true);
						}
						foreach (var tool in tools) {
							var entry = StandardRules.ToolEntry(std, tool);
							// Only a JSON boolean true counts as locked. A missing or non-boolean
							// value reads as unlocked.
							AddRow(item, tool, Tools.Find(tool)?.Title ?? tool, StandardRules.StyleSummary(entry["style"] as JsonObject ?? new JsonObject()), entry["locked"] is JsonValue locked && locked.TryGetValue(out bool locked2) && locked2);
						}
						continue;
					}
					var isLocked = StandardRules.Item(std, item) != null;
					// A checkbox appears only where the item has its own entry, and always for
					// ToolSets. Otherwise locked is null, no checkbox is added and the value shows
					// muted.
					AddRow(item, null, StandardItems.Title(item), StandardRules.Summary(item, std ?? new JsonObject()), isLocked || item == StandardItem.ToolSets ? StandardRules.IsLocked(std, item) : (bool?)null, muted: !isLocked);
				}
			}

			_edit.Sensitive = editing && pro;
			_capture.Sensitive = editing && pro;
			_remove.Sensitive = editing && pro && std != null;
			// Remove only needs a standards object, but pushing to the computer needs it to be
			// non-empty.
			_toComputer.Sensitive = editing && pro && std is { Count: > 0 };
			_toDocument.Sensitive = editing && pro;
			_list.Sensitive = editing;

			if (keep >= 0) {
				var row = _list.GetRowAtIndex(keep);
				if (row != null) {
					_list.SelectRow(row);
				}
			}
		} finally {
			_filling = false;
		}
	}

	/// <summary>A grey caption row, not selectable, set above its group of rows.</summary>
	private void AddCaption(string title) {
		var style = FormStyle.Sheet;
		var label = Gtk.Label.New(title);
		label.AddCssClass("rs-section-caption");
		label.Xalign = 0;
		label.Valign = Gtk.Align.End;
		label.MarginBottom = 4;
		label.MarginStart = 4;
		// Captions after the first add CaptionSpacing to set groups apart, and 4 is taken off for
		// MarginBottom. With a row height of 28 and caption spacing 6, the first caption asks 24
		// and later ones 30.
		label.SetSizeRequest(-1, (_rows.Count == 0 ? style.TableRowHeight : style.TableRowHeight + style.CaptionSpacing) - 4);
		var row = Gtk.ListBoxRow.New();
		row.Child = label;
		row.Selectable = false;
		row.Activatable = false;
		_list.Append(row);
		// This placeholder keeps _rows aligned with the list's children. Its null Item marks it as
		// a caption.
		_rows.Add((null, null));
	}

	/// <summary>One row: the item as a fixed column, its value beside it, and the lock at the end where the item has one.
	/// The row is padded in from the grouped box so the text doesn't touch its edge.</summary>
	private void AddRow(StandardItem item, string tool, string title, string value, bool? locked, bool muted = false) {
		Gtk.Label Cell(string text) {
			var label = Gtk.Label.New(text);
			label.Xalign = 0;
			label.SingleLineMode = true;
			label.Ellipsize = Pango.EllipsizeMode.End;
			// This keeps the label's natural width small, so a long text ellipsizes instead of
			// widening the row. The width comes from the size request and Hexpand.
			label.MaxWidthChars = 1;
			label.Valign = Gtk.Align.Center;
			return label;
		}
		var nameCell = Cell(title);
		nameCell.SetSizeRequest(StandardColumn, -1);
		if (title.Length > 0) {
			nameCell.TooltipText = title;
		}
		var valueCell = OpticalCentre.Glyphs(Cell(value));
		valueCell.Hexpand = true;
		if (value.Length > 0) {
			valueCell.TooltipText = value;
		}
		if (muted) {
			valueCell.AddCssClass("rs-form-sublabel");
		}
		var line = Gtk.Box.New(Gtk.Orientation.Horizontal, FormStyle.Sheet.PairGap);
		line.MarginStart = RowInset;
		line.MarginEnd = RowInset;
		line.Append(nameCell);
		line.Append(valueCell);

		// Captions also add an entry to _rows, so this index equals the row's position in _list,
		// which GetIndex returns elsewhere. Both lists must stay one-for-one.
		var index = _rows.Count;
		_rows.Add((item, tool));
		if (locked != null) {
			var check = Gtk.CheckButton.NewWithLabel("Locked");
			check.Active = locked.Value;
			check.Valign = Gtk.Align.Center;
			check.OnToggled += (_, _) => {
				// Set while Fill rebuilds the rows, so a toggle during the rebuild is not taken as
				// a user's lock change.
				if (!_filling) {
					LockChanged(index, check.Active);
				}
			};
			line.Append(check);
		}
		var row = Gtk.ListBoxRow.New();
		row.Child = line;
		row.Activatable = true;
		A11y.Label(row, value.Length > 0 ? title + ": " + value : title);
		/// The list draws the single grey line between rows, so no line is painted here.
		_list.Append(row);
	}

	/// <summary>Writes the profile with its standards overwritten and shows the result.</summary>
	private async Task SaveAsync(JsonObject std) {
		if (_path == null) {
			return;
		}
		try {
			Standards.WriteToProfile(_path, std);
		} catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) {
			await Dialogs.InfoAsync(_parent, "Couldn't save the profile", ex.Message);
		}
		// The profile is re-read even after a failed write, so the page shows what is on disk.
		ShowProfile(_path);
	}

	/// <summary>
	/// Turns one row's lock on or off and saves it the same way as the editor's OK. A tool-style row holds its tool in its own
	/// entry, the others hold one table each.
	/// </summary>
	private void LockChanged(int index, bool on) {
		// Captions carry a null Item and have no lock. The bounds check covers an index captured
		// before a later rebuild shrank _rows.
		if (index >= _rows.Count || _rows[index].Item is not { } item) {
			return;
		}
		var std = Std;
		string tool = _rows[index].Tool;
		// If the tool's entry is gone, this falls back to locking the whole item.
		if (tool != null && StandardRules.ToolEntry(std, tool) is JsonObject entry) {
			std = StandardRules.WithToolStyle(std, tool, entry["style"] as JsonObject ?? new JsonObject(), on);
		} else {
			std = StandardRules.WithLock(std, item, on);
		}
		/// The toggle fires inside CheckButton dispatch, and the redraw takes the display's backbuffer, which GTK marks busy
		/// until that dispatch returns. Deferring the save past it keeps the change quiet.
		GLib.Functions.IdleAdd(0, () => {
			// The task is discarded. Save errors are reported inside SaveAsync.
			_ = SaveAsync(std);
			return false;
		});
	}

	private async Task EditAsync() {
		// Row activation reaches this even when the Edit button is insensitive, because the list
		// stays sensitive without Pro.
		if (_profile == null || !Edition.IsPro) {
			return;
		}
		int sel = _list.GetSelectedRow()?.GetIndex() ?? -1;
		var (item, tool) = sel >= 0 && sel < _rows.Count ? _rows[sel] : (StandardItem.ToolStyles, (string)null);
		var edited = await StandardEditor.AskAsync(_parent, item ?? StandardItem.ToolStyles, tool, Std, ProfileName);
		if (edited != null) {
			await SaveAsync(edited);
		}
	}

	private async Task CaptureAsync() {
		if (_profile == null) {
			return;
		}
		if (!await Dialogs.ConfirmAsync(_parent, "Replace the standards with this computer's current defaults?", "The locks stay as they are.", "Capture", false)) {
			return;
		}
		var window = _window();
		// With no window, the capture is taken with an empty subject list.
		await SaveAsync(StandardRules.Capture(Std, Standards.CaptureInput(window?.StandardsDocumentSubjects() ?? Array.Empty<string>())));
	}

	private async Task RemoveAsync() {
		if (_profile == null) {
			return;
		}
		if (!await Dialogs.ConfirmAsync(_parent, "Remove the standards from this profile?", "Seats that use it keep the defaults it wrote, unlocked.", "Remove", true)) {
			return;
		}
		await SaveAsync(null);
	}

	/// <summary>
	/// Pushes this profile's standards onto this computer and reports what it locked. There is no confirmation beforehand;
	/// the tooltip says what the push overwrites.
	/// </summary>
	private async Task ToComputerAsync() {
		if (_profile == null) {
			return;
		}
		var locked = Standards.InstallFromProfile(_profile);
		/// Every window's menus follow the new locks, not just this one's.
		App.Current.RefreshMenus();
		// Refilling updates the "in use here" note after the install.
		Fill();
		await Dialogs.InfoAsync(_parent, "“" + ProfileName + "” standards in use on this computer",
			(locked.Count > 0 ? string.Join("\n", locked) + "\n\n" : "")
			+ "Locked items show insensitive in Properties, the options row and the tool palette, “" + Standards.LockTip + "”.");
	}

	private async Task ToDocumentAsync() {
		if (_profile == null) {
			return;
		}
		var window = _window();
		var report = window != null
			? await window.ApplyStandardsToDocumentAsync(Std, ProfileFile.Columns(_profile))
			: null;
		if (report == null) {
			/// There is no document to write into.
			await Dialogs.InfoAsync(_parent, "Open a document first", "Apply to Document writes the profile's custom columns and the default scale into the document in front.");
		} else {
			await Dialogs.InfoAsync(_parent, "Applied to the document", report);
		}
	}
}
