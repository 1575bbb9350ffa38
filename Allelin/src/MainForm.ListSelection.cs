/*
 * Draws and hit-tests the markup list's group headers, keeps the list's selection in step with the
 * page's, opens the row editor, exports the list as CSV, and builds and fills the inspector's
 * measurement style pickers. Code that changes the list's selection sets _syncingList while it
 * runs and clears or restores it in a finally. ShowSelectedRows then turns the selected rows into
 * one script that is run on the page. HeaderLayout places header parts both for drawing and for
 * the tip and click hit tests. The style pickers are filled once by BuildMeasureLookRows, set by
 * ShowMeasureLookRows, and each change is sent as a JSON patch through ApplyMeasureStyle.
 */
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

// The markup list panel, and the inspector's rows for a measurement's own style.
internal sealed partial class MainForm
{
    /// <summary>
    /// Draws one header row: an optional hairline, then a chevron that points down when the group
    /// is open and right when closed, then the title and count captions and a right-aligned totals
    /// line, each in the rectangle HeaderLayout gives it.
    /// </summary>
    void DrawGroupHeader(Graphics g, Rectangle b, int group,
        bool hairline)                                          // a rule above it, for any but the first visible
    {
        // A stale or out-of-range group index draws nothing rather than throwing.
        if (group < 0 || group >= _list.Groups.Count) return;
        var listGroup = _list.Groups[group];
        if (hairline)
            using (var rule = new Pen(Chrome.Border)) g.DrawLine(rule, b.X + ListEdge + Px(8), b.Y, b.Right - ListEdge - Px(8), b.Y);
        var (collapser, title, count, latest) = HeaderLayout(g, b, group);
        var open = _list.IsOpen(group);
        // The smoothing mode is saved here and restored after the chevron, so the anti-aliasing
        // doesn't carry over to the text drawn next on the same Graphics.
        var mode = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The stroke scales with DPI: 1.5 px at 96 DPI, 3 px at 192 DPI.
        using (var ink = new Pen(Chrome.TextFaint, 1.5f * DeviceDpi / 96) { StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round, LineJoin = System.Drawing.Drawing2D.LineJoin.Round })
        {
            // u is a quarter of the collapser's width; with a 16 px box, u = 4, so the open
            // chevron spans 11.2 px across and 5.6 px down around the box's centre.
            var (cx, cy, u) = (collapser.X + collapser.Width / 2f, collapser.Y + collapser.Height / 2f, collapser.Width / 4f);
            g.DrawLines(ink, open                                   // a chevron
                ? new PointF[] { new(cx - u * 1.4f, cy - u * 0.7f), new(cx, cy + u * 0.7f), new(cx + u * 1.4f, cy - u * 0.7f) }
                : new PointF[] { new(cx - u * 0.7f, cy - u * 1.4f), new(cx + u * 0.7f, cy), new(cx - u * 0.7f, cy + u * 1.4f) });
        }
        g.SmoothingMode = mode;
        Chrome.DrawCaption(g, listGroup.Title, Chrome.CaptionFont, title, Chrome.TextMuted, true, DeviceDpi, ContentAlignment.MiddleLeft);
        Chrome.DrawCaption(g, MarkupList.CountText(listGroup, System.Globalization.CultureInfo.CurrentCulture), Chrome.CaptionFont, count, Chrome.TextFaint, false, DeviceDpi, ContentAlignment.MiddleLeft);
        var text = MeasureTotals.Line(_list.GroupTotals(group));         // measurement groups total; the rest show nothing here
        // Totals are drawn only when there is text and the slot is wider than 16 scaled pixels;
        // EndEllipsis trims a line that still doesn't fit.
        if (text.Length > 0 && latest.Width > Px(16))
            TextRenderer.DrawText(g, text, _rowSmallFont, latest, Chrome.TextMuted,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    // The tip names the thing under the pointer: a row's status or author, a group's count and state.
    void ShowListTip(Point? p)
    {
        string? tip = null;
        if (p is { } at)
        {
            var i = _markupList.IndexFromPoint(at);
            // The rectangle check keeps the tip to points that are really inside the row
            // IndexFromPoint names. A row's tip is its presence-dot tip, else its author, else
            // nothing.
            if (i >= 0 && i < _list.Items.Count && _markupList.GetItemRectangle(i).Contains(at))
                if (_list.Items[i].Row is { } row)
                    tip = PresenceDotTip(_markupList.GetItemRectangle(i), row.Id, at)
                        ?? (row.Author.Length > 0 ? row.Author : null);
                else
                {
                    var listGroup = _list.Groups[_list.Items[i].Group];
                    // HeaderLayout is called with no Graphics, only to get the count and totals
                    // rectangles for hit-testing.
                    var (_, _, headAmount, headLatest) = HeaderLayout(null, _markupList.GetItemRectangle(i), _list.Items[i].Group);
                    var total = MeasureTotals.Line(_list.GroupTotals(_list.Items[i].Group));
                    // The count area gives the count tip; the totals area gives the totals line,
                    // but only when there is one; anywhere else gives the header tip for the
                    // group's open state.
                    tip = headAmount.Contains(at) ? MarkupList.CountTip(listGroup)
                        : headLatest.Contains(at) && total.Length > 0 ? total
                        : MarkupList.HeaderTip(listGroup, _list.IsOpen(_list.Items[i].Group));
                }
        }
        // Two nulls compare equal, so moving over empty space doesn't reset the tip either; null
        // is passed on as an empty string.
        if (tip == _listTip) return;                    // the base class calls this on every move
        _listTips.SetToolTip(_markupList, (_listTip = tip) ?? "");
    }

    // Clicking a header's count selects the group; elsewhere on the header it collapses or expands.
    void OnHeaderClicked(int index, Point p)
    {
        // Clicks on rows, or on indices past the list's end, are ignored.
        if (index < 0 || index >= _list.Items.Count || !_list.Items[index].IsHeader) return;
        var group = _list.Items[index].Group;
        // Item3 is the count rectangle. Inflating it by 4 scaled pixels on each side gives a
        // larger target, so a 30×14 count area takes clicks over 38×22.
        if (Rectangle.Inflate(HeaderLayout(null, _markupList.GetItemRectangle(index), group).Item3, Px(4), Px(4)).Contains(p))
        { SelectGroup(group); return; }
        // FillList rebuilds the items, so the group's rows appear or disappear after the toggle.
        _list.Toggle(group);
        FillList();
    }

    // Opens the group and selects every row in it.
    void SelectGroup(int group)
    {
        // The group is opened and the list refilled first, because its rows must be in Items
        // before they can be selected; indices taken before the refill would be stale.
        _list.Open(group);
        FillList();
        var keys = new HashSet<string>(_list.GroupKeys(group), StringComparer.Ordinal);
        var first = -1;
        // The flag is cleared, not restored, in the finally, so it is false after this even if it
        // was set before the call.
        _syncingList = true;
        try
        {
            _markupList.ClearSelected();
            for (var i = 0; i < _list.Items.Count; i++)
                if (_list.Items[i].Row is { } row && keys.Contains(row.Key))
                { _markupList.SetSelected(i, true); if (first < 0) first = i; }
            // The caret goes to the group's first row.
            if (first >= 0) _markupList.Caret = first;
        }
        finally { _syncingList = false; }
        // Scrolling and the page reveal run after the flag is cleared.
        if (first >= 0) ScrollListTo(first);
        ShowSelectedRows();
    }

    // A header is a breadcrumb, not a selectable row; pull it back out and leave the rows alone.
    void OnListSelectionChanged()
    {
        // Header indices are collected into a list first, so the selection is not changed while
        // SelectedIndices is being enumerated.
        var headers = _markupList.SelectedIndices.Cast<int>().Where(i => i < _list.Items.Count && _list.Items[i].IsHeader).ToList();
        if (headers.Count > 0)
        {
            _syncingList = true;
            try { foreach (var i in headers) _markupList.SetSelected(i, false); }
            finally { _syncingList = false; }
        }
        // The page still follows the remaining row selection after the headers are dropped.
        ShowSelectedRows();
    }

    // Mirror the page's selection into the list: select the matching rows of this file, keep the other
    // files' selected rows, and bring the first match into view.
    void SelectRows(IReadOnlyList<string> ids)
    {
        // Page ids are matched against row.Id by ordinal comparison; other files' rows are matched
        // by row.Key instead.
        var set = new HashSet<string>(ids, StringComparer.Ordinal);
        // The previous flag value is restored in the finally, so a call made while another sync is
        // running leaves the flag set.
        var was = _syncingList; _syncingList = true;
        var first = -1;
        try
        {
            // The other files' selected keys are read before ClearSelected, which would otherwise
            // wipe them.
            var others = OtherFileSelection();
            _markupList.ClearSelected();
            // Header items have no Row and are skipped. Rows from other files are reselected when
            // they were selected before; rows of the open file are selected when their id is in
            // the page's set. Only open-file matches set first.
            for (var i = 0; i < _list.Items.Count; i++)
                if (_list.Items[i].Row is { } row)
                    if (!SetRows.IsOpenFile(row, OpenKey))
    { if (others.Contains(row.Key)) _markupList.SetSelected(i, true); }
    else if (set.Contains(row.Id)) { _markupList.SetSelected(i, true); if (first < 0) first = i; }
            if (first >= 0) _markupList.Caret = first;
        }
        finally { _syncingList = was; }
        if (first >= 0) ScrollListTo(first);
    }

    // Scroll the row into view only when it isn't already on screen, so the list doesn't jump under the pointer.
    void ScrollListTo(int index)
    {
        // The number of rows on screen is the client height over the row height in device units,
        // each held to at least 1; a 400 px list with 20 px rows gives 20.
        var visible = Math.Max(1, _markupList.ClientSize.Height / Math.Max(1, LogicalToDeviceUnits((int)RightColumnRules.ListRowHeight(AppSettings.RowPitch))));
        // An off-screen row is placed about a third of the way down: with index 50 and 20 visible,
        // TopIndex becomes 44. Index 3 gives 3 − 6 = −3, which is clamped to 0.
        if (index < _markupList.TopIndex || index >= _markupList.TopIndex + visible)
            _markupList.TopIndex = Math.Max(0, index - visible / 3);
    }

    /// Mirrors the current selection into the list.
    void SyncListSelection() { if (!ListHidden) SelectRows(_selection); }

    // Goes to the page of the first selected row and reveals the selected markups on it; a single
    // one also selects the rest of its count.
    void ShowSelectedRows()
    {
        // Nothing is sent to the page before the form is ready.
        if (!_ready) return;
        var pages = SelectedOpenFileIds();
        // Nothing happens when no row of the open file is selected, or when the first id is no
        // longer in the model.
        if (pages.Count == 0) return;
        var first = _model.Find(pages[0]);
        if (first == null) return;
        var page = Markup.Page(first);
        // Only ids on the first row's page are revealed. For a selection on pages 2, 2 and 5 whose
        // first row is on page 2, the two markups on page 2 are revealed.
        var ids = pages.Where(id => _model.Find(id) is { } m && Markup.Page(m) == page).ToList();
        var js = new System.Text.StringBuilder();
        // goTo is sent only when that page isn't already the current one.
        if (page != _pageIndex) js.Append(Js.Statement("goTo", page));
        js.Append(Js.Statement("reveal", new JsonArray([.. ids.Select(id => (JsonNode)id)])));
        // A count's select-all needs exactly one id and page support. SelectAllStatement can
        // return null, and then it adds nothing.
        if (ids.Count == 1 && HasPageFunction("count.selectAll"))
        {
            var type = Markup.Type(first);
            var select = Counts.SelectAllStatement(type, ids[0]);
            if (select != null) js.Append(select);
        }
        // All statements go to the page in one ExecAsync call, with " 0" as the final expression.
        ExecAsync(js.Append(" 0").ToString());
    }

    // Opens the editor for a row's subject, comments and custom columns, and writes back what changed.
    void EditMarkup(MarkupRow row)
    {
        if (ActivateSetRow(row)) return;                        // calculation set rows open the palette
        // Editing needs the permission, a markup still in the model, and that markup not locked.
        if (!(Allowed(Command.EditListComments) && _model.Find(row.Id) is { } m && !Markup.Locked(m))) return;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Each field carries its key, its title, its starting text and the multiline and editable
        // flags passed to the dialog.
        var fields = new List<(string Key, string Title, string Value, bool Multiline, bool Editable)>
        {
            ("subject", "Subject", row.Subject, false, false),
            ("comments", "Comments", row.Comments, true, Measure.IsMeasureType(row.Type))
        };
        // Formula columns start from the row's computed text; other custom columns start from
        // their stored text, looked up without the "col:" prefix.
        fields.AddRange(_columns.Where(c => c.Custom).Select(c => (c.Type == "formula"
            ? (c.Key, c.Title, row.Text(c.Key, culture), false, true)
            : (c.Key, c.Title, row.StoredText(c.Key["col:".Length..]), false, false))));
        var values = MarkupEditDialog.Ask(this, MarkupList.Title(row), fields);
        // A null result writes nothing.
        if (values == null || !Allowed(Command.EditListComments)) return;       // the trial ended while the dialog was up

        // Only the fields whose text changed are written.
        var changes = values.Where(kv => kv.Value != EditedText(row, kv.Key, culture).Replace("\r\n", "\n")).ToList();
        // Each returned value is compared against EditedText with CRLF turned into LF, so a field
        // whose only difference is its line endings doesn't count as changed.
        if (changes.Count == 0) return;
        // Only this row is edited, and each changed field is set as a cell in the callback.
        EditMarkupsAsync([row.Id], x =>
        {
            foreach (var (key, value) in changes) MarkupTable.SetCell(x, key, value);
        });
    }

    // What a field shows: its stored text for a column, otherwise the row's own text.
    static string EditedText(MarkupRow row, string key, System.Globalization.CultureInfo culture) =>
        key.StartsWith("col:", StringComparison.Ordinal) ? row.StoredText(key["col:".Length..]) : row.Text(key, culture);

    // Checks, enables and describes the list's menu commands.
    void UpdateListCommands()
    {
        if (_groupHeadersItem == null) return;                  // while the menu items are still being built
        // Each sort item is checked when its value equals the current sort.
        foreach (var (item, sortValue) in _sortItems) item.Checked = sortValue == _list.Sort;
        _groupHeadersItem.Checked = _list.ShowGroups;
        var manage = Allowed(Command.ManageColumns);
        var export = Allowed(Command.ExportList);
        // Custom columns need the permission, a ready form, an open document and the page's
        // setColumns function.
        _customColumnsItem!.Enabled = manage && _ready && _docId != null && HasPageFunction("setColumns");
        _customColumnsItem.ToolTipText = manage ? "Add, rename or remove the document's custom columns"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        // Export needs no page function, unlike custom columns.
        _exportCsvItem!.Enabled = export && _ready && _docId != null;
        _exportCsvItem.ToolTipText = export ? "Save the listed markups, with every column, as a CSV file"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.";
        UpdateExcelItems();
        UpdateScopeItems();
    }

    void ManageColumns()
    {
        // The gates here repeat the menu item's, so a call made while the item is disabled does
        // nothing.
        if (_docId == null || !Allowed(Command.ManageColumns) || !HasPageFunction("setColumns")) return;
        ShowColumnsDialog();
    }

    /// <summary>
    /// The task is discarded; errors are handled inside ExportCsvAsync.
    /// </summary>
    void ExportCsv() => _ = ExportCsvAsync();

    async Task ExportCsvAsync()
    {
        if (_docId == null || !Allowed(Command.ExportCsv)) return;
        RefreshList(true);                              // the panel might not be visible, but it should be current
        // The dialog opens in the current file's folder when there is one.
        using var dialog = new SaveFileDialog { Title = "Export Markups", Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = ListCsvName(), InitialDirectory = _path != null ? Path.GetDirectoryName(_path) : null };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // When the model is still loading after the dialog, export waits for it. It then rechecks
        // that the form is open and a document is still loaded, and refreshes the list again so
        // the loaded markups are included.
        if (_model.Loading != null) { await WhenModelLoadedAsync(); if (IsDisposed || _docId == null) return; RefreshList(true); }
        var rows = _list.CsvRows;
        var groups = _list.CsvGroups;
        var sort = _list.Sort;
        var columns = _columns;
        var sets = _list.CsvTotalsSets();
        var file = dialog.FileName;
        // Without the page's totals function, null is passed and the CSV is written without
        // totals.
        List<List<MeasureTotal>>? totals = HasPageFunction("totals") ? await BatchTotalsAsync(sets) : null;   // one round trip for all the files
        // The form can close during the await, and then nothing is written.
        if (IsDisposed) return;
        // Only I/O and access errors are shown, as a warning that carries the system's message.
        try { File.WriteAllText(file, MarkupListModel.Csv(rows, groups, sort, columns, System.Globalization.CultureInfo.CurrentCulture, totals), MarkupTable.CsvEncoding); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, $"The markups couldn't be exported.\n\n{ex.Message}", Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    // The measurement style rows of the inspector, one picker per line.
    void AddMeasureLookRows()
    {
        // The order of these calls sets the order of the inspector's rows; the offset spinner is
        // wrapped in a PillHost.
        AddRow("Style:", _measureLookBox);
        AddRow("Text:", _labelPlaceBox);
        AddRow("Offset (pt):", new PillHost(_dimOffsetUpDown, 64));
        AddRow("Show:", _radiusShowBox);
        AddRow("Pick:", _radiusPickBox);
    }

    void AddLineEndRows()
    {
        AddRow("Start:", _lineStartBox);
        AddRow("End:", _lineEndBox);
    }

    /// <summary>
    /// _arcsRow is set by BuildMeasureLookRows, so that method must run before this one.
    /// </summary>
    void AddArcsRow() => AddRow("Arcs:", _arcsRow!);

    void BuildMeasureLookRows()
    {
        // Each box lists its MeasureLooks entries in order, so SelectedIndex is an index into the
        // same list; CommitMeasureStyle and the patch builders depend on this.
        _measureLookBox.Items.AddRange([.. MeasureLooks.Looks.Select(l => (object)l.Name)]);
        _labelPlaceBox.Items.AddRange([.. MeasureLooks.LabelPlaces.Select(l => (object)l.Name)]);
        _radiusShowBox.Items.AddRange([.. MeasureLooks.RadiusShows.Select(l => (object)l.Name)]);
        _radiusPickBox.Items.AddRange([.. MeasureLooks.RadiusPicks.Select(l => (object)l.Name)]);
        // Both ending boxes share one list, so EndingIndex serves either box.
        foreach (var end in new[] { _lineStartBox, _lineEndBox })
            end.Items.AddRange([.. MeasureLooks.Endings.Select(l => (object)l.Name)]);
        var help = new ToolTip();
        help.SetToolTip(_measureLookBox, "Dimension: extension lines at both ends, ticks or arrows (Start / End), the value on or above the line");
        help.SetToolTip(_radiusPickBox, "How the Radius tool takes its points: the centre then a point on the circle, or three points on an arc");
        help.SetToolTip(_dimOffsetUpDown, "How far the dimension line sits from the measured points, in points (negative: the other side)");
        help.SetToolTip(_straightenButton, "Make every arc segment straight again (Option-click while drawing makes one)");
        // Where a control has a tooltip, that tooltip text is reused as its accessible
        // description.
        A11y.Name(_measureLookBox, "Measurement style", help.GetToolTip(_measureLookBox));
        A11y.Name(_labelPlaceBox, "Dimension text");
        A11y.Name(_dimOffsetUpDown, "Dimension offset", help.GetToolTip(_dimOffsetUpDown));
        A11y.Name(_radiusShowBox, "Show radius or diameter");
        A11y.Name(_radiusPickBox, "Radius pick", help.GetToolTip(_radiusPickBox));
        A11y.Name(_lineStartBox, "Start ending");
        A11y.Name(_lineEndBox, "End ending");
        A11y.Name(_straightenButton, "Straighten arcs", help.GetToolTip(_straightenButton));
        // The arcs row keeps the label and the straighten button on one line, with no wrapping.
        var arcs = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        arcs.Controls.Add(_arcsLabel);
        arcs.Controls.Add(_straightenButton);
        // The label gets 6 scaled pixels of top margin and 8 to its right, before the button.
        _arcsLabel.Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0);
        _arcsRow = arcs;
        // Each handler ignores changes while _syncingInspector is set, and ignores an index of −1.
        // The style box goes through CommitMeasureStyle; the others send a one-setting patch.
        _measureLookBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _measureLookBox.SelectedIndex >= 0) CommitMeasureStyle(); };
        _labelPlaceBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _labelPlaceBox.SelectedIndex >= 0) ApplyMeasureStyle(MeasureLooks.LabelPlacePatch(_labelPlaceBox.SelectedIndex)); };
        // The spinner's decimal value is sent as a double under dimOffset.
        _dimOffsetUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyMeasureStyle(new JsonObject { ["dimOffset"] = (double)_dimOffsetUpDown.Value }); };
        _radiusShowBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _radiusShowBox.SelectedIndex >= 0) ApplyMeasureStyle(MeasureLooks.ShowPatch(_radiusShowBox.SelectedIndex)); };
        _radiusPickBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _radiusPickBox.SelectedIndex >= 0) ApplyMeasureStyle(MeasureLooks.PickPatch(_radiusPickBox.SelectedIndex)); };
        _lineStartBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _lineStartBox.SelectedIndex >= 0) ApplyMeasureStyle(MeasureLooks.EndPatch("lineStart", _lineStartBox.SelectedIndex)); };
        _lineEndBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _lineEndBox.SelectedIndex >= 0) ApplyMeasureStyle(MeasureLooks.EndPatch("lineEnd", _lineEndBox.SelectedIndex)); };
        _straightenButton.Click += (_, _) => StraightenSelection();
    }

    // The selected measurement's own style (else the selection's), with the local edits on top while
    // they are current; with nothing selected, the tool's style.
    JsonObject MeasureLookStyle(bool any, JsonObject? first)
    {
        // With nothing selected, the current tool's style is shown.
        if (!any) return ToolStyle(_tool);
        // The first selected markup's style is used, else the summary's, else an empty object.
        var style = first != null ? Markup.Style(first) : _summary?.Style ?? new JsonObject();
        // Local edits are merged only while their key matches: a selection of "a" and "b" at
        // version 12 gives "a,b#12", and a later edit or a new selection no longer matches.
        return _measureLocal != null && _measureLocalKey == MeasureLocalKey() ? Styles.Merge(style, _measureLocal) : style;
    }

    // Which measurement the local edits belong to — the selection and the edit generation both,
    // so a stale copy on another row doesn't show.
    string MeasureLocalKey() => string.Join(",", _selection) + "#" + _modelVersion;

    void ShowMeasureLookRows(string type, bool any, bool toolDefaults, JsonObject? first, bool editable, bool locked)
    {
        var style = MeasureLookStyle(any, first);
        // Only a JSON true counts as a dimension; a missing, false or non-boolean value gives the
        // plain style.
        var dim = style["dimension"] is JsonValue dimNode && dimNode.TryGetValue<bool>(out var d) && d;
        // Arc segments are counted from the first markup's bulges; with no markup the count is 0.
        var arcHits = first != null ? Measure.ArcCount(Markup.Bulges(first)) : 0;
        // With no selection and no tool defaults, an empty type is passed.
        var rows = MeasureLooks.RowsFor(any || toolDefaults ? type : "", dim, arcHits, toolDefaults);
        ShowRow(_measureLookBox, rows.Style); ShowRow(_labelPlaceBox, rows.Text); ShowRow(_dimOffsetUpDown, rows.Offset);
        ShowRow(_radiusShowBox, rows.Show); ShowRow(_radiusPickBox, rows.Pick);
        ShowRow(_lineStartBox, rows.Ends); ShowRow(_lineEndBox, rows.Ends); ShowRow(_arcsRow, rows.Arcs);
        // When no row applies, the pickers keep their old values.
        if (!rows.Any) return;
        _measureLookBox.SelectedIndex = MeasureLooks.StyleIndex(dim);
        _labelPlaceBox.SelectedIndex = MeasureLooks.LabelPlaceIndex(Styles.Text(style["labelPlace"]));
        // A missing offset shows as 0, and the value is clamped to −2000..2000, so 2500 shows as
        // 2000.
        _dimOffsetUpDown.Value = (decimal)Math.Clamp(Styles.Number(style["dimOffset"]) ?? 0, -2000, 2000);
        // A JSON true under diameter selects index 1; anything else selects index 0.
        _radiusShowBox.SelectedIndex = style["diameter"] is JsonValue d2 && d2.TryGetValue<bool>(out var show) && show ? 1 : 0;
        _radiusPickBox.SelectedIndex = MeasureLooks.RadiusPickIndex(Styles.Text(style["radiusPick"]));
        _lineStartBox.SelectedIndex = MeasureLooks.EndingIndex(Styles.Text(style["lineStart"]));
        _lineEndBox.SelectedIndex = MeasureLooks.EndingIndex(Styles.Text(style["lineEnd"]));
        _arcsLabel.Text = Measure.ArcText(arcHits);
        // All eight controls, the straighten button included, are enabled only when the style is
        // editable and the markup isn't locked.
        var edit = editable && !locked;
        foreach (var c in new Control[] { _measureLookBox, _labelPlaceBox, _dimOffsetUpDown, _radiusShowBox, _radiusPickBox, _lineStartBox, _lineEndBox, _straightenButton }) c.Enabled = edit;
    }

    // Applies the chosen style to the selection, keeping its current line endings.
    void CommitMeasureStyle()
    {
        // The current endings, local edits included, are carried into the patch, so switching the
        // style keeps each markup's start and end.
        var style = MeasureLookStyle(_selection.Count > 0, SelectedMarkups().FirstOrDefault());
        ApplyMeasureStyle(MeasureLooks.StylePatch(MeasureLooks.Looks[_measureLookBox.SelectedIndex].Dim,
            Styles.Text(style["lineStart"]), Styles.Text(style["lineEnd"])));
    }
}
