using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using GLib;
using Adw;
using Gdk;
using Gio;
using Gtk;
using WebKit;
using Action = System.Action;
using Application = Adw.Application;
using File = System.IO.File;
using FileInfo = System.IO.FileInfo;
using Label = Gtk.Label;
using ListItem = Gtk.ListItem;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;
using TimeSpan = System.TimeSpan;
using TextDirection = Gtk.TextDirection;

namespace Allelin;

/// <summary>One document window: form data, the form field inspector, help and the markups' history.</summary>
internal sealed partial class MainWindow
{
    // Form editing, the history rows, and the changes-since state.
    private bool _formEditing;
    private FormGroup _formGroup, _historyGroup;
    private UiTimer _historyTimer;
    private string? _historyId, _historyNote;
    private bool _historyLoading;
    private int _historyGeneration;
    private DateTimeOffset? _changedSince, _haloSince;
    private string? _changesPath;
    private int _changeTotal;
    private SimpleAction _modifiedByAction;

    private async Task ImportFormDataAsync()
    {

        if (!CanFillForm(FormItem.Import)) return;

        // The chooser opens in the current file's folder, or the default folder when the document
        // has no path yet.
        var file = await Dialogs.OpenFileAsync(Window, "Import Form Data",
            _path is null ? null : Path.GetDirectoryName(_path),
            Dialogs.Filter("Form data (JSON, FDF)", FormFiles.OpenPatterns.ToArray()),
            Dialogs.Filter("All files", "*"));
        // The window can close while the file chooser is open, so every await in this method is
        // followed by a _closed check before the window is touched again.
        if (file is null || _closed) return;

        string text;
        try
        {
            // A real form-data file is a few kilobytes; a multi-megabyte one is almost certainly
            // the wrong thing, and the check happens before the file is loaded into memory.
            if (new FileInfo(file).Length > 16777216L)
                throw new IOException("This isn't a form data file: it is too large.");
            text = FormFiles.Decode(await File.ReadAllBytesAsync(file));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            await Dialogs.InfoAsync(Window, "The form data couldn't be imported", e.Message);
            return;
        }

        if (_closed) return;

        // The file's text travels in the argument object, not inside the script string, so quotes
        // or script syntax in the file can't change the script that runs.
        var r = await PageAsync("return window.allelin.importFormData(text);",
            FormScripts.ImportArgs(text));

        if (_closed) return;
        // A page-side failure and a successful import that matched no field get different dialogs;
        // a successful import with at least one filled field shows none.
        if (!r.Ok)
        {
            await Dialogs.InfoAsync(Window, "The form data couldn't be imported", r.Error);
        }
        else if (FormText.ImportedCount(r.Value) == 0)
        {
            await Dialogs.InfoAsync(Window, "Nothing to fill in",
                FormText.NothingBody(Path.GetFileName(file)));
        }
    }

    /// <summary>The page reported on its forms: the title, status bar, actions and inspector follow.</summary>
    private void OnFormMessage(FormMessage m)
    {
        var (modeChanged, dirty) = _form.Apply(m);
        if (modeChanged)
        {
            _formEditing = false;
            ApplyFormHighlight();
        }

        // This can only raise the dirty flag. A form message never clears the title's dot; only a
        // change from false to true retitles the window.
        if (dirty && !_dirty)
        {
            // A form change counts as an edit for the title's dot.
            _dirty = true;
            UpdateTitle();
        }

        UpdateStatusBar();
        SyncActionStates();
        UpdateInspector();
    }

    /// <summary>One field's message: the inspector and the actions follow it.</summary>
    private void OnFormFieldMessage(FormFieldMessage m)
    {
        _form.Apply(m);
        UpdateInspector();
        SyncActionStates();
    }

    /// <summary>The tool keys give up while a page text field is being typed into, and come back at once.</summary>
    private void OnPageEditing(JsonElement m)
    {
        var editing = PageMessage.Editing(m);
        _pageEditingText = editing.SuspendsToolKeys;
        // Only a form field's own box counts as form editing.
        var formEditing = _pageEditingText && FormMenu.IsFieldEditing(editing.Id);
        // _pageEditingText is already updated above; only the form-editing flag decides whether
        // the actions need syncing.
        if (formEditing == _formEditing) return;
        _formEditing = formEditing;
        SyncActionStates();
    }

