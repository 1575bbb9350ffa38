/*
 * Builds and keeps the Markups list in its panel. RefreshMarkupsList rebuilds the rows from the
 * source, the history and the view filters, and FillList then refills the string store with index
 * labels, restoring the selection by row key. PatchMarkupsList instead splices only the changed
 * positions, and falls back to a full rebuild when it can't. The _listSyncing flag is set while
 * store or selection changes are made in code. Totals come from one batched script call guarded by
 * a token, and edits from the Edit Markup sheet go back through EditCellsAsync as one put op.
 */
using Gtk;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin {

// The Markups list: the panel's content, filters and totals.
internal sealed partial class MainWindow
{
	/// <summary>
	/// The path the list was last built for; when the open path differs, the collapsed groups are
	/// reset.
	/// </summary>
	private string? _listPath;
	private bool _listSyncing;
	/// <summary>
	/// Each totals refresh takes the next value, and only the latest refresh may apply its results.
	/// </summary>
	private int _totalsToken;

	// A rounded swatch: the fill at 60% under a stroke in the pen's colour, else the theme's border.
	private static void DrawSwatch(Cairo.Context cr, int width, int height, string stroke, string? fill)
	{
		var x = 0.75;
		var y = 0.75;
		var w = width - ChevronStroke;
		var h = height - ChevronStroke;
		const double Cut = 3.25;
		// The outline is four quarter arcs of radius Cut, traced clockwise from the top-right
		// corner, so ClosePath joins them into a rounded rectangle.
		cr.NewPath();
		cr.Arc(x + w - Cut, y + Cut, Cut, -Math.PI / 2, 0);
		cr.Arc(x + w - Cut, y + h - Cut, Cut, 0, Math.PI / 2);
		cr.Arc(x + Cut, y + h - Cut, Cut, Math.PI / 2, Math.PI);
		cr.Arc(x + Cut, y + Cut, Cut, Math.PI, Math.PI * 3 / 2);
		cr.ClosePath();
		// The fill is drawn only when it is given and parses as a colour; FillPreserve keeps the
		// path for the stroke.
		if (fill is not null && Theme.Rgb(fill) is { } fillRgb)
		{
			cr.SetSourceRgba(fillRgb.Item1 / 255.0, fillRgb.Item2 / 255.0, fillRgb.Item3 / 255.0, 0.6);
			cr.FillPreserve();
		}
		// A null stroke falls back to the theme's strong border, and a colour that doesn't parse
		// falls back to mid grey (128, 128, 128).
		var border = Theme.Rgb(stroke ?? Theme.For(Chrome.IsDark).BorderStrong) ?? (128, 128, 128);
		cr.SetSourceRgb(border.Item1 / 255.0, border.Item2 / 255.0, border.Item3 / 255.0);
		cr.LineWidth = ChevronStroke;
		cr.Stroke();
	}

	/// <summary>
	/// Gives null both for an index out of range and for an item without a row, such as a group
	/// header.
	/// </summary>
	private MarkupRow? RowAt(int index) => index >= 0 && index < _list.Items.Count ? _list.Items[index].Row : null;

	// The selected UUIDs in current list order, header rows aside.
	private List<string> SelectedListIds()
	{
		var ids = new List<string>();
		for (var i = 0; i < _list.Items.Count; i++)
		{
			if (_list.Items[i].Row is { } row && _listSelection.IsSelected((uint)i))
				ids.Add(row.Id);
		}
		return ids;
	}

	private void RefreshMarkupsList()
	{
		// Compared ordinally, so paths that differ only in case also count as another file.
		if (!string.Equals(_listPath, _path, StringComparison.Ordinal))
		{ _list.ResetCollapsed(); _listPath = _path; }
		var (rows, columns) = ListSource();
		(rows, columns) = HistoryList(rows, columns);
		rows = ListViewRows(rows);
		_listColumns = columns;
		// The sheet column shows when the document has more than one page or the rows span two or
		// more pages: pages 1, 1, 3 give distinct 1 and 3, Skip(1) leaves 3, so Any is true.
		_listShowSheet = Math.Max(_pageCount, _model.PageCount) > 1 || rows.Select(r => r.Page).Distinct().Skip(1).Any();
		_list.Update(rows, _listFilter.GetText(), columns, Culture);
		FillList();
		SetListCaption(HistoryCaption(ListCaptionText(
			ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters))));
		BuildListMenu();
		SyncListFilterMenu();
		UpdateListEmptyState();
		_scopeAction.SetState(GLib.Variant.NewString(_listScope == ListScope.Set ? "set" : "file"));
		_sortAction.SetState(GLib.Variant.NewString(_list.Sort));
		_groupHeadersAction.SetState(GLib.Variant.NewBoolean(_list.ShowGroups));
		// Started without awaiting; the token in RefreshListTotalsAsync drops its result if a
		// newer refresh follows.
		_ = RefreshListTotalsAsync();
		RefreshTables();
	}

	// Changed rows patch in place, keeping their position and selection; false asks for a
	// rebuild (set scope, a changed-since or row filter, another file, or an unpatchable change).
	private bool PatchMarkupsList(ModelDelta change)
	{
		// Patching is tried only for file scope with no changed-since or row filter, the same file
		// as last built, and a list that isn't empty.
		if (_listScope == ListScope.File && !ChangedSince.HasValue && !_viewFilters.HasRowFilters &&
		    string.Equals(_listPath, _path, StringComparison.Ordinal) && _list.All.Count > 0)
		{
			var rows = new Dictionary<string, MarkupRow?>(change.Changed.Count, StringComparer.Ordinal);
			foreach (var id in change.Changed)
			{
				// An id the model no longer finds can't be patched, so the caller rebuilds.
				if (_model.Find(id) is not { } obj) { return false; }
				// A null row marks a markup that is no longer listed.
				rows[id] = SetListing.Listed(obj) ? MarkupTable.Row(obj, _model) : null;
			}
			if (_list.Patch(rows, Culture) is not { } patch) { return false; }
			// The file's rows take the patched ones too, so a later regrouping lists them as they are.
			foreach (var (id, row) in rows) { var at = _rows.FindIndex(r => r.Id == id); if (at >= 0) _rows[at] = row!; }
			_listSyncing = true;
			try
			{
				foreach (var position in patch.Items)
				{
					// Splicing replaces the item, so its selection is read first and restored
					// after.
					var wasSelected = _listSelection.IsSelected((uint)position);
					// Store items are the index as text; putting a fresh item at the same position
					// makes the view bind that row again.
					var item = StringObject.New(position.ToString(System.Globalization.CultureInfo.InvariantCulture));
					_markupStore.Splice((uint)position, 1, [item], 1);
					if (wasSelected) _listSelection.SelectItem((uint)position, false);
				}
			}
			finally { _listSyncing = false; }
			// Totals are recomputed only when the patch reports that they changed.
			if (patch.Totals) _ = RefreshListTotalsAsync();
			RefreshTables();
			return true;
		}
		return false;
	}

	private void FillList()
	{
		// Selection is kept by row key rather than by position, since a rebuild can move rows.
		var selectedKeys = new HashSet<string>(SelectedListRows().Select(r => r.Key), StringComparer.Ordinal);
		var count = _list.Items.Count;
		var labels = Enumerable.Range(0, count)
			.Select(i => StringObject.New(i.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray();
		_listSyncing = true;
		try
		{
			_listSelection.UnselectAll();
			// Replaces the whole store with one label per item, "0" to count minus one.
			_markupStore.Splice(0, _markupStore.GetNItems(), labels, (uint)labels.Length);
			_shownItems = _list.Items;
			for (var i = 0; i < count; i++)
			{
				if (_list.Items[i].Row is { } row && selectedKeys.Contains(row.Key))
					_listSelection.SelectItem((uint)i, false);
			}
		}
		finally { _listSyncing = false; }
	}

	private void SetListSort(string sort)
	{
		_list.SetSort(sort);
		RefreshMarkupsList();
	}

	private void ToggleGroupHeaders()
	{
		_list.ShowGroups = !_list.ShowGroups;
		AppSettings.ListGroupHeaders = _list.ShowGroups;
		RefreshMarkupsList();
	}

	private void ToggleGroupAt(int index)
	{
		// Only a group header at a valid index toggles its group; anything else is ignored.
		if (index < 0 || index >= _list.Items.Count || !_list.Items[index].IsHeader) { return; }
		_list.Toggle(_list.Items[index].Group);
		FillList();
	}

	// Selecting a group header opens the group and selects its rows.
	private void SelectGroupAt(int index)
	{
		if (index < 0 || index >= _list.Items.Count || !_list.Items[index].IsHeader) { return; }
		var group = _list.Items[index].Group;
		_list.Open(group);
		FillList();
		// The group is opened and the store refilled first, so its rows have positions to select.
		var keys = new HashSet<string>(_list.GroupKeys(group), StringComparer.Ordinal);
		SelectListRows(r => keys.Contains(r.Key));
		ShowSelectedRows();
	}

	private void SelectListRows(Func<MarkupRow, bool> pick, bool keepOthers = false)
	{
		var firstMatch = -1;
		// With keepOthers, rows of other files keep their earlier selection and pick judges only
		// rows of the open file.
		var keep = keepOthers ? OtherFileSelection() : new HashSet<string>();
		_listSyncing = true;
		try
		{
			_listSelection.UnselectAll();
			for (var i = 0; i < _list.Items.Count; i++)
			{
				if (_list.Items[i].Row is not { } candidate) { continue; }
				if (keepOthers && !SetRows.IsOpenFile(candidate, OpenKey))
				{
					if (keep.Contains(candidate.Key)) { _listSelection.SelectItem((uint)i, false); }
					continue;
				}
				if (!pick(candidate)) { continue; }
				_listSelection.SelectItem((uint)i, false);
				if (firstMatch < 0) { firstMatch = i; }
			}
		}
		finally { _listSyncing = false; }
		if (firstMatch >= 0)
		{
			// Only the first matching row is scrolled into view.
			_listView.ScrollTo((uint)firstMatch, ListScrollFlags.None, null);
		}
	}

	// Markups select by UUID, so selecting one in the document selects it in the table and the list.
	private void SyncListSelection()
	{
		SyncTableSelection();
		// The table follows the document selection in every case, the list only while its panel is
		// shown.
		if (!PanelShown(_markupsPanel)) { return; }
		var ids = new HashSet<string>(_selection, StringComparer.Ordinal);
		SelectListRows(r => ids.Contains(r.Id) && SetRows.IsOpenFile(r, OpenKey), keepOthers: true);
	}

	private void OnListSelectionChanged()
	{
		_listSyncing = true;
		try
		{
			// Group headers can't stay selected: any selected header is unselected before the rows
			// are revealed.
			for (var i = 0; i < _list.Items.Count; i++)
			{
				if (_list.Items[i].IsHeader && _listSelection.IsSelected((uint)i))
					_listSelection.UnselectItem((uint)i);
			}
		}
		finally { _listSyncing = false; }
		ShowSelectedRows();
	}

	private void ShowSelectedRows()
	{
		if (!_loaded) { return; }
		ShowRows(SelectedOpenFileIds());
	}

	// Reveals the rows on the first row's page, going to that page first when it isn't shown.
	private void ShowRows(IReadOnlyList<string> ids)
	{
		if (!_loaded || ids.Count == 0) { return; }
		// Ids with no row in the file are dropped, and the order of ids is kept.
		var rows = ids.Select(id => _rows.Find(r => r.Id == id)).OfType<MarkupRow>().ToList();
		if (rows.Count == 0) { return; }
		// Only rows on the first row's page are revealed: ids on pages 2, 2 and 5 reveal the two
		// rows on page 2.
		var page = rows[0].Page;
		var script = $"window.allelin.reveal({Js(rows.Where(r => r.Page == page).Select(r => r.Id).ToArray())}, {AnimationsSetting.RevealOptions()})";
		// For a single row, a select-all count statement is appended; its trailing semicolon is
		// trimmed because the parts are joined with "; ".
		if (rows.Count == 1 && _hasCountSelectAll)
		{
			var countScript = Counts.SelectAllStatement(rows[0].Type, rows[0].Id);
			if (countScript is not null) { script += "; " + countScript.TrimEnd(';'); }
		}
		// On another page, goTo runs first and the reveal runs once its promise settles.
		RunScriptAsync(page == _pageIndex ? script + "; 0"
			: $"Promise.resolve(window.allelin.goTo({page})).then(function () {{ {script}; }}); 0");
	}

	// Recomputes the list's totals in one batched script call; a newer call supersedes it.
	private async Task RefreshListTotalsAsync()
	{
		// The token is taken before any await, so a later call always holds a larger one.
		var token = ++_totalsToken;
		// While the model loads, only the loading text is shown and no totals are asked for.
		if (_model.Loading is not null) { ShowListTotals(); return; }
		var request = _hasTotals && _loaded ? _list.TotalsRequest() : null;
		if (request is null)
		{
			_list.ClearTotals();
			ShowListTotals();
			return;
		}
		var results = await BatchTotalsAsync(request.Sets);
		// Results are dropped if the window closed or a newer refresh began: call A holds 4, call
		// B makes it 5, so A's late results are ignored.
		if (_closed || token != _totalsToken || results is null) { return; }
		_list.ApplyTotals(request, results);
		ShowListTotals();
	}

	private async Task<List<List<MeasureTotal>>?> BatchTotalsAsync(IReadOnlyList<IReadOnlyList<string>> sets) =>
		MeasureTotals.ParseBatch(await ScriptStringAsync(ListTotalsScript(sets)), sets.Count);

	private void ShowListTotals()
	{
		// While the model loads, its loading text shows in place of the totals.
		var line = _model.LoadingText ?? TotalsLine(MeasureTotals.Line(_list.Totals));
		_listTotals.SetLabel(line);
		_listTotals.SetVisible(line.Length > 0);
		UpdateListEmptyState();
		// Group headers show their own group's total, so they are redrawn too.
		_listSyncing = true;
		try
		{
			// Bounded by both counts, in case the store and the items differ in length.
			for (var i = 0; i < _list.Items.Count && i < _markupStore.GetNItems(); i++)
			{
				if (!_list.Items[i].IsHeader) { continue; }
				_markupStore.Splice((uint)i, 1, [StringObject.New(i.ToString(System.Globalization.CultureInfo.InvariantCulture))], 1);
			}
		}
		finally { _listSyncing = false; }
	}

	private static string TotalsLine(string line) =>
		// Non-breaking spaces inside each part, so the line wraps only between parts.
		string.Join("\u00a0· ", line.Split(" · ").Select(part => part.Replace(' ', '\u00A0')));

	// A text row of the Edit Markup sheet: its entry starts from the row's text, and what is typed
	// is read back when the sheet is saved.
	private static Entry AddSubjectRow(string key, string title, string? text, MarkupRow row, ref FormGrid form,
		ref List<(string Key, Func<string> Read, string Original)> fields)
	{
		// A null text falls back to the subject; the original is kept to detect a change on save.
		var original = text ?? row.Subject;
		var entry = Entry.New();
		entry.SetText(original);
		entry.SetActivatesDefault(true);
		AddSheetField(title, entry, ref form);
		fields.Add((key, () => entry.GetText(), original));
		return entry;
	}

	private static void AddSheetField(string title, Widget field, ref FormGrid form) =>
		form.Row(title + ":", field, FormWidth.Full, field);

	private async Task EditMarkupAsync(MarkupRow row)
	{
		// A set row is handled by ActivateSetRow and opens no sheet.
		if (ActivateSetRow(row)) { return; }
		if (!_loaded || row.Locked || !Allowed(Command.EditListComments)) { return; }
		var form = new FormGrid(FormStyle.Sheet);
		var grid = form.Grid;
		var fields = new List<(string Key, Func<string> Read, string Original)>();
		var subject = AddSubjectRow("subject", "Subject", null, row, ref form, ref fields);
		// Measure markups get no Comments field.
		if (!Measure.IsMeasureType(row.Type))
		{
			var comments = A11y.Named(TextView.New(), "Comments");
			comments.GetBuffer().SetText(row.Comments, -1);
			comments.SetWrapMode(WrapMode.WordChar);
			comments.SetTopMargin(4);
			comments.SetBottomMargin(4);
			comments.SetLeftMargin(6);
			comments.SetRightMargin(6);
			var box = ScrolledWindow.New();
			box.SetChild(comments);
			box.SetSizeRequest(280, 64);
			box.AddCssClass("card");
			AddSheetField("Comments", box, ref form);
			fields.Add(("comments", () =>
			{
				var buffer = comments.GetBuffer();
				buffer.GetBounds(out var begin, out var end);
				return buffer.GetText(begin, end, false);
			}, row.Comments));
		}
		foreach (var column in _columns.Where(c => c.Custom))
		{
			// Custom columns other than formulas are editable, reading stored text under the key
			// without its first four characters; formulas show as read-only labels.
			if (column.Type != "formula") { AddSubjectRow(column.Key, column.Title, row.StoredText(column.Key["col:".Length..]), row, ref form, ref fields); }
			else
			{
				var label = Gtk.Label.New(row.Text(column.Key, Culture));
				label.SetXalign(0);
				AddSheetField(column.Title, label, ref form);
			}
		}
		var title = MarkupList.Title(row);
		var sheet = AskSheetAsync(title, "", grid, [],
			[("cancel", "Cancel"), ("save", "Save")], "save");
		// The sheet is started first, so focus can go to the subject entry before it is awaited.
		subject.GrabFocus();
		var choice = await sheet;
		// Rechecked after the await, since the window, the file or the permission may have changed
		// while the sheet was open.
		if (choice != "save" || _closed || !_loaded || !Allowed(Command.EditListComments)) { return; }
		// Only fields whose text differs from their original are sent.
		var changes = fields.Select(f => (Key: f.Key, Value: f.Read(), f.Original)).Where(f => f.Value != f.Original).Select(f => (f.Key, f.Value)).ToList();
		if (changes.Count > 0) { await EditCellsAsync(row.Id, changes); }
	}

	// The shell's copy of the markup, else the page model's; the edits go back as one put op.
	private async Task EditCellsAsync(string id, IReadOnlyList<(string Key, string Value)> changes)
	{
		// The shell's copy is used only when exactly one matches; otherwise the markup is fetched
		// from the page model.
		var source = ShellMarkups([id]) is { Count: 1 } shell ? shell[0] : null;
		if (source is null)
		{
			var text = await ScriptStringAsync($"JSON.stringify(JSON.parse(window.allelin.getModel()).markups.filter(function (x) {{ return x.id === {Js(id)}; }})[0] || null)");
			// An empty result parses as null, and JSON that fails to parse abandons the edit.
			try { source = JsonNode.Parse(text.Length > 0 ? text : "null") as JsonObject; }
			catch (JsonException) { return; }
		}
		if (source is null) { return; }
		foreach (var (key, value) in changes) { MarkupTable.SetCell(source, key, value); }
		var ops = new JsonArray([Markup.Put(source, DateTimeOffset.UtcNow)]);
		// applyEdits is used when the page has it, else applyOps.
		await RunScriptAsync($"(function (ops) {{ var r = window.allelin; if (r.applyEdits) r.applyEdits(ops); else r.applyOps(ops); }})({ops.ToJsonString()}); 0");
	}


	private async Task ExportCsvAsync()
	{
		if (!_loaded || !EditionRules.Allowed(Command.ExportList, Edition.IsPro)) { return; }
		var defaultName = ListCsvName();
		var target = await Dialogs.SaveFileAsync(Window, "Export Markups as CSV", _path is null ? null : Path.GetDirectoryName(_path), defaultName,
			[Dialogs.Filter("CSV files", "*.csv", "*.CSV")]);
		if (target is null) { return; }
		// Waits for the model to finish loading, and stops if the window closed meanwhile.
		if (_model.Loading is not null) { await WhenModelLoadedAsync(); if (_closed) { return; } }
		// The rows, groups, sort, columns and sets are taken before the totals await.
		var rows = _list.CsvRows;
		var groups = _list.CsvGroups;
		var sort = _list.Sort;
		var columns = _listColumns;
		var sets = _list.CsvTotalsSets();
		var totals = _hasTotals ? await BatchTotalsAsync(sets) : null;
		try
		{
			await File.WriteAllTextAsync(target,
				MarkupListModel.Csv(rows, groups, sort, columns, Culture, totals),
				MarkupTable.CsvEncoding);
			Telemetry.Capture("export_completed", new Dictionary<string, object?> { ["export_kind"] = "csv", ["file_count"] = 1 });
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			ReportFailure("export", e);
			await Dialogs.InfoAsync(Window, $"Couldn't save \"{Path.GetFileName(target)}\"", e.Message);
		}
	}
}

}
