/*
 * Shows the proposals returned by a supplied lookup in an editable table and answers with the
 * apply arguments for the ticked rows, or null when the person backs out. AskAsync presents the
 * dialog and starts FindAsync, which awaits the lookup, copies its rows into a working list and
 * builds one table row per proposal. Each checkbox and entry replaces its row's record through
 * Edited, which then refreshes the summary, the sheets line and the Apply button. Every way out
 * completes the shared TaskCompletionSource, and only the first completion counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Adw;
using Gtk;
using GObject;
using Pango;
using EventArgs = System.EventArgs;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

/// <summary>Review and edit detected revisions before applying them (GTK)</summary>
internal sealed class DetectRevisionsDialog
{
    /// <summary>
    /// Run once by FindAsync. A non-null error text replaces the summary with a failure message,
    /// but any rows it returns are still shown.
    /// </summary>
    private readonly Func<Task<(DetectedRevisions Found, string Error)>> _find;
    private DetectedRevisions _found = DetectedRevisions.Empty;
    /// <summary>
    /// True while Fill rebuilds the table, so Edited ignores any change signal raised during the
    /// rebuild.
    /// </summary>
    private bool _loading;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Label _summary = Label.New("");
    private readonly Label _sheets = Label.New("");
    private readonly Button _apply = Button.NewWithLabel(DetectRevisions.ApplyButton(0));
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    /// <summary>
    /// TrySetResult is used for every completion, so the null from OnClosed after Finish has
    /// already answered does nothing.
    /// </summary>
    private readonly TaskCompletionSource<JsonObject?> _done = new();
    private ReviewTable _table = null!;
    private ListBox _list = null!;
    private readonly int _setFiles;
    private readonly int _sheetsChars;
    /// <summary>
    /// Working copy of the proposals, index for index with the list rows and _cells. Edited
    /// replaces whole records and never changes found.Rows.
    /// </summary>
    private List<RevisionProposal> _rows = new();
    /// <summary>
    /// Entries of each row in the same order as _rows, so UpdateState can disable them while the
    /// row is unticked.
    /// </summary>
    private readonly List<(Entry Number, Entry Description, Entry Date)> _cells = new();
    /// <summary>
    /// True while the lookup is awaited. It keeps Apply insensitive and blocks a second FindAsync.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set on close, so a lookup that finishes afterwards touches no widgets.
    /// </summary>
    private bool _closed;

    private const int NumberChars = 5;
    private const int DescriptionChars = 26;
    private const int DateChars = 11;
    private const int SheetsChars = 14;
    private const int NoteChars = 22;

    /// <summary>
    /// Show the detected revisions for review; the arguments to apply the
    /// ticked ones, or <c>null</c> when the person backs out.
    /// </summary>
    public static Task<JsonObject?> AskAsync(Widget parent, Func<Task<(DetectedRevisions Found, string Error)>> find, int setFiles = 0)
    {
        // FindAsync is not awaited. The dialog appears at once with the loading summary, and the
        // returned task completes only through Finish or closing.
        DetectRevisionsDialog dialog = new(find, setFiles);
        A11y.Present(dialog._dialog, parent);
        dialog._cancel.GrabFocus();
        dialog.FindAsync();
        return dialog._done.Task;
    }

    private DetectRevisionsDialog(Func<Task<(DetectedRevisions Found, string Error)>> find, int setFiles)
    {
        _find = find;
        _setFiles = setFiles;
        // With a set of files the Sheets column gets 28 characters instead of 14.
        _sheetsChars = setFiles > 0 ? 28 : SheetsChars;
        Build();
        // Closing by any route answers null unless Finish has already answered.
        _dialog.OnClosed += (_, _) => { _closed = true; _done.TrySetResult(null); };
    }

    private void Build()
    {
        foreach (Label label in new[] { _summary, _sheets })
        {
            label.SetXalign(0);
            label.SetWrap(true);
            label.SetMaxWidthChars(90);
            label.AddCssClass("rs-form-note");
        }
        _table = new ReviewTable(new[] { ("Use", 4, false), ("No.", NumberChars, false),
            ("Description", DescriptionChars, true), ("Date", DateChars, false),
            ("Sheets", _sheetsChars, false), ("Note", NoteChars, false) });
        _list = _table.List;
        _list.SetSelectionMode(SelectionMode.None);
        A11y.Label(_list, "Proposed revisions");
        _table.Scroll.SetMinContentHeight(220);
        _apply.AddCssClass("suggested-action");
        // Stays disabled until UpdateState finds something to apply.
        _apply.SetSensitive(false);
        _apply.OnClicked += (_, _) => Apply();
        _cancel.OnClicked += (_, _) => Finish(null);
        Widget footer = FormGrid.ButtonRow(FormStyle.Sheet, System.Array.Empty<Widget>(), new Widget[] { _cancel, _apply });
        Widget content = FormGrid.SheetContent(ReviewSheet.Headed("Detect Revisions", _summary),
            _table.View, _sheets, footer);
        _dialog.SetTitle("Detect Revisions");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(780);
        _dialog.SetContentHeight(500);
        _dialog.SetDefaultWidget(_apply);
    }

    private async Task FindAsync()
    {
        if (_running || _closed) return;
        _running = true;
        _summary.SetLabel(_setFiles > 0
            ? DetectRevisions.LookingSet(_setFiles)
            : "Reading the title blocks…");
        (DetectedRevisions found, string error) = await _find();
        // If the dialog closed during the await, it returns before filling widgets that are gone.
        if (_closed) return;
        _running = false;
        _found = found;
        // A new list, so edits replace entries here while _found.Rows keeps the detected values
        // for ApplyArgs.
        _rows = found.Rows.ToList();
        Fill();
        UpdateState(error);
    }

    private void Fill()
    {
        _loading = true;
        _list.RemoveAll();
        _cells.Clear();
        for (int index = 0; index < _rows.Count; index++)
        {
            // A per-iteration copy, so each handler captures its own row index.
            int row = index;
            RevisionProposal proposal = _rows[index];
            CheckButton use = CheckButton.New();
            use.SetActive(proposal.Use);
            A11y.Label(use, DetectRevisions.UseLabel(proposal.Number));
            Entry number = Entry(proposal.Number, NumberChars, "No.");
            Entry description = Entry(proposal.Description, DescriptionChars, "Description");
            Entry date = Entry(proposal.Date, DateChars, "Date");
            Label sheets = ReviewTable.Text(DetectRevisions.SheetNames(proposal, _found.Sheets), _sheetsChars, false, true);
            sheets.SetTooltipText(DetectRevisions.SheetNames(proposal, _found.Sheets));
            Label note = ReviewTable.Text(DetectRevisions.Note(proposal, _found.Sheets), NoteChars, false, !proposal.HasConflict);
            if (proposal.HasConflict)
            {
                note.AddCssClass("error");
                note.SetTooltipText("The sheets that list this number describe or date it differently; the most common reading is proposed (edit it in place)");
            }
            // Each handler builds its replacement from _rows[row] at the time of the event, so
            // earlier edits to the row's other fields are kept.
            use.OnToggled += (_, _) => Edited(row, () => _rows[row] with { Use = use.GetActive() });
            number.OnChanged += (_, _) => Edited(row, () => DetectRevisions.Edited(_rows[row], "No.", number.GetText()));
            description.OnChanged += (_, _) => Edited(row, () => DetectRevisions.Edited(_rows[row], "Description", description.GetText()));
            date.OnChanged += (_, _) => Edited(row, () => DetectRevisions.Edited(_rows[row], "Date", date.GetText()));
            _list.Append(_table.Row(use, number, description, date, sheets, note));
            _cells.Add((number, description, date));
        }
        _loading = false;
    }

    private static Entry Entry(string text, int chars, string label)
    {
        Entry entry = Gtk.Entry.New();
        entry.SetText(text);
        entry.SetWidthChars(chars);
        ReviewTable.EditCell(entry);
        A11y.Label(entry, label);
        return entry;
    }

    private void Edited(int row, Func<RevisionProposal> change)
    {
        // Ignores signals raised during Fill and any index outside the current rows.
        if (_loading || row < 0 || row >= _rows.Count) return;
        _rows[row] = change();
        UpdateState();
    }

    private void UpdateState(string? error = null)
    {
        // Bounded by both lists, so a mismatch in their lengths cannot index past either.
        for (int index = 0; index < _rows.Count && index < _cells.Count; index++)
        {
            (Entry number, Entry description, Entry date) = _cells[index];
            foreach (Entry editable in new[] { number, description, date })
                editable.SetSensitive(_rows[index].Use);
        }
        _summary.SetLabel(error is not null
            ? DetectRevisions.Failed(error)
            : DetectRevisions.Summary(_found, _rows));
        _sheets.SetLabel(DetectRevisions.SheetsLine(_found.Sheets, _rows));
        _apply.SetLabel(DetectRevisions.ApplyButton(DetectRevisions.UseCount(_rows)));
        // Enabled only after the lookup has finished and when CanApply accepts the edited rows.
        _apply.SetSensitive(!_running && DetectRevisions.CanApply(_rows));
    }

    private void Apply()
    {
        // Checks again on click instead of relying on the button's sensitivity.
        if (!DetectRevisions.CanApply(_rows)) return;
        // Passes both the edited rows and the originally detected rows.
        Finish(DetectRevisions.ApplyArgs(_rows, _found.Sheets, _found.Rows));
    }

    private void Finish(JsonObject? answer)
    {
        // Answers before closing, so the null sent by OnClosed during Close is ignored.
        _done.TrySetResult(answer);
        if (!_closed) _dialog.Close();
    }
}
