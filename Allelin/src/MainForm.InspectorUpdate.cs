    /*
     * Keeps the property inspector in step with the current selection or the armed tool, and
     * writes inspector edits back to the markups. OnSelection stores the selected ids and summary,
     * picks a style to show, then calls UpdateInspector. UpdateInspector sets the title and hint,
     * decides each row's visibility through ShowRow (which records it in _rowShown), fills the
     * values, and then lets UpdateInspectorSections fold the rows under their section headers.
     * While controls are filled, _syncingInspector is raised so that the commit methods and
     * revision handlers ignore those changes. The commit methods write through EditMarkupsAsync
     * only when the edited value differs from what the selected markups already hold.
     */
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using System.Linq;

    namespace Allelin;


    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// A control with no label entry that sits inside a PillHost is replaced by its host, so
        /// the host is what gets hidden and what keys _rowLabels and _rowShown. The _rowLabels
        /// indexer needs an entry for the resulting control. _rowShown keeps the wanted visibility
        /// apart from Visible, because section folding may hide a row that ShowRow wanted shown.
        /// </summary>
        private void ShowRow(Control control, bool visible)
        {
            if (!_rowLabels.ContainsKey(control) && control.Parent is PillHost)
            {
                control = control.Parent;
            }
            control.Visible = visible;
            _rowLabels[control].Visible = visible;
            _rowShown[control] = visible;
        }

        /// <summary>
        /// Only rows that ShowRow last marked shown take part. A row never passed to ShowRow reads
        /// as false through GetValueOrDefault and stays out. Rows hidden by ShowRow are never
        /// touched here, so a section outcome can only hide rows, never reveal them.
        /// </summary>
        private void UpdateInspectorSections()
        {
            var selected = SelectedMarkups();
            foreach (var (header, sectionRows) in _inspectorSections)
            {
                var rows = sectionRows
                    .Where(r => _rowShown.GetValueOrDefault(r))
                    .ToList();
                // A plain header shows only while at least one of its rows is shown.
                if (header is not SectionHeader section)
                {
                    header.Visible = rows.Count > 0;
                    continue;
                }
                // Rows are identified to the section logic by their string Tag, so every row under
                // a SectionHeader needs one. The outcome also depends on the collapsed and
                // show-empty settings and on the selected markups.
                var outcome = PropertiesSections.Evaluate(
                    section.Section,
                    rows.Select(r => (string)r.Tag!).ToHashSet(StringComparer.Ordinal),
                    AppSettings.PropertiesCollapsed,
                    AppSettings.PropertiesShowEmpty,
                    selected);
                section.Apply(outcome);
                section.Visible = outcome.CaptionVisible;
                foreach (var row in rows)
                {
                    // A shown row's label follows the row. A row without a label entry is still
                    // shown or hidden.
                    bool show = !outcome.HiddenRows.Contains((string)row.Tag!);
                    row.Visible = show;
                    if (_rowLabels.TryGetValue(row, out var label))
                    {
                        label.Visible = show;
                    }
                }
            }
        }

        private void ApplyInspectorChrome()
        {
            Chrome.Style(_inspector, Chrome.Canvas);
            // Passing true also invalidates the child controls, so they repaint with the new
            // styling too.
            _inspector.Invalidate(true);
        }

        private void OnSelection(SelectionChanged s)
        {
            _selection = s.Ids;
            _summary = s.Summary;
            // The summary's style takes priority. With nothing selected, the armed tool's style is
            // shown instead. With a selection but no summary style, the shown style is left as it
            // was.
            if (_summary?.Style is { } style)
            {
                ShowStyle(StyleView.From(style));
            }
            else if (_selection.Count == 0)
            {
                ShowStyle(ToolStyleView(_tool));
            }
            UpdateInspector();
            UpdateCommands();
            UpdateStatusBar();
            SyncListSelection();
        }

        /// <summary>
        /// Ids the model does not resolve to a JsonObject are dropped. The result can therefore be
        /// shorter than _selection, and UpdateInspector falls back to _summary in that case.
        /// </summary>
        private List<System.Text.Json.Nodes.JsonObject> SelectedMarkups() =>
            _selection.Select(_model.Find).OfType<System.Text.Json.Nodes.JsonObject>().ToList();

        /// <summary>
        /// Layout is suspended while dozens of rows change visibility. The finally block resumes it
        /// and lowers the sync flag, even when the form-field or link inspector takes over and
        /// returns early.
        /// </summary>
        private void UpdateInspector()
        {
            UpdateOptionsBar();
            _syncingInspector = true;
            _inspectorGrid.SuspendLayout();
            try
            {
                if (ShowFormFieldInspector()) return;
                if (ShowLinkInspector()) return;
                var markups = SelectedMarkups();
                bool editable = EditionRules.InspectorEditable(Edition.IsPro);
                bool hasSelection = _selection.Count > 0;
                // Tool defaults are shown only with nothing selected, in an editable edition, and
                // with a tool that creates markups.
                bool newMarkup = !hasSelection && editable && Tools.CreatesMarkups(_tool);
                bool single = markups.Count == 1;
                var first = markups.FirstOrDefault();
                // The summary's type wins. Otherwise the first resolved markup's type is used, and
                // "" when neither exists.
                string type = _summary?.Type ?? (first != null ? Markup.Type(first) : "");
                bool measureSel = hasSelection && Measure.IsMeasureType(type);
                bool locked = markups.Any(Markup.Locked);
                var tag = Revisions.Tag(markups);

                if (hasSelection)
                {
                    // Examples: a selection carrying a revision tag takes the revision title. One
                    // selected legend takes the legend title. One other markup shows its subject,
                    // or "Markup" when the subject is null or empty. Three selected markups show
                    // "3 markups".
                    _inspectorTitle.Text = tag != null
                        ? Revisions.InspectorTitle(tag, _selection.Count)
                        : _selection.Count == 1
                            ? type == "legend" && first != null
                                ? Legends.InspectorTitle(first)
                                : (first != null ? Markup.Subject(first) : _summary?.Subject) is { Length: > 0 } s ? s : "Markup"
                            : $"{_selection.Count} markups";
                    // The locked hint appears only in an editable edition when at least one
                    // selected markup is locked.
                    _inspectorHint.Text = !editable ? "" : locked ? "Locked (Markups ▸ Unlock to edit)" : "";
                }
                else if (newMarkup)
                {
                    _inspectorTitle.Text = (Tools.Find(_tool)?.Title ?? _tool) + " tool";
                    _inspectorHint.Text = "Style for new markups";
                }
                else
                {
                    _inspectorTitle.Text = "No selection";
                    _inspectorHint.Text = _docId == null
                        ? "Open a drawing to see its markups."
                        : "Select a markup to see its properties.";
                }

                // An empty hint is hidden rather than left as a blank line.
                _inspectorHint.Visible = _inspectorHint.Text.Length > 0;
                ShowRow(_subjectBox, hasSelection);
                ShowRow(_statusBox, hasSelection);
                // Comments are hidden for measurements, legends and revision tags.
                ShowRow(_commentsBox, hasSelection && !measureSel && type != "legend" && tag == null);
                ShowSpaceRow(markups, hasSelection
                    && type is not "unknown" and not "legend" and not "revtag", editable, locked);
                ShowRow(_measureBox, measureSel);

                // Needs more than one markup, every id resolved, and all of them volumes. A single
                // volume is already covered by the type check below.
                bool volumeSelection = markups.Count > 1
                    && markups.Count == _selection.Count
                    && markups.All(Markup.IsVolume);
                ShowRow(_depthRow, hasSelection
                    ? type == "measureVolume" || volumeSelection
                    : newMarkup && _tool == "measureVolume");
                // && binds tighter than ||. The scale row shows for a selected non-angle
                // measurement, or for an armed non-angle measure tool with nothing selected.
                ShowRow(_scaleLabel.Parent, measureSel && type != "measureAngle"
                    || newMarkup && _tool.StartsWith("measure", StringComparison.Ordinal) && _tool != "measureAngle");
                _calibrateButton.Visible = _setScaleButton.Visible = Allowed(Command.SetScale);

                // These shared style rows appear for any selection or for tool defaults.
                foreach (var row in new Control[] { _colourButton, _fillColourButton.Parent, _widthUpDown, _opacityUpDown, _fontSizeUpDown })
                {
                    ShowRow(row, hasSelection || newMarkup);
                }
                // This second call for _fontSizeUpDown overrides the loop above, because the later
                // ShowRow rewrites both Visible and _rowShown. The order matters.
                ShowRow(_fontSizeUpDown, (hasSelection || newMarkup) && IsTextType(hasSelection ? type : _tool) && tag == null
                    || hasSelection && type == "stamp");
                ShowMeasureLookRows(hasSelection ? type : _tool, hasSelection, newMarkup, first, editable, locked);

                // Alignment and margin rows apply only to text boxes and callouts, judged by the
                // selected type or else by the armed tool.
                bool textChoices = (hasSelection || newMarkup)
                        && IsTextBoxType(hasSelection ? type : _tool);
                foreach (var row in new Control[] { _alignBox, _valignBox, _marginUpDown })
                {
                    ShowRow(row, textChoices);
                }
                ShowSequenceRows(markups, hasSelection, newMarkup, textChoices, editable, locked);
                ShowPositionRow(hasSelection && PositionFields.Applies(type));
                // The first! is only reached when single is true, so it is never null there.
                ShowStampRows(single ? Stamps.Template(first!) : null, editable, locked);
                ShowLegendRows(single ? Legends.Definition(first!) : null, editable, locked);
                ShowRevisionRows(tag, editable, locked);
                ShowRow(_layerLabel, hasSelection && type != "unknown");
                // Shows the shared layer. Several markups with different layers show "Various",
                // and no markups show "".
                _layerLabel.Text = Common(markups, Markup.Layer) ?? (markups.Count > 1 ? "Various" : "");
                ShowRow(_authorLabel, single);
                ShowRow(_createdLabel, single);
                ShowRow(_modifiedLabel, single);
                ShowRow(_repliesLabel, single);
                ShowRow(_replyBox.Parent, single && editable && Allowed(Command.Reply));
                ShowHistoryRows(single && type != "unknown" ? first : null);
                ShowColumnRows(markups, hasSelection
                    && type is not "unknown" and not "legend", editable, locked);
                ShowCutoutRows(single && Cutouts.Applies(type) ? first : null, editable, locked);
                ShowSlopeRow(markups, editable, locked);
                ShowRedactionRows(markups, editable, locked);
                // Must run after every ShowRow call above, since it reads _rowShown.
                UpdateInspectorSections();

                if (hasSelection)
                {
                    _subjectBox.Text = Common(markups, Markup.Subject) ?? _summary?.Subject ?? "";
                    // A mixed selection shows an empty box. When no id resolved, the summary's
                    // contents are shown instead.
                    _commentsBox.Text = Common(markups, Markup.Contents)
                        ?? (markups.Count == 0 ? _summary?.Contents ?? "" : "");
                    // A missing status counts as "None". A mixed status, or a name absent from
                    // StatusNames, gives -1 and leaves the box blank.
                    string? commonStatus = Common(markups, m => Markup.Status(m) ?? "None");
                    _statusBox.SelectedIndex = commonStatus is null ? -1 : Array.IndexOf(StatusNames, commonStatus);
                    _measureBox.Text = _summary?.Measure ?? (first != null ? Markup.MeasureText(first, _model) : "");
                    if (first != null)
                    {
                        _authorLabel.Text = Markup.Author(first);
                        _createdLabel.Text = MarkupTable.FormatDate(Markup.Created(first), System.Globalization.CultureInfo.CurrentCulture);
                        _modifiedLabel.Text = MarkupTable.FormatDate(Markup.Modified(first), System.Globalization.CultureInfo.CurrentCulture);
                        _repliesLabel.Text = Replies.Text(first, System.Globalization.CultureInfo.CurrentCulture);
                    }
                }
                var volumes = markups.Where(Markup.IsVolume).ToList();
                // With nothing selected, the saved default depth is shown. Otherwise the box shows
                // the depth shared by the selected volumes, or "" when they differ or there are
                // none.
                _depthBox.Text = !hasSelection
                    ? Measure.DepthText(AppSettings.VolumeDepth)
                    : Common(volumes, m => Measure.DepthText(Markup.Depth(m))) ?? "";
                // A volume with no unit counts as the saved unit. Mixed units fall back to the
                // saved unit. An unknown unit name maps to index 0 below.
                string depthUnit = (!hasSelection ? AppSettings.VolumeDepthUnit : null)
                    ?? Common(volumes, m => Markup.DepthUnit(m) ?? AppSettings.VolumeDepthUnit)
                    ?? AppSettings.VolumeDepthUnit;
                _depthUnitBox.SelectedIndex = Math.Max(0, Measure.DepthUnits.ToList().IndexOf(depthUnit));
                // With no resolved markup, the scale comes from the current page.
                int page = first != null ? Markup.Page(first) : _pageIndex;
                _scaleLabel.Text = (first != null ? Markup.ScaleOf(first, _model) : _model.ScaleFor(page)).Label;

                // A non-editable edition leaves the text read-only but enabled. An editable
                // edition disables the text only when a markup is locked.
                _subjectBox.ReadOnly = _commentsBox.ReadOnly = !editable;
                _subjectBox.Enabled = _commentsBox.Enabled = !locked || !editable;
                foreach (var control in new Control[] { _statusBox, _colourButton, _fillColourButton, _noFillBox, _widthUpDown, _opacityUpDown, _fontSizeUpDown,
                                                        _alignBox, _valignBox, _marginUpDown,
                                                        _depthBox, _depthUnitBox })
                {
                    control.Enabled = editable && !locked;
                }
                ShowInspectorStyle(_shownStyle);
                ApplyStandardsInspectorLocks(editable && !locked);
                // Passes the resolved markups' types. If none resolved, it passes the summary
                // type, and with nothing selected it passes an empty list.
                FollowSelectionSection(hasSelection
                    ? markups.Count > 0 ? markups.Select(Markup.Type) : new[] { type }
                    : Array.Empty<string>());
            }
            finally
            {
                _inspectorGrid.ResumeLayout();
                _syncingInspector = false;
            }
        }

        /// <summary>Types that show the unified text settings (stamps own theirs).</summary>
        private static bool IsTextType(string type) =>
            type is "text" or "callout" or "note" or "multiple" || Measure.IsMeasureType(type);

        /// <summary>
        /// The subset of text types that also gets alignment and margin rows.
        /// </summary>
        private static bool IsTextBoxType(string type) => type is "text" or "callout";

        /// <summary>
        /// Returns the value shared by all markups, or null when they differ or the list is empty.
        /// Example: subjects "A","A" give "A"; "A","B" give null. The comparison is ordinal string
        /// equality.
        /// </summary>
        private static string? Common(IReadOnlyList<System.Text.Json.Nodes.JsonObject> markups,
                                      Func<System.Text.Json.Nodes.JsonObject, string> field)
        {
            if (markups.Count == 0) return null;
            var value = field(markups[0]);
            return markups.All(m => field(m) == value) ? value : null;
        }

        private void ShowInspectorStyle(StyleView style)
        {
            // The previous flag value is restored, not cleared. Called from UpdateInspector the
            // flag stays raised; called alone it drops back to false.
            bool syncing = _syncingInspector;
            _syncingInspector = true;
            try
            {
                // The swatches of the previous style are disposed before new ones are made.
                foreach (var old in _inspectorSwatches) old.Dispose();
                _inspectorSwatches.Clear();
                _colourButton.Text = style.Stroke ?? "None";
                _colourButton.Image = InspectorSwatch(style.Stroke);
                _fillColourButton.Text = style.Fill ?? "Choose…";
                _fillColourButton.Image = InspectorSwatch(style.Fill);
                _noFillBox.Checked = style.Fill == null;
                // Each value is clamped to a fixed range: width 0–144, font size 4–400, margin
                // 0–72. Opacity is a fraction scaled to percent and rounded, so 0.456 becomes 46.
                _widthUpDown.Value = (decimal)Math.Clamp(style.Width, 0, 144);
                _opacityUpDown.Value = (decimal)Math.Clamp(Math.Round(style.Opacity * 100), 0, 100);
                _fontSizeUpDown.Value = (decimal)Math.Clamp(style.FontSize, 4, 400);
                // An unknown alignment name maps to index 0.
                _alignBox.SelectedIndex = Math.Max(0, Array.IndexOf(Styles.Aligns, style.Align));
                _valignBox.SelectedIndex = Math.Max(0, Array.IndexOf(Styles.Valigns, style.Valign));
                _marginUpDown.Value = (decimal)Math.Clamp(style.Margin, 0, 72);
                ShowSequenceStyle(style);
            }
            finally
            {
                _syncingInspector = syncing;
            }
        }

        /// <summary>A colour swatch for the inspector — disposed when the selection changes.</summary>
        private Image InspectorSwatch(string? hex)
        {
            // Taking the swatch out of _swatches leaves _inspectorSwatches as its only holder.
            // ShowInspectorStyle disposes it on the next refresh.
            var swatch = Swatch(hex);
            _swatches.Remove(swatch);
            _inspectorSwatches.Add(swatch);
            return swatch;
        }

        private void CommitSubject()
        {
            // Skips programmatic fills, an empty selection, and editions or states that do not
            // allow EditProperties.
            if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
            string text = _subjectBox.Text.Trim();
            if (!StandardsSubjectAllowed(text)) return;
            var markups = SelectedMarkups();
            // A blank subject is never written. A subject every selected markup already has is not
            // written again.
            if (text.Length == 0 || markups.All(m => Markup.Subject(m) == text)) return;
            _ = EditMarkupsAsync(_selection, m => m["subject"] = text);
        }

        private void CommitComments()
        {
            if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
            // Line breaks are normalised to "\n" so that the comparison with the stored contents
            // is not thrown off by Windows line endings.
            string text = _commentsBox.Text.Replace("\r\n", "\n");
            var markups = SelectedMarkups();
            // Leaving the box empty on a mixed selection, which showed blank, is not treated as a
            // change. Clearing comments that all markups share still goes through, because Common
            // then returns the shared text.
            if (markups.All(m => Markup.Contents(m) == text)
                || (text.Length == 0 && Common(markups, Markup.Contents) == null)) return;
            _ = EditMarkupsAsync(_selection, m => m["contents"] = text);
        }

        private void CommitDepth()
        {
            if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro)) return;
            // Clears Modified, so the box no longer reports the edit as pending.
            _depthBox.Modified = false;
            string unit = Measure.DepthUnits[Math.Max(0, _depthUnitBox.SelectedIndex)];
            // ParseDepth may change the unit through ref. Text that does not parse aborts the
            // commit.
            if (Measure.ParseDepth(_depthBox.Text, ref unit) is not { } depth) return;
            if (_selection.Count > 0)
            {
                if (!Allowed(Command.EditProperties)) return;
                // Keeps only volumes whose depth or unit differ, plus ids the model did not
                // resolve. The edit callback skips any markup that is not a volume.
                var ids = _selection.Where(id =>
                {
                    var m = _model.Find(id);
                    return m == null || (Markup.IsVolume(m)
                        && (Markup.Depth(m) != depth || Markup.DepthUnit(m) != unit));
                }).ToList();
                if (ids.Count > 0)
                {
                    _ = EditMarkupsAsync(ids, m =>
                    {
                        if (Markup.IsVolume(m)) Markup.SetDepth(m, depth, unit);
                    });
                }
            }
            // A positive depth also becomes the default for new volumes, whether or not anything
            // was selected.
            if (depth > 0) AppSettings.SetVolumeDepth(depth, unit);
        }

        private void CommitReply()
        {
            // The text is read before Clear, so the reply keeps what was typed.
            string text = _replyBox.Text;
            // Replies need exactly one selected markup and non-blank text.
            if (_syncingInspector || _selection.Count != 1 || string.IsNullOrWhiteSpace(text)
                || !Allowed(Command.Reply)) return;
            _replyBox.Clear();
            _ = AddReplyAsync(_selection[0], text);
        }

        private Task AddReplyAsync(string id, string text)
        {
            // The reply is stamped in UTC, and its author comes from the saved author setting
            // passed through Standards.Author.
            var reply = Replies.New(
                Allelin.Standards.Author(AppSettings.Author), DateTimeOffset.UtcNow, text);
            return EditMarkupsAsync(new[] { id }, m => Replies.Append(m, reply));
        }

        private Task SetStatusAsync(IReadOnlyList<string> ids, string status)
        {
            if (!Allowed(Command.SetStatus)) return Task.CompletedTask;
            return EditMarkupsAsync(ids, m =>
            {
                // Setting "None" on a markup that has no status is skipped, so it keeps no status
                // field instead of gaining one.
                if (status == "None" && Markup.Status(m) == null) return;
                m["status"] = status;
            });
        }

        /// <summary>Shows the redaction rows for a selection of marks (or, with none selected and
        /// the Redaction tool armed, for the tool's own settings), and hides them otherwise.</summary>
        private void ShowRedactionRows(List<System.Text.Json.Nodes.JsonObject> markups, bool editable, bool locked)
        {
            // Redaction rows show when every selected markup is a redaction mark, or when nothing
            // is selected and the redaction tool is armed in an editable edition.
            bool allMarks = markups.Count > 0 && markups.All(Redaction.IsMark);
            bool toolDefaults = _selection.Count == 0 && editable && _tool == Redaction.MarkType;
            foreach (var row in new Control[] { _redactTextBox, _redactColourBox, _redactNote })
                ShowRow(row, allMarks || toolDefaults);
            if (!allMarks && !toolDefaults) return;
            // For a selection, only the first mark's style is read. For the tool, the session
            // style for the mark type is read.
            _redactShown = RedactionProperties.From(allMarks
                ? markups[0]["style"] as System.Text.Json.Nodes.JsonObject
                : _sessionStyles.GetValueOrDefault(Redaction.MarkType));
            _redactTextBox.Text = _redactShown.OverlayText;
            _redactColourBox.SelectedIndex = _redactShown.ColourIndex;
            _redactTextBox.ReadOnly = !editable || locked;
            _redactColourBox.Enabled = editable && !locked;
        }

        private void BuildRevisionRows()
        {
            // Each shape's display name is its tuple's second item. ShapePatch later takes the
            // index into this list.
            _revShapeBox.Items.AddRange(
                Revisions.Shapes.Select(s => (object)s.Item2).ToArray());
            _revisionBox.DropDownWidth = LogicalToDeviceUnits(320);
            new ToolTip().SetToolTip(_revisionBox,
                "The revision this change belongs to (Markups ▸ Revision Schedule… lists them)");
            AddSection("Revision", null);
            AddRow("Revision:", _revisionBox);
            AddRow("Description:", _revDescriptionBox);
            AddRow("Tag:", _revShapeBox);
            // Every handler checks _syncingInspector, so filling the boxes from a tag does not
            // write the tag back. The Leave handler relies on CommitRevisionDescription's own
            // check of the flag.
            _revisionBox.SelectedIndexChanged += (_, _) =>
            {
                if (!_syncingInspector) CommitRevisionChoice();
            };
            _revDescriptionBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Suppressing the key press keeps Enter from reaching the box after the
                    // commit.
                    e.SuppressKeyPress = true;
                    CommitRevisionDescription();
                }
            };
            _revDescriptionBox.Leave += (_, _) => CommitRevisionDescription();
            _revShapeBox.SelectedIndexChanged += (_, _) =>
            {
                // An index of -1, for no selection, is ignored.
                if (!_syncingInspector && _revShapeBox.SelectedIndex >= 0)
                {
                    SetTagRevision(Revisions.ShapePatch(_revShapeBox.SelectedIndex));
                }
            };
        }

        private void ShowRevisionRows(System.Text.Json.Nodes.JsonObject? tag,
                                        bool editable, bool locked)
        {
            foreach (var row in new Control[] { _revisionBox, _revDescriptionBox, _revShapeBox })
            {
                // Rows show only for a revision tag when the page offers setTagRevision. Their
                // values are still filled for any tag.
                ShowRow(row, tag != null && HasPageFunction("setTagRevision"));
            }
            if (tag == null) return;
            string number = Revisions.NumberOf(tag);
            _revDescriptionBox.Text = Revisions.DescriptionOf(tag);
            _revShapeBox.SelectedIndex = Revisions.ShapeIndex(tag);
            // The box first gets choices built without the loaded revisions. The async load then
            // replaces them once they arrive.
            SetRevisionChoices(Revisions.Choices(null, number), number);
            _ = LoadRevisionChoicesAsync(number);
            // Locking disables the revision and shape boxes but only makes the description
            // read-only in a non-editable edition, matching the subject and comments boxes.
            bool writable = editable && !locked;
            _revisionBox.Enabled = _revShapeBox.Enabled = writable;
            _revDescriptionBox.ReadOnly = !editable;
            _revDescriptionBox.Enabled = !locked || !editable;
        }

        private void SetRevisionChoices(
            IReadOnlyList<RevisionChoice> choices, string? number)
        {
            bool syncing = _syncingInspector;
            _syncingInspector = true;
            try
            {
                // Separators are dropped, so box index and list index match. CommitRevisionChoice
                // depends on that match.
                _revisionChoices = choices
                    .Where(c => c.Kind != RevisionChoiceKind.Separator)
                    .ToList();
                _revisionBox.Items.Clear();
                _revisionBox.Items.AddRange(
                    _revisionChoices.Select(c => (object)c.Title).ToArray());
                _revisionBox.SelectedIndex = Revisions.Selected(_revisionChoices, number);
            }
            finally
            {
                _syncingInspector = syncing;
            }
        }

        private async Task LoadRevisionChoicesAsync(string number)
        {
            if (!HasPageFunction("revisions")) return;
            var revisions = await LoadRevisionsAsync();
            // After the await the form may be gone or the selection changed. The loaded choices
            // are applied only if the selected tag still has the same revision number.
            if (!IsDisposed && Revisions.Tag(SelectedMarkups()) is { } tag
                && Revisions.SameNumber(Revisions.NumberOf(tag), number))
            {
                SetRevisionChoices(Revisions.Choices(revisions, number), number);
            }
        }

        private void CommitRevisionChoice()
        {
            if (_revisionBox.SelectedIndex < 0 || _revisionBox.SelectedIndex >= _revisionChoices.Count) return;
            var choice = _revisionChoices[_revisionBox.SelectedIndex];
            if (choice.Kind == RevisionChoiceKind.New)
            {
                // Deferred with BeginInvoke so it runs after the SelectedIndexChanged handler
                // returns. UpdateInspector first resets the box to the tag's current revision
                // before the new-revision flow starts.
                BeginInvoke(() =>
                {
                    UpdateInspector();
                    _ = NewRevisionForSelectionAsync();
                });
                return;
            }
            // Choosing the revision the tag already has writes nothing.
            if (Revisions.Tag(SelectedMarkups()) is { } current
                && Revisions.SameNumber(Revisions.NumberOf(current), choice.Number)) return;
            SetTagRevision(Revisions.NumberPatch(choice.Number));
        }

        private void CommitRevisionDescription()
        {
            if (_syncingInspector || Revisions.Tag(SelectedMarkups()) is not { } current) return;
            var patch = Revisions.DescriptionPatch(_revDescriptionBox.Text);
            // An unchanged description is not written, whether the commit came from Enter or from
            // leaving the box.
            if (Revisions.DescriptionOf(current) == (string)patch["description"]!) return;
            SetTagRevision(patch);
        }

}
