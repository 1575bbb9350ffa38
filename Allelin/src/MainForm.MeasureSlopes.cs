using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    private void ApplyMeasureStyle(JsonObject patch)
    {
        // In a selection, a missing EditProperties permission stops the change; with nothing
        // selected the style still applies.
        if (!_ready || !EditionRules.InspectorEditable(Edition.IsPro)
            || (_selection.Count > 0 && !Allowed(Command.EditProperties))) return;
        if (_selection.Count > 0)
        {
            var key = MeasureLocalKey();
            // The local style carries over only while the key stays the same; a new key starts
            // fresh from this patch.
            _measureLocal = Styles.Merge([_measureLocalKey == key ? _measureLocal : null, patch]);
            _measureLocalKey = key;
        }
        ApplyStyle(patch);
        UpdateInspector();
    }

    // ---- inspector: straight ends + slopes -------------------------------------------------
    private void StraightenSelection()
    {
        if (_selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        EditMarkupsAsync(_selection, MeasureLooks.Straighten);
    }

    // A slope ("1:12", "8 %", "4.5°") or a rise ("3'-6\"") for the selected measurements, or blank for flat; a
    // segmented run also gets a per-segment table with an "apply to all" box.
    private void BuildSlopeRow()
    {
        new ToolTip().SetToolTip(_slopeBox,
            "A slope (1:12, 8 %, 4.5°) or a rise (3'-6\"): the measurement shows its true 3D length too, and the list and totals use it");
        A11y.Name(_slopeBox, "Slope", "A slope (1:12, 8 %, 4.5°) or a rise (3'-6\"): the measurement shows its true 3D length too, and the list and totals use it");
        AddRow("Slope:", _slopeBox);
        // SuppressKeyPress keeps Enter from reaching the form and from beeping; the Modified check
        // means Enter on untouched text does nothing.
        _slopeBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (_slopeBox.Modified) CommitSlope(); } };
        _slopeBox.Leave += (_, _) => { if (_slopeBox.Modified) CommitSlope(); };
        new ToolTip().SetToolTip(_slopeAllBox, "Give every segment the slope or rise typed here (blank makes the whole run flat)");
        A11y.Name(_slopeAllBox, "Apply to all", "Give every segment the slope or rise typed here (blank makes the whole run flat)");
        // Index -1 tells CommitSlopeSegments to set every segment.
        _slopeAllButton.Click += (_, _) => CommitSlopeSegments(-1, _slopeAllBox.Text);
        _slopeAllBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSlopeSegments(-1, _slopeAllBox.Text); } };
        AddRow("Segments:", _slopeTable);
    }

    // The segmented run's list: each row is its segment's number and plan text with that segment's slope, and its 3D
    // length when sloped. The rows are rebuilt only when the segment count changes, and a focused row with unsaved
    // typing is left alone. Commit is Enter or leaving the box, like the slope box.
    private void FillSlopeTable(IReadOnlyList<MeasureSlope.Segment> rows, JsonObject markup, bool enabled)
    {
        // Rebuilding only on a count change keeps the existing text boxes, and with them focus and
        // unsaved typing, across ordinary refreshes.
        if (_slopeCells.Count != rows.Count)
        {
            _slopeTable.SuspendLayout();
            _slopeTable.Controls.Clear();
            _slopeCells.Clear();
            _slopeTable.RowStyles.Clear();
            // One row per segment, then the apply-to-all row, then the total line that spans all
            // three columns.
            _slopeTable.RowCount = rows.Count + 2;
            for (int i = 0; i < rows.Count; i++)
            {
                // The loop variable is copied so each handler commits its own segment rather than
                // the last one.
                var index = i;
                var lab = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, LogicalToDeviceUnits(6), 0) };
                var cell = new TextBox { Width = LogicalToDeviceUnits(70), PlaceholderText = "flat" };
                var tot = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Tag = Chrome.MutedTag, Margin = new Padding(LogicalToDeviceUnits(6), 0, 0, 0) };
                new ToolTip().SetToolTip(cell, "This segment's slope (1:12, 8 %, 4.5°) or rise (3'-6\"); blank is flat");
                A11y.Name(cell, $"Segment {i + 1} slope", "This segment's slope (1:12, 8 %, 4.5°) or rise (3'-6\"); blank is flat");
                cell.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; if (cell.Modified) CommitSlopeSegments(index, cell.Text); } };
                cell.Leave += (_, _) => { if (cell.Modified) CommitSlopeSegments(index, cell.Text); };
                _slopeTable.Controls.Add(lab, 0, i); _slopeTable.Controls.Add(cell, 1, i); _slopeTable.Controls.Add(tot, 2, i);
                _slopeCells.Add((lab, cell, tot));
            }
            _slopeAllBox.Width = LogicalToDeviceUnits(70);
            _slopeTable.Controls.Add(_slopeAllBox, 1, rows.Count);
            _slopeTable.Controls.Add(_slopeAllButton, 2, rows.Count);
            _slopeTable.Controls.Add(_slopeTotal, 0, rows.Count + 1);
            _slopeTable.SetColumnSpan(_slopeTotal, 3);
            _slopeTable.ResumeLayout(true);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            (Label lab, TextBox cell, Label tot) = _slopeCells[i];
            lab.Text = $"{i + 1}.  {rows[i].Plan}";
            // A row that is focused and has unsaved typing keeps its text, so a refresh while the
            // user types does not wipe the entry; every other row is reset from the markup and
            // marked unmodified.
            if (!cell.Focused || !cell.Modified) { cell.Text = rows[i].Slope; cell.Modified = false; }
            tot.Text = rows[i].Slope.Length > 0 ? "3D " + rows[i].Length3D : "";
            cell.Enabled = enabled;
        }
        _slopeAllBox.Enabled = _slopeAllButton.Enabled = enabled;
        _slopeTotal.Text = MeasureSlope.TotalLine(markup);
    }

    // Changes one segment's slope ("" flat), or every segment's with index -1.
    private void CommitSlopeSegments(int index, string text)
    {
        // Segment edits need exactly one selected markup, because the table shows only the first
        // markup's segments.
        if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro) || _selection.Count != 1 || !Allowed(Command.EditProperties)) return;
        if (!MeasureSlope.Valid(text)) { System.Media.SystemSounds.Beep.Play(); return; }
        // Clearing Modified before the edit stops the Leave handler from committing the same text
        // a second time when focus moves.
        if (index >= 0 && index < _slopeCells.Count) _slopeCells[index].Fall.Modified = false;
        EditMarkupsAsync(_selection.ToList(),
            m => { if (index < 0) MeasureSlope.ApplyToAll(m, text); else MeasureSlope.SetSegment(m, index, text); });
    }

    // Whether the slope shows at all, and as the segmented table or as the one box: only when every selected markup
    // takes a slope; the table (for the first markup's segments) when the selection uses it, otherwise the one box
    // with the value the selection has in common.
    private void ShowSlopeRow(IReadOnlyList<JsonObject> selected, bool editable, bool locked)
    {
        // The counts must match so that every selected markup was resolved; a partial list would
        // apply a slope to markups the row cannot describe.
        bool boxable = selected.Count > 0 && selected.Count == _selection.Count
            && selected.All(m => MeasureSlope.Applies(Markup.Type(m)));
        bool table = boxable && MeasureSlope.UsesTable(selected);
        ShowRow(_slopeTable, table);
        if (table) FillSlopeTable(MeasureSlope.Segments(selected[0]), selected[0], editable && !locked);
        // The table and the single box never show together.
        boxable &= !table;
        ShowRow(_slopeBox, boxable);
        if (!boxable) return;
        // A null from Common means the selected values differ or none exists, and shows as an
        // empty box.
        _slopeBox.Text = Common(selected, MeasureSlope.Text) ?? "";
        _slopeBox.Modified = false;
        _slopeBox.Enabled = editable && !locked;
    }

    private void CommitSlope()
    {
        if (_syncingInspector || !EditionRules.InspectorEditable(Edition.IsPro) || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        // Cleared before validation, so an invalid entry beeps once on Enter and not again on
        // Leave.
        _slopeBox.Modified = false;
        string text = _slopeBox.Text;
        // The box can show "mixed" when the selection has no common value; committing it unchanged
        // would overwrite every measurement, so it is ignored.
        if (text.Trim() == "mixed") return;
        if (!MeasureSlope.Valid(text)) { System.Media.SystemSounds.Beep.Play(); return; }
        EditMarkupsAsync(_selection.ToList(), m => MeasureSlope.Set(m, text));
    }

    private void OnTypedLength(TypedLengthMessage m)
    {
        if (m.ShouldBeep) System.Media.SystemSounds.Beep.Play();
    }
}
