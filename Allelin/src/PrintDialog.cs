/*
 * Runs the print dialog: it shows the model's choices as controls, keeps the controls and the
 * PrintModel in step, previews the first sheet, and closes with a result for printing, for handing
 * over a set, or for a saved PDF. The constructor calls Build to create and wire the widgets, then
 * LoadControls to write the model into them while `_loading` keeps every handler quiet. After
 * that, each user change runs Changed, which calls ReadControls, then Enable, then
 * SchedulePreview, so the model is always written before sensitivity and summary are worked out
 * from it. Previews are debounced by a generation counter and run one at a time. Print and PDF
 * compose through the `_compose` delegate under a busy state that polls `_progress`, and every way
 * out completes `_done`, the task that ShowAsync returns.
 */
namespace Allelin;

using System.Text.Json.Nodes;
using GObject;

/// <summary>
/// The Adwaita dialog the print system shows: the control set, the sheet
/// choice, the preview of the first sheet, the compose, and the ways out.
/// These are handing the copy to the printer
/// (<see cref="PrintDialogAction.Print"/>), handing a set over
/// (<see cref="PrintDialogAction.PrintSet"/>), or keeping it under a name
/// (<see cref="PrintDialogAction.SavedPdf"/>, <see cref="PrintDialogAction.SetPdf"/>).
/// What differs from mode to mode lives in <see cref="PrintModel"/> and the
/// delegates.
/// </summary>
internal sealed class PrintDialog
{
    /// <summary>
    /// The choices live here: LoadControls copies them into the widgets, ReadControls copies them
    /// back, and Enable asks it what may be switched on.
    /// </summary>
    private readonly PrintModel _model;
    private readonly Gtk.Window _window;
    /// <summary>
    /// Takes the page options JSON from the model and gives back a PrintComposed whose Ok, Path and
    /// Error ComposeAsync reads.
    /// </summary>
    private readonly Func<JsonObject, Task<PrintComposed>> _compose;
    /// <summary>
    /// Polled every 400 ms while busy; a null answer leaves the status line as it is.
    /// </summary>
    private readonly Func<Task<string?>> _progress;
    /// <summary>
    /// Used by SavePdfAsync to turn down a target path that is an open document or a file of the
    /// set.
    /// </summary>
    private readonly Func<string, bool> _isOpenDocument;
    private readonly string _documentPath;

    /// <summary>
    /// Completed by whichever comes first, Finish or the dialog's Closed handler; both use
    /// TrySetResult, so the later one has no effect.
    /// </summary>
    private readonly TaskCompletionSource<PrintDialogResult?> _done = new();
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly Gtk.CheckButton _raster = Gtk.CheckButton.NewWithLabel("Print as image");
    private readonly Gtk.Label _rasterDpiLabel = Gtk.Label.New("Resolution");
    /// <summary>
    /// These four and `_range` are tied into one radio group in Build, with `_current` as its
    /// leader.
    /// </summary>
    private readonly Gtk.CheckButton _current = Gtk.CheckButton.New(), _all = Gtk.CheckButton.New();
    private readonly Gtk.CheckButton _range = Gtk.CheckButton.New(), _selected = Gtk.CheckButton.New();
    private readonly Gtk.Entry _rangeText = Gtk.Entry.New(), _eachSheets = Gtk.Entry.New();
    private readonly Gtk.CheckButton _cover = Gtk.CheckButton.NewWithLabel("Transmittal cover listing the sheets"),
        _each = Gtk.CheckButton.NewWithLabel("One job per file");
    private readonly Gtk.CheckButton
        _markups = Gtk.CheckButton.NewWithLabel("Print markups"),
        _forms = Gtk.CheckButton.NewWithLabel("Form fields"),
        _summary = Gtk.CheckButton.NewWithLabel("Markups summary at the end"),
        _tile = Gtk.CheckButton.NewWithLabel("Tile large sheets (½ in overlap, crop marks)"),
        _rotate = Gtk.CheckButton.NewWithLabel("Auto-rotate to fit");
    /// <summary>
    /// The spin ranges are 1–1000 for the percentage and 1–999 for copies; ReadControls and
    /// LoadControls clamp to the same bounds.
    /// </summary>
    private readonly Gtk.SpinButton _percent = SheetRows.Spin(Gtk.SpinButton.NewWithRange(1, 1000, 1)),
        _copies = SheetRows.Spin(Gtk.SpinButton.NewWithRange(1, 999, 1));
    private readonly Gtk.Label _percentLabel = Gtk.Label.New("%"), _summaryLine = Gtk.Label.New(""),
        _note = Gtk.Label.New(""), _status = Gtk.Label.New("");
    private readonly Gtk.Spinner _spinner = Gtk.Spinner.New();
    private readonly Gtk.Button
        _print = Gtk.Button.NewWithLabel("Print…"),
        _pdf = Gtk.Button.NewWithLabel("Print as PDF…"),
        _cancel = Gtk.Button.NewWithLabel("Cancel");
    private readonly PrintPreviewWell _well = new(250, 300);
    private readonly Gtk.Label _previewText = Gtk.Label.New("");
    /// <summary>
    /// When this is null there is no preview pane, the dialog is 560 wide instead of 840, and
    /// SchedulePreview and RefreshPreviewAsync return at once.
    /// </summary>
    private readonly Func<JsonObject, Task<PrintPageImage?>>? _preview;
    /// <summary>
    /// Raised by every SchedulePreview call and by ComposeAsync; a pending timer starts a refresh
    /// only if its captured value is still the current one.
    /// </summary>
    private uint _previewGeneration;
    /// <summary>
    /// `_previewRunning` marks a refresh in flight; `_previewAgain` records a refresh asked for
    /// during it, which the refresh loop then runs.
    /// </summary>
    private bool _previewRunning, _previewAgain;
    /// <summary>
    /// Filled by FillPapers from the model, in the same order as the Paper menu's entries, so a
    /// menu index is also an index into this list.
    /// </summary>
    private IReadOnlyList<PaperChoice> _papers = Array.Empty<PaperChoice>();
    /// <summary>
    /// The last paper selection that was accepted; the Paper handler falls back to it when a
    /// disabled entry is picked, and ReadControls turns it into the paper key.
    /// </summary>
    private uint _paperIndex = 0;
    /// <summary>
    /// Assigned in Build, which the constructor runs before anything reads these fields.
    /// </summary>
    private Gtk.DropDown _printer = null!, _scale = null!, _paper = null!, _colour = null!, _duplex = null!, _rasterDpi = null!;
    private Gtk.Label _duplexLabel = null!;
    /// <summary>
    /// `_loading` mutes the handlers while code sets values, `_busy` is true while a copy composes,
    /// `_closed` is set once the dialog closes, and `_polling` stops progress calls from
    /// overlapping.
    /// </summary>
    private bool _loading, _busy, _closed, _polling;

