/*
 * Edits a HeadersSpec in a modal sheet: six text zones, text size, margin, placement mode, Bates
 * fields and a sheet range, with a rendered preview beside them. AskAsync builds and presents the
 * sheet and returns a task that completes with the edited spec on Apply, or with null on Cancel or
 * any other close. Every widget edit goes through Changed, which copies the widgets back into the
 * spec, shows problems or warnings, enables Apply only when there are no problems, and schedules a
 * debounced preview. The _loading flag mutes those handlers while the code itself writes to
 * widgets, and _closed stops timers and renders that finish after the dialog has gone.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// Headers & Footers: six text zones, a live preview, and the template macros
/// offered for insertion.
internal sealed class HeadersSheet
{
	/// <summary>
	/// Edited in place: ReadSpec writes into this object on every change, and Apply hands back the
	/// same object.
	/// </summary>
	private readonly HeadersSpec _spec;
	/// <summary>
	/// Used for validation, for the preview JSON and as the To entry's starting value; never below
	/// 1.
	/// </summary>
	private readonly int _pages;
	private readonly Func<JsonObject, System.Threading.Tasks.Task<PageCallResult>> _preview;
	private readonly Adw.Dialog _dialog = Adw.Dialog.New();
	/// <summary>
	/// Header zones are indices 0 to 2 (left, centre, right) and footer zones are 3 to 5, from i =
	/// row * 3 + zone in Build.
	/// </summary>
	private readonly Gtk.Entry[] _zones = new Gtk.Entry[6];
	/// <summary>
	/// Item 0 is the "Insert" caption, so macro k sits at item k + 1; the handler maps the item
	/// back and resets the dropdown to 0.
	/// </summary>
	private readonly Gtk.DropDown _insert = Gtk.DropDown.NewFromStrings(
		new[] { "Insert" }.Concat(HeadersSpec.Macros.Select(m => m.Label + "  " + m.Token)).ToArray());
	private readonly Gtk.DropDown _size = Gtk.DropDown.NewFromStrings(
		HeadersSpec.Sizes.Select(s => $"{s} pt").ToArray());
	private readonly Gtk.DropDown _margin = Gtk.DropDown.NewFromStrings(
		HeadersSpec.Margins.Select(m => m.Label).ToArray());
	private readonly Gtk.DropDown _mode = Gtk.DropDown.NewFromStrings(DocToolsText.ModeChoices.ToArray());
	private readonly Gtk.Entry _batesStart = A11y.Named(Gtk.Entry.New(), "Bates start");
	private readonly Gtk.Entry _batesDigits = A11y.Named(Gtk.Entry.New(), "Bates digits");
	private readonly Gtk.Entry _batesPrefix = A11y.Named(Gtk.Entry.New(), "Bates prefix");
	private readonly Gtk.Entry _batesSuffix = A11y.Named(Gtk.Entry.New(), "Bates suffix");
	private readonly Gtk.Entry _from = A11y.Named(Gtk.Entry.New(), "From sheet");
	private readonly Gtk.Entry _to = A11y.Named(Gtk.Entry.New(), "To sheet");
	private readonly Gtk.CheckButton _all = Gtk.CheckButton.NewWithLabel("All sheets");
	private readonly Gtk.CheckButton _range = Gtk.CheckButton.NewWithLabel("Sheets");
	private readonly Gtk.Label _problem = SheetRows.Note("");
	private readonly Gtk.Picture _picture = Gtk.Picture.New();
	private readonly Gtk.Button _apply = Gtk.Button.NewWithLabel("Apply");
	private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
	/// <summary>
	/// Completes once, because TrySetResult ignores later calls; Finish followed by the OnClosed
	/// handler keeps the first answer.
	/// </summary>
	private readonly TaskCompletionSource<HeadersSpec?> _done = new();

	/// <summary>
	/// True while code fills widgets, so their change handlers neither re-read the spec nor switch
	/// the range radio on.
	/// </summary>
	private bool _loading;
	private bool _closed;
	/// <summary>
	/// Bumped by each scheduled preview; pending timers and renders compare their own number
	/// against it and drop out when they are stale.
	/// </summary>
	private int _previewVersion;
	/// <summary>
	/// Zone that receives a chosen macro; _entered stays false until some zone gains focus, and
	/// until then macros are appended at the end of the text.
	/// </summary>
	private Gtk.Entry? _last;
	private bool _entered;

	private HeadersSheet(HeadersSpec spec, int pageCount, Func<JsonObject, System.Threading.Tasks.Task<PageCallResult>> preview)
	{
		_spec = spec;
		_pages = Math.Max(1, pageCount);
		_preview = preview;
		// Order matters: Build creates the widgets, ShowSpec fills them under _loading, and
		// UpdateState then validates once, because Changed was muted during the fill.
		Build();
		ShowSpec();
		UpdateState();
		// Any close, including Escape, marks the sheet closed and answers null, unless Finish has
		// already set an answer.
		_dialog.OnClosed += (_, _) =>
		{
			_closed = true;
			_done.TrySetResult(null);
		};
	}

	/// The edited spec, or null when dismissed.
	public static System.Threading.Tasks.Task<HeadersSpec?> AskAsync(
		Gtk.Window parent, HeadersSpec spec, int pageCount,
		Func<JsonObject, System.Threading.Tasks.Task<PageCallResult>> preview)
	{
		var sheet = new HeadersSheet(spec, pageCount, preview);
		A11y.Present(sheet._dialog, parent);
		sheet._zones[0].GrabFocus();
		// ShowSpec's muted writes scheduled no preview, so the first one is asked for here.
		sheet.SchedulePreview();
		return sheet._done.Task;
	}

	private void Build()
	{
		var grid = Gtk.Grid.New();
		grid.AddCssClass(FormStyle.Sheet.CssClass);
		grid.SetRowSpacing(0);
		grid.SetColumnSpacing(0);

		string[] names = { "Left", "Centre", "Right" };
		for (int c = 0; c < 3; c++)
		{
			var cap = DocToolsUi.Caption(names[c]);
			cap.SetMarginBottom(FormStyle.Sheet.CaptionSpacing);
			if (c > 0) cap.SetMarginStart(FormStyle.Sheet.PairGap);
			grid.Attach(cap, c + 1, 0, 1, 1);
		}
		for (int row = 0; row < 2; row++)
		{
			var label = Gtk.Label.New(row == 0 ? "Header:" : "Footer:");
			label.AddCssClass("rs-form-label");
			label.SetXalign(1);
			label.SetSizeRequest(FormStyle.Sheet.LabelWidth, -1);
			label.SetMarginEnd(FormStyle.Sheet.Gutter);
			label.SetValign(Gtk.Align.Center);
			if (row > 0) label.SetMarginTop(FormStyle.Sheet.RowSpacing);
			grid.Attach(label, 0, row + 1, 1, 1);

			for (int zone = 0; zone < 3; zone++)
			{
				int i = row * 3 + zone;
				// One entry per zone: three decorations at left/centre/right
				// cannot coexist in a single Gtk.Entry.
				var entry = Gtk.Entry.New();
				entry.SetValign(Gtk.Align.Center);
				if (zone > 0) entry.SetMarginStart(FormStyle.Sheet.PairGap);
				if (row > 0) entry.SetMarginTop(FormStyle.Sheet.RowSpacing);
				entry.SetPlaceholderText(HeadersSpec.Placeholder(i));
				entry.SetWidthChars(14);
				A11y.Label(entry, HeadersSpec.Placeholder(i));
				// The last focused zone is where a macro chosen from the dropdown goes.
				var focus = Gtk.EventControllerFocus.New();
				focus.OnEnter += (_, _) =>
				{
					_last = entry;
					_entered = true;
				};
				entry.AddController(focus);
				entry.OnChanged += (_, _) => Changed();
				_zones[i] = entry;
				grid.Attach(entry, zone + 1, row + 1, 1, 1);
			}
		}

		A11y.Label(_insert, "Insert a macro");
		// Only the "selected" property matters. Resetting to 0 re-enters this handler, which the
		// guard stops. For example, picking item 3 inserts Macros[2].Token.
		_insert.OnNotify += (_, e) =>
		{
			if (e.Pspec.GetName() != "selected" || _loading || _insert.GetSelected() == 0) return;
			int index = (int)_insert.GetSelected() - 1;
			_loading = true;
			_insert.SetSelected(0);
			_loading = false;
			if (index >= 0 && index < HeadersSpec.Macros.Count) InsertMacro(HeadersSpec.Macros[index].Token);
		};
		A11y.Label(_size, "Text size");
		A11y.Label(_margin, "Margin");
		A11y.Label(_mode, "Put them");
		_mode.SetTooltipText("Markups go on layer Header/Footer and can be edited or removed; "
			+ "drawn into the page they print everywhere and are removed only by Allelin PDF");

		foreach ((Gtk.Entry entry, string label, int width) in new (Gtk.Entry, string, int)[]
		{
			(_batesStart, "Bates start", 7), (_batesDigits, "Bates digits", 3),
			(_batesPrefix, "Bates prefix", 7), (_batesSuffix, "Bates suffix", 7),
			(_from, "From sheet", 4), (_to, "To sheet", 4),
		})
		{
			// Each entry may grow four characters past its natural width, so Bates start has a
			// natural width of 7 and a maximum of 11.
			entry.SetWidthChars(width);
			entry.SetMaxWidthChars(width + 4);
			A11y.Label(entry, label);
			entry.OnChanged += (_, _) => Changed();
		}
		// Typing a range means ranging: choosing All sheets while the entries sit
		// filled in would otherwise apply the range anyway.
		foreach (var entry in new[] { _from, _to })
			entry.OnChanged += (_, _) =>
			{
				if (!_loading) _range.SetActive(true);
			};
		// Grouping makes the two check buttons act as radios, so turning one on turns the other
		// off.
		_range.SetGroup(_all);
		_all.OnToggled += (_, _) => Changed();
		_range.OnToggled += (_, _) => Changed();
		foreach (var drop in new[] { _size, _margin, _mode })
			drop.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };

		var st = FormStyle.Sheet;
		var form = new FormGrid(st);
		form.Row("Macros:", _insert, FormWidth.Natural);
		form.Row("Text:", FormGrid.Line(st.PairGap, _size,
			FormGrid.Line(st.SubGap, FormGrid.SubLabel("Margin:".TrimEnd(':')), _margin)));

		var sub = new string[] { "start", "digits", "prefix", "suffix" }.Select(FormGrid.SubLabel).ToArray();
		// Start lines up with prefix, and digits with suffix, across the two Bates rows.
		var firstColumn = Gtk.SizeGroup.New(Gtk.SizeGroupMode.Horizontal);
		var secondColumn = Gtk.SizeGroup.New(Gtk.SizeGroupMode.Horizontal);
		firstColumn.AddWidget(sub[0]);
		firstColumn.AddWidget(sub[2]);
		secondColumn.AddWidget(sub[1]);
		secondColumn.AddWidget(sub[3]);
		Gtk.Box Pair(Gtk.Widget label, Gtk.Widget entry) =>
			FormGrid.Line(st.SubGap, label, entry);
		var bates = FormGrid.Line(st.PairGap, Pair(sub[0], _batesStart), Pair(sub[1], _batesDigits));
		SheetRows.Section(form.Row("Bates:", bates), bates);
		form.Value(FormGrid.Line(st.PairGap, Pair(sub[2], _batesPrefix), Pair(sub[3], _batesSuffix)));

		var scope = FormGrid.Line(st.PairGap, _all, Pair(_range, _from), Pair(FormGrid.SubLabel("to"), _to));
		SheetRows.Section(form.Row("Apply to:", scope), scope);
		form.Row("Put them:", _mode);

		_picture.SetContentFit(Gtk.ContentFit.Contain);
		_picture.SetSizeRequest(300, 230);
		_picture.SetCanShrink(true);
		A11y.Label(_picture, "Preview of the first sheet");
		var frame = Gtk.Frame.New(null);
		frame.SetChild(_picture);
		frame.SetValign(Gtk.Align.Start);
		var preview = DocToolsUi.Caption("Preview");
		var previewColumn = Gtk.Box.New(Gtk.Orientation.Vertical, st.CaptionSpacing);
		previewColumn.Append(preview);
		previewColumn.Append(frame);

		var body = Gtk.Box.New(Gtk.Orientation.Vertical, st.SectionSpacing);
		// Choosing a preset that carries a "spec" object loads it into _spec, redisplays it and
		// revalidates; a preset without one is ignored. When Make returns null, no Preset row is
		// added.
		var standards = StandardsPresets.Make(
			Standards.HeaderPresets, Standards.IsLocked(StandardItem.Headers),
			p =>
			{
				var spec = p?["spec"] as JsonObject;
				if (spec == null) return;
				StandardsHeaders.Load(_spec, spec);
				ShowSpec();
				Changed();
			}, legends: false, lockOthers: _zones
				.Cast<Gtk.Widget>()
				.Concat(new Gtk.Widget[] { _insert, _size, _margin, _mode, _batesStart,
					_batesDigits, _batesPrefix, _batesSuffix }));
		FormGrid? presets = null;
		if (standards != null)
		{
			presets = new FormGrid(st);
			presets.Row("Preset:", standards);
		}
		body.Append(grid);
		body.Append(form.Grid);
		var notes = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
		notes.Append(SheetRows.Note("{page} {pages} {label} {title} {date} {file}, "
			+ "and {bates} or {bates:000123} for Bates numbers counted over the sheets they go on."));
		_problem.SetMarginTop(2);
		notes.Append(_problem);
		body.Append(notes);

		var bodyRow = Gtk.Box.New(Gtk.Orientation.Horizontal, st.SectionSpacing + st.Gutter);
		bodyRow.Append(body);
		bodyRow.Append(previewColumn);
		previewColumn.SetValign(Gtk.Align.Start);

		_apply.AddCssClass("suggested-action");
		_apply.OnClicked += (_, _) => Apply();
		_cancel.OnClicked += (_, _) => Finish(null);

		var children = new List<Gtk.Widget> { FormGrid.Title("Headers & Footers") };
		if (presets != null) children.Add(presets.Grid);
		children.Add(bodyRow);
		// Apply is the default widget, so Enter applies; it is insensitive while there are
		// problems.
		children.Add(FormGrid.ButtonRow(st, Array.Empty<Gtk.Widget>(), [_cancel, _apply]));
		var shell = FormGrid.SheetContent(children.ToArray());
		_dialog.SetTitle("Headers & Footers");
		_dialog.AddCssClass(FormStyle.Sheet.CssClass);
		_dialog.SetChild(shell);
		_dialog.SetFollowsContentSize(true);
		_dialog.SetDefaultWidget(_apply);
	}

	private void ShowSpec()
	{
		_loading = true;
		// Out-of-range stored indexes are clamped, so they select the nearest end of the size or
		// margin list.
		for (int i = 0; i < _zones.Length; i++) _zones[i].SetText(_spec.Text[i]);
		_size.SetSelected((uint)Math.Clamp(_spec.SizeIndex, 0, HeadersSpec.Sizes.Count - 1));
		_margin.SetSelected((uint)Math.Clamp(_spec.MarginIndex, 0, HeadersSpec.Margins.Count - 1));
		// IntoContent is nullable; only true selects the second mode, and null or false select the
		// first.
		_mode.SetSelected(_spec.IntoContent == true ? 1u : 0u);
		_batesStart.SetText(_spec.BatesStart);
		_batesDigits.SetText(_spec.BatesDigits);
		_batesPrefix.SetText(_spec.BatesPrefix);
		_batesSuffix.SetText(_spec.BatesSuffix);
		_from.SetText(_spec.From);
		// To is always reset to the page count rather than taken from the spec, including when a
		// preset loads.
		_to.SetText(_pages.ToString(CultureInfo.InvariantCulture));
		_all.SetActive(!_spec.Range);
		_range.SetActive(_spec.Range);
		// Without any focus history, macros go into the footer centre zone.
		_last = _zones[4];
		_loading = false;
	}

	private void ReadSpec()
	{
		// Reads every field back, To included, so the spec always matches what the widgets show.
		for (int i = 0; i < _zones.Length; i++) _spec.Text[i] = _zones[i].GetText();
		_spec.SizeIndex = (int)_size.GetSelected();
		_spec.MarginIndex = (int)_margin.GetSelected();
		_spec.IntoContent = _mode.GetSelected() == 1;
		_spec.BatesStart = _batesStart.GetText();
		_spec.BatesDigits = _batesDigits.GetText();
		_spec.BatesPrefix = _batesPrefix.GetText();
		_spec.BatesSuffix = _batesSuffix.GetText();
		_spec.Range = _range.GetActive();
		_spec.From = _from.GetText();
		_spec.To = _to.GetText();
	}

	/// Into the zone that was being edited - last focused when toolkit focus has
	/// moved on to the dropdown - at its cursor.
	private void InsertMacro(string token)
	{
		// With _entered false the macro is appended at the end of the text; otherwise it goes at
		// the zone's cursor. HeadersSpec.InsertMacro returns both the new text and the cursor
		// after the token.
		var zone = _last ?? _zones[4];
		var (text, cursor) = HeadersSpec.InsertMacro(
			zone.GetText(), _entered ? zone.GetPosition() : zone.GetText().Length, token);
		zone.SetText(text);
		zone.SetPosition(cursor);
		zone.GrabFocus();
		// Focus lands at the end; the cursor returns to where the macro goes.
		zone.SetPosition(cursor);
	}

	private void Changed()
	{
		// Ignored while code fills widgets and after the dialog has closed.
		if (_loading || _closed) return;
		UpdateState();
		SchedulePreview();
	}

	private void UpdateState()
	{
		ReadSpec();
		// Problems take precedence over warnings. The note is hidden when both lists are empty,
		// and only problems get the error style and disable Apply.
		var problems = _spec.Problems(_pages);
		var warnings = _spec.Warnings();
		_problem.SetLabel(problems.Count > 0 ? string.Join("\n", problems) : string.Join("\n", warnings));
		_problem.SetVisible(_problem.GetLabel().Length > 0);
		if (problems.Count > 0) _problem.AddCssClass("error");
		else _problem.RemoveCssClass("error");
		_apply.SetSensitive(problems.Count == 0);
	}

	/// A fifth of a second after the last change, and only the latest request's answer
	/// is shown - a slow render otherwise lands over newer text.
	private void SchedulePreview()
	{
		// The timer is one-shot because it returns false. Edits at 0, 50 and 120 ms raise the
		// version to 1, 2 and 3; the timers at 200 and 250 ms see stale versions and do nothing,
		// so only the one at 320 ms renders.
		int version = ++_previewVersion;
		GLib.Functions.TimeoutAdd(0, 200, () =>
		{
			if (version == _previewVersion && !_closed) _ = RefreshPreviewAsync(version);
			return false;
		});
	}

	private async System.Threading.Tasks.Task RefreshPreviewAsync(int version)
	{
		ReadSpec();
		// An invalid spec is not sent for preview, so the previous picture stays.
		if (_spec.Problems(_pages).Count > 0) return;
		var result = await _preview(_spec.ToJson(_pages));
		// Checked again after the await, because the sheet may have closed or newer edits may have
		// arrived during the render.
		if (_closed || version != _previewVersion || !result.Ok) return;
		byte[]? png = DocToolsPage.PreviewPng(result.Value);
		if (png == null) return;
		// A PNG that fails to decode or convert leaves the previous preview in place.
		try
		{
			_picture.SetPaintable(Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(png)));
		}
		catch (Exception e) when (e is ArgumentException or GLib.GException) { }
	}

	private void Apply()
	{
		ReadSpec();
		// Validates again before saving; on success the spec becomes the shared default before the
		// sheet finishes.
		if (_spec.Problems(_pages).Count > 0) return;
		DocToolsSettings.Shared.Headers = _spec;
		Finish(_spec);
	}

	private void Finish(HeadersSpec? answer)
	{
		// The answer is set before Close, so the null that OnClosed tries to set afterwards has no
		// effect; Close is skipped when the dialog has already closed.
		_done.TrySetResult(answer);
		if (!_closed) _dialog.Close();
	}
}
