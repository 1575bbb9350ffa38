/*
 * Keeps the inspector pane's sections in order and drives the sequence, count and Check Set
 * features. Page scripts report which `window.allelin` functions exist. The resulting flags enable
 * actions and controls, and each control handler returns early when its flag is false. Inspector
 * controls are filled from the selection in `ShowSequenceRows`. Their handlers turn edits into
 * page scripts or markup patches, and skip work while `_inspLoading` is set or the value matches
 * what was shown. The Check Set window is kept in `_setCheck` and reused while it is open, and
 * each of its runs goes to either a single-document check or a batch check over the set's files.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Adw;
using Gdk;
using Gio;
using GLib;
using Gsk;
using Gtk;
using Pango;
using static Adw.Functions;
using static Gdk.Functions;
using static Gio.Functions;
using static GLib.Functions;
using static Gtk.Functions;
using static Pango.Functions;
using DateTime = System.DateTime;
using Math = System.Math;
using WebKit;
using FileInfo = System.IO.FileInfo;
using GException = GLib.GException;
using StringComparison = System.StringComparison;
using EventArgs = System.EventArgs;
using NumberStyles = System.Globalization.NumberStyles;
using CultureInfo = System.Globalization.CultureInfo;
using JsonSerializer = System.Text.Json.JsonSerializer;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

internal sealed partial class MainWindow
{
    /// <summary>
    /// Suffix button on the count total row, shown only for a single selection whose total applies.
    /// </summary>
    private Gtk.Button _countSelectAll;
    /// <summary>
    /// Feature flags filled from page script answers by the detect methods; they stay false until
    /// detection has run.
    /// </summary>
    private bool _hasRenumber, _hasSequences, _hasSetCheck, _hasSetCheckSet;
    /// <summary>
    /// GLib source id of the running section-scroll animation, or 0 when none runs.
    /// </summary>
    private uint _sectionScrollSource;
    /// <summary>
    /// Incremented by each sequence list request so that an answer arriving after a newer request
    /// can be recognised and dropped.
    /// </summary>
    private int _sequenceAsk;
    /// <summary>
    /// The open Check Set window, or null; its Closed handler clears this only while it still
    /// points at that window.
    /// </summary>
    private SetCheckWindow? _setCheck;
    /// <summary>
    /// Built in `BuildSequenceGroups` and hidden there; `ShowSequenceRows` decides their visibility
    /// afterwards.
    /// </summary>
    private FormGroup _seqGroup, _countGroup;

    /// <summary>A short field for a whole number, as the New Sequence form's start, step and padding.</summary>
    private static Entry NumberEntry(int value)
    {
        var entry = Entry.New();
        // Written with the invariant culture so that the dialog's `Number` helper, which parses
        // with the same culture, reads back the same value.
        entry.SetText(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Digits is only an input hint; any non-numeric text still reaches `Number`, which turns
        // it into 0.
        entry.SetInputPurpose(InputPurpose.Digits);
        entry.SetWidthChars(6);
        // Enter in the field activates the dialog's default widget, the Start button.
        entry.SetActivatesDefault(true);
        return entry;
    }
    /// <summary>
    /// Sixth flag from `DetectSequenceFeaturesAsync`; gates the Select All button and
    /// `SelectEveryPointOfCount`.
    /// </summary>
    private bool _hasCountSelectAll;

    /// <summary>Settles the inspector's sections: the organise and people groups follow the
    /// markup group, rows left empty by the selection hide unless the settings ask to show
    /// them, and each section heading learns how many of its rows are empty.</summary>
    void SyncSections()
    {
        // A call made while another is still running returns at once; the finally block clears the
        // flag even if a step throws.
        if (_closed || _syncingSections) return;
        _syncingSections = true;
        try
        {
            // The organise and people groups are shown exactly when the markup group is.
            var tools = _markupGroup.GetVisible();
            _organiseGroup.SetVisible(tools);
            _peopleGroup.SetVisible(tools);
            // Checked with `Contains` for "organise" and "people"; a listed section keeps its
            // empty rows visible.
            var empty = AppSettings.PropertiesShowEmpty;
            var organiseEmpty = 0;
            var peopleEmpty = 0;
            // With the tools hidden or nothing selected, no row counts as blank, so every row
            // handled below is shown and the counts stay 0.
            var any = tools && _selected.Count > 0;
            // When every selected item passes `Redaction.IsMark`, only the layer row is examined;
            // the space and label rows keep whatever visibility they had.
            var placeSet = any && _selected.All(Redaction.IsMark);
            foreach (var (row, key) in new[]
            {
                (_inspLayer as FormRowBase, "layer"), (_inspSpace, "space"), (_inspLabel, "label")
            })
                if (!placeSet || key == "layer")
                {
                    // Blank only if the key's text is empty after trimming for every selected
                    // item; e.g. labels "" and "  " give blank, which adds one to the organise
                    // count and hides the row unless "organise" is in the show-empty setting.
                    var blank = any && _selected.All(m => S(m, key).Trim().Length == 0);
                    if (blank) ++organiseEmpty;
                    row.SetVisible(!blank || empty.Contains("organise"));
                }
            // Replies are judged only for a single selection; with several selected, the replies
            // row keeps its current visibility.
            if (any && _selected.Count == 1)
            {
                // A missing "replies", a non-array value or an empty array all count as blank.
                var blank = _selected[0]["replies"] is not JsonArray { Count: > 0 };
                if (blank) ++peopleEmpty;
                _inspReplies.SetVisible(!blank || empty.Contains("people"));
            }
            // The text group needs the style group visible and either one of the five text rows
            // visible or the sequence group visible.
            _textGroup.SetVisible(_styleGroup.GetVisible()
                && (new FormRowBase[] { _inspTextStyle, _inspAlign, _inspValign, _inspMargin, _inspSpacing }.Any(r => r.GetVisible())
                    || _seqGroup.GetVisible()));
            // A visible count group forces the measure group on; nothing here ever hides the
            // measure group.
            if (_countGroup.GetVisible()) _measureGroup.SetVisible(true);
            // Each heading gets its empty-row count by id; ids other than organise and people get
            // 0.
            _sections.Update(id => id == "organise" ? organiseEmpty : id == "people" ? peopleEmpty : 0);
        }
        finally { _syncingSections = false; }
    }

    /// <summary>Goes to the section of the control just focused, when the pane's follow rule
    /// names one — at idle, so the layout settled from a new selection has already happened.</summary>
    void FollowSelectionSection(IEnumerable<string> types)
    {
        // Null means the follow rule picks no section, given the focused types, the collapsed
        // setting and whether a pane field holds the keyboard.
        var id = _sectionFollow.Next(types, AppSettings.PropertiesCollapsed, PaneFieldHasKeyboard());
        if (id == null) return;
        // The idle callback returns false so it runs once, and it checks `_closed` because the
        // window may close before idle comes.
        IdleAdd(IdlePriority, () => { if (!_closed) RevealSection(id, Chrome.AnimationsEnabled); return false; });
    }

    /// <summary>True when keyboard focus is in a field of the pane itself.</summary>
    bool PaneFieldHasKeyboard()
    {
        var focus = Window.GetFocus();
        // Focus outside the inspector, or no focus at all, never counts.
        if (focus is null || !focus.IsAncestor(_inspector)) return false;
        // Text fields count directly; other widgets count only when they sit inside a `DropDown`.
        return focus is Editable || focus.GetAncestor(DropDown.GetGType()) is not null;
    }

    /// <summary>Moves the pane just far enough to bring a section into view: nothing when it
    /// already is, and smoothly when animations are on.</summary>
    void RevealSection(string id, bool animate)
    {
        // Gives up when the section is unknown, its block is hidden, or the block is not mapped
        // and so has no settled geometry.
        if (_sections.Parts(id) is not (var head, var block) || !block.GetVisible() || !block.GetMapped()) return;
        var adjustment = _inspScroll.GetVadjustment();
        // The heading's top edge is taken in `_inspContent` coordinates, the space the adjustment
        // scrolls; if translation fails, nothing moves.
        if (adjustment is null || !head.TranslateCoordinates(_inspContent, 0, 0, out _, out var top)) return;
        var margin = 4d;
        var page = adjustment.GetPageSize();
        var from = adjustment.GetValue();
        // A null target means the section is already in view within the 4-point margin, so the
        // pane stays put.
        if ((PropertiesSections.ScrollTarget(top, top, top + block.GetHeight(), from, page,
                adjustment.GetUpper(), margin) is not double to)) return;
        // Any earlier animation is removed first so that two timeouts never fight over the
        // adjustment.
        if (_sectionScrollSource != 0) SourceRemove(_sectionScrollSource);
        _sectionScrollSource = 0;
        if (!animate) { adjustment.SetValue(to); return; }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Runs every 15 ms and reads elapsed time from the stopwatch, so the animation lasts about
        // 140 ms however often the timeout actually fires.
        _sectionScrollSource = TimeoutAdd(0, 15, () =>
        {
            // Fraction of the 140 ms elapsed, clamped to 1; e.g. scrolling from 0 to 200 at 70 ms
            // gives f = 0.5 and a value of 200 × `Theme.Ease(0.5)`.
            var f = Math.Min(1, clock.Elapsed.TotalMilliseconds / 140d);
            adjustment.SetValue(from + (to - from) * Theme.Ease(f));
            // Returning true keeps the timeout; on the final frame the stored id is cleared before
            // returning false ends it.
            if (f < 1) return true;
            _sectionScrollSource = 0;
            return false;
        });
    }

    /// <summary>Asks the page which sequence, count and renumber functions this build has.</summary>
    async Task DetectSequenceFeaturesAsync()
    {
        // The script returns seven booleans: the six sequence and count functions in the listed
        // order, then renumber. A missing window.allelin makes every entry false.
        var (sequences, counts, renumber) = Sequences.ParseDetect(await ScriptStringAsync(
            "JSON.stringify([['sequence', 'attach'], ['sequence', 'detach'], ['sequence', 'list'], " +
            "['sequence', 'set'], ['sequence', 'members'], ['count', 'selectAll']].map(function (p) { " +
            "return !!(window.allelin && window.allelin[p[0]] && typeof window.allelin[p[0]][p[1]] === 'function'); " +
            "}).concat([!!(window.allelin && typeof window.allelin.renumber === 'function')]))"));
        // The flags are stored before `SyncActionStates` so that the action states computed there,
        // such as create-sequence's, see them.
        _hasSequences = sequences;
        _hasCountSelectAll = counts;
        _hasRenumber = renumber;
        SyncActionStates();
    }

    void BuildSequenceActions()
    {
        // The task is discarded; `CreateSequenceAsync` handles its own early returns.
        DocAction("create-sequence", Gated(Command.Sequences, () => _ = CreateSequenceAsync()));
    }

    void SyncSequenceActions(Action<string, bool> enable)
    {
        // Enabled only once a document is loaded and the page has reported sequence support.
        enable("create-sequence", _loaded && _hasSequences);
    }

    /// <summary>New Sequence: a form for the name, the prefix, the first value, the step, the
    /// zero padding, the format, the kind of box, and whether the sequence is kept in the Tool
    /// Chest; starting it takes up the new tool.</summary>
    async Task CreateSequenceAsync()
    {
        if (!_loaded) return;
        // Non-Pro editions get the upgrade prompt and no dialog.
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command", null); return; }
        var defaults = Sequences.DialogDefaults;
        var name = Entry.New();
        name.SetText(defaults.Name);
        name.SetMaxLength(80);
        name.SetActivatesDefault(true);
        var prefix = Entry.New();
        prefix.SetText(defaults.Prefix);
        prefix.SetMaxLength(40);
        prefix.SetActivatesDefault(true);
        var start = NumberEntry(defaults.Start);
        var step = NumberEntry(defaults.Step);
        var padding = NumberEntry(defaults.Padding);
        // The drop-down's positions follow the order of `Sequences.Formats`, so its selected index
        // doubles as the format index; `kind` works the same way with `Sequences.Kinds`.
        var format = DropDown.NewFromStrings(Sequences.Formats.Select(f => f.Title).ToArray());
        format.SetSelected((uint)defaults.Format);
        var kind = DropDown.NewFromStrings(Sequences.Kinds.Select(k => k.Title).ToArray());
        kind.SetSelected((uint)defaults.Kind);
        var keep = CheckButton.NewWithLabel("Keep in Tool Chest");
        keep.SetActive(defaults.Keep);
        var preview = Label.New("");
        preview.SetXalign(0);
        preview.AddCssClass("rs-form-sublabel");
        // Trimmed text parsed with the invariant culture; empty or non-numeric text gives 0, e.g.
        // " 12 " gives 12 and "abc" gives 0.
        int Number(Entry field) =>
            int.TryParse(field.GetText().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
        // Reads the live controls on every call, so the preview and the final request are built
        // the same way.
        SequenceRequest Request() => new(
            name.GetText(), prefix.GetText(), Number(start), Number(step), Number(padding),
            (int)format.GetSelected(), (int)kind.GetSelected(), keep.GetActive());
        void Refresh()
        {
            preview.SetText(Sequences.PreviewText(Sequences.Build(Request())));
        }
        // The preview is rebuilt on every edit of the five text fields and on any property
        // notification from the format drop-down.
        foreach (var entry in new Entry[] { name, prefix, start, step, padding })
            entry.OnChanged += (_, _) => Refresh();
        format.OnNotify += (_, _) => Refresh();
        // Initial fill, so the preview matches the defaults before any edit.
        Refresh();
        var sheet = new FormGrid(FormStyle.Sheet);
        var form = sheet.Grid;
        FormGrid.FixWidth(name, FormStyle.Sheet.Wide);
        FormGrid.FixWidth(prefix, FormStyle.Sheet.Wide);
        sheet.Row("Name:", name); sheet.Row("Prefix:", prefix);
        sheet.Row("Start:", start); sheet.Row("Step:", step); sheet.Row("Padding:", padding);
        sheet.Row("Format:", format); sheet.Row("Box:", kind); sheet.Row("Reads:", preview);
        sheet.Value(keep);
        var style = FormStyle.Sheet;
        var dialog = Adw.Dialog.New();
        // The first result set wins: Start sets "start" and then closes the dialog, and the
        // "cancel" that `OnClosed` then tries to set is ignored.
        var reply = new TaskCompletionSource<string>();
        dialog.OnClosed += (_, _) => reply.TrySetResult("cancel");
        var create = Gtk.Button.NewWithLabel("Start");
        create.AddCssClass("suggested-action");
        var cancel = Gtk.Button.NewWithLabel("Cancel");
        cancel.OnClicked += (_, _) => { reply.TrySetResult("cancel"); dialog.Close(); };
        create.OnClicked += (_, _) => { reply.TrySetResult("start"); dialog.Close(); };
        dialog.SetTitle("Sequence");
        dialog.AddCssClass(style.CssClass);
        dialog.SetChild(FormGrid.SheetContent([
            FormGrid.Head("Sequence",
                "Each click places the next value: D-01, D-02, D-03 … The document remembers where each " +
                "sequence is, and Properties ▸ Renumber puts them back in order.", 60),
            form,
            FormGrid.ButtonRow(style, [], [cancel, create])
        ]));
        dialog.SetFollowsContentSize(true);
        // Combined with `SetActivatesDefault` on the fields, Enter in any of them acts as Start.
        dialog.SetDefaultWidget(create);
        A11y.Present(dialog, Window);
        name.GrabFocus();
        // Any answer but "start", or a main window closed while the dialog was open, ends here
        // with nothing created.
        if ((await reply.Task) != "start" || _closed) return;
        // Read again after the dialog closes; the controls still hold what the user entered.
        var request = Request();
        // The tool's base style for the chosen kind, merged with the user's saved style for that
        // kind.
        var structure = Styles.Merge(Styles.ToolBase(request.Type), AppSettings.ToolStyle(request.Type));
        var preset = Sequences.NewEntry(request, structure);
        // A null entry from `Sequences.NewEntry` ends the command without adding or using
        // anything.
        if (preset == null) return;
        // Saved to the Tool Chest before the preset is taken up, only when Keep was ticked.
        if (request.Keep) AppSettings.AddToolChestEntry(preset.Json);
        await UsePresetAsync(preset, true);
    }

    /// <summary>Offers to renumber a sequence that has a gap in its numbers, when the gap asks
    /// for the offer.</summary>
    async Task OfferRenumberAsync(SequenceGap gap)
    {
        // Nothing is shown unless the gap asks for the offer and the Sequences command is allowed.
        if (!gap.Offer || !Allowed(Command.Sequences)) return;
        // Renumber is the default choice; the script runs only if it is chosen, the window is
        // still open and the page has renumber.
        if ((await Dialogs.ChooseAsync(Window, Sequences.GapTitle(gap), Sequences.GapBody(gap),
            [("cancel", "Leave the Gap"), ("renumber", "Renumber")], "renumber") == "renumber")
            && !_closed && _hasRenumber)
            await RunScriptAsync(Sequences.GapRenumberScript(gap));
    }

    async Task RefreshSequencesAsync()
    {
        if (!_pageReady || !_hasSequences) return;
        // Only the answer to the latest request is used; an older answer sees a changed counter
        // and returns.
        var ask = ++_sequenceAsk;
        var raw = await ScriptStringAsync("window.allelin.sequence.list()");
        // An empty answer leaves the model unchanged.
        if (_closed || ask != _sequenceAsk || raw.Length == 0) return;
        // The inspector refreshes only when `SetSequences` reports a change.
        if (_model.SetSequences(raw)) UpdateInspector();
    }

    /// <summary>
    /// Sets tooltips, builds one Renumber button per choice, forms the sequence and count groups
    /// hidden, and wires every control to its edit.
    /// </summary>
    void BuildSequenceGroups()
    {
        _inspSpacing.SetTooltipText("Space between lines, as a multiple of the font size");
        _inspValign.SetTooltipText("Where the text sits in the box: top, middle or bottom");
        _inspMargin.SetTooltipText("Space between the box's edge and its text, in points");
        _seqNumbered.SetTooltipText("Number this box: it takes the next value of its sequence, and Renumber keeps the sequence in order");
        _seqNext.SetTooltipText("The value the next box of this sequence gets (a number, or letters for A, B, C)");
        _seqStep.SetTooltipText("How much each new box adds");
        _seqPadding.SetTitle("Padding");
        _seqPadding.SetTooltipText("Digits, padded with zeros (2: 01, 02 …)");
        _seqPadding.AddCssClass("rs-pill");
        _seqRenumber.SetTitle("Renumber");
        _seqRenumber.SetTooltipText("Number the selected boxes again from the sequence's start (all of the sequence when one box is selected)");
        foreach (var choice in Sequences.RenumberChoices)
        {
            // Copied into a local so each button's handler keeps its own choice id.
            var by = choice.Id;
            // The button shows the title up to " (", and the full title becomes its tooltip.
            var button = Gtk.Button.NewWithLabel(choice.Title.Split(" (")[0]);
            button.SetValign(Align.Center);
            button.AddCssClass("flat");
            button.SetTooltipText(choice.Title);
            button.OnClicked += (_, _) => Renumber(by);
            _seqRenumber.AddSuffix(button);
        }
        _seqGroup = Group("", _seqNumbered, _seqPrefix, _seqSuffix, _seqFormat, _seqNext, _seqStep, _seqPadding, _seqRenumber);
        _seqGroup.SetVisible(false);
        _countSize.SetTooltipText("The symbol's size in points (empty: from the line width)");
        _countSelectAll = Gtk.Button.NewWithLabel("Select All");
        _countSelectAll.SetValign(Align.Center);
        _countSelectAll.AddCssClass("flat");
        _countSelectAll.SetTooltipText("Select every point of this count");
        _countSelectAll.OnClicked += (_, _) => SelectEveryPointOfCount();
        _countTotal.AddSuffix(_countSelectAll);
        _countGroup = Group("", _countShape, _countSize, _countNumbers, _countTotal);
        _countGroup.SetVisible(false);
        // A null patch from `SpacingPatch` leaves the style untouched.
        OnInspector(_inspSpacing, "selected", () => { if (Sequences.SpacingPatch((int)_inspSpacing.GetSelected()) is { } p) ApplyStyle(p); });
        OnInspector(_seqNumbered, "active", ToggleNumbered);
        // Skipped while the inspector is loading, and no edit is made when the patched prefix
        // equals the shown one; the suffix handler below does the same.
        _seqPrefix.OnApply += (_, _) => { if (_inspLoading) return; var p = Sequences.PrefixPatch(_seqPrefix.GetText()); if (Markup.Text(p, "prefix") != _seqShown.Prefix) EditSequence(p); };
        _seqSuffix.OnApply += (_, _) => { if (_inspLoading) return; var p = Sequences.SuffixPatch(_seqSuffix.GetText()); if (Markup.Text(p, "suffix") != _seqShown.Suffix) EditSequence(p); };
        // Only an index different from the shown format becomes an edit.
        OnInspector(_seqFormat, "selected", () => { var i = (int)_seqFormat.GetSelected(); if (i != _seqShown.FormatIndex) EditSequence(Sequences.FormatPatch(i)); });
        _seqNext.OnApply += (_, _) => CommitNext();
        // Text that `StepPatch` rejects is replaced by the shown step.
        _seqStep.OnApply += (_, _) => { if (!_inspLoading) { if (Sequences.StepPatch(_seqStep.GetText()) is { } p) EditSequence(p); else _seqStep.SetText(_seqShown.Step.ToString(CultureInfo.InvariantCulture)); } };
        // Edits only when the padding differs from the shown value and `PaddingPatch` accepts it.
        OnInspector(_seqPadding, "value", () => { var v = (int)_seqPadding.GetValue(); if (v != _seqShown.Padding && Sequences.PaddingPatch(v.ToString(CultureInfo.InvariantCulture)) is { } p) EditSequence(p); });
        OnInspector(_countShape, "selected", () =>
        {
            var i = (int)_countShape.GetSelected();
            // Guards against indices beyond the current shape list, which may leave out the last
            // shape.
            if (i < _countShapeItems) ApplyStyle(Counts.ShapePatch(i));
        });
        _countSize.OnApply += (_, _) =>
        {
            // Skipped while loading or when the trimmed text equals the shown size.
            if (_inspLoading || _countSize.GetText().Trim() == _countSizeShown) return;
            // Anything other than an accepted edit with a patch restores the shown size text.
            var (okay, patch) = Counts.SizeEdit(_countSize.GetText());
            if (okay && patch != null) ApplyStyle(patch);
            else _countSize.SetText(_countSizeShown);
        };
        OnInspector(_countNumbers, "active", () => ApplyStyle(Counts.NumbersPatch(_countNumbers.GetActive())));
    }

    /// <summary>Shows the selection's text and count controls per Sequences.TextRows and
    /// Counts.Rows: nothing for decoration, only as many as apply otherwise.</summary>
    void ShowSequenceRows(IReadOnlyList<JsonObject> selection, StyleView view, string tool)
    {
        // With no style view, the spacing row and both groups hide and nothing else is filled.
        if (view == null)
        {
            _inspSpacing.SetVisible(false);
            _seqGroup.SetVisible(false);
            _countGroup.SetVisible(false);
            return;
        }
        var text = Sequences.TextRows(selection, tool);
        _inspSpacing.SetVisible(text.Spacing);
        var (spacingTitles, preset) = Sequences.SpacingList(view.LineHeight);
        // The spacing list is rebuilt on each call with the preset index that matches the view's
        // line height.
        _inspSpacing.SetModel(Gtk.StringList.New([.. spacingTitles]));
        _inspSpacing.SetSelected((uint)preset);
        _seqGroup.SetVisible(text.Numbered);
        // When numbering does not apply, the view is built from no items.
        var marks = text.Numbered ? selection : [];
        // Kept in `_seqShown` so the edit handlers can compare new input with what was shown.
        var shown = _seqShown = SequenceView.From(marks);
        _seqNumbered.SetActive(shown.Check == SequenceCheck.On);
        // The subtitle appears only when the selection is mixed.
        _seqNumbered.SetSubtitle(shown.Check == SequenceCheck.Mixed ? "Some of the selected boxes" : "");
        foreach (FormRowBase r in new FormRowBase[] { _seqPrefix, _seqSuffix, _seqFormat, _seqNext, _seqStep, _seqPadding, _seqRenumber })
            r.SetVisible(text.Details);
        _seqPrefix.SetText(shown.Prefix);
        _seqSuffix.SetText(shown.Suffix);
        _seqFormat.SetSelected((uint)shown.FormatIndex);
        // Empty when there is no sequence or the model has no entry for its key.
        _seqNext.SetText(shown.HasSequence && _model.Sequences.TryGetValue(shown.Key, out var s) ? Sequences.NextText(s) : "");
        _seqStep.SetText(shown.HasSequence ? shown.Step.ToString(CultureInfo.InvariantCulture) : "");
        _seqPadding.SetValue(shown.Padding);
        // The Renumber row is insensitive when the page has no renumber function.
        _seqRenumber.SetSensitive(_hasRenumber);
        var (measured, total) = Counts.Rows(selection, tool);
        _countGroup.SetVisible(measured);
        _countTotal.SetVisible(total);
        _countSelectAll.SetVisible(total && selection.Count == 1);
        _countSelectAll.SetSensitive(_hasCountSelectAll);
        // The last shape is offered only when a selected item has a "symbol" object or the current
        // shape is "group"; otherwise the list is one shorter.
        var grouped = selection.Any(m => m["symbol"] is JsonObject) || view.CountShape == "group";
        var items = grouped ? Counts.Shapes.Count : Counts.Shapes.Count - 1;
        // The model is replaced only when the item count changes.
        if (items != _countShapeItems)
        {
            _countShapeItems = items;
            _countShape.SetModel(Gtk.StringList.New(Counts.Shapes.Take(items).Select(s => s.Title).ToArray()));
        }
        // Clamped so an index past the shortened list selects its last item.
        _countShape.SetSelected((uint)Math.Min(Counts.ShapeIndex(view.CountShape), items - 1));
        _countSizeShown = Counts.SizeText(view.CountSize);
        _countSize.SetText(_countSizeShown);
        _countNumbers.SetActive(view.CountNumbers);
        // Totals come from the selection only when a total applies; otherwise from an empty list.
        var counted = total ? selection : [];
        _countTotal.SetSubtitle(Counts.ValueText(Counts.TotalOf(counted)));
        _countTotal.SetTooltipText(counted.Count > 0 ? Counts.TotalTip(counted) : "");
    }

    /// <summary>
    /// Every sequence edit needs the inspector not loading, the page ready, a document loaded, and
    /// both commands allowed.
    /// </summary>
    bool CanEditSequence => !_inspLoading && _pageReady && _loaded
        && Allowed(Command.Sequences) && Allowed(Command.EditProperties);

    /// <summary>Turns numbering on or off for the selected boxes.</summary>
    void ToggleNumbered()
    {
        if (!CanEditSequence || _selection.Length == 0 || !_hasSequences) return;
        // The script is not awaited; `UpdateInspectorSoon` refreshes the inspector afterwards.
        RunScriptAsync(Sequences.NumberedScript(_selection, _seqNumbered.GetActive()));
        UpdateInspectorSoon();
    }

    /// <summary>One edit to the sequence of every selected box that carries one.</summary>
    void EditSequence(JsonObject patch)
    {
        if (!CanEditSequence) return;
        // Only selected boxes that carry a sequence are patched; when none do, nothing happens.
        var ids = Sequences.WithSequence(_selected);
        if (ids.Count > 0) PatchMarkups(ids, patch, "sequence");
    }

    /// <summary>Applies the Next row to the shown sequence; input that makes no script puts
    /// the row back as it was.</summary>
    void CommitNext()
    {
        if (!CanEditSequence || !_seqShown.HasSequence) return;
        // A null script means the input was not usable, so `UpdateInspector` puts the row back
        // from the model.
        var js = Sequences.SetNextScript(_seqShown.Key, _seqNext.GetText(), Sequences.FormatId(_seqShown.FormatIndex));
        if (js != null) RunScriptAsync(js);
        else UpdateInspector();
    }

    /// <summary>Renumbers the selected boxes in the chosen order.</summary>
    void Renumber(string by)
    {
        // Needs the page's renumber function and at least one selected item.
        if (!CanEditSequence || !_hasRenumber || _selected.Count == 0) return;
        RunScriptAsync(Sequences.RenumberScript(_selected, _selection, by));
        UpdateInspectorSoon();
    }

    /// <summary>Selects every point belonging to the selected count.</summary>
    void SelectEveryPointOfCount()
    {
        // Works only with exactly one selected item and page support.
        if (_selection.Length != 1 || !_hasCountSelectAll) return;
        // A null script means nothing to run.
        var script = Counts.SelectAllScript("measureCount", _selection[0]);
        if (script != null) RunScriptAsync(script);
    }

    /// <summary>Asks the page what this build can do: allelin.setCheck (a single run) and
    /// allelin.batch.checkSet (a run over a set of files).</summary>
    async Task DetectSetCheckFeaturesAsync()
    {
        // Two booleans: the single-run check, then the batch set check.
        var (run, batch) = SetCheck.ParseDetect(await ScriptStringAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.setCheck && typeof window.allelin.setCheck.run === 'function'), " +
            "!!(window.allelin && window.allelin.batch && typeof window.allelin.batch.checkSet === 'function')])"));
        _hasSetCheck = run;
        _hasSetCheckSet = batch;
    }

    /// <summary>Adds the gated Check Set, Issue Review and Issue Bulletin items to the
    /// document menu.</summary>
    static Menu WithSetCheck(Menu document, bool pro)
    {
        // The three items are added as one gated section; the same menu object is returned.
        AppendGated(document, pro, Section(("Check Set…", "check-set", null), ("Issue Review…", "issue-review", null), ("Issue Bulletin…", "issue-bulletin", null)));
        return document;
    }

    void BuildSetCheckActions()
    {
        // The task is discarded; `CheckSetAsync` checks its own conditions.
        DocAction("check-set", Gated(Command.CheckSet, () => _ = CheckSetAsync()));
    }

    void SyncSetCheckActions(Action<string, bool> enable)
    {
        // Needs a loaded document, the page's setCheck and permission for the command.
        enable("check-set", _loaded && _hasSetCheck && Allowed(Command.CheckSet));
    }

    /// <summary>
    /// A set exists only with a folder and at least one file.
    /// </summary>
    bool SetCheckIsSet => _setFolder is not null && _setFiles.Count > 0;

    /// <summary>Check Set: opens the check window, or brings an open one forward and runs it
    /// again.</summary>
    async Task CheckSetAsync()
    {
        if (_closed || !Allowed(Command.CheckSet) || !_hasSetCheck || !_loaded) return;
        // An open window is brought forward and run again instead of opening a second one.
        if (_setCheck is { IsClosed: false } open) { open.Activate(); await open.RunAsync(); return; }
        var group = SimpleActionGroup.New();
        // The string parameter is the export format; the report comes from whichever window is
        // current when the action fires.
        var export = SimpleAction.New("export", VariantType.New("s"));
        export.OnActivate += (sender, args) =>
        {
            if (args.Parameter?.GetString(out _) is { } format && _setCheck is { } w)
                _ = ExportSetCheckAsync(format, w.Report);
        };
        group.AddAction(export);
        // The window reaches page calls, findings and export only through these delegates.
        var window = new SetCheckWindow(SetCheckIsSet, group)
        {
            RunCheck = RunSetCheckAsync,
            ShowFinding = ShowFindingAsync,
            IgnoreFindings = IgnoreFindingsAsync,
            ExportReport = ExportSetCheckAsync
        };
        // An older window closing never clears a newer one.
        window.Closed += () => { if (ReferenceEquals(_setCheck, window)) _setCheck = null; };
        _setCheck = window;
        window.Present(Window);
    }

    /// <summary>One check run: the page's setCheck for the document, or the batch checkSet over
    /// the set's files. Returns the report and an error for the window to show, if any.</summary>
    async Task<(CheckReport Report, string? Error)> RunSetCheckAsync()
    {
        if (_closed || !_loaded) return (CheckReport.Empty, null);
        var index = SetDefinition.StoredIndex(_setFolder!);
        // A single-document run when there is no set or the page has no batch check.
        if (!SetCheckIsSet || !_hasSetCheckSet)
        {
            // A failed page call gives an empty report with the page's error.
            var result = await PageAsync("return await window.allelin.setCheck.run(o);", SetCheck.RunArgs(index), SetCheck.Timeout);
            return result.Ok ? (SetCheck.Parse(result.Value), null) : (CheckReport.Empty, result.Error);
        }
        // Refuses while another set operation is busy or showing progress.
        if (_setBusy || _setProgress is not null) return (CheckReport.Empty, "A set operation is still running.");
        var folder = _setFolder!;
        var files = _setFiles.Select(FileArg).ToList();
        var run = await RunSetOpAsync(SetOp.Check, "return await window.allelin.batch.checkSet(files, args);", files,
            SetCheck.SetArgs(SetCheck.SetIgnored(folder), index, SetCheck.SetIssue(folder)));
        // A null run or a closed window gives an empty report and no error.
        if (run is null || _closed) return (CheckReport.Empty, null);
        // The set issue is kept only from a run that finished without an error.
        if (run.Error is null) SetCheck.KeepSetIssue(folder, run.Extra);
        var report = SetCheck.Parse(run.Extra);
        // Any cancelled file result marks the whole report as cancelled.
        if (run.Results.Any(r => r.Cancelled)) report = report with { Cancelled = true };
        return (report, run.Error);
    }
}