    public PrintDialog(
        PrintModel model,
        Gtk.Window window,
        Func<JsonObject, Task<PrintComposed>> compose,
        Func<Task<string?>> progress,
        Func<string, bool> isOpenDocument,
        string documentPath,
        Func<JsonObject, Task<PrintPageImage?>>? preview = null)
    {
        _model = model;
        _preview = preview;
        _window = window;
        _compose = compose;
        _progress = progress;
        _isOpenDocument = isOpenDocument;
        _documentPath = documentPath;
        // Build must run first: LoadControls fills and selects dropdowns that Build creates, and
        // the handlers Build wires in fire during loading but return early because `_loading` is
        // set.
        Build();
        LoadControls();
        // Any close, including the one Finish makes, marks the dialog closed and tries a null
        // result. Finish sets its result before it calls Close, so that result stands.
        _dialog.OnClosed += (_, _) => { _closed = true; _done.TrySetResult(null); };
    }

    /// <summary>
    /// Presents the sheet and waits for the outcome; a dismissed dialog
    /// gives null.
    /// </summary>
    public Task<PrintDialogResult?> ShowAsync(Gtk.Widget parent)
    {
        A11y.Present(_dialog, parent);
        _print.GrabFocus();
        // A zero delay still becomes a 1 ms timer in SchedulePreview, so the first preview starts
        // after the dialog has been presented.
        SchedulePreview(TimeSpan.Zero);
        return _done.Task;
    }

    private static Gtk.DropDown Drop(IEnumerable<string> titles, string name)
    {
        var drop = Gtk.DropDown.NewFromStrings(titles.ToArray());
        A11y.Label(drop, name);
        return drop;
    }

    /// <summary>
    /// Swapping the model resets the menu, so callers set the selection themselves afterwards.
    /// </summary>
    private static void Fill(Gtk.DropDown drop, IEnumerable<string> titles) =>
        drop.SetModel(Gtk.StringList.New(titles.ToArray()));

    // ===== building ==========================================================

