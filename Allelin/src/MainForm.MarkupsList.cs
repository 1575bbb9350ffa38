using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

// The Markups List in the right column: built once, refilled from the session model, with its
// filter, sorts, group headers, totals and owner-drawn rows.

sealed partial class MainForm
{
	void BuildMarkupsList()
	{
		_rowFont = new("Segoe UI", 8.25f);
		_rowTitleFont = new("Segoe UI Semibold", 8.25f);
		_rowSmallFont = new("Segoe UI", 7.5f);
		FormClosed += (_, _) =>
		{
			_rowFont.Dispose();
			_rowTitleFont.Dispose();
			_rowSmallFont.Dispose();
			_listTips.Dispose();
		};

		// Restarting the timer on every keystroke debounces the filter, so a burst of typing
		// refills the list once, after the typing pauses.
		_filterBox.TextChanged += (_, _) => { _filterTimer.Stop(); _filterTimer.Start(); };
		// The timer stops itself on its first tick, so each pause refills only once.
		_filterTimer.Tick += (_, _) => { _filterTimer.Stop(); RefreshList(); };
		_filterRow.Height = _filterBox.PreferredHeight + LogicalToDeviceUnits(6);
		_filterRow.Padding = new(ListEdge, 0, ListEdge, LogicalToDeviceUnits(6));
		_filterRow.Controls.Add(_filterBox);

		// The command menu: the sorts, group headers, history, custom columns, CSV and Excel
		// export, detaching, scope and view items; opening it updates the commands.
		_listMenuButton = new(FlatPullDownButton.GlyphKind.More)
		{
			Text = "⋯",
			ToolTipText = "Sort, group, custom columns, export",
			AutoToolTip = false,
			AccessibleName = "Markups List actions",
		};
		foreach (var (sort, name) in MarkupList.Sorts)
		{
			ToolStripMenuItem item = new(name, null, (_, _) => SetListSort(sort));
			_sortItems.Add((item, sort));
			_listMenuButton.DropDownItems.Add(item);
		}
		_listMenuButton.DropDownItems.Add(new ToolStripSeparator());
		_groupHeadersItem = new("Show Group Headers", null, (_, _) => ToggleGroupHeaders())
		{ ToolTipText = "Sorted by subject, sheet, author, status, revision or space, list the markups in groups with their totals" };
		_listMenuButton.DropDownItems.Add(_groupHeadersItem);
		AddHistoryListItems(_listMenuButton);
		_listMenuButton.DropDownItems.Add(new ToolStripSeparator());
		_customColumnsItem = new("Custom &Columns…", null, (_, _) => ManageColumns());
		_exportCsvItem = new("&Export CSV…", null, (_, _) => ExportCsv());
		_listMenuButton.DropDownItems.Add(_customColumnsItem);
		_listMenuButton.DropDownItems.Add(_exportCsvItem);
		_listMenuButton.DropDownItems.Add(BuildExcelListItem());
		AddDetachListMoreItem(_listMenuButton);
		_listMenuButton.DropDown.ShowItemToolTips = true;
		AddListScopeItems();
		AddListViewItems(_listMenuButton);
		_listMenuButton.DropDownOpening += (_, _) => UpdateListCommands();

		_listBar.Renderer = Chrome.Renderer;
		_listCaption.Font = Chrome.CaptionFont;
		_listBar.Items.AddRange([_listCaption, _listMenuButton]);
		AddListFilterButton();

		// The filter either takes its own row or moves into the toolbar after the caption, as
		// RightColumnRules.FilterInline decides for the panel's width; only the field moves
		// between the two as the panel or its toolbar resizes.
		_listPanel.Resize += (_, _) => UpdateFilterPlacement();
		_listBar.SizeChanged += (_, _) => UpdateFilterPlacement();
		FormClosed += (_, _) =>
		{
			// The field goes back to its own row before its toolbar host is disposed.
			if (_filterInline) MoveFilter(false);
			_inlineFilterHost?.Dispose();
		};

		_markupList.MeasureItem += OnMeasureListItem;
		// An index outside the current items counts as a markup row, not a header.
		_markupList.IsHeader = i => i >= 0 && i < _list.Items.Count && _list.Items[i].IsHeader;
		_markupList.DrawItem += DrawListItem;
		_markupList.HeaderClicked += OnHeaderClicked;
		// Selection changes made by FillList while it restores the selection are not passed on as
		// user selections.
		_markupList.SelectedIndexChanged += (_, _) => { if (!_syncingList) OnListSelectionChanged(); };
		// A left double-click on a markup row opens its editor; a group header is skipped.
		_markupList.MouseDoubleClick += (_, e) =>
		{
			var index = _markupList.IndexFromPoint(e.Location);
			// IndexFromPoint gives -1 below the last row, and RowAt returns null for that and for
			// group headers, so neither opens an editor.
			if (e.Button == MouseButtons.Left && RowAt(index) is { } row) EditMarkup(row);
		};
		// The readable text of the row under the pointer, and none off the rows.
		_markupList.MouseMove += (_, e) => ShowListTip(e.Location);
		_markupList.MouseLeave += (_, _) => ShowListTip(null);
		_markupList.KeyDown += (_, e) =>
		{
			if (e.KeyData == Keys.Delete)
			{
				// Suppressing the key press keeps the key from reaching the list's own handling
				// once the command has run.
				e.Handled = e.SuppressKeyPress = true;
				DeleteListSelection();
			}
			else if (e.KeyData == Keys.Enter)
			{
				e.Handled = e.SuppressKeyPress = true;
				RevealListSelection();
			}
			else if (e.KeyData == Keys.F2 && RowAt(_markupList.SelectedIndices.Count > 0 ? _markupList.SelectedIndices[0] : -1) is { } row)
			{
				e.Handled = e.SuppressKeyPress = true;
				EditMarkup(row);
			}
		};
		// Every row height and margin is logical here, so after a DPI move the next refill is
		// the whole re-layout.
		DpiChanged += (_, _) => FillList();

		_listTotals.Height = LogicalToDeviceUnits(22);
		_listTotals.Padding = new(LogicalToDeviceUnits(10), 0, LogicalToDeviceUnits(10), 0);
		_listTotals.Paint += (_, e) =>
		{
			using var pen = new Pen(Chrome.BorderSubtle);
			e.Graphics.DrawLine(pen, 0, 0, _listTotals.Width, 0);
		};
		_listTips.SetToolTip(_listTotals, "Totals of the measurements listed: filter the list to total a subject or a sheet");

		// An empty state over the list rather than an empty void: hosted in the list and raised
		// above its rows.
		_markupList.Controls.Add(_listEmpty);
		_markupList.Resize += (_, _) => UpdateListEmptyState();

		// The list fills the tab; the totals, the filter row and the toolbar dock around it.
		_listPanel.Controls.Add(_markupList);
		// WinForms docks the last-added control first, so this order puts the toolbar outermost,
		// then the filter row, then the totals, and the list takes what remains.
		_listPanel.Controls.Add(_listTotals);
		_listPanel.Controls.Add(_filterRow);
		_listPanel.Controls.Add(_listBar);
	}

