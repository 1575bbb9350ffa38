namespace Allelin;

using Gtk;
using Adw;
using Gdk;
using GObject;
using HeaderBar = Adw.HeaderBar;

// Issue Review: how each sheet stands against the last recorded issue. It shows unresolved markups,
// RFIs, changes without a cloud, the seal, findings and sign-off, and the sheets to open next.
// Non-modal: open a sheet to deal with a line and the window stays where it is.
sealed class IssueReviewWindow
{
    Adw.Window _window = Adw.Window.New();
    ReviewTable _table;
    Gtk.ListBox _list;
    Label _summary = Label.New(""), _status = Label.New("");
    Button _go = Button.NewWithLabel("Go To"), _signOff = Button.NewWithLabel("Sign Off"),
        _export = Button.NewWithLabel("Export PDF…"), _record = Button.NewWithLabel("Record Issue…"),
        _run = Button.NewWithLabel("Run Check Set"), _done = Button.NewWithLabel("Done");
    DropDown _filter;
    readonly int[] _widths;
    readonly bool _set;
    bool _busy, _closed, _fadedOut;
    IssueReviewData _data = IssueReviewData.Empty;
    IReadOnlyList<IssueRow> _shown = [];

    public event Action? Closed;

    public bool IsClosed => _closed;

    public Func<Task<(IssueReviewData, string?)>> LoadReview { get; init; } =
        () => Task.FromResult<(IssueReviewData, string?)>((IssueReviewData.Empty, null));

    public Func<Task<(IssueReviewData, string?)>> RunCheck { get; init; } =
        () => Task.FromResult<(IssueReviewData, string?)>((IssueReviewData.Empty, null));

    public Func<IssueRow, Task> GoTo { get; init; } = _ => Task.CompletedTask;

    public Func<IReadOnlyList<IssueRow>, bool, Task<(IssueReviewData?, string?)>> SignOff { get; init; } =
        (_, _) => Task.FromResult<(IssueReviewData?, string?)>((null, null));

    public Func<string, string, Task<(IssueReviewData?, string?)>> Record { get; init; } =
        (_, _) => Task.FromResult<(IssueReviewData?, string?)>((null, null));

    public Func<Task> ExportPdf { get; init; } = () => Task.CompletedTask;

    public IssueReviewWindow(bool @set)
    {
        _set = @set;

        // Two views of one window: Check Set names the set, Check Sheet only this sheet, so the first
        // column is a little wider there and the rest take what it gives back.
        _widths = [@set ? 30 : 24, 10, 5, 9, 8, 20, 14];

        _window.SetTitle("Issue Review");
        _window.SetDefaultSize(900, 560);
        _window.SetSizeRequest(680, 340);

        foreach (var label in new[] { _summary, _status })
        {
            label.SetXalign(0);
            label.SetWrap(true);
            label.AddCssClass("rs-form-note");
        }
        Box lines = Box.New(Orientation.Vertical, 2);
        lines.SetHexpand(true);
        lines.SetValign(Align.Start);
        lines.Append(_summary);
        lines.Append(_status);

        // The line and the note only line up with the filter if they are set where the filter's text
        // sits, which shifts with the GTK theme, so the margin is set once the box is realized.
        _filter = DropDown.NewFromStrings(IssueReview.FilterTitles.ToArray());
        _filter.SetSelected(0);
        _filter.SetValign(Align.Start);
        lines.OnRealize += (_, _) => lines.SetMarginTop(NoteTop(_filter, _summary));

        A11y.Label(_filter, "Show", "Which sheets the list shows");
        // Refilling passes no error, so changing the filter replaces an earlier load error with
        // the data's own line.
        _filter.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Fill(null); };

        Box head = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
        head.Append(lines);
        head.Append(_filter);

        _table = new ReviewTable(IssueReview.Columns.Select((c, i) =>
            (c, _widths[i], i == _widths.Length - 1)).ToList());
        _list = _table.List;
        _list.SetSelectionMode(SelectionMode.Multiple);
        A11y.Label(_list, "Sheets", "Each sheet's unresolved markups, RFIs, changes without a cloud, seal, findings and sign-off; Enter or a double-click shows it");
        _list.OnRowActivated += (_, _) => _ = GoAsync();
        _list.OnSelectedRowsChanged += (_, _) => SelectionChanged();

