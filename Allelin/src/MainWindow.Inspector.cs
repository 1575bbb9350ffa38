/*
 * Builds the side inspector for the main window and wires its controls to the selected markups or,
 * with nothing selected, to the tool defaults. Most control changes become a small JSON patch
 * passed to ApplyStyle or PatchSelection, and every handler is skipped while _inspLoading is set,
 * so filling the controls from a markup does not write it back. UpdateInspector asks the page
 * script for the selected markups, keeps only the reply of its latest run by way of _inspToken,
 * then shows the selection or the defaults and syncs the sections. ShellMarkups gives deep copies
 * from the pushed model, but only when that model carries every asked-for id.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using GLib;
using Gdk;
using Adw;
using Gtk;
using Cairo;
using Pango;
using ListBoxRow = Gtk.ListBoxRow;

namespace Allelin;

sealed partial class MainWindow
{
	// The inspector's scroller and content, its sections, and its colour rows.
	private ScrolledWindow _inspScroll;
	private Box _inspContent;
	private FormGroup _measureGroup, _markupGroup, _columnsGroup, _organiseGroup, _peopleGroup, _styleGroup, _textGroup;
	private ColorDialogButton _inspStroke, _inspFill, _inspHatchColour;
	private CheckButton _inspFillOn;
	// The inspector's calibrate button, the pen style on show, and the token of its latest fill.
	private Button _inspCalibrateButton;
	/// <summary>
	/// The pen-type dropdown compares its pick with this style's type, so picking the type already
	/// on show writes nothing.
	/// </summary>
	private JsonObject? _inspPenStyle;
	/// <summary>
	/// UpdateInspector bumps this on each run and drops a script reply whose token is no longer the
	/// latest, so a slower, older fill can't overwrite a newer one.
	/// </summary>
	private int _inspToken;

	// --- Inspector -----------------------------------------------------

	void BuildInspector()
	{
		_inspector.AddCssClass("rs-inspector");
		_inspector.AddCssClass(FormStyle.Pane.CssClass);
		_inspector.SetSizeRequest(220, -1);
		_inspHead.AddCssClass("rs-inspector-head");
		_inspTitle.AddCssClass("rs-inspector-title");
		_inspTitle.SetXalign(0);
		_inspTitle.SetHexpand(true);
		// An unbounded title (a locked comment's author) would widen the
		// inspector and squeeze the canvas. Elide it and give the full text
		// as a tooltip.
		_inspTitle.SetEllipsize(EllipsizeMode.Middle);
		// With ellipsizing on, a one-character maximum keeps the label's natural width tiny, so it
		// takes only the room the header gives it.
		_inspTitle.SetMaxWidthChars(1);
		_inspTitle.OnNotify += (_, e) =>
		{
			// Every label change refreshes the tooltip, so it always carries the full, unelided
			// title.
			if (e.Pspec.GetName() == "label") _inspTitle.SetTooltipText(_inspTitle.GetLabel());
		};
		_inspHead.Append(_inspTitle);
		_inspHint.AddCssClass("rs-dim");
		_inspHint.SetXalign(0);
		_inspHint.SetWrap(true);
		// As with the title, the tiny maximum lets the wrapped hint follow the pane's width
		// instead of pushing it wider.
		_inspHint.SetMaxWidthChars(1);
		_inspHint.SetVisible(false);
		_inspHint.OnNotify += (_, e) =>
		{
			// The hint is shown only while it has text, so an empty hint takes no space at the top
			// of the pane.
			if (e.Pspec.GetName() == "label") _inspHint.SetVisible(_inspHint.GetLabel().Length > 0);
		};

		_inspStroke = A11y.Named(ColorDialogButton.New(ColorDialog.New()), "Stroke colour");
		_inspStroke.SetValign(Align.Center);
		_inspStroke.AddCssClass("rs-colour-pill");
		_inspStroke.SetSizeRequest(24 + FormStyle.Pane.Number, FormStyle.Pane.FieldHeight);
		var stroke = new FormAction("");
		stroke.SetTitle("Colour");
		stroke.AddSuffix(_inspStroke);

		// "Fill": an on/off check beside the fill colour.
		_inspFill = A11y.Named(ColorDialogButton.New(ColorDialog.New()), "Fill colour");
		_inspFill.SetValign(Align.Center);
		_inspFill.AddCssClass("rs-colour-pill");
		_inspFill.SetSizeRequest(24 + FormStyle.Pane.Number, FormStyle.Pane.FieldHeight);
		_inspFillOn = CheckButton.New();
		_inspFillOn.SetValign(Align.Center);
		_inspFillOn.SetTooltipText("Fill on / off");
		var fill = new FormAction("");
		fill.SetTitle("Fill");
		fill.AddSuffix(_inspFillOn);
		fill.AddSuffix(_inspFill);

		// Hatching over the fill, its weight and colour independent of the
		// outline's.
		_inspHatch.Drop.SetTooltipText("Hatch over the fill");
		_inspHatchScale.Drop.SetTooltipText("The hatch's size");
		_inspHatchAngle.SetTitle("Hatch angle");
		_inspHatchAngle.SetSubtitle("°");
		_inspHatchAngle.SetDigits(0);
		_inspHatchAngle.SetTooltipText("The hatch's angle in degrees, 0 to 180");
		_inspHatchWidth.SetTitle("Hatch weight");
		_inspHatchWidth.SetSubtitle("pt");
		_inspHatchWidth.SetDigits(2);
		_inspHatchWidth.SetTooltipText("The hatch's line weight in points, 0.05 to 6");
		_inspHatchColour = A11y.Named(ColorDialogButton.New(ColorDialog.New()), "Hatch colour");
		_inspHatchColour.SetValign(Align.Center);
		_inspHatchColour.AddCssClass("rs-colour-pill");
		_inspHatchColour.SetSizeRequest(24 + FormStyle.Pane.Number, FormStyle.Pane.FieldHeight);
		_inspHatchColour.SetTooltipText("Hatch colour (until set, the stroke colour)");
		_inspHatchColourRow.SetTitle("Hatch colour");
		_inspHatchColourRow.AddSuffix(_inspHatchColour);

		_inspOpacity.SetTitle("Opacity");
		_inspOpacity.SetSubtitle("%");
		_inspWidth.SetTitle("Line width");
		_inspWidth.SetSubtitle("pt");
		_inspWidth.SetDigits(2u);
		_inspFontSize.SetTitle("Font size");
		_inspMargin.SetTitle("Margin");
		_inspMargin.SetSubtitle("pt");
		_inspMargin.SetDigits(1u);
		// The rows appear in this order on screen; the tool defaults row comes last.
		_styleGroup = Group("", stroke, fill, _inspHatch, _inspHatchScale, _inspHatchAngle,
			_inspHatchColourRow, _inspHatchWidth, _inspOpacity, _inspWidth, _inspBorder, _inspCloudSize, _inspDash, _inspFontSize,
			_inspPenType, _inspStart, _inspEnd, _inspCloud, BuildToolDefaultsRow());
		_inspCloudSize.Drop.SetTooltipText(
			"How big the cloud's scallops are (the PDF's cloud intensity; other PDF markup apps' cloud callouts use 2)");

		// People. The reply entry doesn't apply on leaving it; Post or Enter
		// posts the reply and clears the entry.
		_inspReplies.SetSubtitleLines(0);
		_inspReplyEntry.ApplyOnLeave = false;
		_inspReplyEntry.SetPlaceholderText("Write a reply");
		var post = Button.NewWithLabel("Post");
		post.OnClicked += (_, _) => _inspReplyEntry.ApplyNow();
		_inspReplyEntry.AddSuffix(post);
		_inspReplyEntry.OnApply += (_, _) =>
		{
			// The text is read before the entry is cleared, then handed to AddReply with no second
			// argument.
			var text = _inspReplyEntry.GetText();
			_inspReplyEntry.SetText("");
			AddReply(text, null);
		};

		_markupGroup = Group("", _inspSubject, _inspStatus, _inspComments);
		BuildPhotosGroup();
		_organiseGroup = Group("", _inspLayer, _inspSpace, _inspLabel, _inspLocked);
		_peopleGroup = Group("", _inspAuthor, _inspCreated, _inspModified, _inspReplies, _inspReplyEntry);
		_columnsGroup = Group("Custom columns");
		BuildStampGroup();
		BuildLegendGroup();
		BuildRevisionGroup();
		BuildLinkGroup();
		BuildSpacesGroup();
		BuildSpaceField();
		BuildFormGroup();
		BuildRedactionGroup();
		BuildSequenceGroups();
		BuildTextStyleRow();
		_textGroup = Group("", _inspTextStyle, _inspAlign, _inspValign, _inspMargin, _inspSpacing,
			(Widget)_seqGroup);

		BuildHistoryGroup();
		// The scale row's calibrate button
		var calibrate = _inspCalibrateButton = Button.NewWithLabel("Calibrate…");
		calibrate.SetValign(Align.Center);
		calibrate.AddCssClass("flat");
		// The task is discarded, so the click doesn't wait for the tool to start.
		calibrate.OnClicked += (_, _) => _ = ActivateToolAsync("calibrate", false);
		_inspScale.AddSuffix(calibrate);

		// Depth: an entry and a unit dropdown. Enter, leaving a changed entry
		// or switching the unit commits the depth.
		_inspDepthRow.SetTitle("Depth");
		_inspDepth.AddCssClass("rs-pill-field");
		_inspDepth.SetValign(Align.Center);
		_inspDepth.SetWidthChars(4);
		_inspDepth.SetMaxWidthChars(4);
		_inspDepth.SetSizeRequest(56, -1);
		_inspDepth.SetInputPurpose(InputPurpose.Number);
		_inspDepthUnit.SetValign(Align.Center);
		_inspDepthRow.AddSuffix(_inspDepth);
		_inspDepthRow.AddSuffix(_inspDepthUnit);
		// Activating the row activates the depth entry, which commits the depth like Enter.
		_inspDepthRow.SetActivatableWidget(_inspDepth);
		_inspDepthRow.SetTooltipText("Depth of the volume (area × depth)");
		BuildCutoutRows();

		FormRowBase[] bandRows = BuildMeasureLookRows();
		// The first five look rows lead, the count, depth, slope and cutout rows follow, then the
		// rest; with eight look rows, rows 0 to 4 come before the count group and rows 5 to 7
		// after the cutout edges.
		_measureGroup = Group("",
			[.. bandRows.Take(5).Cast<object>(), (Widget)_countGroup, _inspDepthRow, BuildSlopeRow(), _inspSlopeSegments,
			_inspCutouts, _inspCutoutEdges, .. bandRows.Skip(5), _inspValue, _inspScale]);

		var content = Box.New(Orientation.Vertical, 0);
		content.SetMarginBottom(FormStyle.Pane.MarginBottom);
		content.SetMarginStart(FormStyle.Pane.MarginStart);content.SetMarginEnd(FormStyle.Pane.MarginEnd);
		BuildPositionGroup();
		// Cleared to match the other sectioned groups, which are built with empty titles.
		_positionGroup.SetTitle("");
		var stampSection = _sections.Build("stamp", _stampGroup);
		var styleSection = _sections.Build("style", _styleGroup);
		var textSection = _sections.Build("text", _textGroup);
		var measurementSection = _sections.Build("measurement", _measureGroup);
		var positionSection = _sections.Build("position", _positionGroup);
		var organiseSection = _sections.Build("organise", _organiseGroup);
		var peopleSection = _sections.Build("people", _peopleGroup, _historyGroup);
		// Any change in the sections queues a resync of which sections show.
		_sections.Changed += QueueSyncSections;
		// Append order is screen order: the hint, then the loose groups, then the seven sections.
		foreach (var group in new Widget[] { _inspHint, _revisionGroup, _markupGroup, _photosGroup,
			_legendGroup, _formGroup, _linkGroup, _spacesGroup, _redactGroup, _columnsGroup, stampSection, styleSection, textSection, measurementSection, positionSection, organiseSection, peopleSection })
			content.Append(group);
		// The loose groups above the sections get an 8px gap between them.
		foreach (var group in new Widget[] { _revisionGroup, _markupGroup, _photosGroup, _legendGroup, _formGroup,
			_linkGroup, _spacesGroup, _redactGroup, _columnsGroup }) group.SetMarginTop(8);
		_inspContent = content;

		var scroll = _inspScroll = ScrolledWindow.New();
		// Horizontal scrolling is off, so the content must fit the pane's width; it scrolls only
		// vertically.
		scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
		scroll.SetVexpand(true);
		scroll.SetChild(content);
		AddInspectorPopOut(_inspHead);
		_inspector.Append(_inspHead);
		_inspector.Append(scroll);
		// Only caption labels whose direct parent is a form group get the 4px start margin.
		foreach (var label in A11y.Descendants(content).OfType<Label>())
			if (label.HasCssClass("rs-caption")
				&& label.GetParent() is Widget parent && parent.HasCssClass("rs-form-group"))
			{
				label.SetMarginStart(4);
			}
		// The photos line up with the column after the row labels: label width plus the gutter.
		_photosBox.SetMarginStart(FormStyle.Pane.LabelWidth + FormStyle.Pane.Gutter);

		_inspStroke.OnNotify += (_, e) =>
		{
			// A stroke colour sets both "stroke" and "color" to the same hex value.
			if (e.Pspec.GetName() != "rgba" || _inspLoading) return;
			var colour = Hex(_inspStroke.GetRgba());
			ApplyStyle(new JsonObject { ["stroke"] = colour, ["color"] = colour });
		};
		_inspFillOn.OnNotify += (_, e) =>
		{
			// Both the check and the fill colour go through PatchFillAlpha, so either change
			// writes the fill and its opacity together.
			if (e.Pspec.GetName() == "active") PatchFillAlpha();
		};
		_inspFill.OnNotify += (_, e) =>
		{
			if (e.Pspec.GetName() == "rgba") PatchFillAlpha();
		};
		OnInspector(_inspHatch, "selected", () =>
		{
			var pick = _inspHatch.GetSelected();
			// A pick past the titles, such as GTK's invalid-position value, writes nothing.
			if (pick >= Hatches.Titles.Count) return;
			ApplyStyle(Hatches.PatternPatch((int)pick));
			UpdateInspectorSoon(); // the size dropdown switches sensitivity
		});
		OnInspector(_inspHatchScale, "selected", () =>
		{
			var pick = _inspHatchScale.GetSelected();
			if (pick < Hatches.Scales.Length) ApplyStyle(Hatches.ScalePatch((int)pick));
		});
		OnInspector(_inspHatchAngle, "value", () =>
			ApplyStyle(Hatches.AnglePatch(_inspHatchAngle.GetValue())));
		OnInspector(_inspHatchWidth, "value", () =>
			ApplyStyle(Hatches.WidthPatch(_inspHatchWidth.GetValue())));
		OnInspector(_inspHatchColour, "rgba", () =>
			ApplyStyle(Hatches.ColourPatch(Hex(_inspHatchColour.GetRgba()))));
		// The spin shows a percentage and the style stores a fraction: 75 becomes 0.75.
		OnInspector(_inspOpacity, "value", () => ApplyStyle(new JsonObject { ["opacity"] = _inspOpacity.GetValue() / 100.0 }));
		OnInspector(_inspWidth, "value", () => ApplyStyle(new JsonObject { ["width"] = _inspWidth.GetValue() }));
		OnInspector(_inspFontSize, "value", () => ApplyStyle(new JsonObject { ["fontSize"] = _inspFontSize.GetValue() }));
		OnInspector(_inspAlign, "selected", () => ApplyStyle(new JsonObject
			{ ["align"] = Styles.Aligns[Math.Min((int)_inspAlign.GetSelected(), Styles.Aligns.Length - 1)] }));
		OnInspector(_inspValign, "selected", () => ApplyStyle(new JsonObject
			{ ["valign"] = Styles.Valigns[Math.Min((int)_inspValign.GetSelected(), Styles.Valigns.Length - 1)] }));
		OnInspector(_inspMargin, "value", () => ApplyStyle(new JsonObject { ["margin"] = _inspMargin.GetValue() }));
		OnInspector(_inspDash, "selected", () =>
		{
			// A pick past the end clamps to the last pattern.
			var pattern = DashValues[Math.Min((int)_inspDash.GetSelected(), DashValues.Length - 1)];
			// A null pattern writes "dash": null; otherwise the numbers go as a JSON array.
			ApplyStyle(new JsonObject { ["dash"] = pattern is null ? null
				: new JsonArray(pattern.Select(d => (JsonNode)d).ToArray()) });
		});
		OnInspector(_inspPenType, "selected", () =>
		{
			// Each entry of PenRules.Types is a pair; its first item is the type id written to the
			// style.
			var type = PenRules.Types[Math.Min((int)_inspPenType.GetSelected(), PenRules.Types.Count - 1)].Item1;
			if (type == PenRules.TypeId(_inspPenStyle)) return;
			// With nothing selected the dropdown configures the next tool.
			var patch = _selection.Length == 0
				? AppSettings.PenTypePatch(type, _inspPenStyle)
				: new JsonObject { ["penType"] = type };
			ApplyStyle(patch);
		});
		OnInspector(_inspStart, "selected", () => ApplyStyle(new JsonObject
			{ ["lineStart"] = LineEndValues[Math.Min((int)_inspStart.GetSelected(), 6)] }));
		OnInspector(_inspEnd, "selected", () => ApplyStyle(new JsonObject
			{ ["lineEnd"] = LineEndValues[Math.Min((int)_inspEnd.GetSelected(), 6)] }));
		OnInspector(_inspCloud, "active", () => ApplyStyle(new JsonObject { ["cloud"] = _inspCloud.GetActive() }));
		OnInspector(_inspBorder, "active",
			() => ApplyStyle(OptionsBarRules.BorderPatch(_inspBorder.GetActive(), Hex(_inspStroke.GetRgba()))));
		OnInspector(_inspCloudSize, "selected", () => ApplyStyle(new JsonObject
			{ ["cloudIntensity"] = CloudCallouts.Intensities[Math.Min((int)_inspCloudSize.GetSelected(),
				CloudCallouts.Intensities.Count - 1)].Item2 }));
		_inspSubject.OnApply += (_, _) =>
		{
			// A subject that StandardsSubjectAllowed rejects is not written at all.
			if (StandardsSubjectAllowed(_inspSubject.GetText()))
				PatchSelection(new JsonObject { ["subject"] = _inspSubject.GetText() });
		};
		_inspComments.OnApply += (_, _) => PatchSelection(new JsonObject { ["contents"] = _inspComments.GetText() });
		// A blank layer clears it: "  " becomes null and " A " becomes "A".
		_inspLayer.OnApply += (_, _) => PatchSelection(new JsonObject { ["layer"] = NullIfEmpty(_inspLayer.GetText()) });
		_inspSpace.OnApply += (_, _) => CommitSpaceField();
		_inspLabel.OnApply += (_, _) => PatchSelection(new JsonObject { ["label"] = NullIfEmpty(_inspLabel.GetText()) });
		OnInspector(_inspStatus, "selected", () =>
			SetStatus(StatusNames[Math.Min((int)_inspStatus.GetSelected(), StatusNames.Length - 1)]));
		OnInspector(_inspLocked, "active", () => PatchSelection(new JsonObject { ["locked"] = _inspLocked.GetActive() }));
		_inspDepth.OnActivate += (_, _) => CommitDepth();
		var depthFocus = EventControllerFocus.New();
		depthFocus.OnLeave += (_, _) =>
		{
			// Leaving the entry commits only when its text differs from _depthShown, so tabbing
			// through an unchanged depth writes nothing.
			if (_inspDepth.GetText() != _depthShown) CommitDepth();
		};
		_inspDepth.AddController(depthFocus);
		// Switching the unit commits the depth at once.
		OnInspector(_inspDepthUnit, "selected", CommitDepth);

		// The first fill, so the pane shows the current state before any change.
		UpdateInspector();
	}

	/// <summary>
	/// The handler runs only for the named property, and never while _inspLoading is set, so
	/// filling a control in code doesn't write back to the markup.
	/// </summary>
	void OnInspector(GObject.Object row, string property, Action changed) =>
		row.OnNotify += (_, e) =>
		{
			if (!_inspLoading && e.Pspec.GetName() == property) changed();
		};
	void OnInspector(FormRowBase row, string property, Action changed) =>
		row.OnNotify += (_, e) =>
		{
			if (!_inspLoading && e.Pspec.GetName() == property) changed();
		};

	/// <summary>
	/// The text is trimmed; an empty or all-space string becomes null.
	/// </summary>
	static JsonNode? NullIfEmpty(string s) => s.Trim().Length switch
	{ 0 => null, _ => JsonValue.Create(s.Trim()) };


	/// <summary>
	/// Reads the selected markups and refills the inspector; being async void, callers can't await
	/// it, and the token drops stale replies.
	/// </summary>
	async void UpdateInspector()
	{
		var token = ++_inspToken;
		// Each conditional group is hidden first, so one shown for the last selection stays hidden
		// unless a later call shows it.
		_formGroup.SetVisible(false);
		_linkGroup.SetVisible(false);
		_spacesGroup.SetVisible(false);
		_redactGroup.SetVisible(false);
		_seqGroup.SetVisible(false);
		_countGroup.SetVisible(false);
		_historyGroup.SetVisible(false);
		ShowPosition(false);
		// With nothing selected there is no script call: the inspector shows the tool defaults,
		// the form field and the link view.
		if (_selection.Length == 0)
		{
			_selected = new List<JsonObject>();
			ShowToolDefaults();
			ShowFormField();
			ShowLinkInspector();
			SyncSections();
			FollowSelectionSection([]);
			UpdateOptions();
			return;
		}
		// The selection is captured before the await, so the script filters by the ids of this
		// run.
		var selection = _selection;
		var json = await ScriptStringAsync(
			$"JSON.stringify(JSON.parse(window.allelin.getModel()).markups.filter(function (m) {{ return {Js(selection)}.indexOf(m.id) >= 0; }}))");
		// A newer run or a closed window wins; this reply is dropped.
		if (token != _inspToken || _closed) return;
		try
		{
			// An empty reply reads as "[]"; a reply that isn't an array gives an empty list, and
			// non-object entries are skipped.
			_selected = (JsonNode.Parse(json.Length > 0 ? json : "[]") as JsonArray)?.OfType<JsonObject>().ToList()
				?? new List<JsonObject>();
		}
		catch (JsonException) { _selected = new List<JsonObject>(); }
		// Selected ids with no markup in the model fall back to the tool defaults; UpdateOptions
		// isn't called on this path.
		if (_selected.Count == 0)
		{
			ShowToolDefaults();
			SyncSections();
			FollowSelectionSection([]);
			return;
		}
		ShowSelection();
		SyncSections();
		// The section to follow is chosen from the types of the selected markups.
		FollowSelectionSection(_selected.Select(m => S(m, "type")));
		UpdateOptions();
	}

	// Copies of the selected markups from the pushed model. Null when the
	// model can't answer for them -- a snapshot that hasn't landed yet, or a
	// selected id the model doesn't carry.
	List<JsonObject>? ShellMarkups(IReadOnlyCollection<string> ids)
	{
		// No answer without pushed deltas, a known revision and a finished load, or for an empty
		// id set.
		if (!_pushedDeltas || _model.Rev is null || _model.Loading is not null || ids.Count == 0) return null;
		var wanted = new HashSet<string>(ids);
		// Every id must be found: with ids {a, b} and only a in the model, the result is null, not
		// a partial list.
		if (wanted.Any(id => _model.Find(id) is null)) return null; // the model hasn't carried it
		// Deep clones, so a caller's edits leave the model untouched; the list follows the model's
		// order, not the ids' order.
		return _model.Markups.Where(m => wanted.Contains(Markup.Id(m)))
			.Select(m => (JsonObject)m.DeepClone())
			.ToList();
	}

	// The fill on or off and its colour; the colour's alpha goes as the fill's own opacity.
	private void PatchFillAlpha()
	{
		// Both callers already check for loading in part; this guard covers the fill-on check too.
		if (_inspLoading) return;
		var rgba = _inspFill.GetRgba();
		// The alpha is rounded to two places, so 0.456 is written as fillOpacity 0.46; turning the
		// fill off writes "fill": null and leaves fillOpacity out of the patch.
		ApplyStyle(_inspFillOn.GetActive()
			? new JsonObject { ["fill"] = Hex(rgba), ["fillOpacity"] = Math.Round(rgba.Alpha, 2) }
			: new JsonObject { ["fill"] = null });
	}
}