    private void Build()
    {
        _printer = Drop([""], "Printer");
        _scale = Drop(["Fit to paper", "Actual size (100%)", "Custom"], "Scale");
        _paper = Drop(["Choose in the print dialog"], "Paper");
        _colour = Drop(["Colour", "Grayscale", "Markups in colour, drawing in grayscale"], "Colour");
        _duplex = Drop(["Off", "Long edge (flip like a book)", "Short edge (flip like a pad)"], "Two-sided");
        _duplex.SetTooltipText("Print on both sides of the paper. Available when the printer can.");
        _printer.SetTooltipText("The printer the copy is sent to; its own last choices and paper sizes apply.");
        _rasterDpi = Drop(PrintChoices.RasterDpis.Select(PrintText.DpiTitle), "Image resolution");
        _raster.SetTooltipText("Send each page as one picture (JPEG; CCITT G4 for black-and-white pages in grayscale) for drivers and print shops that trip on transparency, unusual fonts or very large vector drawings");
        // Joining the other three to `_current`'s group makes the four buttons exclusive radio
        // buttons.
        _all.SetGroup(_current); _range.SetGroup(_current); _selected.SetGroup(_current);
        _rangeText.SetPlaceholderText("1-3, 7 or A-101");
        _rangeText.SetWidthChars(14);
        _rangeText.SetActivatesDefault(true);
        A11y.Label(_rangeText, "Sheet range");
        _eachSheets.SetPlaceholderText("All, or 1-2");
        _eachSheets.SetWidthChars(12);
        A11y.Label(_eachSheets, "Sheets of each file");
        _cover.SetTooltipText("A first page listing every sheet printed (file, sheet number, title, revision), against the set's drawing index when it has one");
        _each.SetTooltipText("Send each file as its own print job instead of one job for the whole set");
        _percent.SetDigits(1);
        _percent.SetWidthChars(6);
        A11y.Label(_percent, "Scale percentage");
        _copies.SetDigits(0);
        _copies.SetWidthChars(4);
        A11y.Label(_copies, "Copies");
        _pdf.SetTooltipText("Write the composed copy (these sheets, markups, colour, scale and tiles) to a PDF file instead of printing");
        _print.AddCssClass("suggested-action");

        // Every change re-reads the controls and re-bounds them; the PDF is
        // composed fresh from these choices when it is wanted.
        foreach (var c in new[] { _current, _all, _range, _selected })
        {
            // Toggled fires for the button turning off as well as the one turning on; acting only
            // for the active one reads the controls once per switch.
            c.OnToggled += (_, _) =>
            {
                if (c.GetActive()) Changed();
            };
        }
        foreach (var c in new[] { _markups, _forms, _summary, _tile, _rotate, _cover, _each, _raster })
            c.OnToggled += (_, _) => Changed();
        // Text and percentage edits pass `typing`, so the preview waits the longer TypingDelay
        // between keystrokes.
        _rangeText.OnChanged += (_, _) => Changed(typing: true);
        _eachSheets.OnChanged += (_, _) => Changed(typing: true);
        _percent.OnValueChanged += (_, _) => Changed(typing: true);
        _copies.OnValueChanged += (_, _) => Changed();
        // OnNotify fires for every property change; only a change of "selected" is a new choice.
        _scale.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _colour.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _duplex.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _rasterDpi.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Changed(); };
        _printer.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") PrinterChanged(); };
        _paper.OnNotify += (_, e) =>
        {
            // The `_loading` check also swallows the notify that this handler's own revert causes
            // further down.
            if (e.Pspec.GetName() != "selected" || _loading) return;
            var i = _paper.GetSelected();
            // Entries the printer does not list are shown but cannot be chosen. For example, with
            // entry 2 accepted, picking a disabled entry 4 puts the selection back on 2, with no
            // Changed call. An index past the list is accepted as it is.
            if (i < _papers.Count && !_papers[(int)i].Enabled)
            {
                _loading = true;
                _paper.SetSelected(_paperIndex);
                _loading = false;
                return;
            }
            _paperIndex = i;
            Changed();
        };
        _cancel.OnClicked += (_, _) => Finish(null);
        // Fire-and-forget: PrintAsync and SavePdfAsync refuse to run while `_busy`, so a second
        // click during composition does nothing.
        _print.OnClicked += (_, _) => _ = PrintAsync();
        _pdf.OnClicked += (_, _) => _ = SavePdfAsync();

        // Two panes: the facing page — what the copy looks like — then the
        // controls.
        var st = FormStyle.Sheet;
        var title = FormGrid.Title(_model.DialogTitle);
        title.SetWrap(false);
        title.SetEllipsize(Pango.EllipsizeMode.Middle);
        var form = new FormGrid(st);
        var grid = form.Grid;

        var sheets = Gtk.Grid.New();
        sheets.SetRowSpacing((uint)st.RowSpacing); sheets.SetColumnSpacing((uint)st.PairGap);
        foreach (var c in new Gtk.CheckButton[] { _current, _all, _range, _selected })
            c.SetValign(Gtk.Align.Center);
        var rangeLine = Flow(st.SubGap, _range, _rangeText);
        // A set offers only All or Selected plus per-file sheet text; the Current and Range line
        // is attached only for a single document.
        if (_model.IsSet)
        {
            sheets.Attach(_all, 0, 0, 1, 1);
            sheets.Attach(_selected, 1, 0, 1, 1);
            sheets.Attach(Flow(st.SubGap, FormGrid.SubLabel("Sheets of each file"), _eachSheets), 0, 1, 2, 1);
        }
        else
        {
            sheets.Attach(_current, 0, 0, 1, 1);
            sheets.Attach(_all, 1, 0, 1, 1);
            sheets.Attach(rangeLine, 0, 1, 1, 1);
            sheets.Attach(_selected, 1, 1, 1, 1);
        }

        _percentLabel.AddCssClass("rs-form-sublabel");
        var scaleLine = Flow(st.PairGap, _scale, Flow(st.SubGap, _percent, _percentLabel));