    private void ResetForm() { _form.Reset(); _formEditing = false; UpdateStatusBar(); }

    /// <summary>Shows the tracker's sentence in the status bar.</summary>
    private void UpdateFormStatus()
    {

        // Before a document is loaded the text is empty, which hides the status slot.
        var text = _loaded ? _form.StatusText : "";
        _statusForm.SetLabel(text);
        BandOwnerShows(text.Length > 0, _statusForm);
        QueueFitBand();
    }

    /// <summary>The form field's properties group, built once and hidden until a field is shown.</summary>
    private FormGroup BuildFormGroup()
    {

        foreach (var row in new[] { _formType, _formValue, _formOptions, _formFlags, _formSheet })
            row.SetSubtitleLines(0);

        _formGroup = Group("Form field", _formType, _formValue, _formOptions, _formFlags, _formSheet);
        _formGroup.SetVisible(false);
        return _formGroup;
    }

    /// <summary>The selected field's facts, in place of a markup's groups.</summary>
    private void ShowFormField()
    {

        // Nothing selected, several selected, or no focused field: no field's rows.
        if (!_form.ShowsFieldProperties(_selection.Length) || _form.Focused is not { } f)
        {
            _formGroup.SetVisible(false);
            return;
        }

        // The markup groups are hidden so the field's group stands in their place, not beside
        // them.
        foreach (var own in new Widget[] { _measureGroup, _markupGroup, _columnsGroup, _stampGroup,
                 _legendGroup, _styleGroup })
        {
            own.SetVisible(false);
        }

        _inspTitle.SetLabel(f.Name);
        _inspHint.SetLabel(f.Note(Edition.IsPro));

        var shown = f.Rows(i => _model.LabelFor(i));
        // ToDictionary throws on a repeated label, and the lookups below throw if Type, Value or
        // Sheet is missing, so Rows must yield each of those exactly once.
        var rows = shown.ToDictionary(r => r.Label, r => r.Text);
        // Subtitles are escaped so a field name or value with "&" or "<" shows as written and
        // isn't read as markup.
        _formType.SetSubtitle(GLib.Markup.EscapeText(rows["Type"]));
        _formValue.SetSubtitle(GLib.Markup.EscapeText(rows["Value"]));

        // Options and flags show only for the kinds that have them.
        _formOptions.SetSubtitle(GLib.Markup.EscapeText(rows.GetValueOrDefault("Options", "")));
        _formOptions.SetVisible(rows.ContainsKey("Options"));
        _formFlags.SetSubtitle(GLib.Markup.EscapeText(rows.GetValueOrDefault("Flags", "")));
        _formFlags.SetVisible(rows.ContainsKey("Flags"));
        _formSheet.SetSubtitle(GLib.Markup.EscapeText(rows["Sheet"]));
        _formGroup.SetVisible(true);
    }

    /// <summary>Help and the other help-menu locations.</summary>
    private void BuildHelpActions()
    {
        Action("help", ShowHelp, "F1");
        Action("take-tour", TakeTour);
        Action("online-docs", () => Xdg.Open("https://www.docs-site.example/guide"));
        Action("whats-new", () => Xdg.Open(HelpText.WhatsNewTarget(AppContext.BaseDirectory, null)));
        BuildBugReportActions();
    }

    internal static void ShowHelp() => Xdg.Open(HelpText.GuideTarget(AppContext.BaseDirectory, null));

    /// <summary>The list's changed-since time, only while the file it was chosen for is still the open one.</summary>
    private DateTimeOffset? ChangedSince =>
        string.Equals(_changesPath, _path, StringComparison.Ordinal) ? _changedSince : null;

    /// <summary>The time the pages' changes are shaded from, only while the same file is open.</summary>
    private DateTimeOffset? HaloSince =>
        string.Equals(_changesPath, _path, StringComparison.Ordinal) ? _haloSince : null;

