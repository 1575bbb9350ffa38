/*
 * Shows one log row in a dialog sheet for reading or editing, and completes a task with true only
 * when the caller's save callback accepts the edit. The constructor fills every field from the
 * row, and in read-only mode it disables the fields and hides Save. Save gathers the fields into
 * an RfiEdit and awaits the caller. A refusal keeps the sheet open with its reason and the typed
 * text. Acceptance completes the task and closes the sheet. Any other close, including Cancel, Esc
 * and closing while a save is pending, completes it with false. Reply hands the dialog to the
 * caller and refreshes the info line from the row it returns.
 */
using Adw;
using GLib;
using Gtk;
using Task = System.Threading.Tasks.Task;
using TaskCompletionSource = System.Threading.Tasks.TaskCompletionSource;

namespace Allelin;

/// <summary>Views and edits one RFI or submittal of the log. Save hands the edit to the caller, which may refuse it with a
/// reason that is shown on the sheet with what was typed kept.</summary>
sealed class RfiDetailsSheet
{
    readonly DropDown _type = DropDown.NewFromStrings(RfiText.Kinds.Select(k => k.Label).ToArray());
    readonly Entry _number = Entry.New();
    readonly TextView _question = TextView.New();
    readonly Entry _assigned = Entry.New();
    readonly Entry _due = Entry.New();
    readonly CheckButton _noDue = CheckButton.NewWithLabel("No due date");
    readonly MenuButton _pickDate = MenuButton.New();
    readonly MenuButton _pickName = MenuButton.New();
    readonly Calendar _calendar = Calendar.New();
    readonly DropDown _status;
    readonly IReadOnlyList<string> _statuses;
    readonly Entry _location = Entry.New();
    readonly Label _info = FormGrid.NoteLine("");
    readonly Label _refusal = FormGrid.NoteLine("", true);
    readonly Button _reply = Button.NewWithLabel("Reply…");
    readonly Button _save = Button.NewWithLabel("Save");
    readonly Button _cancel = Button.NewWithLabel("Cancel");
    readonly Func<RfiEdit, Task<string?>> _onSave;
    readonly Func<Widget, Task<RfiLogRow?>> _onReply;
    readonly bool _readOnly;
    readonly TaskCompletionSource<bool> _done = new();
    readonly Adw.Dialog _dialog = Adw.Dialog.New();
    RfiLogRow _row;
    bool _closed, _saving;

