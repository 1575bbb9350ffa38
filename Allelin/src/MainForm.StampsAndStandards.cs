/*
 * Coordinates the two web views of a split screen, builds the stamps menu and the stamp rows of
 * the inspector, and applies the firm's standards to the inspector and the page. In the split, a
 * view change reported by one page reaches RelayView, becomes a script built by SplitScripts, and
 * runs on the other page. A focus timer and the pane-focus methods keep _split's record of which
 * pane leads, and hand that pane the current tool when it changes. Stamp edits from the inspector
 * become JSON patches that EditStamp applies to the single selected markup. Standards are hooked
 * once by InstallStandards; after that each Standards.Changed pushes the page script to both panes
 * and refreshes every lock.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Allelin
{
    internal sealed partial class MainForm : Form
    {
        // The leader's view change arrives here; the other sheet is told to follow.
        private void RelayView(JsonElement m, bool fromSecond)
        {
            // Relays nothing unless sync is on, the split has been seeded and a second pane
            // exists, so without these each pane scrolls on its own.
            if (!_split.Sync || !_split.Seeded || SecondCore is not { } other) return;
            // The raw message is parsed again as a mutable JsonObject for SplitScripts.ViewOf; a
            // message that is not an object is dropped.
            if (JsonNode.Parse(m.GetRawText()) is not JsonObject obj) return;
            string script = SplitScripts.Follow(SplitScripts.ViewOf(obj),
                _split.OffsetX, _split.OffsetY, fromSecond);
            // The script runs on the pane that did not send the message: a change from the second
            // pane moves the first, and one from the first moves the second.
            ExecOn(fromSecond ? FirstCore : other, script);
        }

        /// <summary>
        /// Only when the second pane has focus, shifts the menu point by that pane's position
        /// relative to the primary view, converted from device pixels with the DPI scale.
        /// </summary>
        private ContextRequest SplitContextRequest(ContextRequest request)
        {
            if (!_split.IsOpen || !_split.FocusedSecond || _web2 is null) return request;
            // At 144 DPI the scale is 1.5, so a second pane 600 device pixels to the right adds
            // 400 to X.
            double scale = DeviceDpi / 96.0;
            var offset = new Point(_web2.Left - _webView.Left, _web2.Top - _webView.Top);
            return request with { X = request.X + offset.X / scale, Y = request.Y + offset.Y / scale };
        }

        private void SplitFocusChanged(bool second)
        {
            if (!_split.IsOpen || IsDisposed) return;
            // FocusChanged returns false when the focused pane is the same as before, so repeated
            // timer ticks do nothing; leaderMoved reports that the leading pane changed.
            if (!_split.FocusChanged(second, out bool leaderMoved)) return;
            _splitHost.FocusedSecond = second;
            // The pane that now leads takes the current tool, so both panes draw with the same
            // one.
            if (leaderMoved) ExecOn(second ? SecondCore : FirstCore, SplitScripts.TakeTool(_tool));
        }

        private void OnSplitFocusTick(object? sender, EventArgs e)
        {
            if (!_split.IsOpen || IsDisposed) return;
            // The second pane is checked first; if neither view holds focus, the recorded focus
            // stays as it was.
            if (_web2?.ContainsFocus == true) { SplitFocusChanged(true); return; }
            if (_webView.ContainsFocus) SplitFocusChanged(false);
        }

        private void FocusSecondPane()
        {
            if (_web2 is null) return;
            _web2.Focus();
            SplitFocusChanged(true);
        }

        private void FocusPrimaryPane()
        {
            _webView.Focus();
            SplitFocusChanged(false);
        }

        private void ApplySplitSync()
        {
            // Before the second pane is open and seeded there is nothing to sync, so only the menu
            // commands are refreshed.
            if (!_split.IsOpen || SecondCore is not { } second || !_split.Seeded)
            {
                UpdateSplitCommands();
                return;
            }
            // Both pages get the same script, so they agree on whether sync is on and whether
            // sheets are synced.
            string script = SplitScripts.SetViewSync(_split.Sync, _split.SyncSheets);
            ExecOn(FirstCore, script);
            ExecOn(second, script);
            // Not awaited: UpdateSplitCommands below runs before the follower has been aligned.
            if (_split.Sync) AlignSplitAsync(_split.FocusedSecond);
            UpdateSplitCommands();
        }

        private async Task AlignSplitAsync(bool leaderSecond)
        {
            if (!_split.IsOpen || SecondCore is not { } second || FirstCore is not { } first) return;
            CoreWebView2 lead = leaderSecond ? second : first;
            CoreWebView2 follow = leaderSecond ? first : second;
            // Asks the leader for its current view as a JSON string and decodes the string
            // returned by the script.
            string outcome = Js.DecodeString(await ExecOn(lead, "JSON.stringify(window.allelin.viewsync.current())"));
            // An empty result or "null" means the leader has no view to share; the split is
            // checked again because it may have closed during the await.
            if (string.IsNullOrEmpty(outcome) || outcome == "null" || !_split.IsOpen) return;
            ExecOn(follow, SplitScripts.Follow(outcome, _split.OffsetX, _split.OffsetY, leaderSecond));
        }

        private void SetSplitSync(bool on)
        {
            if (!_split.IsOpen) return;
            _split.Sync = on;
            ApplySplitSync();
        }

        private void SetSplitSyncSheets(bool on)
        {
            if (!_split.IsOpen) return;
            _split.SetSyncSheets(on);
            ApplySplitSync();
        }

        private void NudgeSplit(double dx, double dy)
        {
            if (!_split.IsOpen) return;
            // A nudge that turns sync on needs the full apply; any other nudge only realigns, with
            // the first pane leading.
            if (_split.Nudge(dx, dy, _zoom) == SplitNudgeResult.SyncTurnedOn) ApplySplitSync();
            else AlignSplitAsync(false);
            UpdateSplitCommands();
        }

        private void ApplySplitShade(PanelSide side, bool show, string script)
        {
            // Only showing a shade in a vertical split targets one pane; hiding it, or a
            // horizontal split, sends the script to both.
            bool crossedShown = show && _split.Orientation == SplitOrientation.Vertical;
            // Example: show is true, the split is vertical and the side is Right, so primary is
            // false and the script runs only on the second pane.
            bool primary = !crossedShown || side == PanelSide.Left;
            bool secondary = !crossedShown || side == PanelSide.Right;
            if (primary) ExecOn(FirstCore, script);
            if (secondary) ExecOn(SecondCore, script);
        }

        private void AddStampItems(ToolStripMenuItem tools)
        {
            // Starts with a disabled placeholder; the real list is rebuilt on every opening of the
            // drop-down.
            _stampsMenuItem = Gate(Doc(new ToolStripMenuItem("Stam&ps")), Command.Stamps);
            _stampsMenuItem.DropDownItems.Add(new ToolStripMenuItem("Open a document to list the stamps")
            { Enabled = false });
            _stampsMenuItem.DropDownOpening += (_, _) => FillStampsMenu();
            tools.DropDownItems.Add(_stampsMenuItem);
            _createStampMenuItem = Gate(Doc(Item("Create Stam&p…", Keys.None,
                (_, _) => CreateStamp())), Command.Stamps);
            tools.DropDownItems.Add(_createStampMenuItem);
        }

        private void FillStampsMenu()
        {
            var items = _stampsMenuItem!.DropDownItems;
            // The old items and their swatch images are disposed before each rebuild, because
            // every fill creates new ones.
            foreach (ToolStripItem old in items.Cast<ToolStripItem>().ToList()) old.Dispose();
            foreach (var image in _stampImages) image.Dispose();
            _stampImages.Clear();
            if (Stamps.Library.Count == 0)
            {
                items.Add(new ToolStripMenuItem("Open a document to list the stamps") { Enabled = false });
                // Not awaited; the placeholder stays until LoadStampLibraryAsync refills the menu,
                // if it is still open.
                _ = LoadStampLibraryAsync();
            }
            // Built-in stamps come first, then the user's own entries from the tool chest under a
            // disabled heading, then the Create entry.
            foreach (var preset in Stamps.Library) items.Add(StampItem(preset));
            var custom = Stamps.Custom(AppSettings.ToolChestEntries);
            if (custom.Count > 0)
            {
                items.Add(new ToolStripSeparator());
                items.Add(new ToolStripMenuItem("My Stamps") { Enabled = false });
                foreach (var (_, preset) in custom) items.Add(StampItem(preset));
            }
            items.Add(new ToolStripSeparator());
            items.Add(new ToolStripMenuItem("Create Stamp…", null,
                (_, _) => CreateStamp()));
        }

        private ToolStripMenuItem StampItem(ToolPreset preset)
        {
            var swatch = ChestSwatch(preset);
            // The swatch is taken out of _chestImages and tracked in _stampImages, so the next
            // FillStampsMenu disposes it.
            _chestImages.Remove(swatch);
            _stampImages.Add(swatch);
            return new ToolStripMenuItem(MenuText(preset.Name), swatch,
                (_, _) => UsePreset(preset));
        }

        // The built-in stamps exist on the page, so they open whenever a document does; if the
        // menu is opened before then, it fills in when the list arrives.
        private async Task LoadStampLibraryAsync()
        {
            // Loads once: nothing is done if the list is already filled or the page has no
            // stampLibrary function.
            if (Stamps.Library.Count > 0 || !HasPageFunction("stampLibrary")) return;
            string decoded = Js.DecodeString(await ExecAsync(Js.Value("stampLibrary")));
            // The form may have closed while the script ran.
            if (IsDisposed) return;
            Stamps.SetLibrary(decoded);
            // A refill needs a non-empty list, so a failed load does not put the placeholder back
            // and start another load.
            if (_stampsMenuItem!.DropDown.Visible && Stamps.Library.Count > 0) FillStampsMenu();
        }

        private void CreateStamp()
        {
            // Creating a stamp needs a ready page and the Pro edition, and is refused while the
            // firm locks stamps.
            if (!_ready || !RequirePro()) return;
            if (StandardsStampsLocked()) return;
            var answer = StampDialog.Ask(this);
            if (answer is null) return;
            // The colour index is clamped into the list: with six colours an index of 9 becomes 5,
            // and Item2 of that entry is used.
            string colour = Stamps.Colours[Math.Clamp(answer.Colour, 0, Stamps.Colours.Count - 1)].Item2;
            var preset = Stamps.NewEntry(answer.Title, answer.Subtitle, answer.Fields,
                Stamps.Shapes[answer.Shape].Id, colour);
            // A null entry means nothing is saved; otherwise the entry is stored in the tool chest
            // and becomes the active tool.
            if (preset is null) return;
            AppSettings.AddToolChestEntry(preset.Json);
            UsePreset(preset);
        }

        private void BuildStampRows()
        {
            _stampShapeBox.Items.AddRange(Stamps.Shapes.Select(s => (object)s.Title).ToArray());
            new ToolTip().SetToolTip(_stampSubtitleBox, "Second line; {date}, {time}, {author}, {file}, {sheet} and {page} are filled in when the stamp is placed");
            new ToolTip().SetToolTip(_restampButton, "Fill the stamp's date, time, author and other fields in again, now");
            AddSection(PropertiesSections.Find("stamp")!.Title, "stamp");
            AddRow("Title:", _stampTitleBox);
            AddRow("Subtitle:", _stampSubtitleBox);
            AddRow("Shape:", _stampShapeBox);
            AddRow("", _restampButton);
            // Enter commits, and the key press is suppressed. Leaving the box commits again, and
            // EditStamp then drops the patch as unchanged.
            _stampTitleBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                CommitStampTitle();
            };
            _stampTitleBox.Leave += (_, _) => CommitStampTitle();
            _stampSubtitleBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                CommitStampSubtitle();
            };
            _stampSubtitleBox.Leave += (_, _) => CommitStampSubtitle();
            _stampShapeBox.SelectedIndexChanged += (_, _) =>
            {
                // Changes made while the inspector is being filled from the selection are ignored,
                // so showing a stamp does not write back to it.
                if (!_syncingInspector && _stampShapeBox.SelectedIndex >= 0)
                    EditStamp(Stamps.ShapePatch(_stampShapeBox.SelectedIndex));
            };
            _restampButton.Click += (_, _) =>
            {
                if (Allowed(Command.EditProperties) && HasPageFunction("restamp"))
                    Call("restamp");
            };
        }

        private void ShowStampRows(JsonObject? stamp, bool editable, bool locked)
        {
            foreach (var control in new Control[] { _stampTitleBox, _stampSubtitleBox, _stampShapeBox })
                ShowRow(control, stamp != null);
            // The restamp row also needs Stamps.CanRestamp and a restamp function on the page.
            ShowRow(_restampButton, stamp != null && Stamps.CanRestamp(stamp, editable) && HasPageFunction("restamp"));
            if (stamp is null) return;
            _stampTitleBox.Text = Stamps.TitleOf(stamp);
            _stampSubtitleBox.Text = Stamps.SubtitleOf(stamp);
            _stampShapeBox.SelectedIndex = Stamps.ShapeOf(stamp);
            // A stamp that is not editable leaves its text boxes enabled but read-only; only a
            // locked, editable stamp disables them.
            _stampTitleBox.ReadOnly = _stampSubtitleBox.ReadOnly = !editable;
            _stampTitleBox.Enabled = _stampSubtitleBox.Enabled = !locked || !editable;
            // Shape and restamp are enabled only when the stamp is editable and not locked.
            _stampShapeBox.Enabled = _restampButton.Enabled = editable && !locked;
        }

        private JsonObject? SelectedStamp() =>
            _selection.Count == 1 && SelectedMarkups() is { Count: 1 } selected
            && selected[0] is JsonObject markup ? Stamps.Template(markup) : null;

        private void CommitStampTitle()
        {
            if (_syncingInspector || !Allowed(Command.EditProperties)) return;
            if (SelectedStamp() is not { } stamp) return;
            string? title = Stamps.TitleEdit(_stampTitleBox.Text);
            // A null from TitleEdit means the text was refused, so the box shows the stamp's
            // current title again.
            if (title is null) _stampTitleBox.Text = Stamps.TitleOf(stamp);
            else EditStamp(Stamps.TitlePatch(title));
        }

        private void CommitStampSubtitle()
        {
            if (_syncingInspector || !Allowed(Command.EditProperties)) return;
            // The subtitle is not checked here; any text goes into the patch.
            EditStamp(Stamps.SubtitlePatch(_stampSubtitleBox.Text));
        }

        private void EditStamp(JsonObject patch)
        {
            if (_syncingInspector || !Allowed(Command.EditProperties) || _selection.Count != 1) return;
            // A patch that would change nothing is dropped, so repeated commits cause no edit.
            if (SelectedStamp() is not { } stamp || Stamps.Unchanged(stamp, patch)) return;
            // Not awaited; the patch is applied to the markup in the current selection.
            EditMarkupsAsync(_selection, markup => Stamps.Edit(markup, patch));
        }

        #region Standards

        private void InstallStandards()
        {
            // The flag keeps the handlers from being added twice.
            if (_standardsInstalled) return;
            _standardsInstalled = true;
            Standards.IsPro = () => Edition.IsPro;
            Standards.Changed += OnStandardsChanged;
            Activated += (_, _) => StandardsFirmCheck();
            FormClosed += (_, _) =>
            {
                // On close the handler leaves Standards.Changed, so later changes no longer reach
                // this form.
                Standards.Changed -= OnStandardsChanged;
                _standardsTips.Dispose();
            };
        }

        private void OnStandardsChanged()
        {
            if (IsDisposed) return;
            // Changed may be raised off the UI thread; the handler posts itself back to the form's
            // thread.
            if (InvokeRequired) { BeginInvoke(OnStandardsChanged); return; }
            PushStandards();
            OnProfileSettingsChanged();
            UpdateInspector();
            _optionsPanel.SetLocked(StandardsLockedGroups(), Standards.LockTip);
            ToolPalette.Mirror(this);
            // What a tool is drawn with follows the firm's house style, so a new one starts
            // in it too rather than from the factory.
            if (_selection.Count == 0 && _ready) ShowStyle(ToolStyleView(_tool));
        }

        private void PushStandards()
        {
            // The primary page gets the script only once ready, and the second page only when the
            // split is open and its page ready.
            if (_ready) ExecAsync(Standards.PageScript());
            if (_split.IsOpen && _split.SecondReady && SecondCore is { } second)
                ExecOn(second, Standards.PageScript());
        }

        // Catch a change of profile while a document is open, not only at the next open.
        private static void StandardsFirmCheck()
        {
            // Runs at most once every two seconds across activations; the timestamp is static, so
            // it is shared by every form.
            if (!Edition.IsPro || DateTime.UtcNow - _firmCheckedAt < TimeSpan.FromSeconds(2)) return;
            _firmCheckedAt = DateTime.UtcNow;
            // Reading Outcome waits for the check; file, access and JSON errors are ignored so
            // activating the window still works.
            try { _ = ProfileService.Default.LaunchCheck().Outcome; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }

        private List<string> StandardsTypes()
        {
            // Distinct types of the selection, with "multiple" left out; with nothing selected the
            // current tool is used instead.
            var types = SelectedTypes().Select(t => t.Item1).Where(t => t != "multiple").Distinct().ToList();
            if (_selection.Count == 0) types = new List<string> { _tool };
            return types;
        }

        /// <summary>
        /// Without a standard the partial style passes through unchanged.
        /// </summary>
        private JsonObject StandardsFilter(JsonObject partial) =>
            Standards.Current is null ? partial : Standards.Filter(partial, StandardsTypes());

        // The option groups the firm's standard pins.
        internal IReadOnlySet<OptionGroup> StandardsLockedGroups()
        {
            var set = new HashSet<OptionGroup>();
            if (Standards.Current is null) return set;
            foreach (string id in Standards.LockedOptions(StandardsTypes()))
            {
                // Ids are parsed without regard to case; an id that names no OptionGroup is
                // skipped.
                if (Enum.TryParse(id, true, out OptionGroup group)) set.Add(group);
            }
            return set;
        }

        private void ApplyStandardsInspectorLocks(bool editable)
        {
            // When the selection cannot be edited no keys count as locked, and the HotColours item
            // also locks both stroke and fill.
            var locked = editable ? Standards.LockedKeys(StandardsTypes()) : new SortedSet<string>();
            if (editable && Standards.IsLocked(StandardItem.HotColours))
            { locked.Add("stroke"); locked.Add("fill"); }
            foreach (var (control, keys) in new (Control, string[])[]
            {
                (_colourButton, new[] { "stroke", "color" }), (_fillColourButton, new[] { "fill" }),
                (_noFillBox, new[] { "fill" }), (_widthUpDown, new[] { "width" }),
                (_opacityUpDown, new[] { "opacity" }), (_fontSizeUpDown, new[] { "fontSize" }),
                (_alignBox, new[] { "align" }), (_valignBox, new[] { "valign" }),
                (_marginUpDown, new[] { "margin" })
            })
            {
                // A control is pinned if any of its keys is locked; this method only ever disables
                // a control and otherwise keeps its Enabled state.
                bool pinned = keys.Any(locked.Contains);
                if (pinned) control.Enabled = false;
                _standardsTips.SetToolTip(control, pinned ? Standards.LockTip : "");
            }
            var subjects = Standards.SubjectValues;
            _standardsTips.SetToolTip(_subjectBox, subjects.Count == 0 ? ""
                : StandardsText.SubjectsTip(subjects, !Standards.SubjectAllowed("\u0001"),
                    Standards.SourceName));
            // The joined list is compared with the last one shown, so autocomplete is rebuilt only
            // when the subjects change.
            string shown = string.Join("\n", subjects);
            if (shown != _standardsSubjectsShown)
            {
                _standardsSubjectsShown = shown;
                if (subjects.Count > 0)
                {
                    var source = new AutoCompleteStringCollection();
                    source.AddRange(subjects.ToArray());
                    _subjectBox.AutoCompleteCustomSource = source;
                    _subjectBox.AutoCompleteSource = AutoCompleteSource.CustomSource;
                    _subjectBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                }
                else _subjectBox.AutoCompleteMode = AutoCompleteMode.None;
            }
            _optionsPanel.SetLocked(StandardsLockedGroups(), Standards.LockTip);
        }

        private bool StandardsSubjectAllowed(string text)
        {
            // A refused subject beeps and puts back the first selected markup's subject, or an
            // empty box if nothing is selected.
            if (Standards.SubjectAllowed(text)) return true;
            System.Media.SystemSounds.Beep.Play();
            _subjectBox.Text = SelectedMarkups() is { Count: > 0 } one ? Markup.Subject(one[0]) : "";
            return false;
        }

        private bool StandardsStampsLocked()
        {
            // When stamps are unlocked this returns false without a message; otherwise the user is
            // told and it returns true.
            if (!Standards.IsLocked(StandardItem.Stamps)) return false;
            MessageBox.Show(this, StandardsText.StampsLockedInfo(Standards.SourceName),
                "The firm's stamps are locked", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // Returns the result line, null if there is no sheet.
        internal string? ApplyStandardsToDocument(JsonObject standard, IEnumerable<JsonObject> profileColumns)
        {
            if (!_ready || _docId is null) return null;
            // Only pages still on the default scale are handed to the plan.
            var defaults = Enumerable.Range(0, _model.PageCount).Where(_model.UsesDefaultScale).ToList();
            var plan = StandardRules.DocumentPlan(standard, DocumentProfileColumns(),
                profileColumns, defaults);
            // Columns and scale are each applied only if the plan sets them and the page has the
            // matching function; the scale is set on each page the plan lists.
            if (plan.Columns is not null && HasPageFunction("setColumns"))
                Call("setColumns", new JsonArray(plan.Columns.Select(c => (JsonNode)c).ToArray()));
            if (plan.Scale is not null && HasPageFunction("setScale"))
                foreach (int page in plan.Pages) Call("setScale", page, plan.Scale);
            return plan.Message;
        }

        internal IReadOnlyList<string> StandardsDocumentSubjects() =>
            _model.Markups.Select(Markup.Subject).Where(s => s.Length > 0).Distinct().ToList();
        #endregion

        /// <summary>
        /// A new array is built on every read.
        /// </summary>
        private BandDot[] BandDots => new[] { _labelDot, _scaleDot, _formDot, _compareDot, _selectionDot };
        private string _tool;
    }
}