    /// <summary>The document's History commands.</summary>
    private void BuildHistoryActions()
    {
        DocAction("show-changes", () => AskChangesSinceAsync(forList: false));
        DocAction("clear-changes", () => ClearChangesAsync());
    }

    private void SyncHistoryActions(Action<string, bool> enable)
    {
        // History commands need a saved file, not just a loaded document.
        var open = _loaded && _path is not null;
        var pro = Edition.IsPro;
        enable("show-changes", ChangesSince.ShowEnabled(pro, open));
        enable("clear-changes", ChangesSince.ClearEnabled(pro, open, HaloSince is not null));
    }

    /// <summary>Asks for a time and either filters the list or shades the pages' changes since then.</summary>
    /// <remarks>
    /// The time of the last revision is read from the file (<c>allelin.history.lastRevisionTime()</c>)
    /// rather than remembered, so a later review of the same open file is still answered honestly.
    /// </remarks>
    private async Task AskChangesSinceAsync(bool forList)
    {
        if (!_loaded || _path is null) return;
        // Filtering the list works in any edition; only shading the pages requires Pro.
        if (!forList && !RequirePro()) return;

        var lastRevision = ChangesSince.ParseTime(await PageAsync(
            "return window.allelin.history ? window.allelin.history.lastRevisionTime() : null;", new JsonObject()));
        if (_closed) return;

        var title = forList ? "List Markups Changed Since" : "Show Changes Since";
        // The dialog starts from the list's current time, or else the halo's, whichever is set for
        // this file.
        var since = await AskChangesSinceAsync(title, ChangedSince ?? HaloSince, lastRevision);
        if (since is null || _closed) return;

        if (forList) SetChangedFilter(since);
        else await ShowChangesAsync(since);
    }

    /// <summary>Shades the changes since a time on the pages and narrows the list to them; null clears both.</summary>
    private async Task ShowChangesAsync(DateTimeOffset? since)
    {
        // Both times and their file are set before the page call is awaited, so a list refresh
        // during the wait already sees the new values. A null time clears the list filter as well
        // as the halo.
        _changesPath = _path;
        _haloSince = since;
        _changedSince = since;
        var shown = await PageAsync("return window.allelin.history.showChanges(since);",
            ChangesSince.ShowArgs(since));
        if (since is not null)
            Console.Error.WriteLine($"[history] showing {ChangesSince.Count(shown)} changes since {ChangesSince.Iso(since.Value)}");

        if (_closed) return;

        RefreshMarkupsList();
        SyncActionStates();
    }

    /// <summary>Dismisses the halo and returns the window to its ordinary, all revisions state.</summary>
    private Task ClearChangesAsync() => ShowChangesAsync(null);

    private void SetChangedFilter(DateTimeOffset? since)
    {
        // Only the list filter changes; any halo shading on the pages is left as it is.
        _changesPath = _path;
        _changedSince = since;
        RefreshMarkupsList();
    }

    /// <summary>The markups list's History commands: the modified-by column and a changed-since filter.</summary>
    private void AddHistoryListActions(SimpleActionGroup actions)
    {

        // A persisted preference.
        _modifiedByAction = SimpleAction.NewStateful("modified-by", null, Variant.NewBoolean(AppSettings.ListShowModifiedBy));
        _modifiedByAction.OnActivate += (_, _) => ToggleModifiedBy();
        actions.AddAction(_modifiedByAction);

        var since = SimpleAction.New("changed-since", null);
        since.OnActivate += (_, _) => AskChangesSinceAsync(forList: true);
        actions.AddAction(since);

        var all = SimpleAction.New("show-all", null);
        all.OnActivate += async (_, _) =>
        {
            // With no halo, only the list filter goes. With a halo, both are cleared, because the
            // halo also narrows the list.
            if (HaloSince is null) SetChangedFilter(null);
            else await ClearChangesAsync();
        };
        actions.AddAction(all);
    }