    RfiDetailsSheet(RfiLogRow row, IReadOnlyList<string> names, bool readOnly,
        Func<RfiEdit, Task<string?>> save, Func<Widget, Task<RfiLogRow?>> reply)
    {
        _row = row;
        _readOnly = readOnly; _onSave = save; _onReply = reply;
        var statuses = RfiText.Statuses.ToList();
        // A status outside the standard list, such as one from older data, is added to the end so
        // the dropdown can show it. Without this, IndexOf would return -1 and the row's real
        // status would be lost on save.
        if (!statuses.Contains(row.Status)) statuses.Add(row.Status);
        _statuses = statuses;
        _status = DropDown.NewFromStrings(statuses.ToArray());
        _status.SetSelected((uint)Math.Max(0, statuses.IndexOf(row.Status)));
        // Index 1 of the type dropdown stands for a submittal and 0 for an RFI; Edit maps them
        // back the same way.
        _type.SetSelected(row.Kind == "submittal" ? 1u : 0u);
        _number.SetText(row.Number);
        _question.GetBuffer().SetText(row.Question, -1);
        _question.SetWrapMode(WrapMode.WordChar);
        // Without this, Tab would insert a tab character into the question instead of moving focus
        // to the next field.
        _question.SetAcceptsTab(false);
        _assigned.SetText(row.AssignedTo);
        _location.SetText(row.Location);
        _location.SetPlaceholderText("Room, grid line or area");
        _due.SetPlaceholderText("YYYY-MM-DD");
        var due = RfiRules.DueDate(row.Due);
        // A due date that RfiRules cannot read leaves the entry empty and ticks No due date. The
        // invariant culture keeps the text in the YYYY-MM-DD form that the placeholder shows.
        _due.SetText(due is { } d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "");
        _noDue.SetActive(due is null);
        var style = FormStyle.Sheet;
        // The fields ask for their own width.
        FormGrid.FixWidth(_number, style.Short);
        FormGrid.FixWidth(_location, style.Wide);
        // The entry's width is reduced by the gap and one field height, leaving room for the
        // picker button that shares its line.
        FormGrid.FixWidth(_assigned, style.Wide - style.SubGap - style.FieldHeight);
        FormGrid.FixWidth(_due, style.Short - style.SubGap - style.FieldHeight);
        // Pressing Enter in these single-line entries activates the default widget, which is Save
        // when the sheet is editable.
        foreach (var field in new[] { _number, _assigned, _due, _location })
            field.SetActivatesDefault(true);
        _pickDate.AddCssClass("rs-pick"); _pickName.AddCssClass("rs-pick");
        _pickDate.SetIconName("x-office-calendar-symbolic");
        _pickDate.SetTooltipText("Due date");
        A11y.Label(_pickDate, "Due date");
        var calendarPop = Popover.New();
        calendarPop.SetChild(_calendar);
        _pickDate.SetPopover(calendarPop);
        // NewLocal can return null for a date it rejects; the calendar then keeps its own default
        // day.
        if (due is { } chosen && GLib.DateTime.NewLocal(chosen.Year, chosen.Month, chosen.Day, 0, 0, 0) is { } start)
            _calendar.SelectDay(start);
        _calendar.OnDaySelected += (_, _) =>
        {
            var day = _calendar.GetDate()!;
            _due.SetText(new DateOnly(day.GetYear(), day.GetMonth(), day.GetDayOfMonth())
                .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            // Picking a day means there is a due date, so No due date is unticked, and its toggle
            // handler makes the entry editable again.
            _noDue.SetActive(false);
            calendarPop.Popdown();
        };
        _noDue.OnToggled += (_, _) => SyncDue();
        _pickName.SetIconName("pan-down-symbolic");
        _pickName.SetTooltipText("Names already used");
        A11y.Label(_pickName, "Names already used");
        var namesBox = Box.New(Orientation.Vertical, 2);
        var namesPop = Popover.New();
        // The names already on the log, so a name is typed once and then chosen.
        foreach (var name in names)
        {
            var item = Button.NewWithLabel(name);
            item.AddCssClass("flat");
            // Each button captures its own name, so a click puts that name into the assigned-to
            // entry and closes the list.
            item.OnClicked += (_, _) => { _assigned.SetText(name); namesPop.Popdown(); };
            namesBox.Append(item);
        }
        namesPop.SetChild(namesBox);
        _pickName.SetPopover(namesPop);
        // The picker stays disabled when the log has no names yet, or when the sheet is read-only.
        _pickName.SetSensitive(names.Count > 0 && !readOnly);
        A11y.Label(_type, "RFI type"); A11y.Label(_number, "RFI number");
        A11y.Label(_question, "Question"); A11y.Label(_assigned, "Assigned to");
        A11y.Label(_due, "Due date"); A11y.Label(_noDue, "No due date"); A11y.Label(_status, "RFI status");
        A11y.Label(_location, "Location"); A11y.Label(_reply, "Reply to this RFI");

        var questionScroll = ScrolledWindow.New();
        questionScroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        questionScroll.SetSizeRequest(style.Wide, 72);
        questionScroll.SetChild(_question);
        questionScroll.AddCssClass("frame");

        var fg = new FormGrid(style);
        fg.Row("Type:", _type, FormWidth.Short);
        fg.Row("Number:", _number);
        fg.Row("Question:", questionScroll, FormWidth.Natural, _question, true);
        fg.Row("Assigned to:", FormGrid.Line(style.SubGap, _assigned, _pickName), FormWidth.Natural, _assigned);
        fg.Row("Due:", FormGrid.Line(style.PairGap, FormGrid.Line(style.SubGap, _due, _pickDate), _noDue), FormWidth.Natural, _due);
        fg.Row("Status:", _status, FormWidth.Short);
        fg.Row("Location:", _location);
        A11y.Role(_refusal, AccessibleRole.Alert);
        ShowInfo();
        _save.AddCssClass("suggested-action");
        _save.OnClicked += (_, _) => _ = SaveAsync();
        _cancel.OnClicked += (_, _) => _dialog.Close();
        // The reply callback runs while the sheet stays open. A row it returns after the sheet has
        // closed is ignored.
        _reply.OnClicked += async (_, _) =>
        {
            var updated = await _onReply(_dialog);
            if (updated is not null && !_closed) { _row = updated; ShowInfo(); } // the row with the new reply
        };
        if (readOnly)
        {
            // _pickName is left out of this list because it was already disabled for read-only use
            // above.
            foreach (Widget field in new Widget[] { _type, _number, _question, _assigned, _due, _pickDate, _noDue, _status, _location, _reply })
                field.SetSensitive(false);
            _save.SetVisible(false);
            _cancel.SetLabel("Close");
        }
        // This runs last, so the due entry and the date picker start out matching both the
        // checkbox and read-only mode.
        SyncDue();

        var title = RfiText.DetailsTitle(row.Kind, row.Number);
        var content = FormGrid.SheetContent(FormGrid.Title(title), fg.Grid, _info, _refusal,
            FormGrid.ButtonRow(style, new Widget[] { _reply }, _cancel, _save));
        _dialog.SetTitle(title);
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(520);
        _dialog.SetFollowsContentSize(true);
        if (!readOnly) _dialog.SetDefaultWidget(_save);
        // TrySetResult leaves a true result from a successful save in place; every other way of
        // closing answers false.
        _dialog.OnClosed += (_, _) => { _closed = true; _done.TrySetResult(false); };
    }

    void SyncDue()
    {
        // Read-only mode keeps both controls disabled, whatever the checkbox says.
        var set = !_readOnly && !_noDue.GetActive();
        _due.SetSensitive(set);
        _pickDate.SetSensitive(set);
    }

    void ShowInfo()
    {
        // The info text is escaped before the overdue span is added, so its characters cannot be
        // read as Pango markup.
        var line = GLib.Markup.EscapeText(RfiText.InfoLine(_row.Sheet, _row.Replies));
        if (RfiRules.IsOverdue(_row.Status, _row.Due, RfiRules.Today))
            line += (line.Length > 0 ? " · " : "")
                  + $"<span foreground=\"{RfiRules.ErrorHex(Chrome.IsDark)}\">"
                  + GLib.Markup.EscapeText("Overdue") + "</span>";
        _info.SetMarkup(line);
        // With no sheet, no replies and no overdue mark, the line is empty and hidden.
        _info.SetVisible(line.Length > 0);
    }

    /// <summary>
    /// A status position outside the list, which GTK reports when nothing is selected, falls back
    /// to "Open".
    /// </summary>
    RfiEdit Edit => new(
        _type.GetSelected() == 1 ? "submittal" : "rfi",
        _number.GetText(),
        _question.GetBuffer().Text ?? "",
        _assigned.GetText(),
        _noDue.GetActive() ? "" : _due.GetText(),               // with no due date, a typed date is dropped
        _status.GetSelected() is var i && i < (uint)_statuses.Count ? _statuses[(int)i] : "Open",
        _location.GetText());

    async Task SaveAsync()
    {
        // This guard stops a second save from starting while one is pending, for example Enter
        // pressed again during the await, or a save after the sheet has closed.
        if (_readOnly || _saving || _closed) return;
        _saving = true;
        _save.SetSensitive(false);
        try
        {
            var refusal = await _onSave(Edit);
            // The user may close the sheet while the callback runs. Its answer is then dropped,
            // and no widget is updated.
            if (_closed) return;
            if (refusal is null) { _done.TrySetResult(true); _dialog.Close(); }
            else { _refusal.SetLabel(refusal); _refusal.SetVisible(true); }
        }
        finally
        {
            _saving = false;
            // Save is enabled again after a refusal, so the user can correct the fields and try
            // once more.
            if (!_closed) _save.SetSensitive(true);
        }
    }

    /// <param name="save">Returns null on success or the refusal, which is shown with what was typed kept.</param>
    /// <param name="names">The names already on the log, for the assigned-to list.</param>
    /// <param name="reply">Adds a reply and returns the row with it, or null if the user backed out.</param>
    public static Task<bool> AskAsync(Gtk.Window parent, RfiLogRow row, IReadOnlyList<string> names, bool readOnly,
        Func<RfiEdit, Task<string?>> save, Func<Widget, Task<RfiLogRow?>> reply)
    {
        var sheet = new RfiDetailsSheet(row, names, readOnly, save, reply);
        A11y.Present(sheet._dialog, parent);
        // A read-only sheet focuses Close, and an editable one focuses the question.
        if (readOnly) sheet._cancel.GrabFocus();
        else sheet._question.GrabFocus();
        return sheet._done.Task;
    }
}
