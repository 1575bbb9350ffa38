/*
 * Builds and drives the inspector rows for numbered text sequences and count markups, plus the Set
 * menu and its file-rename commands. BuildSequenceRows runs once to attach tooltips, accessible
 * names, row panels and event handlers. ShowSequenceRows and ShowSequenceStyle then refresh those
 * controls from the current selection and style, and they store _seqShown and _countHasDrawing,
 * which the commit handlers and the shape list read later. Edits go out in three ways: ApplyStyle
 * patches, EditMarkupsAsync over markups that carry a sequence, or scripts passed to ExecAsync
 * when the page exposes the needed function. The _syncingInspector flag keeps values the inspector
 * sets itself from being written back as edits.
 */
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinForms = System.Windows.Forms;

namespace Allelin;

internal sealed partial class MainForm : WinForms.Form
{
    /// <summary>
    /// Each text field commits either on Enter or when it loses focus. Enter sets SuppressKeyPress,
    /// so the key is not also handled as typed input. Each list and check box applies its value
    /// only while _syncingInspector is false.
    /// </summary>
    private void BuildSequenceRows()
    {
        var tips = new WinForms.ToolTip();
        tips.SetToolTip(_valignBox, "Where the text sits in the box: top, middle or bottom");
        tips.SetToolTip(_marginUpDown, "Space between the box's edge and its text, in points (Revu's margin)");
        tips.SetToolTip(_spacingBox, "Space between lines, as a multiple of the font size (Revu's line-height)");
        // Only the first spacing title is added here; ShowSequenceStyle later replaces the list
        // with whatever Sequences.SpacingList returns for the current line height.
        _spacingBox.Items.Add(Sequences.Spacings[0].Item1);
        _seqFormatBox.Items.AddRange(Sequences.Formats.Select(f => f.Title).ToArray());
        tips.SetToolTip(_numberedBox, "Number this box: it takes the next value of its sequence, and Renumber keeps the sequence in order");
        tips.SetToolTip(_seqNextBox, "The value the next box of this sequence gets (a number, or letters for A, B, C)");
        tips.SetToolTip(_seqStepBox, "How much each new box adds");
        tips.SetToolTip(_seqPaddingBox, "Digits, padded with zeros (2: 01, 02 …)");
        tips.SetToolTip(_renumberButton, "Number the selected boxes again from the sequence's start (all of the sequence when one box is selected)");
        A11y.Name(_numberedBox, "Numbered (sequence)", "Number this box: it takes the next value of its sequence, and Renumber keeps the sequence in order");
        A11y.Name(_seqNextBox, "Next", "The value the next box of this sequence gets (a number, or letters for A, B, C)");
        A11y.Name(_seqStepBox, "Step", "How much each new box adds");
        A11y.Name(_seqPaddingBox, "Padding", "Digits, padded with zeros (2: 01, 02 …)");
        A11y.Name(_renumberButton, "Renumber", "Number the selected boxes again from the sequence's start (all of the sequence when one box is selected)");
        // Step and padding share one row: the step pill, a muted label, then the padding pill. The
        // label's margins go through LogicalToDeviceUnits so the spacing scales with the display.
        _seqStepRow = new WinForms.FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = WinForms.Padding.Empty,
            Controls =
            {
                new PillHost(_seqStepBox, 64),
                new WinForms.Label
                {
                    Text = "Padding",
                    AutoSize = true,
                    Tag = Chrome.MutedTag,
                    Margin = new WinForms.Padding(LogicalToDeviceUnits(6), LogicalToDeviceUnits(4), LogicalToDeviceUnits(4), 0),
                },
                new PillHost(_seqPaddingBox, 64),
            },
        };
        _countShapeBox.Items.AddRange(Counts.Shapes.Select(s => s.Title).ToArray());
        tips.SetToolTip(_countSizeBox, "The symbol's size in points (empty: from the line width)");
        tips.SetToolTip(_countSelectAllButton, "Select every point of this count");
        A11y.Name(_countSizeBox, "Size", "The symbol's size in points (empty: from the line width)");
        A11y.Name(_countSelectAllButton, "Select All", "Select every point of this count");
        // This Font is created here and is not shared with the form, so it is disposed by the
        // Disposed handler at the end of this method.
        _countTotalLabel.Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.1f, FontStyle.Bold);
        _countTotalLabel.Margin = new WinForms.Padding(0, LogicalToDeviceUnits(5), LogicalToDeviceUnits(8), 0);
        _countTotalRow = new WinForms.FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = WinForms.Padding.Empty,
            Controls = { _countTotalLabel, _countSelectAllButton },
        };
        _spacingBox.SelectedIndexChanged += (_, _) =>
        {
            // SpacingPatch can return null for an index, and then no style is applied.
            if (!_syncingInspector && _spacingBox.SelectedIndex >= 0
                && Sequences.SpacingPatch(_spacingBox.SelectedIndex) is { } patch)
                ApplyStyle(patch);
        };
        _numberedBox.Click += (_, _) => ToggleNumbered();
        _seqPrefixBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitSequencePrefix(); }
        };
        _seqPrefixBox.Leave += (_, _) => CommitSequencePrefix();
        _seqSuffixBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceSuffix(); }
        };
        _seqSuffixBox.Leave += (_, _) => CommitSequenceSuffix();
        _seqFormatBox.SelectedIndexChanged += (_, _) =>
        {
            // An index equal to the format already shown does not produce an edit.
            if (!_syncingInspector && _seqFormatBox.SelectedIndex >= 0
                && _seqFormatBox.SelectedIndex != _seqShown.FormatIndex)
                EditSequence(Sequences.FormatPatch(_seqFormatBox.SelectedIndex));
        };
        _seqNextBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceNext(); }
        };
        _seqNextBox.Leave += (_, _) => CommitSequenceNext();
        _seqStepBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitSequenceStep(); }
        };
        _seqStepBox.Leave += (_, _) => CommitSequenceStep();
        _seqPaddingBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitSequencePadding(); }
        };
        _seqPaddingBox.Leave += (_, _) => CommitSequencePadding();
        _renumberButton.Click += (_, _) => ShowRenumberMenu();
        _countShapeBox.SelectedIndexChanged += (_, _) =>
        {
            if (!_syncingInspector && _countShapeBox.SelectedIndex >= 0)
                ApplyStyle(Counts.ShapePatch(_countShapeBox.SelectedIndex));
        };
        _countSizeBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == WinForms.Keys.Enter) { e.SuppressKeyPress = true; CommitCountSize(); }
        };
        _countSizeBox.Leave += (_, _) => CommitCountSize();
        _countNumbersBox.CheckedChanged += (_, _) =>
        {
            if (!_syncingInspector) ApplyStyle(Counts.NumbersPatch(_countNumbersBox.Checked));
        };
        _countSelectAllButton.Click += (_, _) => SelectEveryPointOfCount();
        // Disposes the bold font created above for the total label.
        Disposed += (_, _) => _countTotalLabel.Font.Dispose();
    }

    /// <summary>
    /// These rows are shown or hidden together; _seqStepRow also carries the padding field.
    /// </summary>
    private IEnumerable<WinForms.Control> SequenceDetailRows() =>
    [
        _seqPrefixBox, _seqSuffixBox, _seqFormatBox, _seqNextBox, _seqStepRow, _renumberButton,
    ];

    private void ShowSequenceRows(
        IReadOnlyList<JsonObject> selected, bool any, bool toolDefaults, bool textBox, bool editable, bool locked)
    {
        // When something is selected, the rows use the markups only if every id in _selection was
        // found; if any is missing, hit is null and every sequence and count row stays hidden. For
        // example, 3 ids with 2 markups found gives null. With nothing selected, the list is
        // empty, and tool defaults can still show rows through _tool.
        IReadOnlyList<JsonObject>? hit = any
            ? (selected.Count == _selection.Count ? selected : null)
            : [];
        var named = any || toolDefaults;
        (bool Spacing, bool Numbered, bool Details) text = hit != null && named ? Sequences.TextRows(hit, _tool) : (false, false, false);
        // A text box always shows the spacing row, even when TextRows does not ask for it.
        ShowRow(_spacingBox, named && (textBox || text.Spacing));
        ShowRow(_numberedBox, text.Numbered);
        foreach (var row in SequenceDetailRows()) ShowRow(row, text.Details);
        (bool Shape, bool Total) count = hit != null && named ? Counts.Rows(hit, _tool) : (false, false);
        foreach (var row in new WinForms.Control[] { _countShapeBox, _countSizeBox, _countNumbersBox })
            ShowRow(row, count.Shape);
        ShowRow(_countTotalRow, count.Total);
        // Select All appears only when the total is shown and exactly one markup is in hit.
        _countSelectAllButton.Visible = count.Total && (hit?.Count ?? 0) == 1;
        var pool = hit ?? [];
        // A view built from an empty pool leaves every sequence field blank whenever the Numbered
        // row is hidden.
        var view = SequenceView.From(text.Numbered ? pool : []);
        _seqShown = view;
        _numberedBox.CheckState = view.Check switch
        {
            SequenceCheck.On => WinForms.CheckState.Checked,
            SequenceCheck.Mixed => WinForms.CheckState.Indeterminate,
            _ => WinForms.CheckState.Unchecked,
        };
        _seqPrefixBox.Text = view.Prefix;
        _seqSuffixBox.Text = view.Suffix;
        _seqFormatBox.SelectedIndex = view.FormatIndex;
        _seqStepBox.Text = view.HasSequence
            ? view.Step.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
        _seqPaddingBox.Text = view.HasSequence
            ? view.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "";
        // The Next box is not overwritten while it has focus, so a refresh during typing keeps the
        // typed value.
        if (!_seqNextBox.ContainsFocus)
            _seqNextBox.Text = view.HasSequence
                && _model.Sequences.TryGetValue(view.Key, out var seq)
                    ? Sequences.NextText(seq) : "";
        // count.Total can only be true when hit is non-null, because the expression above yields
        // false otherwise.
        var drawn = count.Total ? hit! : [];
        // ShowSequenceStyle reads this flag to decide whether the last shape entry is listed.
        _countHasDrawing = drawn.Any(m => m["symbol"] is JsonObject);
        _countTotalLabel.Text = Counts.ValueText(Counts.TotalOf(drawn));
        _countTip.SetToolTip(_countTotalLabel,
            drawn.Count > 0 ? Counts.TotalTip(drawn) : "");
        var enabled = editable && !locked;
        foreach (var box in new WinForms.Control[]
        {
            _spacingBox, _seqPrefixBox, _seqSuffixBox, _seqFormatBox, _seqNextBox,
            _seqStepBox, _seqPaddingBox, _renumberButton,
            _countShapeBox, _countSizeBox, _countNumbersBox,
        })
            box.Enabled = enabled;
        _numberedBox.Enabled = enabled;
        // Renumber also needs the page to expose a renumber function.
        _renumberButton.Enabled = enabled && HasPageFunction("renumber");
        // Select All depends only on the page function, not on editable or locked.
        _countSelectAllButton.Enabled = HasPageFunction("count.selectAll");
    }

    private void ShowSequenceStyle(StyleView style)
    {
        var (titles, index) = Sequences.SpacingList(style.LineHeight);
        // The list is rebuilt only when its titles differ, so an unchanged list keeps its items.
        if (!_spacingBox.Items.Cast<object>().Select(o => o.ToString()).SequenceEqual(titles))
        {
            _spacingBox.Items.Clear();
            _spacingBox.Items.AddRange(titles.Select(t => (object)t).ToArray());
        }
        _spacingBox.SelectedIndex = index;
        // The last shape is listed only when a drawn symbol is present or the style already uses
        // "group". For example, with 5 shapes only 4 titles are shown otherwise.
        var shapes = _countHasDrawing || style.CountShape == "group"
            ? Counts.Shapes.Count : Counts.Shapes.Count - 1;
        if (_countShapeBox.Items.Count != shapes)
        {
            _countShapeBox.Items.Clear();
            _countShapeBox.Items.AddRange(Counts.Shapes.Take(shapes).Select(s => s.Title).ToArray());
        }
        // Math.Min makes a shape outside the shortened list select the last visible entry.
        _countShapeBox.SelectedIndex = Math.Min(Counts.ShapeIndex(style.CountShape), shapes - 1);
        // _countSizeShown is kept so CommitCountSize can tell whether the user changed the text.
        _countSizeShown = Counts.SizeText(style.CountSize);
        if (!_countSizeBox.ContainsFocus) _countSizeBox.Text = _countSizeShown;
        _countNumbersBox.Checked = style.CountNumbers;
    }

    private bool CanEditSequence =>
        !_syncingInspector && _ready && Allowed(Command.Sequences) && Allowed(Command.EditProperties);

    /// <summary>
    /// Mixed or Unchecked attaches the sequence to the selection; only a fully Checked box detaches
    /// it.
    /// </summary>
    private void ToggleNumbered()
    {
        if (!CanEditSequence || _selection.Count == 0 || !HasPageFunction("sequence.attach")) return;
        var attach = _numberedBox.CheckState != WinForms.CheckState.Checked;
        _ = ExecAsync(Sequences.NumberedScript(_selection, attach));
    }

    /// <summary>
    /// Only selected markups that already carry a sequence, as Sequences.WithSequence picks them,
    /// get the patch, one field at a time through SetField.
    /// </summary>
    private void EditSequence(JsonObject patch)
    {
        if (!CanEditSequence) return;
        var ids = Sequences.WithSequence(SelectedMarkups());
        if (ids.Count == 0) return;
        EditMarkupsAsync(ids, m =>
        {
            foreach (var (key, value) in patch) Sequences.SetField(m, key, value);
        });
    }

    private void CommitSequencePrefix()
    {
        if (_syncingInspector || !_seqShown.HasSequence) return;
        var patch = Sequences.PrefixPatch(_seqPrefixBox.Text);
        // The patched prefix is compared with the one shown, so leaving the box without a change
        // writes nothing.
        if (Markup.Text(patch, "prefix") != _seqShown.Prefix) EditSequence(patch);
    }

    private void CommitSequenceSuffix()
    {
        if (_syncingInspector || !_seqShown.HasSequence) return;
        var patch = Sequences.SuffixPatch(_seqSuffixBox.Text);
        if (Markup.Text(patch, "suffix") != _seqShown.Suffix) EditSequence(patch);
    }

    private void CommitSequenceStep()
    {
        // Trimmed text equal to the shown step returns early. Text that StepPatch rejects beeps
        // and puts the shown step back.
        if (_syncingInspector || !_seqShown.HasSequence
            || _seqStepBox.Text.Trim() == _seqShown.Step.ToString(System.Globalization.CultureInfo.InvariantCulture)) return;
        if (Sequences.StepPatch(_seqStepBox.Text) is { } patch) EditSequence(patch);
        else RejectField(_seqStepBox, _seqShown.Step.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void CommitSequencePadding()
    {
        // Padding follows the same rule as step: unchanged text is ignored, and rejected text
        // beeps and restores the shown padding.
        if (_syncingInspector || !_seqShown.HasSequence
            || _seqPaddingBox.Text.Trim() == _seqShown.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture)) return;
        if (Sequences.PaddingPatch(_seqPaddingBox.Text) is { } patch) EditSequence(patch);
        else RejectField(_seqPaddingBox, _seqShown.Padding.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void CommitSequenceNext()
    {
        // This uses the box's Modified flag rather than a text comparison. The flag is cleared
        // before the script runs, so an Enter followed by leaving the box sends only one script.
        if (_syncingInspector || !_seqShown.HasSequence || !_seqNextBox.Modified || !CanEditSequence) return;
        _seqNextBox.Modified = false;
        // The script gets the sequence key, the raw typed text and the shown format's id; null
        // means the text was not accepted.
        if (Sequences.SetNextScript(_seqShown.Key, _seqNextBox.Text, Sequences.FormatId(_seqShown.FormatIndex)) is { } js)
            _ = ExecAsync(js);
        else
        {
            System.Media.SystemSounds.Beep.Play();
            // A rejected value beeps, then asks the inspector to refresh.
            UpdateInspector();
        }
    }

    /// <summary>
    /// Restores the last shown value after an input is rejected.
    /// </summary>
    private static void RejectField(WinForms.TextBox box, string old)
    {
        System.Media.SystemSounds.Beep.Play();
        box.Text = old;
    }

    private void ShowRenumberMenu()
    {
        if (!CanEditSequence || !HasPageFunction("renumber")) return;
        var menu = new WinForms.ContextMenuStrip();
        foreach (var choice in Sequences.RenumberChoices)
        {
            // The choice id is copied into a local, so each menu item's handler keeps its own id.
            var id = choice.Id;
            menu.Items.Add(new WinForms.ToolStripMenuItem(choice.Title, null, (_, _) =>
            {
                // The selection is read again at click time, since it may have changed while the
                // menu was open.
                if (SelectedMarkups().Count == 0) return;
                _ = ExecAsync(Sequences.RenumberScript(SelectedMarkups(), [.. _selection], id));
            }));
        }
        // Disposal is deferred with BeginInvoke, so the strip is not disposed while its own Closed
        // event is still running.
        menu.Closed += (_, _) => BeginInvoke(menu.Dispose);
        menu.Show(_renumberButton, new System.Drawing.Point(0, _renumberButton.Height));
    }

    private void CommitCountSize()
    {
        // An unchanged trimmed size does nothing. Otherwise SizeEdit must report valid and return
        // a patch, or the field beeps and shows the old size again.
        if (_syncingInspector || _countSizeBox.Text.Trim() == _countSizeShown) return;
        var (valid, patch) = Counts.SizeEdit(_countSizeBox.Text);
        if (valid && patch != null) ApplyStyle(patch);
        else RejectField(_countSizeBox, _countSizeShown);
    }

    private void SelectEveryPointOfCount()
    {
        // Runs only with exactly one markup selected and only when the page exposes
        // count.selectAll.
        if (_selection.Count != 1 || !HasPageFunction("count.selectAll")) return;
        var script = Counts.SelectAllScript("measureCount", _selection[0]);
        // SelectAllScript can return null, and then no script runs.
        if (script != null) _ = ExecAsync(script);
    }

    /// The set's row for the open file, or the file's own path.
    private string? OpenKey => _path is { } p
        ? (_setFiles.FirstOrDefault(f => AppSettings.SamePath(f.Path, p))?.Path ?? p) : null;

    /// <summary>A Set menu command, kept with its command so UpdateSetOpsCommands can enable it.</summary>
    private void SetOpItem(string text, SetOpsCommand command, Func<Task> run)
    {
        // The handler awaits the operation inside the click event, so exceptions from run surface
        // through that async lambda.
        var item = new ToolStripMenuItem(text, null, async (_, _) => await run());
        _setOpItems.Add((item, command));
        // _setMenu must already exist; BuildSetMenuItem assigns it before any SetOpItem call.
        _setMenu!.DropDownItems.Add(item);
    }

    /// <summary>Renames the set's files from their title blocks: a preview, then one batch.</summary>
    private async Task RenameFilesFromSheetsAsync()
    {
        if (!CanRunSetOp()) return;
        // Unsaved edits are saved first, so none is left behind under the old path.
        if (_dirty && !await SaveAsync()) return;
        // Loading the set models fills _setCache, which the rename sources below read.
        await LoadSetModelsAsync();
        // The set may have closed or changed while its models loaded.
        if (IsDisposed || _setFolder is not { } folder) return;
        // A file with no cached model still appears in the list, as a source built from its path
        // alone.
        var sources = _setFiles.Select(
            f => _setCache.Get(f.Path) is { } m ? RenameFiles.Source(m) : new RenameSource(f.Path)).ToList();
        using var dialog = new RenameFilesDialog(sources, folder);
        // Cancelling the dialog, or getting no result from it, ends the rename without changes.
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result is not { } result) return;
        await RunRenameAsync(folder, false, result.Rows, result.Pattern);
    }

    /// <summary>Reverts the folder's most recent rename.</summary>
    private async Task UndoRenameAsync()
    {
        if (!CanRunSetOp() || _setFolder is not { } folder) return;
        if (_dirty && !await SaveAsync()) return;
        // An undo needs no rows or pattern; RenameFiles.Undo works from the folder alone.
        await RunRenameAsync(folder, true, [], "");
    }

    /// <summary>Renames off the UI thread, then has every window follow the moves, and reports
    /// the count and any file left as it was.</summary>
    private async Task RunRenameAsync(string folder, bool undo, IReadOnlyList<RenameRow> rows, string pattern)
    {
        // The file work runs on the thread pool inside the set queue, and Apply gets the current
        // UTC time.
        var outcome = await InSetQueueAsync(() => Task.Run(() => undo
            ? RenameFiles.Undo(folder) : RenameFiles.Apply(folder, rows, pattern, DateTimeOffset.UtcNow)));
        // A null outcome, or a form closed during the wait, ends here with no report.
        if (IsDisposed || outcome == null) return;
        // Open windows follow the moved files before the summary is shown.
        FollowRenames(folder, outcome.Files);
        var (summary, detail) = RenameFiles.Report(outcome, undo);
        ShowSetReport(summary, detail);
    }

    private ToolStripMenuItem BuildSetMenuItem()
    {
        // Item tooltips are turned on for this drop-down, so tooltips set on its items are shown.
        _setMenu = new ToolStripMenuItem("Set");
        ((WinForms.ToolStripDropDownMenu)_setMenu.DropDown).ShowItemToolTips = true;
        SetOpItem("Print Set…", SetOpsCommand.Print, PrintSetAsync);
        SetOpItem("Export Transmittal…", SetOpsCommand.Transmittal, ExportTransmittalAsync);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        SetOpItem("Export Set Summary PDF…", SetOpsCommand.Summary, ExportSetSummaryAsync);
        SetOpItem("Export Set CSV…", SetOpsCommand.Csv, ExportSetCsvAsync);
        SetOpItem("Export Set to Excel…", SetOpsCommand.Excel, ExportSetExcelAsync);
        SetOpItem("Export Set Take-off Summary…", SetOpsCommand.Takeoff, ExportSetTakeoffAsync);
        SetOpItem("Flatten Set…", SetOpsCommand.Flatten, FlattenSetAsync);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        SetOpItem("Set Status for Selection…", SetOpsCommand.Status, SetStatusForSelectionAsync);
        SetOpItem("Apply Columns to Set…", SetOpsCommand.Columns, ApplyColumnsToSetAsync);
        SetOpItem("Compare Set with Folder…", SetOpsCommand.Compare, CompareSetAsync);
        // The batch compare entry is added by its own helper rather than through SetOpItem.
        AddBatchCompareItem(_setMenu);
        _setMenu.DropDownItems.Add(new ToolStripSeparator());
        // Rename and Undo Rename come last, each registered with its own command so it can be
        // enabled separately.
        SetOpItem("Rename Files from Sheets…", SetOpsCommand.Rename, RenameFilesFromSheetsAsync);
        SetOpItem("Undo Rename", SetOpsCommand.UndoRename, UndoRenameAsync);
        return _setMenu;
    }
}