        _go.SetTooltipText("Show the sheet (a double-click does too)");
        _signOff.SetTooltipText("Sign off the selected sheets as checked, under your author name");
        _export.SetTooltipText("Write the review as a PDF");
        _record.SetTooltipText("Remember this issue: Check Set compares each sheet against it next time");
        _run.SetTooltipText("Check the sheets again, then refresh the review");
        _go.OnClicked += (_, _) => _ = GoAsync();
        _signOff.OnClicked += (_, _) => _ = ToggleSignOffAsync();
        _export.OnClicked += (_, _) => _ = ExportPdf();
        _record.OnClicked += (_, _) => _ = RecordAsync();
        _run.OnClicked += (_, _) => _ = RunAsync();
        _done.OnClicked += (_, _) => _window.Close();
        _done.AddCssClass("suggested-action");

        var actions = FormGrid.ButtonRow(FormStyle.Sheet,
            [_go, _signOff, _export], [_record, _run, _done]);

        var content = FormGrid.SheetContent([ReviewSheet.Headed("Issue Review", head), _table.View, actions]);
        HeaderBar header = HeaderBar.New();
        ToolbarView toolbar = ToolbarView.New();
        toolbar.AddTopBar(header);
        toolbar.SetContent(content);
        _window.SetContent(toolbar);
        _window.SetDefaultWidget(_done);
        _window.AddCssClass(FormStyle.Sheet.CssClass);