    /// <summary>The list filter's submenu: the modified-by switch, then the changed-since commands.</summary>
    private Menu HistoryListSection()
    {
        _listMenuSince = ChangedSince;

        var section = Menu.New();
        section.Append("Show Modified By", "list.modified-by");
        // Menu labels treat "_" as a mnemonic marker, so each one is doubled to show literally:
        // "a_b" becomes "a__b".
        section.Append(HistoryRows.ChangedSinceTitle(ChangedSince, CultureInfo.CurrentCulture).Replace("_", "__"),
            "list.changed-since");
        if (ChangedSince is not null)
            section.Append("Show All Markups", "list.show-all");

        return section;
    }

    private void ToggleModifiedBy()
    {
        AppSettings.ListShowModifiedBy = !AppSettings.ListShowModifiedBy;
        _modifiedByBuilt = AppSettings.ListShowModifiedBy;
        RefreshMarkupsList();
    }

    private (List<MarkupRow> Rows, List<MarkupColumn> Columns) HistoryList(List<MarkupRow> rows,
        List<MarkupColumn> columns)
    {

        // The count before filtering, so the caption can show two-part numbers, e.g. 3 shown of
        // 12.
        _changeTotal = rows.Count;
        // The check mark is re-synced on each list build so it follows the stored setting.
        _modifiedByAction.SetState(Variant.NewBoolean(AppSettings.ListShowModifiedBy));
        return (HistoryRows.Filter(rows, ChangedSince), HistoryRows.Columns(columns, AppSettings.ListShowModifiedBy));
    }

    /// <summary>The list caption with its changed-since suffix; the two-part numbers under a filter.</summary>
    private string HistoryCaption(string normal)
    {
        if (ChangedSince is not { } since) return normal;

        // Only the markups scope gets the two-part count; other scopes keep their own caption and
        // just get the suffix.
        var scoped = _listScope == ListScope.File
            ? MarkupList.Caption(_list.Rows.Count, _changeTotal, Culture)
            : normal;

        return scoped + HistoryRows.CaptionSuffix(since, Culture);
    }

    /// <summary>The inspector's history is built once; it is loaded shortly after the selected markup changes.</summary>
    private void BuildHistoryGroup()
    {
        _historyGroup = FormGroup.New();
        // Invariant upper-casing keeps the title the same in every culture.
        _historyGroup.SetTitle("History".ToUpperInvariant());
        _historyGroup.SetVisible(false);
        // Loading waits 150 ms, and each inspector update restarts the timer below, so quick
        // selection changes load once, after the last one.
        _historyTimer = new UiTimer(TimeSpan.FromMilliseconds(150), () => LoadHistoryAsync());
        // Stopped on close so no load fires after the window is gone.
        Closed += () => _historyTimer.Stop();
    }

    /// <summary>Called on every inspector update; resets only when the selected markup has changed.</summary>
    private void ShowHistory(JsonObject? markup)
    {

        var id = markup is null ? null : Markup.Id(markup);
        _historyGroup.SetVisible(id is not null);
        // An update for the same markup keeps the entries already shown; only a new id clears them
        // and shows the loading row.
        if (id != _historyId)
        {
            _historyId = id;
            _historyEvents = [];
            _historyNote = null;
            _historyLoading = id is not null;
            RenderHistory();
        }

        _historyTimer.Stop();
        if (id is not null) _historyTimer.Start();
    }

    /// <summary>How far the history's entries are indented, to line up with the rows next to them.</summary>
    private static int HistoryIndent => FormStyle.Pane.LabelWidth + FormStyle.Pane.Gutter;

    private static Box HistoryRow(string title, string subtitle)
    {

        var column = Box.New(Orientation.Vertical, 0);
        column.AddCssClass("rs-history-row");
        column.SetMarginStart(HistoryIndent);

        var lineText = Label.New(title);
        lineText.SetXalign(0);
        lineText.SetWrap(true);
        // Titles stop at two lines with an ellipsis; the subtitle below has no line limit.
        lineText.SetLines(2);
        lineText.SetEllipsize(Pango.EllipsizeMode.End);
        lineText.SetMaxWidthChars(1);   // wrap and ellipsise against the inspector, not natural width
        column.Append(lineText);

        if (subtitle.Length > 0)
        {
            var detail = Label.New(subtitle);
            detail.AddCssClass("rs-dim");
            detail.SetXalign(0);
            detail.SetWrap(true);
            detail.SetMaxWidthChars(1);
            column.Append(detail);
        }
        return column;
    }