	// Shows the list's empty state, or hides it when the list has rows.
	void UpdateListEmptyState()
	{
		if (IsDisposed) return;
		var filtered = ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters);
		// While markups are still loading, the list does not claim the file has none.
		var busy = _model.Loading != null || _setLoading != null;
		if (MarkupList.EmptyState(_list.Items.Count, filtered, _listScope == ListScope.Set, busy) is { } state)
		{
			_listEmpty.Show(state.Title, state.Hint);
			_listEmpty.Place(_markupList.ClientSize);
			_listEmpty.Visible = true;
			_listEmpty.BringToFront();
		}
		else _listEmpty.Visible = false;
	}

	// Places the filter on every resize of the panel or its toolbar.
	void UpdateFilterPlacement()
	{
		// A panel with no width yet has nothing to place the filter in.
		if (IsDisposed || _listPanel.Width <= 0) return;
		// The width is converted to logical units, so the inline rule gives the same answer at
		// every DPI.
		var inline = RightColumnRules.FilterInline(Logical(_listPanel.Width));
		if (inline != _filterInline) MoveFilter(inline);
		if (_filterInline) SizeInlineFilter();
	}

	// Moves the field between its own row and the toolbar; its text, selection and focus ride
	// with it.
	void MoveFilter(bool inline)
	{
		// Removing the field from its parent can take focus and selection from it, so both are
		// read before the move.
		var focused = _filterBox.Focused;
		var start = _filterBox.SelectionStart;
		var length = _filterBox.SelectionLength;
		_filterInline = inline;
		if (inline)
		{
			_filterRow.Controls.Remove(_filterBox);
			_filterRow.Visible = false;
			_filterBox.Dock = DockStyle.None;
			// The host is created on the first move inline and reused after that.
			_inlineFilterHost ??= new(_filterBox) { AutoSize = false, Margin = new(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(6), 0), AccessibleName = "Filter markups" };
			// Index 1 puts the field right after the caption, which is item 0.
			_listBar.Items.Insert(1, _inlineFilterHost);
			SizeInlineFilter();
		}
		else
		{
			if (_inlineFilterHost != null) _listBar.Items.Remove(_inlineFilterHost);
			_filterBox.Dock = DockStyle.Fill;
			_filterRow.Controls.Add(_filterBox);
			_filterRow.Visible = true;
		}
		if (focused)
		{
			_filterBox.Focus();
			_filterBox.Select(start, length);
		}
	}

	// The inline field takes the toolbar width the other items leave, at least 80 px, and the
	// box's preferred height, at least 22 px.
	void SizeInlineFilter()
	{
		if (_inlineFilterHost == null) return;
		int fixedWidth = _listCaption.GetPreferredSize(Size.Empty).Width + _listCaption.Margin.Horizontal
		               + _listMenuButton.GetPreferredSize(Size.Empty).Width + _listMenuButton.Margin.Horizontal
		               + _listFilterButton.GetPreferredSize(Size.Empty).Width + _listFilterButton.Margin.Horizontal
		               + _inlineFilterHost.Margin.Horizontal + _listBar.Padding.Horizontal
		               + (_rightPin.Visible && !ColumnHasProperties && ColumnHasList ? LogicalToDeviceUnits(ToolButtonSize) : 0);
		// With a 300 px toolbar and 180 px of fixed items, the field gets 300 - 180 - 4 = 116 px.
		// With 260 px fixed, the result of 36 is raised to 80, and the field overflows rather than
		// vanishing.
		int width = Math.Max(LogicalToDeviceUnits(80), _listBar.ClientSize.Width - fixedWidth - LogicalToDeviceUnits(4));
		_inlineFilterHost.Size = new(width, Math.Max(_filterBox.PreferredHeight, LogicalToDeviceUnits(22)));
	}

	void OnMeasureListItem(object? sender, MeasureItemEventArgs e)
	{
		var group = e.Index >= 0 && e.Index < _list.Items.Count && _list.Items[e.Index].IsHeader;
		// Headers are always 24 logical px. A fractional row height from the setting is truncated
		// before scaling.
		e.ItemHeight = LogicalToDeviceUnits((int)(group ? 24.0 : RightColumnRules.ListRowHeight(AppSettings.RowPitch)));
	}

	void ApplyListChrome()
	{
		_listPanel.BackColor = Chrome.Canvas;
		_listBar.BackColor = Chrome.Canvas;
		_listBar.ForeColor = Chrome.Text;
		_listCaption.ForeColor = Chrome.TextFaint;
		_listMenuButton.ForeColor = Chrome.TextMuted;
		if (_listFilterButton != null) _listFilterButton.ForeColor = Chrome.TextMuted;
		_filterRow.BackColor = Chrome.Canvas;
		_filterBox.BackColor = Chrome.Surface;
		_filterBox.ForeColor = Chrome.Text;
		_markupList.BackColor = Chrome.Canvas;
		_markupList.ForeColor = Chrome.Text;
		_listTotals.BackColor = Chrome.Canvas;
		_listTotals.ForeColor = Chrome.TextMuted;
		_markupList.Invalidate();
	}

	// The list is hidden when it is not shown or, attached, when its right host is hidden or
	// collapsed; a hidden list skips its rebuilds.
	bool ListHidden => !_listShown || !AppSettings.ListDetached && (!RightHostShown || PanelCollapsed(false));

	// Refills the list from its source; a model change that can be patched in place redraws
	// only the rows it touched.
	void RefreshList(bool force = false, ModelDelta? change = null)
	{
		// A hidden list skips the work unless forced. The sort and group commands always force a
		// refill.
		if (ListHidden && !force) return;
		var culture = CultureInfo.CurrentCulture;
		// If the in-place patch declines the change, the code falls through to a full refill.
		if (change is { InPlace: true } && PatchList(change, culture)) return;
		var (markups, columns) = ListSource();
		var (history, historyColumns) = HistoryList(markups, columns);
		markups = history;
		columns = historyColumns;
		markups = ListViewRows(markups);
		_columns = columns;
		// Collapsed groups belong to one file, so they reset only when the path changes.
		if (!string.Equals(_listPath, _path, StringComparison.Ordinal))
		{
			_list.ResetCollapsed();
			_listPath = _path;
		}
		// The sheet column shows when the set has several sheets or the rows span several pages.
		_listShowSheet = SheetCount > 1 || markups.Select(r => r.Page).Distinct().Skip(1).Any();
		_list.Update(markups, _filterBox.Text, _columns, culture);
		FillList();
		_listCaption.Text = Theme.Caption(HistoryCaption(ListCaptionText(ListFilter.Total(_listUnfiltered.Count, _list.All.Count, _viewFilters), culture)));
		UpdateListFilterButton();
		UpdateListEmptyState();
		SizeInlineFilter();
		UpdateListCommands();
		// The totals load without being awaited; RefreshTotalsAsync drops any reply that a later
		// refresh has overtaken.
		_ = RefreshTotalsAsync();
	}

	// A change that moves nothing the list shows redraws the rows it touched; anything else
	// passes back and the caller refills.
	bool PatchList(ModelDelta change, CultureInfo culture)
	{
		// Patching is only tried for the set scope with no changed-since view, no row filters, the
		// same file and a non-empty list. In any other state the rows a change touches could
		// shift.
		if (_listScope == ListScope.Set && ChangedSince == null && !_viewFilters.HasRowFilters &&
			string.Equals(_listPath, _path, StringComparison.Ordinal) && _list.All.Count > 0)
		{
			Dictionary<string, MarkupRow?> rows = new(change.Changed.Count, StringComparer.Ordinal);
			foreach (var id in change.Changed)
			{
				// A changed id the model no longer finds cannot be patched, so the list is
				// refilled.
				if (_model.Find(id) is not { } node) return false;
				// Null marks a node that is no longer listed.
				rows[id] = SetListing.Listed(node) ? MarkupTable.Row(node, _model) : null;
			}
			if (_list.Patch(rows, culture) is not { } result) return false;
			foreach (var index in result.Items)
				if (index < _markupList.Items.Count && _markupList.Items[index] is ListEntry entry)
				{
					entry.Item = _list.Items[index];
					entry.Text = EntryText(entry.Item, culture);
					_markupList.Invalidate(_markupList.GetItemRectangle(index));
				}
			if (result.Totals) _ = RefreshTotalsAsync();
			UpdateListCommands();
			return true;
		}
		return false;
	}

	// Rebuilds the visible rows, keeping the selection by row key and the scroll position.
	void FillList()
	{
		// Selection keys and scroll position are read before the items are cleared, which loses
		// both.
		var selected = SelectedListRows().Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
		var scroll = _markupList.TopIndex;
		var culture = CultureInfo.CurrentCulture;
		_syncingList = true;
		_markupList.BeginUpdate();
		try
		{
			_markupList.Items.Clear();
			_markupList.Items.AddRange(_list.Items.Select(i => (object)new ListEntry(i, EntryText(i, culture))).ToArray());
			if (_markupList.Items.Count > 0)
				_markupList.TopIndex = Math.Min(Math.Max(0, scroll), _markupList.Items.Count - 1);
			for (var i = 0; i < _list.Items.Count; i++)
				if (_list.Items[i].Row is { } row && selected.Contains(row.Key)) _markupList.SetSelected(i, true);
		}
		finally { _markupList.EndUpdate(); _syncingList = false; }
	}

	// The readable text of one list item.
	string EntryText(MarkupListItem item, CultureInfo culture) => item.Row is { } row
		? string.Join(", ", new[] { MarkupList.Title(row), MarkupList.Detail(row, _columns), MarkupList.Trailing(row, _listShowSheet) }.Where(s => s.Length > 0))
		: _list.Groups[item.Group].Title + ", " + MeasureTotals.CountText(_list.Groups[item.Group].Count);

	MarkupRow? RowAt(int index) => index < 0 || index >= _list.Items.Count ? null : _list.Items[index].Row;

	/// <summary>
	/// Ids come out in list order, and header rows are skipped.
	/// </summary>
	List<string> SelectedListIds() => _markupList.SelectedIndices.Cast<int>().OrderBy(i => i)
		.Select(RowAt).OfType<MarkupRow>().Select(r => r.Id).ToList();

	void SetListSort(string sort)
	{
		_list.SetSort(sort);
		RefreshList(force: true);
	}

	void ToggleGroupHeaders()
	{
		_list.ShowGroups = !_list.ShowGroups;
		AppSettings.ListGroupHeaders = _list.ShowGroups;
		RefreshList(force: true);
	}

	// Queries the measurement totals of the listed sets in one batch; a newer refresh supersedes
	// an older one, and without a totals function or a document the totals clear.
	async Task RefreshTotalsAsync()
	{
		// The version is taken before any await. A reply is applied only if no newer refresh has
		// started since.
		var version = ++_totalsVersion;
		if (_model.Loading != null) { ShowTotals(); return; }
		var request = HasPageFunction("totals") && _docId != null ? _list.TotalsRequest() : null;
		if (request == null) { _list.ClearTotals(); ShowTotals(); return; }
		var batched = await BatchTotalsAsync(request.Sets);
		// A null batch leaves the previous totals in place.
		if (IsDisposed || version != _totalsVersion || batched == null) return; // superseded
		_list.ApplyTotals(request, batched);
		ShowTotals();
	}

	async Task<List<List<MeasureTotal>>?> BatchTotalsAsync(IReadOnlyList<IReadOnlyList<string>> sets)
	{
		var body = Js.DecodeString(await ExecAsync(ListTotalsScript(sets)));
		return MeasureTotals.ParseBatch(body, sets.Count);
	}

	void ShowTotals()
	{
		// Loading text takes the line's place while markups load. An empty line hides the bar.
		var totals = _model.LoadingText ?? MeasureTotals.Line(_list.Totals);
		_listTotals.Text = totals;
		_listTotals.Visible = totals.Length > 0;
		UpdateListEmptyState();
		_markupList.Invalidate();
	}

	int Px(int logical) => LogicalToDeviceUnits(logical);

	// The rows' inset from the list's edges.
	int ListEdge => LogicalToDeviceUnits(10);

	void DrawListItem(object? sender, DrawItemEventArgs e)
	{
		var g = e.Graphics;
		var b = e.Bounds;
		// The background is painted before the index check, so even an out-of-range item clears
		// its old pixels.
		using (SolidBrush brush = new(_markupList.BackColor)) g.FillRectangle(brush, b);
		if (e.Index < 0 || e.Index >= _list.Items.Count) return;
		var item = _list.Items[e.Index];
		if (item.Row is { } row) DrawMarkupRow(g, b, row, (e.State & DrawItemState.Selected) != 0);
		else DrawGroupHeader(g, b, item.Group, e.Index > 0);
	}

	void DrawMarkupRow(Graphics g, Rectangle b, MarkupRow row, bool selected)
	{
		const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
		                              | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
		if (selected)
		{
			// A rounded accent card with a selection bar.
			var pad = Px(1);
			var cardRect = new RectangleF(b.X + ListEdge, b.Y + pad, b.Width - 2 * ListEdge, b.Height - 2 * pad);
			Chrome.FillRounded(g, Chrome.AccentTint, cardRect, Chrome.Radius(DeviceDpi, 6));
			Chrome.FillSelectionBar(g, cardRect, DeviceDpi);
		}
		var margin = ListEdge + Px(8);
		var gap = Px(6);
		var side = Px(14);
		var swatch = new Rectangle(b.X + margin, b.Y + (b.Height - side) / 2, side, side);
		DrawSwatch(g, swatch, row.Stroke, row.Fill);
		DrawPresenceDot(g, b, row.Id);

		// title <gap> detail, with the trailing text right-aligned behind them.
		var x = swatch.Right + gap;
		var right = b.Right - margin;
		var trailing = MarkupList.Trailing(row, _listShowSheet);
		if (trailing.Length > 0)
		{
			// Trailing text takes at most two fifths of the room left. With 200 px left it is
			// capped at 80 px, and anything longer ends in an ellipsis.
			var w = Math.Min(TextRenderer.MeasureText(g, trailing, _rowSmallFont, Size.Empty, flags).Width, (right - x) * 2 / 5);
			TextRenderer.DrawText(g, trailing, _rowSmallFont, new Rectangle(right - w, b.Y, w, b.Height), Chrome.TextFaint, flags | TextFormatFlags.Right);
			right -= w + gap;
		}
		var title = MarkupList.Title(row);
		// The title width is floored at zero for when trailing text leaves no room.
		var tw = Math.Min(TextRenderer.MeasureText(g, title, _rowTitleFont, Size.Empty, flags).Width, Math.Max(0, right - x));
		TextRenderer.DrawText(g, title, _rowTitleFont, new Rectangle(x, b.Y, tw, b.Height), selected ? Chrome.Accent : Chrome.Text, flags);
		x += tw + Px(5);
		var detail = MarkupList.Detail(row, _columns);
		// Detail is drawn only when more than 12 px remain.
		if (detail.Length > 0 && right - x > Px(12))
			TextRenderer.DrawText(g, detail, _rowFont, new Rectangle(x, b.Y, right - x, b.Height), Chrome.TextMuted, flags);
	}

	// The markup's swatch: its fill tinted, its stroke as the ring.
	void DrawSwatch(Graphics g, Rectangle r, string? stroke, string? fill)
	{
		// The Graphics is shared with the rest of the row, so its smoothing mode is put back at
		// the end.
		var smoothing = g.SmoothingMode;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		float inset = Px(1);
		using var path = Chrome.RoundedRect(RectangleF.Inflate(r, -inset, -inset), Px(4));
		if (fill != null)
		{
			// 0x99 is alpha 153 of 255, about 60% opacity, so the fill reads as a tint.
			using var fillBrush = new SolidBrush(Color.FromArgb(0x99, Chrome.Hex(fill)));
			g.FillPath(fillBrush, path);
		}
		// The 1.5 px ring scales with DPI. For example, at 144 DPI it is 2.25 px.
		using var pen = new Pen(stroke != null ? Chrome.Hex(stroke) : Chrome.BorderStrong, 1.5f * DeviceDpi / 96f);
		g.DrawPath(pen, path);
		g.SmoothingMode = smoothing;
	}

	// A group header's parts: the chevron, the title, the count and the room left behind them.
	(Rectangle Chevron, Rectangle Title, Rectangle Count, Rectangle Room) HeaderLayout(Graphics g, Rectangle b, int group)
	{
		Size Measure(string s) => Chrome.CaptionSize(s, Chrome.CaptionFont, DeviceDpi) + new Size(Px(2), 0);
		var header = _list.Groups[group];
		var left = ListEdge + Px((int)Look.GroupChevronLeft);
		var right = b.Right - ListEdge - Px(8);
		var chevron = new Rectangle(b.X + left, b.Y + (b.Height - Px(10)) / 2 + Px(1), Px(10), Px(10));
		var x = chevron.Right + Px(8);
		var title = header.Title;
		var count = MarkupList.CountText(header, CultureInfo.CurrentCulture);
		var countWidth = Measure(count).Width;
		// The title gets what is left after the count and a 4 px gap, and is never negative, so
		// the count stays visible.
		var titleWidth = Math.Max(0, Math.Min(Measure(title).Width, right - x - countWidth - Px(4)));
		var titleRect = new Rectangle(x, b.Y + Px(1), titleWidth, b.Height);
		var countRect = new Rectangle(titleRect.Right + Px(4), b.Y + Px(1), countWidth, b.Height);
		var restX = countRect.Right + Px(10);
		// The room behind the count is floored at zero width on narrow lists.
		var rest = new Rectangle(restX, b.Y + Px(1), Math.Max(0, right - restX), b.Height);
		return (chevron, titleRect, countRect, rest);
	}
}