        EventControllerKey keys = EventControllerKey.New();
        keys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            _window.Close();
            return true;
        };
        _window.AddController(keys);
        _window.OnCloseRequest += (_, _) =>
        {
            // The first close request starts the fade and is refused; the fade's end sets
            // _fadedOut and closes again, and that second pass marks the window closed and raises
            // Closed. With animations off or an unmapped window, Out returns false and the window
            // closes at once.
            if (!_fadedOut && WindowFade.Out(_window, () => { _fadedOut = true; _window.Close(); })) return true;
            _closed = true;
            Closed?.Invoke();
            return false;
        };
        // Sets the buttons and the sign-off label before any data has loaded.
        SelectionChanged();
    }

    // Fades in, comes to the front and loads the review.
    public void Present(Gtk.Window owner)
    {
        _window.SetTransientFor(owner);
        WindowFade.In(_window);
        _window.Present();
        // Loading starts after the window is shown, so it appears at once and fills in later.
        _ = ReloadAsync();
    }

    public void Activate() => _window.Present();

    public Gtk.Window Window => _window;

    // One cell of the review, centred on its glyphs.
    Label Cell(string text, int column, bool strong = false, bool muted = false) => OpticalCentre.Glyphs(ReviewTable.Text(text, _widths[column], strong, muted));

    // The text's top edge, so the line's glyphs sit on the filter text's glyphs rather than in the
    // middle of its height, which from the tallest ascent down is larger than from the x-height up.
    static int NoteTop(DropDown field, Label note)
    {
        Pango.Layout layout = field.CreatePangoLayout(IssueReview.FilterTitles[0]);
        layout.GetPixelExtents(out Pango.Rectangle ink, out _);
        // Pango reports the baseline in Pango units, 1024 to a pixel. The ink box is centred in
        // the field's height, and its top offset is taken off to find where the glyphs' baseline
        // lands.
        double baseline = Math.Floor((FormStyle.Sheet.FieldHeight - ink.Height) / 2.0) - ink.Y + layout.GetBaseline() / 1024.0;
        // A note taller than the filter text would need a negative margin, so this clamps to 0.
        return Math.Max(0, (int)Math.Round(baseline - RowLine.Ascent(note), MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// GetSelected gives an unsigned position. The "no selection" value wraps to -1 when cast, and
    /// the clamp turns that into the first filter.
    /// </summary>
    IssueFilter Filter => (IssueFilter)Math.Clamp((int)_filter.GetSelected(), 0, 2);

    public async Task ReloadAsync()
    {
        // A load asked for while another action runs is dropped, not queued.
        if (_busy || _closed) return;
        _busy = true;
        UpdateButtons();
        (IssueReviewData data, string? error) = await LoadReview();
        // The window may have closed during the await. Leave _busy set and the widgets alone, so
        // nothing else starts.
        if (_closed) return;
        _busy = false;
        _data = data;
        Fill(error);
    }

    async Task RunAsync()
    {
        if (_busy || _closed) return;
        _busy = true;
        UpdateButtons();
        // The set view counts distinct files, not rows, since several sheets can share one file.
        _summary.SetLabel(_set ? SetCheck.LookingSet(_data.Rows.Select(r => r.FileKey).Distinct().Count()) : "Reading the sheets…");
        (IssueReviewData data, string? error) = await RunCheck();
        if (_closed) return;
        _busy = false;
        _data = data;
        Fill(error);
    }

    // The list from the data and the filter. Rows are kept in step with _shown by position, so Go To,
    // sign-off and the double-click all act on the row under the click. Width, height and margins are
    // the shared line's (ReviewTable), whatever the theme hands a label.
    void Fill(string? error)
    {
        _shown = IssueReview.Shown(_data, Filter);
        _list.RemoveAll();
        foreach (IssueRow row in _shown)
        {
            string[] texts = [row.SheetText(_set), row.UnresolvedText, row.RfisText, row.ChangedText,
                row.SealText, row.FindingsText, row.SignedOffText];
            // Only Changed, Seal and Findings can show red. The sheet column is drawn strong and
            // Signed Off muted.
            bool[] red = [false, false, false, row.ChangedRed, row.SealRed, row.FindingsRed, false];
            var line = new Widget[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                Label label = Cell(texts[i], i, strong: i == 0, muted: i == 6);
                if (red[i]) label.AddCssClass("error");
                if (i == 0) label.SetTooltipText(texts[i]); // a longer path is cut at the column's edge
                line[i] = label;
            }
            Box line_ = _table.Row(line);
            A11y.Label(line_, $"{texts[0]}: Unresolved {texts[1]}, RFIs {texts[2]}, Changed {texts[3]}, Seal {texts[4]}, Findings {texts[5]}" +
                (texts[6].Length > 0 ? ", Signed Off " + texts[6] : ""), null);
            _list.Append(line_);
        }
        _summary.SetLabel(error ?? _data.Line);
        _status.SetLabel(IssueReview.StatusLine(_data));
        SelectionChanged();
    }

    IReadOnlyList<IssueRow> Selected
    {
        get
        {
            var picked = new List<IssueRow>();
            // Row i of the list is _shown[i] only because Fill appends exactly one row per shown
            // item, in order.
            for (int i = 0; i < _shown.Count; i++) if (_list.GetRowAtIndex(i) is { } row && row.IsSelected()) picked.Add(_shown[i]);
            return picked;
        }
    }

    void SelectionChanged()
    {
        _signOff.SetLabel(IssueReview.SignOffTitle(Selected));
        UpdateButtons();
    }

    void UpdateButtons()
    {
        var picked = Selected;
        // Go To is left usable while a load or sign-off runs, since opening a sheet doesn't change
        // the review.
        _go.SetSensitive(picked.Count == 1);
        _signOff.SetSensitive(picked.Count > 0 && !_busy);
        _export.SetSensitive(!_busy && _data.HasReport);
        _record.SetSensitive(!_busy);
        _run.SetSensitive(!_busy);
    }

    async Task GoAsync()
    {
        var picked = Selected;
        if (picked.Count != 1) return;
        await GoTo(picked[0]);
    }

    async Task ToggleSignOffAsync()
    {
        var picked = Selected;
        if (picked.Count == 0 || _busy) return;
        // The first selected row decides the direction: if it is signed off, the whole selection
        // is unsigned, even when the rows are mixed.
        bool sign = !picked[0].SignedOff;
        // Keys are taken before the await because Fill rebuilds every row. The selection is
        // restored by key afterwards, and rows the filter now hides stay unselected.
        var keys = picked.Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
        _busy = true;
        UpdateButtons();
        (IssueReviewData? data, string? error) = await SignOff(picked, sign);
        if (_closed) return;
        _busy = false;
        // A null result keeps the previous data, but the list is still rebuilt so the selection is
        // restored.
        if (data != null) _data = data;
        Fill(null);
        for (int i = 0; i < _shown.Count; i++)
            if (keys.Contains(_shown[i].Key) && _list.GetRowAtIndex(i) is { } row) _list.SelectRow(row);
        if (error != null) await Dialogs.InfoAsync(_window, "Couldn't update the review", error);
    }

    async Task RecordAsync()
    {
        if (_busy) return;
        if (!_data.HasReport)
        {
            await Dialogs.InfoAsync(_window, "Record the issue going out", "Run Check Set before recording the issue.");
            return;
        }
        (string Name, string Date)? asked = await AskRecordAsync();
        // Cancelling, an empty name, or the window closing during the dialog leaves the state
        // untouched and never sets _busy.
        if (asked is not { } picked || _closed) return;
        _busy = true;
        UpdateButtons();
        (IssueReviewData? data, string? error) = await Record(picked.Name, picked.Date);
        if (_closed) return;
        _busy = false;
        if (data != null) _data = data;
        Fill(null);
        if (error != null) await Dialogs.InfoAsync(_window, "Couldn't update the review", error);
    }

    // The name starts as the default issue name and the date as today; an empty name cancels.
    async Task<(string Name, string Date)?> AskRecordAsync()
    {
        var fields = new FormGrid(FormStyle.Sheet);
        Entry name = Entry.New();
        name.SetText(IssueReview.DefaultIssueName(DateTimeOffset.Now));
        A11y.Label(name, "Name", null);
        FormGrid.FixWidth(name, FormStyle.Sheet.Width(FormWidth.Wide));
        fields.Row("Name:", name, FormWidth.Wide, name);
        Entry date = Entry.New();
        date.SetText(IssueReview.Today(DateTimeOffset.Now));
        A11y.Label(date, "Date", null);
        FormGrid.FixWidth(date, FormStyle.Sheet.Width(FormWidth.Short));
        fields.Row("Date:", date, FormWidth.Short, date);

        var sheet = new ReviewSheet("Record the issue going out",
            "Check Set compares each sheet against this issue next time, and lists sheets that change without a revision cloud. The sign-offs are kept with it and the next round starts with none.",
            "Record", "Cancel", 60);
        if (!await sheet.AskAsync(_window, [fields.Grid])) return null;
        string n = name.GetText().Trim();
        return n.Length == 0 ? null : (n, date.GetText().Trim());
    }
}

// Present and dismiss for one of our windows, when the app's animations setting allows: Present fades
// from transparent to opaque; the close request is held back once, the window fades from opaque to
// transparent and is then closed for real.
static class WindowFade
{
    public static void In(Gtk.Window window)
    {
        // Opacity is only zeroed when a fade will bring it back.
        if (!Chrome.AnimationsEnabled) return;
        window.SetOpacity(0);
        Run(window, false, null);
    }

    public static bool Out(Gtk.Window window, Action done)
    {
        if (!Chrome.AnimationsEnabled || !window.GetMapped()) return false;
        Run(window, true, done);
        return true;
    }

    static void Run(Gtk.Window window, bool outward, Action? done)
    {
        long start = 0;
        window.AddTickCallback((_, clock) =>
        {
            long now = clock.GetFrameTime();
            // The clock starts at the first frame, not when the callback is added, so a late first
            // frame doesn't cut the fade short.
            if (start == 0) start = now;
            // Frame time is in microseconds, so /1000 gives milliseconds and /140 the fraction of
            // the fade. For example, 70 ms in gives t = 0.5, and the cubic ease-out gives 1 - 0.5³
            // = 0.875.
            double t = Math.Min(1, (now - start) / 1000.0 / 140.0);      // 140 ms, eased out
            double eased = 1 - Math.Pow(1 - t, 3);
            window.SetOpacity(outward ? 1 - eased : eased);
            // Returning true keeps the tick callback for the next frame. False removes it, so done
            // runs exactly once.
            if (t < 1) return true;
            done?.Invoke();
            return false;
        });
    }
}