    private void RenderHistory()
    {

        // Only rows this method added are removed, so the group itself and its title stay.
        foreach (var old in _historyRows) _historyGroup.Remove(old);
        _historyRows.Clear();

        void Add(Widget row) { _historyGroup.Add(row); _historyRows.Add(row); }

        var culture = Culture;
        // "No history yet" appears only once loading has finished with no events.
        if (_historyLoading) Add(HistoryRow("…", ""));
        else if (_historyEvents.Count == 0) Add(HistoryRow("No history yet", ""));

        var newest = HistoryEvents.NewestFirst(_historyEvents);
        // At most 8 entries show inline; with 11 events, 8 rows appear plus a button for all 11.
        const int keep = 8;
        foreach (var ev in newest.Take(keep))
        {
            var (title, subtitle) = HistoryText.Describe(ev, culture);
            var row = HistoryRow(title, subtitle);
            A11y.Label(row, HistoryText.Spoken(ev, culture));
            Add(row);
        }

        if (newest.Count > keep)
        {
            var button = Button.NewWithLabel(HistoryText.ShowAll(newest.Count));
            button.AddCssClass("flat");
            button.AddCssClass("rs-section-empty");
            button.SetHalign(Align.Start);                 // a link, not a section-wide button
            button.SetMarginStart(HistoryIndent);
            // The button captures the list as it was at render time.
            button.OnClicked += async (_, _) => await ShowAllHistoryAsync(newest);
            Add(button);
        }

        if (_historyNote is not null) Add(HistoryRow(_historyNote, ""));
    }

    /// <summary>The "show all" disclosure: the full record, wrapped, in its own small window.</summary>
    private async Task ShowAllHistoryAsync(IReadOnlyList<HistoryEvent> newest)
    {

        // A non-editable text view showing everything already recorded, wrapped, in its own window:
        // neither the row cap nor the inspector width may clip a long name or value.
        var text = A11y.Named(TextView.New(), "Changes");
        text.SetEditable(false);
        text.SetCursorVisible(false);
        text.SetWrapMode(WrapMode.WordChar);
        text.SetTopMargin(6);
        text.SetBottomMargin(6);
        text.SetLeftMargin(8);
        text.SetRightMargin(8);
        text.GetBuffer().SetText(HistoryText.AllText(newest, Culture), -1);

        var pane = ScrolledWindow.New();
        pane.SetChild(text);
        pane.SetSizeRequest(380, 260);
        pane.AddCssClass("card");

        // The only choice is OK; the dialog simply shows the pane.
        await Dialogs.ChooseAsync(Window, "History", "", new[] { ("ok", "OK") }, null, null, pane);
    }

    /// <summary>The profile's own statuses.</summary>
    private static string[] StatusNames => ProfileStatuses.Current.ToArray();
}

/// <summary>Small widget-construction helpers shared by the builders.</summary>
internal sealed partial class MainWindow
{
    private static FormCombo Combo(string title, IEnumerable<string> items) => new(title, items);
    private static FormSwitch SwitchRow(string title) => new(title);
    private static FormEntry EntryRow(string title) => new(title);
    private static FormAction InfoRow(string title) => FormAction.Info(title);

    private static Label Note(string text)
    {
        var label = Label.New(text);
        label.SetXalign(0);
        label.SetWrap(true);
        label.SetMaxWidthChars(1);
        label.AddCssClass("rs-dim");
        return label;
    }

    private static FormGroup Group(string title, params object[] rows)
    {
        var group = FormGroup.New();
        group.SetTitle(title);
        // Every row must be a FormRowBase or a Widget; anything else throws InvalidCastException
        // at the cast.
        foreach (var row in rows)
            if (row is FormRowBase fr)
                group.Add(fr);
            else
                group.Add((Widget)row);
        return group;
    }
}