        Row("Printer", _printer, labelFor: _printer);
        Row("Sheets", sheets, section: true);
        // The third Markups line differs: a set gets the cover and one-job-per-file options, a
        // single document gets the markups summary.
        Row("Markups", _model.IsSet
                ? Stack(Flow(st.PairGap, _markups, _forms), _cover, _each)
                : Stack(Flow(st.PairGap, _markups, _forms), _summary), section: true);
        Row("Scale", Stack(scaleLine, _tile, _rotate), labelFor: _scale, section: true);
        Row("Paper", _paper, labelFor: _paper, section: true);
        // The caption is kept so that Enable can hide it together with the Two-sided menu.
        _duplexLabel = Row("Two-sided", _duplex, labelFor: _duplex);
        Row("Colour", Stack(_colour, _raster), labelFor: _colour);
        // The resolution row is put together by hand: Value adds the menu in a new row with no
        // caption, and the label is then attached in column 0 at form.RowCount - 1, which is read
        // after Value so the label sits beside the menu.
        _rasterDpiLabel.SetLabel("Resolution:");
        _rasterDpiLabel.AddCssClass("rs-form-label");
        _rasterDpiLabel.SetXalign(1);
        _rasterDpiLabel.SetSingleLineMode(true);
        _rasterDpiLabel.SetEllipsize(Pango.EllipsizeMode.End);
        SheetRows.Top(_rasterDpiLabel);
        _rasterDpi.SetHalign(Gtk.Align.Start);
        Value(_rasterDpi);
        grid.Attach(_rasterDpiLabel, 0, form.RowCount - 1, 1, 1);
        Row("Copies", _copies, labelFor: _copies);

        _summaryLine.SetXalign(0);
        _summaryLine.AddCssClass("rs-dim");
        _note.SetXalign(0); _note.SetWrap(true); _note.SetMaxWidthChars(60);
        _note.AddCssClass("rs-dim");
        _note.SetMarginTop(2);
        var footer = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        footer.Append(_summaryLine);
        footer.Append(_note);

        _status.SetXalign(0);
        _status.SetEllipsize(Pango.EllipsizeMode.End);
        _status.SetMaxWidthChars(34);
        A11y.Label(_status, "Print status");
        var endButtons = FormGrid.ButtonRow(st,
            [_pdf, _spinner, _status],
            [_cancel, _print]);
        foreach (var w in new Gtk.Widget[] { _pdf, _spinner, _status }) w.SetValign(Gtk.Align.Center);

        var rows = new List<Gtk.Widget> { title };
        // With a preview, a horizontal box puts the preview pane on the left and the form grid on
        // the right, both aligned to the top.
        if (_preview != null)
        {
            _previewText.SetWrap(true);
            _previewText.SetJustify(Gtk.Justification.Center);
            _previewText.SetMaxWidthChars(34);
            _previewText.SetSizeRequest(250, -1);
            _previewText.AddCssClass("rs-dim");
            A11y.Label(_previewText, "Print preview", "The first sheet as it prints; the sheet count and paper are in the summary line");
            var pane = Gtk.Box.New(Gtk.Orientation.Vertical, st.RowSpacing);
            pane.Append(_well.Widget);
            pane.Append(_previewText);
            pane.SetValign(Gtk.Align.Start);
            var two = Gtk.Box.New(Gtk.Orientation.Horizontal, st.SectionSpacing + st.Gutter);
            two.Append(pane);
            grid.SetValign(Gtk.Align.Start);
            two.Append(grid);
            rows.Add(two);
        }
        else rows.Add(grid);
        rows.Add(footer);
        rows.Add(endButtons);
        var content = FormGrid.SheetContent(rows.ToArray());

        var scroll = Gtk.ScrolledWindow.New();
        // No horizontal scrolling; propagating the natural height lets the dialog grow with its
        // content and scroll only once the content is taller than the space.
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetPropagateNaturalHeight(true);
        scroll.SetChild(content);
        _dialog.SetTitle(_model.IsSet ? "Print Set" : "Print");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(scroll);
        _dialog.SetContentWidth(_preview != null ? 840 : 560);
        _dialog.SetFollowsContentSize(true);
        // Together with SetActivatesDefault on the range entry, pressing Enter there triggers
        // Print.
        _dialog.SetDefaultWidget(_print);

        // A labelled row of the form, its caption at the top of the value.
        Gtk.Label Row(string caption, Gtk.Widget widget, Gtk.Widget? labelFor = null, bool section = false)
        {
            // The caption gets a colon, and it is lined up with the top of its value so it stays
            // put next to stacked controls.
            var label = form.Row(caption + ":", widget, FormWidth.Natural, labelFor, false);
            SheetRows.Top(label);
            widget.SetValign(Gtk.Align.Start);
            if (section) SheetRows.Section(new Gtk.Widget[] { label, widget });
            return label;
        }

        // A value in the form's next row, without a caption of its own.
        void Value(Gtk.Widget widget)
        {
            form.Value(widget, FormWidth.Natural);
            widget.SetValign(Gtk.Align.Start);
        }

