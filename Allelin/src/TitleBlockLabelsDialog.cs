/*
 * Shows the sheet numbers and titles read from the title blocks in an editable list, with a live
 * preview of the labels each sheet would get, and hands the user's choices back as a
 * TitleBlockChoice, or null on cancel or close. AskAsync builds the dialog, lays it out in Build,
 * fills one row per sheet in Fill and starts a preview. It then returns a task that Finish or the
 * close handler completes. Edits and reads share _rows and _edited, and each change reruns the
 * preview through the caller's callback. A generation counter lets only the newest preview reach
 * the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Allelin;

internal sealed class TitleBlockLabelsDialog {
    /// <summary>
    /// Widths in characters, used by both the captions and the row cells so the columns line up.
    /// </summary>
    private const int SheetChars = 12;
    private const int NumberChars = 10;
    private const int LabelChars = 22;
    private const int FlagChars = 16;

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.ListBox _list = Gtk.ListBox.New();
    /// <summary>
    /// One tuple per entry of _rows, in the same order, so _cells[i] shows _rows[i] after Fill.
    /// </summary>
    private readonly List<(Gtk.Entry Number, Gtk.Entry Title, Gtk.Label Label, Gtk.Label Flag)> _cells = [];
    private readonly Gtk.Label _summary = Gtk.Label.New("");
    private readonly Gtk.CheckButton _all = Gtk.CheckButton.NewWithLabel("All sheets");
    private readonly Gtk.CheckButton _some = Gtk.CheckButton.NewWithLabel("Sheets:");
    private readonly Gtk.Entry _range = Gtk.Entry.New();
    private readonly Gtk.Button _readButton = Gtk.Button.NewWithLabel("Read");
    private readonly Gtk.DropDown _format = Gtk.DropDown.NewFromStrings(
        TitleBlockLabels.Formats.Select(TitleBlockLabels.FormatName).ToArray());
    private readonly Gtk.CheckButton _labelsBox = Gtk.CheckButton.NewWithLabel(
        "Name the sheets (the Sheets list, the strip and page labels in the PDF)");
    private readonly Gtk.CheckButton _bookmarksBox = Gtk.CheckButton.NewWithLabel(
        "Make a bookmark for each sheet, named “Number - Title”");
    private readonly Gtk.CheckButton _replaceBox = Gtk.CheckButton.NewWithLabel(
        "Rename each sheet’s existing bookmark instead of adding new ones");
    private readonly Gtk.Button _apply = Gtk.Button.NewWithLabel("Apply");
    private readonly Gtk.Button _cancel = Gtk.Button.NewWithLabel("Cancel");
    private readonly Gtk.Button _pickAgain = Gtk.Button.NewWithLabel("Change Boxes…");
    /// <summary>
    /// The first TrySetResult wins, so the close event that follows Apply or Cancel cannot
    /// overwrite the answer with null.
    /// </summary>
    private readonly TaskCompletionSource<TitleBlockChoice?> _done = new();

    private TitleBlockLabelsDialog(
        TitleBlockRead read, string range,
        Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> preview,
        Func<string, Task<(TitleBlockRead? Read, string Error)>> reread) {
        // The fields are set before Build and Fill run, because Build reads _read.Bookmarks and
        // Fill reads _rows.
        _read = read;
        _rows = read.Rows.ToList();
        _preview = preview;
        _reread = reread;

        Build(range);
        Fill();

        // Closing by any route resolves the task with null unless Finish has already set an
        // answer.
        _dialog.OnClosed += (_, _) => {
            _closed = true;
            _done.TrySetResult(null);
        };
    }

    private TitleBlockRead _read;
    private List<TitleBlockRow> _rows;
    private LabelPreview _labels = LabelPreview.Empty;
    /// <summary>
    /// Edits are keyed by the row's Index rather than its list position, so KeepEdits can put them
    /// back after a reread lists different sheets.
    /// </summary>
    private readonly Dictionary<int, TitleBlockRow> _edited = [];
    /// <summary>
    /// Set while Fill rebuilds the rows, so Edited ignores entry changes during the rebuild.
    /// </summary>
    private bool _loading;
    private bool _closed;
    /// <summary>
    /// Each refresh takes the next number, and only the refresh still holding the latest number may
    /// write its result.
    /// </summary>
    private int _previewGen;
    private readonly Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> _preview;
    private readonly Func<string, Task<(TitleBlockRead? Read, string Error)>> _reread;

    public static Task<TitleBlockChoice?> AskAsync(
        Gtk.Widget parent, TitleBlockRead read, string range,
        Func<IReadOnlyList<TitleBlockRow>, LabelFormat, Task<LabelPreview>> preview,
        Func<string, Task<(TitleBlockRead? Read, string Error)>> reread) {
        var d = new TitleBlockLabelsDialog(read, range, preview, reread);
        A11y.Present(d._dialog, parent);
        d._apply.GrabFocus();
        // The preview is not awaited, so the label column fills in once the callback returns.
        _ = d.RefreshPreviewAsync();
        return d._done.Task;
    }

    /// <summary>The format the dropdown has on.</summary>
    private LabelFormat Format {
        get {
            // GetSelected gives an unsigned position, and GTK's "no selection" value becomes
            // negative as an int. That case, or any position past the list, falls back to the
            // default format.
            var i = (int)_format.GetSelected();
            return i < 0 || i >= TitleBlockLabels.Formats.Count
                ? TitleBlockLabels.DefaultFormat
                : TitleBlockLabels.Formats[i];
        }
    }

    private void Build(string range) {
        var style = FormStyle.Sheet;
        var head = FormGrid.Head("Sheet Labels from Title Block", "", 60);
        _summary.SetXalign(0);
        _summary.SetWrap(true);
        _summary.SetMaxWidthChars(90);
        _summary.AddCssClass("rs-form-lead");
        head.Append(_summary);

        _some.SetGroup(_all);
        _range.SetText(range);
        _range.SetPlaceholderText("1-3, 7 or A-101");
        _range.SetWidthChars(16);
        A11y.Label(_range, "Sheets:");
        // A range passed in picks "Sheets:", and a blank or whitespace-only one picks "All
        // sheets".
        if (range.Trim().Length > 0) {
            _some.SetActive(true);
        } else {
            _all.SetActive(true);
        }
        // Typing a range selects "Sheets:", but clearing the field does not switch back to "All
        // sheets".
        _range.OnChanged += (_, _) => {
            if (_range.GetText().Length > 0) {
                _some.SetActive(true);
            }
        };
        _range.OnActivate += (_, _) => _ = ReadAgainAsync();
        _all.OnToggled += (_, _) => {
            // Switching to "All sheets" rereads only when the current read has fewer rows than
            // _read.Count, for example 5 rows out of 40.
            if (_all.GetActive() && _read.Rows.Count < _read.Count) {
                _ = ReadAgainAsync();
            }
        };
        _readButton.OnClicked += (_, _) => _ = ReadAgainAsync();
        _format.SetSelected((uint)TitleBlockLabels.Formats.ToList().IndexOf(TitleBlockLabels.DefaultFormat));
        // OnNotify fires for every property change, so only a change of "selected" reruns the
        // preview.
        _format.OnNotify += (sender, e) => {
            if (e.Pspec.GetName() == "selected") {
                _ = RefreshPreviewAsync();
            }
        };
        A11y.Label(_format, "Label:".TrimEnd(':'));

        FormGrid.FixWidth(_range, 150);
        _format.SetSizeRequest(150, -1);
        var formatLine = FormGrid.Line(style.SubGap, FormGrid.SubLabel("Label:"), _format);
        formatLine.SetMarginStart(24);
        var select = FormGrid.Line(0,
            FormGrid.Line(style.PairGap, _all, FormGrid.Line(style.SubGap, _some, _range), _readButton),
            formatLine);

        FormTable.Style(_list, FormStyle.Sheet);
        _list.SetSelectionMode(Gtk.SelectionMode.None);
        A11y.Label(_list, "Sheets and the labels they get");
        var scroll = Gtk.ScrolledWindow.New();
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetMinContentHeight(280);
        scroll.SetVexpand(true);
        scroll.SetChild(_list);
        scroll.AddCssClass("card");

        // The captions over what the cells say, at their widths.
        var captions = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        captions.SetMarginStart(8);
        captions.SetMarginEnd(8);
        // Each caption gets the same width as its column. Title is the only one that expands, and
        // the last caption is blank over the flag column.
        foreach (var (name, chars, fill) in new[] {
            ("Sheet", SheetChars, false), ("Number", NumberChars, false), ("Title", LabelChars, true),
            ("Label", LabelChars, false), ("", FlagChars, false),
        }) {
            var caption = Gtk.Label.New(name);
            caption.AddCssClass("rs-form-note");
            caption.SetXalign(0);
            caption.SetWidthChars(chars);
            caption.SetHexpand(fill);
            captions.Append(caption);
        }

        _labelsBox.SetActive(true);
        _bookmarksBox.SetActive(true);
        _replaceBox.SetTooltipText(
            "A bookmark that goes to the whole sheet takes the new name in place; bookmarks to a place on a sheet keep theirs");
        _replaceBox.SetMarginStart(20);
        // Renaming existing bookmarks only applies when the read found some, so the box stays
        // greyed out otherwise.
        _replaceBox.SetSensitive(_read.Bookmarks > 0);
        _bookmarksBox.OnToggled += (_, _) => {
            _replaceBox.SetSensitive(_bookmarksBox.GetActive() && _read.Bookmarks > 0);
            UpdateApply();
        };
        _labelsBox.OnToggled += (_, _) => UpdateApply();

        _apply.AddCssClass("suggested-action");
        // All three buttons end through Finish, which completes the task before closing.
        _apply.OnClicked += (_, _) => Finish(Choice());
        _cancel.OnClicked += (_, _) => Finish(null);
        _pickAgain.OnClicked += (_, _) => Finish(Choice(pickAgain: true));

        var foot = FormGrid.ButtonRow(style, [_pickAgain], [_cancel, _apply]);

        var body = Gtk.Box.New(Gtk.Orientation.Vertical, style.CaptionSpacing - 2);
        body.Append(captions);
        body.Append(scroll);
        body.SetVexpand(true);

        var kinds = Gtk.Box.New(Gtk.Orientation.Vertical, style.RowSpacing);
        foreach (var row in new Gtk.Widget[] { _labelsBox, _bookmarksBox, _replaceBox }) {
            kinds.Append(row);
        }

        var content = FormGrid.SheetContent(head, select, body, kinds, foot);
        _dialog.SetTitle("Sheet Labels from Title Block");
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(860);
        _dialog.SetContentHeight(620);
        _dialog.SetDefaultWidget(_apply);
    }

    /// <summary>What is chosen now; <paramref name="pickAgain"/> asks for the boxes again
    /// afterwards instead of being the answer.</summary>
    private TitleBlockChoice Choice(bool pickAgain = false) => new(
        _rows.ToList(),
        Format,
        _labelsBox.GetActive(),
        _bookmarksBox.GetActive(),
        _replaceBox.GetSensitive() && _replaceBox.GetActive(),
        _some.GetActive() ? _range.GetText() : "",
        PickAgain: pickAgain);

    /// <summary>
    /// Rebuilds every row from _rows. The label column starts empty until RefreshPreviewAsync fills
    /// it.
    /// </summary>
    private void Fill() {
        _loading = true;
        // The loop rereads the first child each pass because removing a child changes what comes
        // first.
        for (var child = _list.GetFirstChild(); child is not null; child = _list.GetFirstChild()) {
            _list.Remove(child);
        }
        _cells.Clear();
        for (var i = 0; i < _rows.Count; i++) {
            // The loop index is copied so each row's handlers capture their own position rather
            // than the final value of i.
            var row = i;
            var text = _rows[i];
            var box = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
            box.SetMarginStart(8);
            box.SetMarginEnd(8);
            var sheet = Gtk.Label.New(TitleBlockLabels.SheetCell(text));
            sheet.SetXalign(0);
            sheet.SetWidthChars(SheetChars);
            sheet.SetMaxWidthChars(SheetChars);
            sheet.SetEllipsize(Pango.EllipsizeMode.End);
            sheet.SetTooltipText(TitleBlockLabels.SheetCell(text));
            sheet.AddCssClass("rs-dim");
            var number = Cell(text.Number, NumberChars, false, "Sheet number");
            number.AddCssClass("heading");
            var title = Cell(text.Title, LabelChars, true, "Sheet title");
            var label = Gtk.Label.New("");
            label.SetXalign(0);
            label.SetWidthChars(LabelChars);
            label.SetMaxWidthChars(LabelChars);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            // Before any preview exists the flag is worked out with no preview row.
            var flag = Gtk.Label.New(TitleBlockLabels.FlagCell(text, null));
            flag.SetXalign(0);
            flag.SetWidthChars(FlagChars);
            flag.SetMaxWidthChars(FlagChars);
            flag.SetEllipsize(Pango.EllipsizeMode.End);
            flag.AddCssClass("error");
            number.OnChanged += (_, _) => Edited(row, number: number.GetText());
            title.OnChanged += (_, _) => Edited(row, title: title.GetText());
            foreach (var piece in new Gtk.Widget[] { sheet, number, title, label, flag }) {
                box.Append(piece);
            }
            _list.Append(box);
            _cells.Add((number, title, label, flag));
        }
        _loading = false;
        // Until the next refresh, the summary uses the labels from the previous preview.
        _summary.SetLabel(TitleBlockLabels.Summary(_read, _labels));
    }

    private static Gtk.Entry Cell(string text, int chars, bool expand, string name) {
        var entry = Gtk.Entry.New();
        entry.SetText(text);
        entry.SetWidthChars(chars);
        entry.SetHexpand(expand);
        entry.SetHasFrame(false);
        A11y.Label(entry, name);
        return entry;
    }

    private void Edited(int row, string? number = null, string? title = null) {
        // Positions outside _rows are ignored, which covers handlers from rows built before a
        // rebuild.
        if (_loading || row < 0 || row >= _rows.Count) {
            return;
        }
        var edited = _rows[row];
        if (number is not null) {
            edited = TitleBlockLabels.WithNumber(edited, number);
        }
        if (title is not null) {
            edited = TitleBlockLabels.WithTitle(edited, title);
        }
        _rows[row] = edited;
        // A later edit of the same sheet replaces the earlier one.
        _edited[edited.Index] = edited;
        _ = RefreshPreviewAsync();
    }

    private async Task RefreshPreviewAsync() {
        var gen = ++_previewGen;
        // A copy is passed so that edits made while awaiting don't change the list being
        // previewed.
        var labels = await _preview(_rows.ToList(), Format);
        // The result is dropped if the dialog has closed or a newer refresh started while this one
        // awaited.
        if (_closed || gen != _previewGen) {
            return;
        }
        _labels = labels;
        for (var i = 0; i < _rows.Count && i < _cells.Count; i++) {
            // Rows are matched by Index, not position. A sheet missing from the preview gets an
            // empty label, and its flag is worked out with no preview row.
            var row = labels.Rows.FirstOrDefault(x => x.Index == _rows[i].Index);
            _cells[i].Label.SetLabel(row?.Label ?? "");
            // The tooltip shows the full label that may be ellipsized in the cell, and is removed
            // when the label is empty.
            _cells[i].Label.SetTooltipText(row?.Label is { Length: > 0 } label ? label : null);
            _cells[i].Flag.SetLabel(TitleBlockLabels.FlagCell(_rows[i], row));
        }
        _summary.SetLabel(TitleBlockLabels.Summary(_read, labels));
        UpdateApply();
    }

    /// <summary>
    /// Apply stays enabled only while CanApply accepts the current preview together with the two
    /// output choices.
    /// </summary>
    private void UpdateApply() => _apply.SetSensitive(TitleBlockLabels.CanApply(
        _labels, _labelsBox.GetActive(), _bookmarksBox.GetActive()));

    private async Task ReadAgainAsync() {
        // The Read button is disabled while reading so rereads don't overlap.
        _readButton.SetSensitive(false);
        try {
            // "All sheets" rereads with an empty range, the same value Choice returns.
            var (read, error) = await _reread(_some.GetActive() ? _range.GetText() : "");
            if (_closed) {
                return;
            }
            // On failure the message is shown and the current rows and edits stay as they are.
            if (read is null) {
                await Dialogs.InfoAsync(_dialog, "Couldn't read the sheets", error ?? "");
                return;
            }
            _read = read;
            // Earlier edits are put back onto the freshly read rows before the list is rebuilt.
            _rows = TitleBlockLabels.KeepEdits(read.Rows, _edited).ToList();
            _replaceBox.SetSensitive(_bookmarksBox.GetActive() && read.Bookmarks > 0);
            Fill();
            // Awaited so the Read button comes back only after the new labels are shown.
            await RefreshPreviewAsync();
        } finally {
            // Once closed, the dialog's widgets are left alone.
            if (!_closed) {
                _readButton.SetSensitive(true);
            }
        }
    }

    private void Finish(TitleBlockChoice? answer) {
        // The answer is set before closing, so the OnClosed handler's null has no effect.
        _done.TrySetResult(answer);
        if (!_closed) {
            _dialog.Close();
        }
    }
}
