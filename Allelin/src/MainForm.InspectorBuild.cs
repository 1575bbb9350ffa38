/*
 * Builds the Properties inspector: a two-column grid of caption labels and fields, grouped under
 * section headers, with each field's edits wired to the selected markups. AddSection opens a
 * section and every later AddRow lands in it, so the call order in BuildInspector decides which
 * rows sit under which header. Row margins come from the row pitch setting and are reapplied as a
 * whole by ApplyInspectorPitch. Handlers skip their edit while _syncingInspector is set, so
 * filling the fields from a selection sends nothing back. Foldable headers only report clicks into
 * the settings, and the pane applies the outcome.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
	/// <summary>
	/// Built anew from ProfileStatuses.Current on each read; the status box's selected index is
	/// looked up in it when an edit is sent.
	/// </summary>
	private static string[] StatusNames => [.. ProfileStatuses.Current];

	private void BuildInspector()
	{
		FormGridStyle style = FormGridStyle.Pane;
		_inspector.Font = new System.Drawing.Font("Segoe UI", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
		// The pane padding takes the Pane style's margins in logical units and scales them to this
		// display.
		_inspector.Padding = new System.Windows.Forms.Padding(
			LogicalToDeviceUnits((int)style.MarginLeft),
			LogicalToDeviceUnits((int)style.MarginTop),
			LogicalToDeviceUnits((int)style.MarginRight),
			LogicalToDeviceUnits((int)style.MarginBottom));
		// Column 0 sizes to the widest caption and column 1 takes the rest, so each label and
		// field pair from AddRow falls into them in turn.
		_inspectorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_inspectorGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		_inspectorTitle.Font = new System.Drawing.Font(Font.FontFamily, Font.SizeInPoints * 1.15f, System.Drawing.FontStyle.Bold);
		_inspectorTitle.Margin = new System.Windows.Forms.Padding(3, 0, 3, LogicalToDeviceUnits(2));
		_inspectorHint.Margin = new System.Windows.Forms.Padding(3, 0, 3, LogicalToDeviceUnits(8));
		// The title and hint span both columns so they sit above the first row instead of taking
		// its label cell.
		_inspectorGrid.Controls.Add(_inspectorTitle);
		_inspectorGrid.SetColumnSpan(_inspectorTitle, 2);
		_inspectorGrid.Controls.Add(_inspectorHint);
		_inspectorGrid.SetColumnSpan(_inspectorHint, 2);
		_statusBox.Items.AddRange(StatusNames);
		_alignBox.Items.AddRange(AlignNames);
		_valignBox.Items.AddRange(ValignNames);
		_commentsBox.Height = LogicalToDeviceUnits(72);
		FlowLayoutPanel fillRow = new() { AutoSize = true, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
		fillRow.Controls.Add(_fillColourButton);
		fillRow.Controls.Add(_noFillBox);
		_noFillBox.Margin = new System.Windows.Forms.Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(5), 0, 0);
		FlowLayoutPanel scaleRow = new() { AutoSize = true, WrapContents = true, Margin = System.Windows.Forms.Padding.Empty, MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(200), 0) };
		scaleRow.Controls.Add(_scaleLabel);
		scaleRow.Controls.Add(_calibrateButton);
		scaleRow.Controls.Add(_setScaleButton);
		// A right-aligned label has no slack, so it sat flush against its button.
		_scaleLabel.Margin = new System.Windows.Forms.Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(6), 0);
		_depthUnitBox.Items.AddRange(Measure.DepthUnits.Cast<object>().ToArray());
		_depthUnitBox.Width = LogicalToDeviceUnits(56);
		_depthUnitBox.Margin = new System.Windows.Forms.Padding(LogicalToDeviceUnits(4), 0, 0, 0);
		FlowLayoutPanel depthRow = new() { AutoSize = true, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
		depthRow.Controls.Add(new PillHost(_depthBox, 56));
		depthRow.Controls.Add(_depthUnitBox);
		_depthRow = depthRow;
		// Each AddRow joins the section most recently opened, so moving a row call moves the row
		// under another header.
		AddSection("Markup");
		AddRow("Subject:", _subjectBox);
		AddRow("Status:", _statusBox);
		AddRow("Comments:", _commentsBox);
		BuildLegendRows();
		BuildRevisionRows();
		BuildLinkRows();
		BuildSpacesRows();
		BuildFormRows();
		BuildRedactionRows();
		BuildMeasureLookRows();
		BuildSequenceRows();
		BuildStampRows();
		// These sections are looked up by id, so AddSection gives them a foldable header; the
		// plain titles above get a fixed caption.
		AddSection(PropertiesSections.Find("style").Title, "style");
		AddRow("Colour:", _colourButton);
		AddRow("Fill:", fillRow);
		AddRow("Width (pt):", new PillHost(_widthUpDown, 64));
		AddRow("Opacity (%):", _opacityUpDown);
		AddRow("Font size:", new PillHost(_fontSizeUpDown, 64));
		AddLineEndRows();
		AddSection(PropertiesSections.Find("text").Title, "text");
		AddRow("Align:", _alignBox);
		AddRow("Vertical:", _valignBox);
		AddRow("Margin (pt):", new PillHost(_marginUpDown, 64));
		AddSequenceRows();
		AddSection(PropertiesSections.Find("measurement").Title, "measurement");
		AddMeasureLookRows();
		AddCountRows();
		AddRow("Depth:", depthRow);
		BuildSlopeRow();
		BuildCutoutRows();
		AddArcsRow();
		AddRow("Measurement:", _measureBox);
		AddRow("Scale:", scaleRow);
		BuildPositionRow();
		AddSection(PropertiesSections.Find("organise").Title, "organise");
		AddRow("Layer:", _layerLabel);
		_rowKeys[_layerLabel] = "layer";
		AddSpaceRow();
		_rowKeys[_spaceBox] = "space";
		AddSection(PropertiesSections.Find("people").Title, "people");
		AddRow("Author:", _authorLabel);
		AddRow("Created:", _createdLabel);
		AddRow("Modified:", _modifiedLabel);
		_repliesLabel.MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(200), 0);
		AddRow("Replies:", _repliesLabel);
		_rowKeys[_repliesLabel] = "replies";
		TableLayoutPanel replyRow = new() { ColumnCount = 2, AutoSize = true, Margin = System.Windows.Forms.Padding.Empty, Dock = DockStyle.Fill };
		replyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
		replyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
		_replyBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		_replyBox.Margin = new System.Windows.Forms.Padding(0, 0, LogicalToDeviceUnits(4), 0);
		replyRow.Controls.Add(_replyBox);
		replyRow.Controls.Add(_replyButton);
		// An empty caption gives the reply field and its button a label cell with no text and no
		// tooltip.
		AddRow("", replyRow);
		BuildHistoryRows();
		_inspector.Controls.Add(_inspectorGrid);
		// Run after every row exists so the pitch margins reach all of them.
		ApplyInspectorPitch();
		AppSettings.SectionsChanged += OnSectionsChanged;
		// The subject is committed on Enter, with the key swallowed, and again when the box loses
		// focus.
		_subjectBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSubject(); } };
		_subjectBox.Leave += (_, _) => CommitSubject();
		foreach (var persisted in new TextBox[] { _subjectBox, _commentsBox, _depthBox, _revDescriptionBox })
			RestoreOnEscape(persisted);
		_replyBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; _replyBox.Text = ""; } };
		// In the comments box only Ctrl+Enter commits; leaving the box commits too.
		_commentsBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; CommitComments(); } };
		_commentsBox.Leave += (_, _) => CommitComments();
		_depthBox.KeyDown += (_, e) =>
		{
			// Depth is sent only when the text was edited, so Enter or leaving an untouched box
			// sends nothing; a unit change commits whenever the inspector is not filling itself.
			if (e.KeyCode == Keys.Enter)
			{
				e.SuppressKeyPress = true;
				if (_depthBox.Modified) CommitDepth();
			}
		};
		_depthBox.Leave += (_, _) => { if (_depthBox.Modified) CommitDepth(); };
		_depthUnitBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector) CommitDepth(); };
		_statusBox.SelectedIndexChanged += (_, _) =>
		{
			// A negative index means nothing is selected, and no status is sent.
			if (!_syncingInspector && _statusBox.SelectedIndex >= 0) _ = SetStatusAsync(_selection, StatusNames[_statusBox.SelectedIndex]);
		};
		_colourButton.Click += (_, _) => { if (ChooseColour(_shownStyle.Stroke) is { } colour) SetStroke(colour); };
		_fillColourButton.Click += (_, _) => { if (ChooseColour(_shownStyle.Fill) is { } colour) ApplyStyle(new JsonObject { ["fill"] = colour }); };
		// Ticking empties the fill; unticking refills with the colour shown for this markup, or white.
		_noFillBox.CheckedChanged += (_, _) =>
		{
			// _syncingStyle also blocks the echo when only the style rows are being refreshed; a
			// tick becomes a JSON null fill in the patch.
			if (_syncingInspector || _syncingStyle) return;
			ApplyStyle(
				new JsonObject { ["fill"] = _noFillBox.Checked ? null : _shownStyle.Fill ?? "#FFFFFF" });
		};
		_widthUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["width"] = (double)_widthUpDown.Value }); };
		// The box shows percent and the patch carries a fraction: 40 becomes 0.4.
		_opacityUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["opacity"] = (double)_opacityUpDown.Value / 100.0 }); };
		_fontSizeUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["fontSize"] = (double)_fontSizeUpDown.Value }); };
		_alignBox.SelectedIndexChanged += (_, _) =>
		{
			// The box's index is used in Styles.Aligns, so AlignNames must list the alignments in
			// the same order; the vertical box and Styles.Valigns follow the same rule.
			if (!_syncingInspector && _alignBox.SelectedIndex >= 0) ApplyStyle(new JsonObject { ["align"] = Styles.Aligns[_alignBox.SelectedIndex] });
		};
		_valignBox.SelectedIndexChanged += (_, _) =>
		{
			if (!_syncingInspector && _valignBox.SelectedIndex >= 0) ApplyStyle(new JsonObject { ["valign"] = Styles.Valigns[_valignBox.SelectedIndex] });
		};
		_marginUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) ApplyStyle(new JsonObject { ["margin"] = (double)_marginUpDown.Value }); };
		_replyBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitReply(); } };
		_replyButton.Click += (_, _) => CommitReply();
		_calibrateButton.Click += (_, _) => SelectTool("calibrate");
		_setScaleButton.Click += (_, _) => SetScaleDialog();
		FormClosed += (_, _) =>
		{
			// SectionsChanged is a static event, so the handler is removed on close or the
			// settings would keep calling into this form.
			AppSettings.SectionsChanged -= OnSectionsChanged;
		};
		// Disposed once the controls that use them are gone.
		Disposed += (_, _) =>
		{
			_inspectorTitle.Font.Dispose();
			_inspector.Font.Dispose();
			foreach (var swatch in _inspectorSwatches) swatch.Dispose();
		};
		// Brings every row in line with the current state once all of them exist.
		UpdateInspector();
	}

	private void OnSectionsChanged()
	{
		// A disposed form ignores the change.
		if (!IsDisposed) UpdateInspector();
	}

	private void AddSection(string title, string? id = null)
	{
		Control header;
		// A section is foldable only when an id is given and PropertiesSections knows it;
		// otherwise a plain caption is used.
		if (id is not null && PropertiesSections.Find(id) is { } section)
		{
			var toggle = new SectionHeader(section);
			// Each click stores the set with this section's id toggled: one set for folding, one
			// for showing empty rows.
			toggle.Toggled += () => AppSettings.PropertiesCollapsed =
				PropertiesSections.Toggle(AppSettings.PropertiesCollapsed, section.Id);
			toggle.EmptyToggled += () => AppSettings.PropertiesShowEmpty =
				PropertiesSections.Toggle(AppSettings.PropertiesShowEmpty, section.Id);
			// SectionHeader brings its own top margin.
			toggle.Margin = new System.Windows.Forms.Padding(0, toggle.Margin.Top, 0, 0);
			header = toggle;
		}
		else
		{
			header = new CaptionLabel
			{
				Text = Theme.Caption(title),
				AutoSize = true,
				Font = Chrome.CaptionFont,
				Tag = Chrome.CaptionTag,
				UseMnemonic = false,
				Margin = new System.Windows.Forms.Padding(0, LogicalToDeviceUnits(9), 3, 0),
			};
		}
		_inspectorGrid.Controls.Add(header);
		_inspectorGrid.SetColumnSpan(header, 2);
		if (header is SectionHeader)
		{
			// Dock-Top fills the grid's full width.
			header.Dock = DockStyle.Top;
		}
		// A new section starts with no rows; AddRow appends to the last entry of this list.
		_inspectorSections.Add((header, []));
	}

	/// <summary>The redaction marks' rows: the text painted over each area and its colour.</summary>
	private void BuildRedactionRows()
	{
		// Item i is Redaction.Colours[i], so one index picks both the drawn swatch and the colour
		// patch.
		_redactColourBox.Items.AddRange(Redaction.Colours.Select(c => (object)c.Name).ToArray());
		_redactColourBox.DrawItem += (_, e) =>
		{
			e.DrawBackground();
			// An index below zero has no item, so only the background is painted.
			if (e.Index < 0) return;
			var colour = Redaction.Colours[e.Index];
			// The swatch is a square inset two pixels, as tall as the row less four, with the name
			// four pixels to its right: a 17-pixel row gives a 13-pixel square.
			var swatch = new System.Drawing.Rectangle(e.Bounds.X + 2, e.Bounds.Y + 2, e.Bounds.Height - 4, e.Bounds.Height - 4);
			using (var fill = new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml(colour.Hex)))
				e.Graphics.FillRectangle(fill, swatch);
			TextRenderer.DrawText(e.Graphics, colour.Name, e.Font, new System.Drawing.Point(swatch.Right + 4, e.Bounds.Y + 1), e.ForeColor);
		};
		var tips = new ToolTip();
		tips.SetToolTip(_redactTextBox, "Written in the middle of each area when the redactions are applied (leave empty for none)");
		tips.SetToolTip(_redactColourBox, "The colour the area is painted when the redactions are applied");
		AddSection("Redaction");
		AddRow("Overlay:", _redactTextBox);
		AddRow("Colour:", _redactColourBox);
		AddRow("", _redactNote);
		// While the inspector fills its rows from a selection, the shown values are not sent back
		// as a style edit to the marks.
		_redactTextBox.Leave += (_, _) =>
		{
			// Only a trimmed text that differs from the shown overlay is sent, so leaving the box
			// unchanged or with only spaces added makes no edit.
			if (!_syncingInspector && _redactTextBox.Text.Trim() != _redactShown.OverlayText)
				ApplyStyle(RedactionProperties.OverlayPatch(_redactTextBox.Text));
		};
		_redactColourBox.SelectedIndexChanged += (_, _) =>
		{
			if (!_syncingInspector && _redactColourBox.SelectedIndex >= 0)
				ApplyStyle(RedactionProperties.ColourPatch(_redactColourBox.SelectedIndex));
		};
	}

	private void AddRow(string label, Control control)
	{
		var cap = RowLabel(label);
		// Rows added before any section join no section's list.
		if (_inspectorSections.Count > 0)
		{
			var (_, rows) = _inspectorSections[^1];
			rows.Add(control);
		}
		// Fields hold the column's width.
		if (control is TextBox or ComboBox or NumericUpDown)
		{
			control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
		}
		// The caption goes in first so it fills the label column and the field takes the cell
		// beside it.
		_inspectorGrid.Controls.Add(cap);
		_inspectorGrid.Controls.Add(control);
		// _rowLabels keeps each field's caption so the margins can be redone when the pitch
		// changes.
		_rowLabels[control] = cap;
		ApplyRowMargins(control, cap);
		// A label names no control, so the field is named for screen readers.
		A11y.NameField(control, label);
	}

	/// <summary>The panes' field height in logical units, as the Linux program's FormStyle.Pane has it.</summary>
	private const int PaneFieldHeight = 22;

	private Label RowLabel(string label)
	{
		FormGridStyle style = FormGridStyle.Pane;
		var text = label;
		// The label has a fixed size from the Pane style's label width and the field height; a
		// longer caption is cut with an ellipsis and the tooltip carries the full text.
		Label cap = new()
		{
			Text = text,
			AutoSize = false,
			AutoEllipsis = true,
			UseMnemonic = false,
			TextAlign = System.Drawing.ContentAlignment.MiddleRight,
			Anchor = AnchorStyles.Top | AnchorStyles.Left,
			Tag = Chrome.MutedTag,
			Size = new System.Drawing.Size(LogicalToDeviceUnits((int)style.LabelWidth), LogicalToDeviceUnits(PaneFieldHeight)),
		};
		// An empty caption gets no tooltip.
		if (text.Length > 0) _rowTips.SetToolTip(cap, text);
		return cap;
	}

	internal void ApplyRowMargins(Control control, Label label)
	{
		// The gap is split between the top and bottom margins, with any odd unit on top: a gap of
		// 5 gives 3 above and 2 below, before scaling.
		var gap = (int)RightColumnRules.PropertiesRowGap(AppSettings.RowPitch);
		var top = LogicalToDeviceUnits((gap + 1) / 2);
		var bottom = LogicalToDeviceUnits(gap / 2);
		control.Margin = new System.Windows.Forms.Padding(0, top, 0, bottom);
		// The label adds the Pane gutter on its right, between it and its field.
		label.Margin = new System.Windows.Forms.Padding(0, top, LogicalToDeviceUnits((int)FormGridStyle.Pane.Gutter), bottom);
	}

	private void ApplyInspectorPitch()
	{
		_inspectorGrid.SuspendLayout();
		foreach (var (control, cap) in _rowLabels) ApplyRowMargins(control, cap);
		// Rows held in _columnRows get the same margins as those added through AddRow.
		foreach (var r in _columnRows) ApplyRowMargins(r.Control, r.Label);
		// ResumeLayout(true) lays the grid out at once with the new margins.
		_inspectorGrid.ResumeLayout(true);
	}

	/// <summary>A Properties section's caption: a click folds or unfolds the section, and its link
	/// shows or hides the section's empty rows. It only reports the clicks; the pane applies each
	/// section's <see cref="PropertiesSections.Outcome"/> through <see cref="Apply"/>.</summary>
	private sealed class SectionHeader : FlowLayoutPanel
	{
		private readonly CaptionLabel _caption;
		private readonly LinkLabel _emptyLink;
		private readonly ToolTip _tips = new();
		/// <summary>
		/// Starts unfolded until the first Apply.
		/// </summary>
		private bool _folded;

		public SectionHeader(PropertiesSections.Section section)
		{
			Section = section;
			Name = section.Id;
			AutoSize = true;
			WrapContents = false;
			// AddSection later keeps only the top of this margin and sets its sides to zero.
			Margin = new Padding(0, LogicalToDeviceUnits(9), 0, 0);
			_caption = new CaptionLabel
			{
				AutoSize = true,
				Font = Chrome.CaptionFont,
				Tag = Chrome.CaptionTag,
				UseMnemonic = false,
				Cursor = Cursors.Hand,
				Margin = new Padding(0, 0, 3, 0),
			};
			// The header does not fold itself; it only raises the event.
			_caption.Click += (_, _) => Toggled?.Invoke();
			// Hidden until an outcome asks for it.
			_emptyLink = new LinkLabel { AutoSize = true, Visible = false, Margin = new Padding(6, 0, 0, 0) };
			_emptyLink.LinkClicked += (_, _) => EmptyToggled?.Invoke();
			Controls.Add(_caption);
			Controls.Add(_emptyLink);
			// As an outline button, the header tells screen readers its fold state through
			// AccessibleName.
			AccessibleRole = AccessibleRole.OutlineButton;
			ShowCaption();
		}

		public PropertiesSections.Section Section { get; }

		/// <summary>The caption was clicked: fold or unfold the section.</summary>
		public event Action? Toggled;

		/// <summary>The empty-rows link was clicked.</summary>
		public event Action? EmptyToggled;

		public void Apply(PropertiesSections.Outcome outcome)
		{
			// The folded state comes only from the outcome, so the caption glyph changes only
			// after the pane applies it.
			_folded = outcome.Folded;
			ShowCaption();
			_emptyLink.Visible = outcome.LinkVisible;
			_emptyLink.Text = outcome.LinkText;
			_tips.SetToolTip(_emptyLink, outcome.LinkTip);
		}

		private void ShowCaption()
		{
			// ▸ marks a folded section and ▾ an unfolded one; the accessible name says the same in
			// words.
			_caption.Text = (_folded ? "▸ " : "▾ ") + Theme.Caption(Section.Title);
			AccessibleName = Section.Title + (_folded ? ", folded" : ", unfolded");
		}
	}
}
