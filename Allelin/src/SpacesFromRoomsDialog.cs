/*
 * Lists the rooms a supplied search proposes as spaces, lets the user tick and rename each, and
 * returns the edited list, or null, through the task from AskAsync. AskAsync starts FindAsync,
 * which runs the search on this sheet or all sheets with a progress callback and a stop predicate;
 * changing the scope runs it again. Fill turns _rows into one widget line each in _cells, in the
 * same order, and Edited writes changes back into _rows, after which UpdateState refreshes
 * dimming, the summary and the Create button. The flags _loading, _running, _stop and _closed keep
 * signals, Cancel and late search results from acting at the wrong time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Adw;
using Gtk;

namespace Allelin;

/// <su><c>Target → Create Spaces from Rooms</c>: the rooms, one choice each. Use
/// takes the space, the name is what the space gets and the note is why a row is
/// switched off by default.</su>
internal sealed class SpacesFromRoomsDialog
{
    const int NameChars = 24;
    const int AreaChars = 12;
    const int SheetChars = 10;
    const int NoteChars = 22;

    /// <summary>
    /// The search: it takes true for all sheets, a callback for progress text and a predicate that
    /// says when to stop, and returns the rows, an error and whether it stopped early.
    /// </summary>
    readonly Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> _find;
    readonly bool _multi;
    /// <summary>
    /// The proposals as edited; Edited replaces entries rather than changing them, and after each
    /// Fill index i matches line i of _cells.
    /// </summary>
    List<RoomProposal> _rows = new();
    /// <summary>
    /// True while Fill rebuilds the list, so signals fired then neither count as edits nor start a
    /// search.
    /// </summary>
    bool _loading;
    bool _closed;
    /// <summary>
    /// True while a search is in progress; _stop below asks that search to end through the
    /// predicate given to _find.
    /// </summary>
    bool _running;
    bool _stop;
    readonly Adw.Dialog _dialog = Adw.Dialog.New();
    readonly ListBox _list = ListBox.New();
    readonly List<(CheckButton Use, Label Glyph, Entry Name, Label Area)> _cells = [];
    readonly Label _summary = Gtk.Label.New("");
    readonly DropDown _scope = DropDown.NewFromStrings(["This Sheet", "All Sheets"]);
    readonly Button _create = Button.NewWithLabel(RoomSpaces.CreateButton(0));
    readonly Button _cancel = Button.NewWithLabel("Cancel");

    readonly TaskCompletionSource<IReadOnlyList<RoomProposal>?> _done = new();

    SpacesFromRoomsDialog(int sheetCount,
        Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find)
    {
        _find = find;
        _multi = sheetCount > 1;
        Build();
        _dialog.OnClosed += (_, _) =>
        {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    /// <su>The spaces to create, or null when the dialog is closed. The search is
    /// given when the dialog opens and again when its scope changes.</su>
    public static Task<IReadOnlyList<RoomProposal>?> AskAsync(
        Widget parent, int sheetCount,
        Func<bool, Action<string>, Func<bool>, Task<RoomSpaces.Search>> find)
    {
        var sheet = new SpacesFromRoomsDialog(sheetCount, find);
        A11y.Present(sheet._dialog, parent);
        sheet._create.GrabFocus();
        // The first search starts at once and its task is discarded; its results reach the dialog
        // through its fields.
        _ = sheet.FindAsync();
        return sheet._done.Task;
    }

    void Build()
    {
        var head = FormGrid.Title("Create Spaces from Rooms");
        _summary.SetXalign(0);
        _summary.SetWrap(true);
        _summary.SetMaxWidthChars(80);
        _summary.AddCssClass("rs-form-lead");
        var summaryRow = Box.New(
            Orientation.Vertical, FormStyle.Sheet.CaptionSpacing);
        summaryRow.Append(head);
        summaryRow.Append(_summary);
        // The body box already spaces its children by RowSpacing, so this margin brings the gap to
        // SectionSpacing; the buttons use the same sum.
        summaryRow.SetMarginBottom(
            FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);

        var scopeLabel = Gtk.Label.New("Find rooms on:");
        // With one sheet the scope cannot change, so the dropdown stays disabled and its tooltip
        // says why.
        _scope.SetSensitive(_multi);
        _scope.SetTooltipText(_multi
            ? "Look for rooms on the sheet on screen or on every sheet"
            : "This document has one sheet");
        A11y.Description(_scope, _multi
            ? "Look for rooms on the sheet on screen or on every sheet"
            : "This document has one sheet");
        A11y.Label(_scope, "Find rooms on:".TrimEnd(':'));
        _scope.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_loading)
            {
                FindAgain();
            }
        };
        var scopeRow = FormGrid.Line(
            FormStyle.Sheet.SubGap, [scopeLabel, _scope]);

        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(SelectionMode.None);
        A11y.Label(_list, "Proposed spaces");
        var scroll = ScrolledWindow.New();
        scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        scroll.SetMinContentHeight(240);
        scroll.SetVexpand(true);
        scroll.SetChild(_list);
        scroll.AddCssClass("card");
        var columns = Box.New(Orientation.Horizontal, 8);
        columns.SetMarginStart(8);
        columns.SetMarginEnd(8);
        // Heading widths in characters match the cells Fill makes: two extra for the name entry
        // and five for the check box column.
        foreach (var (caption, width, fill) in new[]
        {
            ("Create", 5, false), ("Name", NameChars + 2, true),
            ("Area", AreaChars, false), ("Sheet", SheetChars, false),
            ("Note", NoteChars, false),
        })
        {
            var label = SheetRows.Heading(caption);
            label.SetWidthChars(width);
            label.SetHexpand(fill);
            columns.Append(label);
        }

        _create.AddCssClass("suggested-action");
        _create.SetSensitive(false);
        _create.OnClicked += (_, _) => Create();
        _cancel.SetTooltipText("Stop looking for rooms");
        _cancel.OnClicked += (_, _) =>
        {
            // With no search running, Cancel closes at once; during a search it only raises _stop,
            // and the dialog stays open until the search returns what it found.
            if (!_running)
            {
                Finish(null);
            }
            else
            {
                _stop = true;
                _summary.SetLabel("Stopping after this sheet…");
            }
        };
        var buttons = FormGrid.ButtonRow(
            FormStyle.Sheet, [], [_cancel, _create]);
        buttons.SetMarginTop(
            FormStyle.Sheet.SectionSpacing - FormStyle.Sheet.RowSpacing);

        var body = Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        body.SetMarginTop(FormStyle.Sheet.MarginTop);
        body.SetMarginBottom(FormStyle.Sheet.MarginBottom);
        body.SetMarginStart(FormStyle.Sheet.MarginStart);
        body.SetMarginEnd(FormStyle.Sheet.MarginEnd);
        body.Append(summaryRow);
        body.Append(scopeRow);
        body.Append(columns);
        body.Append(scroll);
        body.Append(buttons);

        _dialog.SetTitle("Create Spaces from Rooms");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(body);
        _dialog.SetContentWidth(700);
        _dialog.SetContentHeight(480);
        _dialog.SetDefaultWidget(_create);

    }

    void FindAgain() => _ = FindAsync();

    async Task FindAsync()
    {
        // One search at a time; the scope dropdown is also disabled below while this one runs.
        if (_running || _closed)
        {
            return;
        }
        _running = true;
        _scope.SetSensitive(false);
        _create.SetSensitive(false);
        _rows = [];
        Fill();
        var all = _scope.GetSelected() == 1;
        _summary.SetLabel(RoomSpaces.Looking(all));
        // Reset before each search, so a stop requested during the previous one does not end this
        // one.
        _stop = false;
        // Progress text is dropped once stopping or closed, so it cannot overwrite the stopping
        // message.
        var result = await _find(all,
            text => { if (!_closed && !_stop) { _summary.SetLabel(text); } },
            () => _stop || _closed);
        // The dialog may have closed during the await; if so, no widget is touched.
        if (_closed)
        {
            return;
        }
        _running = false;
        _scope.SetSensitive(_multi);
        _rows = result.Rows.ToList();
        Fill();
        UpdateState(result.Error);
        // UpdateState shows the error or the normal summary; an early stop without an error
        // replaces that with the stopped summary.
        if (result.Stopped && result.Error == null)
        {
            _summary.SetLabel(RoomSpaces.StoppedSummary(_rows));
        }

    }

    /// <su>One row per room: whether to use it, its colour, the name the space
    /// gets, its area, its sheet and the note.</su>
    void Fill()
    {
        _loading = true;
        _list.RemoveAll();
        _cells.Clear();
        for (var row = 0; row < _rows.Count; row++)
        {
            // A copy per iteration, because the lambdas below would otherwise all see the last
            // value of the shared loop variable.
            int index = row;
            var item = _rows[row];
            var line = Box.New(Orientation.Horizontal, 8);
            line.SetMarginStart(8);
            line.SetMarginEnd(8);
            line.SetBaselinePosition(BaselinePosition.Center);

            var use = CheckButton.New();
            use.SetActive(item.Use);
            use.SetSizeRequest(36, -1);
            A11y.Label(use, RoomSpaces.UseLabel(item.Name));

            // The room's own colour.
            var glyph = Gtk.Label.New("");
            // The colour is escaped before it goes into the markup attribute.
            glyph.SetMarkup(
                $"<span foreground=\"{GLib.Markup.EscapeText(item.Colour)}\">●</span>");

            var name = Entry.New();
            name.SetText(item.Name);
            name.SetWidthChars(NameChars);
            name.SetHexpand(true);
            name.SetHasFrame(false);
            A11y.Label(name, "Space name");

            var area = Label(item.AreaText, AreaChars);
            var sheet = Label(item.Label, SheetChars);
            sheet.AddCssClass("rs-form-sublabel");
            var note = Label(RoomSpaces.Note(item), NoteChars);
            note.AddCssClass("rs-form-sublabel");
            if (item.Skip != null)
            {
                note.SetTooltipText(
                    "A space already covers more than half of this room; tick it "
                    + "to make another anyway");
            }

            // Handlers are connected after the starting values are set, so filling a row does not
            // call Edited.
            use.OnToggled += (_, _) => Edited(index, use.GetActive());
            name.OnChanged += (_, _) => Edited(index, name: name.GetText());
            foreach (var widget in new Widget[] { use, glyph })
            {
                widget.SetValign(Align.Center);
            }
            foreach (var cell in new Widget[] { name, area, sheet, note })
            {
                cell.SetValign(Align.Baseline);
            }
            foreach (var widget in new Widget[] { use, glyph, name, area, sheet, note })
            {
                line.Append(widget);
            }
            _list.Append(line);
            _cells.Add((use, glyph, name, area));
        }
        _loading = false;

    }

    /// <summary>
    /// A label of fixed width in characters that ellipsizes at the end, so long text cannot widen
    /// its column.
    /// </summary>
    static Label Label(string text, int chars)
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0);
        label.SetWidthChars(chars);
        label.SetMaxWidthChars(chars);
        label.SetEllipsize(Pango.EllipsizeMode.End);
        return label;

    }

    void Edited(int row, bool? use = null, string? name = null)
    {
        if (_loading || row < 0 || row >= _rows.Count)
        {
            return;
        }
        if (use != null)
        {
            _rows[row] = _rows[row] with { Use = use.Value };
        }
        if (name != null)
        {
            _rows[row] = RoomSpaces.Renamed(_rows[row], name);
        }
        // Passing null replaces whatever the summary showed, including an error or stopped
        // message, with the normal summary.
        UpdateState(null);

    }

    void UpdateState(string? error)
    {
        // Only rows that have cells are walked; an unused row gets a disabled name, a dot at 30%
        // opacity and a dimmed area.
        for (var row = 0; row < _rows.Count && row < _cells.Count; row++)
        {
            _cells[row].Name.SetSensitive(_rows[row].Use);
            _cells[row].Glyph.SetOpacity(_rows[row].Use ? 1 : 0.3);
            if (_rows[row].Use)
            {
                _cells[row].Area.RemoveCssClass("rs-form-sublabel");
            }
            else
            {
                _cells[row].Area.AddCssClass("rs-form-sublabel");
            }
        }
        _summary.SetLabel(
            error != null ? RoomSpaces.Failed(error) : RoomSpaces.Summary(_rows));
        _create.SetLabel(RoomSpaces.CreateButton(RoomSpaces.UseCount(_rows)));
        // Create stays disabled while a search runs, whatever the rows allow.
        _create.SetSensitive(!_running && RoomSpaces.CanCreate(_rows));

    }

    void Create()
    {
        if (RoomSpaces.CanCreate(_rows))
        {
            // A copy of the list is returned, so later changes to _rows do not reach the caller.
            Finish(_rows.ToList());
        }

    }

    void Finish(IReadOnlyList<RoomProposal>? answer)
    {
        // The answer is set before Close, so the Closed handler's TrySetResult(null) cannot
        // replace it; a dialog already closed is not closed again.
        _done.TrySetResult(answer);
        if (!_closed)
        {
            _dialog.Close();
        }

    }
}