        // A vertical stack of controls, each at its natural width.
        Gtk.Box Stack(params Gtk.Widget[] widgets)
        {
            var box = Gtk.Box.New(Gtk.Orientation.Vertical, st.RowSpacing);
            foreach (var item in widgets)
            {
                item.SetHalign(Gtk.Align.Start);
                box.Append(item);
            }
            return box;
        }
    }

    // ===== the controls ======================================================

    private void LoadControls()
    {
        // Every SetActive and SetSelected below raises a handler; without this flag, a half-loaded
        // control set would be read back into the model and overwrite choices that have not been
        // loaded yet.
        _loading = true;
        var context = _model.Context;
        var choices = _model.Choices;

        if (_model.HasPrinters)
        {
            Fill(_printer, context.Printers);
            // A saved printer that is no longer in the list gives IndexOf -1, which becomes the
            // first printer.
            _printer.SetSelected((uint)Math.Max(0, context.Printers.ToList().IndexOf(_model.Printer)));
        }
        else
        {
            // No printers: the menu holds only the note saying so.
            Fill(_printer, [context.NoPrinterText]);
            _printer.SetSelected(0);
        }

        _current.SetLabel(_model.CurrentTitle);
        _all.SetLabel(_model.AllTitle);
        _range.SetLabel("Range");
        _selected.SetLabel(_model.SelectedTitle);
        if (_model.IsSet)
        {
            // The set's own flags decide between All and Selected; choices.Sheets is not used
            // here.
            _all.SetActive(!_model.SetUseSelected);
            _selected.SetActive(_model.SetUseSelected);
            _eachSheets.SetText(_model.SetSheetsText);
            _cover.SetActive(_model.SetCover);
            _each.SetActive(_model.SetEach);
        }
        else
        {
            _current.SetActive(choices.Sheets == PrintSheets.Current);
            _all.SetActive(choices.Sheets == PrintSheets.All);
            _range.SetActive(choices.Sheets == PrintSheets.Range);
            _selected.SetActive(choices.Sheets == PrintSheets.Selected);
        }
        _rangeText.SetText(choices.Range);
        _markups.SetActive(choices.Markups);
        _summary.SetActive(choices.Summary);
        // The box is left unticked when the document has no form fields; ReadControls writes true
        // back in that case, so the stored choice survives a document that has none.
        _forms.SetActive(choices.Forms && _model.FormsEnabled);
        _forms.SetTooltipText(_model.FormsEnabled ? null : "This document has no form fields");
        A11y.Why(_forms, _model.FormsEnabled, "This document has no form fields");
        // These index mappings must match the order of the titles in Build and the reverse
        // switches in ReadControls: 0 Fit, 1 Actual, 2 Custom, and likewise for colour and duplex.
        _scale.SetSelected(choices.Scale switch { PrintScale.Actual => 1, PrintScale.Custom => 2, _ => 0 });
        _percent.SetValue(Math.Clamp(choices.Percent, 1, 1000));
        _tile.SetActive(choices.Tile);
        _rotate.SetActive(choices.AutoRotate);
        _colour.SetSelected(choices.Colour switch { PrintColour.Gray => 1, PrintColour.GrayDrawing => 2, _ => 0 });
        _duplex.SetSelected(choices.Duplex switch { PrintDuplex.LongEdge => 1, PrintDuplex.ShortEdge => 2, _ => 0 });
        _raster.SetActive(choices.Raster);
        // A stored resolution that is not among RasterDpis gives IndexOf -1, which becomes the
        // first entry.
        _rasterDpi.SetSelected((uint)Math.Max(0, PrintChoices.RasterDpis.ToList().IndexOf(choices.RasterDpi)));
        _copies.SetValue(Math.Clamp(choices.Copies, 1, 999));
        // Done while `_loading` is still set, so the Paper handler does not treat this selection
        // as a user change.
        FillPapers();
        _loading = false;
        // Runs after loading ends, so sensitivity, summary and notes match the loaded choices.
        Enable();
    }

    private void FillPapers()
    {
        _papers = _model.PaperChoices();
        // Papers the printer does not list stay in the menu with a note, so a saved choice stays
        // visible; the Paper handler refuses to select them.
        Fill(_paper, _papers.Select(p => p.Enabled ? p.Title : p.Title + " — not listed by this printer"));
        // A saved paper key that is not in the list gives -1, which becomes the first entry.
        _paperIndex = (uint)Math.Max(0, _papers.ToList().FindIndex(p => p.Key == _model.Choices.Paper));
        _paper.SetSelected(_paperIndex);
    }

    /// <summary>Lets the controls write their values into the model's choices.</summary>
    private void ReadControls()
    {
        var c = _model.Choices;
        if (_model.IsSet)
        {
            _model.SetUseSelected = _selected.GetActive();
            _model.SetSheetsText = _eachSheets.GetText();
            _model.SetEach = _each.GetActive();
            _model.SetCover = _cover.GetActive();
            // In a set, sheets are picked per file through SetSheetsText, so the shared choice is
            // pinned to All.
            c.Sheets = PrintSheets.All;
            c.Summary = false;
        }
        else
            c.Sheets = _range.GetActive() ? PrintSheets.Range
                : _all.GetActive() ? PrintSheets.All
                : _selected.GetActive() ? PrintSheets.Selected : PrintSheets.Current;
        c.Range = _rangeText.GetText();
        c.Markups = _markups.GetActive();
        c.Summary = _summary.GetActive();
        c.Forms = _forms.GetActive() || !_model.FormsEnabled;
        c.Scale = _scale.GetSelected() switch { 1 => PrintScale.Actual, 2 => PrintScale.Custom, _ => PrintScale.Fit };
        c.Percent = Math.Clamp(_percent.GetValue(), 1, 1000);
        c.Tile = _tile.GetActive();
        c.AutoRotate = _rotate.GetActive();
        // "system" is the fallback key when no paper entry exists at the accepted index.
        c.Paper = _paperIndex < _papers.Count ? _papers[(int)_paperIndex].Key : "system";
        c.Colour = _colour.GetSelected() switch
        { 1 => PrintColour.Gray, 2 => PrintColour.GrayDrawing, _ => PrintColour.Colour };
        c.Duplex = _duplex.GetSelected() switch
        { 1 => PrintDuplex.LongEdge, 2 => PrintDuplex.ShortEdge, _ => PrintDuplex.Off };
        c.Raster = _raster.GetActive();
        // An out-of-range selection, such as GTK's invalid-position value, is clamped to the last
        // resolution.
        c.RasterDpi = PrintChoices.RasterDpis[(int)Math.Min(_rasterDpi.GetSelected(), PrintChoices.RasterDpis.Count - 1)];
        // The spin value is a double: it is rounded, for example 2.6 to 3, then clamped to 1–999.
        c.Copies = (int)Math.Clamp(Math.Round(_copies.GetValue()), 1, 999);
    }

    /// <summary>
    /// Reads the controls and rebounds them against whatever the new state
    /// makes possible. A keystroke waits a longer beat before the preview
    /// recomposes the first sheet.
    /// </summary>
    private void Changed(bool typing = false)
    {
        // Handlers set off by LoadControls, FillPapers or the paper revert stop here.
        if (_loading) return;
        ReadControls();
        Enable();
        SchedulePreview(typing ? PrintPreview.TypingDelay : PrintPreview.Delay);
    }

    /// <summary>
    /// Debounces the preview: each change bumps the generation, and the first
    /// sheet renders only after the idle beat passes with no newer change.
    /// </summary>
    private void SchedulePreview(TimeSpan delay)
    {
        if (_preview == null || _closed) return;
        var generation = ++_previewGeneration;
        // A one-shot timer: returning false removes it. The delay is at least 1 ms, and each
        // firing checks whether it still holds the latest generation.
        GLib.Functions.TimeoutAdd(0, (uint)Math.Max(1, delay.TotalMilliseconds), () =>
        {
            if (generation == _previewGeneration && !_closed) _ = RefreshPreviewAsync();
            return false;
        });
    }

    /// <summary>
    /// Renders the first sheet for the current controls. A run already in
    /// flight gets the refresh queued behind it; an image made stale by a
    /// change that arrived meanwhile is not shown.
    /// </summary>
    private async Task RefreshPreviewAsync()
    {
        // No preview starts while a copy composes; ComposeAsync also waits for a running one to
        // finish.
        if (_preview == null || _busy) return;
        // Only one render runs at a time; a later request sets the flag, and the running loop does
        // another pass.
        if (_previewRunning) { _previewAgain = true; return; }
        _previewRunning = true;
        try
        {
            do
            {
                _previewAgain = false;
                // The controls are read again on each pass, so a rerun sees every change made
                // while the previous render was awaited.
                ReadControls();
                var options = _model.PreviewOptions();
                // PreviewOptions gives null when the choices select no sheets. `continue` in a
                // do-while jumps to the loop test, which ends the loop unless a change queued
                // another pass.
                if (options == null)
                {
                    _well.Show(null, "No sheets");
                    _previewText.SetText("");
                    continue;
                }
                var image = await _preview(options);
                // The dialog may close while the render is awaited; nothing is shown after that.
                if (_closed) return;
                // A change that arrived while the job ran queued its own refresh.
                if (_previewAgain) continue;
                if (image == null)
                {
                    _well.Show(null, "No preview");
                    _previewText.SetText("");
                    continue;
                }
                var state = _model.Preview(image);
                _well.Show(state);
                _previewText.SetText(state.Text);
            } while (_previewAgain && !_closed);
        }
        finally { _previewRunning = false; }
    }

    /// <summary>
    /// Moves to the printer in the Printer menu: its own last choices and
    /// paper sizes load.
    /// </summary>
    private void PrinterChanged()
    {
        if (_loading || !_model.HasPrinters) return;
        var i = (int)_printer.GetSelected();
        // Picking the printer that is already current changes nothing, so a repeated selection
        // does not reload the controls.
        if (i < 0 || i >= _model.Context.Printers.Count || _model.Context.Printers[i] == _model.Printer) return;
        // The model holds the current control values when it switches, and LoadControls then
        // writes back whatever the new printer's choices are.
        ReadControls();
        _model.SwitchPrinter(_model.Context.Printers[i]);
        LoadControls();
        SchedulePreview(PrintPreview.Delay);
    }

    private void Enable()
    {
        // While composing, everything that takes input is switched off; captions such as the
        // percent sign follow only the model, not `_busy`.
        var idle = !_busy;
        _printer.SetSensitive(idle && _model.HasPrinters);
        _current.SetSensitive(idle); _all.SetSensitive(idle);
        _range.SetSensitive(idle);
        _selected.SetSensitive(idle && _model.SelectedEnabled);
        _rangeText.SetSensitive(idle && _model.RangeEnabled);
        _markups.SetSensitive(idle);
        _forms.SetSensitive(idle && _model.FormsEnabled);
        _summary.SetSensitive(idle);
        _scale.SetSensitive(idle);
        _percent.SetSensitive(idle && _model.PercentEnabled);
        _percentLabel.SetSensitive(_model.PercentEnabled);
        _tile.SetSensitive(idle && _model.TileEnabled);
        _tile.SetTooltipText(_model.TileEnabled ? null : "Tiling prints at Actual size or a Custom %");
        A11y.Why(_tile, _model.TileEnabled, "Tiling prints at Actual size or a Custom %");
        _rotate.SetSensitive(idle);
        _paper.SetSensitive(idle);
        _colour.SetSensitive(idle);
        // Duplex is hidden, not just dimmed, when the model says it is not available, and so is
        // its caption.
        _duplex.SetVisible(_model.DuplexEnabled);
        _duplexLabel.SetVisible(_model.DuplexEnabled);
        _duplex.SetSensitive(idle);
        _raster.SetSensitive(idle);
        _rasterDpi.SetSensitive(idle && _model.RasterDpiEnabled);
        _rasterDpiLabel.SetSensitive(_model.RasterDpiEnabled);
        _rasterDpi.SetTooltipText(_model.RasterDpiEnabled ? null : "Turn on Print as image to choose its resolution.");
        A11y.Why(_rasterDpi, _model.RasterDpiEnabled, "Turn on Print as image to choose its resolution.");
        // Copies can be changed only when the context says the copy count is passed on.
        _copies.SetSensitive(idle && _model.Context.CopiesCarried);
        _print.SetSensitive(idle && _model.CanPrint);
        _pdf.SetSensitive(idle && _model.CanPrint);
        if (_model.IsSet)
        {
            _eachSheets.SetSensitive(idle);
            _each.SetSensitive(idle);
            // With one job per file there is no single job to put a cover in front of, and no
            // single PDF to save, so the next line overrides the PDF sensitivity set above.
            _cover.SetSensitive(idle && !_model.SetEach);
            _pdf.SetSensitive(idle && _model.CanPrint && !_model.SetEach);
        }

        // The summary line and the notes are rebuilt on every Enable; the note label is hidden
        // when there are no notes, so it takes no space.
        _summaryLine.SetText(_model.Summary());
        var notes = string.Join("\n", _model.Notes());
        _note.SetText(notes);
        _note.SetVisible(notes.Length > 0);
    }

    /// <summary>
    /// Disables the controls and shows the spinner while a copy is being
    /// composed. While busy, the progress line refreshes every 400 ms.
    /// </summary>
    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        _spinner.SetSpinning(busy);
        _status.SetText(status);
        Enable();
        if (busy)
            GLib.Functions.TimeoutAdd(0, 400, () =>
            {
                if (!_busy || _closed) return false;
                _ = ShowProgressAsync();
                return true;
            });
    }

    private async Task ShowProgressAsync()
    {
        // A slow progress call is not stacked: ticks that arrive while one is awaited do nothing.
        if (_polling) return;
        _polling = true;
        try
        {
            var s = await _progress();
            // Busy may have ended or the dialog closed during the await; a late answer must not
            // overwrite the final status.
            if (_busy && !_closed && s != null) _status.SetText(s);
        }
        finally
        {
            _polling = false;
        }
    }

    private void Finish(PrintDialogResult? result)
    {
        // The result is set before Close, so the Closed handler's null attempt loses; Close is
        // skipped if the dialog has already gone.
        _done.TrySetResult(result);
        if (!_closed) _dialog.Close();
    }

    /// <summary>
    /// Composes the copy named by the current controls, returning the
    /// finished PDF's path, or null when there is nothing to print or the
    /// composition failed. The busy surface stays up while it composes.
    /// </summary>
    private async Task<string?> ComposeAsync()
    {
        ReadControls();
        // No sheets, or an empty list, only beeps, and the dialog stays open.
        var chosen = _model.Sheets();
        if (chosen == null || chosen.Count == 0)
        {
            _window.GetDisplay().Beep();
            return null;
        }
        // The choices are saved for this printer before composing, so they are kept even if
        // composing fails.
        PrintStore.Set(_model.Printer, _model.Choices);
        SetBusy(true, PrintText.Composing(chosen.Count));
        // A preview run may still be going; wait it out before composing.
        _previewGeneration++;
        while (_previewRunning && !_closed) await Task.Delay(50);
        var composed = await _compose(_model.PageOptions(chosen));
        // Closed during composition: the composed file is removed because nobody will take it.
        if (_closed)
        {
            PrintComposer.TryDelete(composed.Path);
            return null;
        }
        // Busy ends before the error dialog, so the form is usable again once the message is
        // dismissed.
        SetBusy(false);
        if (!composed.Ok)
        {
            _status.SetText("Couldn't prepare the print copy");
            await Dialogs.InfoAsync(_window, "Couldn't prepare the print copy", composed.Error ?? "");
            return null;
        }
        return composed.Path;
    }

    /// <summary>
    /// Composes the copy and closes with it for the printer; a set is handed
    /// over without composing.
    /// </summary>
    private async Task PrintAsync()
    {
        if (_busy) return;
        // A set is not composed here: the result carries an empty path, and the batch is done by
        // whoever receives PrintSet.
        if (_model.IsSet)
        {
            // Not one copy but a batch: it is handled after the dialog closes.
            ReadControls();
            if (!_model.CanPrint) { _window.GetDisplay().Beep(); return; }
            PrintStore.Set(_model.Printer, _model.Choices);
            Finish(new PrintDialogResult(PrintDialogAction.PrintSet, ""));
            return;
        }
        var path = await ComposeAsync();
        if (path == null) return;
        Finish(new PrintDialogResult(PrintDialogAction.Print, path));
    }

    /// <summary>
    /// Composes the copy under the chosen name, refusing a name that is an
    /// open document, and closes with the result.
    /// </summary>
    private async Task SavePdfAsync()
    {
        if (_busy) return;
        ReadControls();
        if (!_model.CanPrint) { _window.GetDisplay().Beep(); return; }
        if (_model.IsSet)
        {
            // The trim matters when the document path ends in a separator: "a/b/" would give
            // "a/b", while "a/b" gives "a".
            var chosen = await Dialogs.SaveFileAsync(_window, "Print Set as PDF",
                Path.GetDirectoryName(_documentPath.TrimEnd('/', '\\')),
                PrintSetBatch.PdfName(_documentPath), Dialogs.PdfFilter());
            if (chosen == null || _closed) return;
            // ".pdf" is added only when the name lacks it and the name as typed does not exist;
            // for example "plan" becomes "plan.pdf", and Dialogs.ReplaceAddedAsync must agree
            // before going on.
            if (!chosen.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(chosen))
            {
                chosen += ".pdf";
                if (!await Dialogs.ReplaceAddedAsync(_window, chosen) || _closed) return;
            }
            // Checked against the final name, after any ".pdf" has been added.
            if (_isOpenDocument(chosen))
            {
                await Dialogs.InfoAsync(_window, "Couldn't print",
                    "\"" + Path.GetFileName(chosen) + "\" is a file of the set. Choose another name for the copy.");
                return;
            }
            PrintStore.Set(_model.Printer, _model.Choices);
            Finish(new PrintDialogResult(PrintDialogAction.SetPdf, chosen));
            return;
        }
        var target = await Dialogs.SaveFileAsync(_window, "Print as PDF",
            Path.GetDirectoryName(_documentPath), PrintText.PdfName(_documentPath), Dialogs.PdfFilter());
        if (target == null || _closed) return;
        // Same rule as for a set: "plan" becomes "plan.pdf" only if no file named "plan" exists,
        // and the added name must be agreed to before going on.
        if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target))
        {
            target += ".pdf";
            if (!await Dialogs.ReplaceAddedAsync(_window, target) || _closed) return;
        }
        if (_isOpenDocument(target))
        {
            await Dialogs.InfoAsync(_window, "Couldn't print",
                "\"" + Path.GetFileName(target) + "\" is open. Choose another name for the copy.");
            return;
        }
        // The name is settled before composing, so a cancelled save dialog costs no composition.
        var path = await ComposeAsync();
        if (path == null) return;
        try
        {
            // The composed file is moved into place; overwrite: true replaces a file already at
            // the target.
            File.Move(path, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After a failed move, the composed file is deleted and the dialog stays open so
            // another name can be tried.
            PrintComposer.TryDelete(path);
            await Dialogs.InfoAsync(_window, "Couldn't print", ex.Message);
            return;
        }
        Finish(new PrintDialogResult(PrintDialogAction.SavedPdf, target));
    }

    /// <summary>
    /// A horizontal line of controls with the given gap, built by
    /// <see cref="FormGrid.Line"/>.
    /// </summary>
    internal static Gtk.Box Flow(int gap, params Gtk.Widget[] widgets)
        => FormGrid.Line(gap, widgets);
}
