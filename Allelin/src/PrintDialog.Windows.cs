/*
 * Builds the print dialog's rows, fills them from the PrintModel, and then keeps the controls and
 * the model's choices in step. Each edit runs Changed, which writes every control back into the
 * model, recomputes which controls are enabled, and restarts a timer that renders a preview of the
 * first sheet. Print composes a copy through the compose callback and returns its path, while a
 * set finishes at once and is printed after the dialog closes. Print as PDF composes the same way
 * and moves the copy to the chosen file. While a compose runs, _busy locks the controls and a
 * timer polls the progress callback for a status line.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Print… and Print Set… in the Windows program: the printer, the sheets, how they print, a
/// preview of the first sheet, and the ways out (print, or keep the copy as a PDF). The state
/// and rules are <see cref="PrintModel"/>'s; <see cref="Result"/> holds what was chosen.
/// </summary>
internal sealed class PrintDialog : PageToolDialog
{
    /// <summary>
    /// Source and target of all state: ReadControls writes into _model.Choices and the Set*
    /// properties, and Enable reads its flags back from the model.
    /// </summary>
    private readonly PrintModel _model;
    /// <summary>
    /// Called with the model's page options; its result may name a file even when it fails, so
    /// every caller that drops the result must delete that file.
    /// </summary>
    private readonly Func<JsonObject, Task<PrintComposed>> _compose;
    /// <summary>
    /// Polled every 400 ms while busy; a null answer leaves the status line as it is.
    /// </summary>
    private readonly Func<Task<string?>> _progress;
    /// <summary>
    /// A save target for which this returns true is refused, so the copy never replaces a document
    /// that is open or part of the set.
    /// </summary>
    private readonly Func<string, bool> _isOpenDocument;
    private readonly string _documentPath;
    /// <summary>
    /// Optional; when null, no picture is added and SchedulePreview and RefreshPreviewAsync do
    /// nothing.
    /// </summary>
    private readonly Func<JsonObject, Task<PrintPageImage?>>? _preview;
    /// <summary>
    /// Starts with a single blank item; LoadControls replaces the list with the printers or the
    /// no-printer text.
    /// </summary>
    private readonly ComboBox _printer = Popup("Printer", [""], 0);
    private readonly RadioButton _current = new() { AutoSize = true }, _all = new() { AutoSize = true },
        _range = new() { Text = "Range", AutoSize = true }, _selected = new() { AutoSize = true };
    private readonly TextBox _rangeText = new() { Width = 120, AccessibleName = "Sheet range" },
        _eachSheets = new() { Width = 120, AccessibleName = "Sheets of each file" };
    private readonly CheckBox _markups = Check("Print markups"), _forms = Check("Form fields"),
        _summary = Check("Markups summary at the end"), _cover = Check("Transmittal cover listing the sheets"),
        _each = Check("One job per file"), _tile = Check("Tile large sheets (½ in overlap, crop marks)"),
        _rotate = Check("Auto-rotate to fit"), _raster = Check("Print as image");
    private readonly ComboBox _scale = Popup("Scale", ["Fit to paper", "Actual size (100%)", "Custom"], 0),
        _paper = Popup("Paper", [], 0),
        _colour = Popup("Colour", ["Colour", "Grayscale", "Markups in colour, drawing in grayscale"], 0),
        _duplex = Popup("Two-sided", ["Off", "Long edge (flip like a book)", "Short edge (flip like a pad)"], 0),
        _rasterDpi = Popup("Image resolution", PrintChoices.RasterDpis.Select(PrintText.DpiTitle), 0);
    private readonly NumericUpDown _percent = new() { Minimum = 1, Maximum = 1000, DecimalPlaces = 1, Width = 70, AccessibleName = "Scale percentage" },
        _copies = new() { Minimum = 1, Maximum = 999, Width = 60 };
    private readonly Label _summaryLine = Muted(""), _note = Muted(""), _status = Muted("");
    private readonly PictureBox _picture = new() { Width = 250, Height = 300, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Print preview" };
    private readonly Label _previewText = Muted("");
    private readonly Button _print = new() { Text = "Print…", AutoSize = true },
        _pdf = new() { Text = "Print as PDF…", AutoSize = true };
    private readonly System.Windows.Forms.Timer _previewTimer = new(), _progressTimer = new() { Interval = 400 };
    /// <summary>
    /// Parallel to the _paper menu by index, so an entry's Enabled and Key are found from the
    /// menu's SelectedIndex.
    /// </summary>
    private IReadOnlyList<PaperChoice> _papers = [];
    /// <summary>
    /// The last enabled paper picked; the menu reverts to it, and ReadControls takes the paper key
    /// from it rather than from the menu.
    /// </summary>
    private int _paperIndex;
    /// <summary>
    /// Set in the constructor from Row's return value so Enable can hide the label together with
    /// the duplex menu.
    /// </summary>
    private Label _duplexLabel = null!;
    /// <summary>
    /// _loading makes control handlers ignore the events raised while values are set in code;
    /// _previewRunning and _previewAgain allow one render at a time plus at most one queued rerun.
    /// </summary>
    private bool _loading, _busy, _closed, _polling, _previewRunning, _previewAgain;

    public PrintDialog(PrintModel model, Func<JsonObject, Task<PrintComposed>> compose, Func<Task<string?>> progress,
        Func<string, bool> isOpenDocument, string documentPath, Func<JsonObject, Task<PrintPageImage?>>? preview = null)
        : base(model.IsSet ? "Print Set" : "Print", model.DialogTitle, 560)
    {
        _model = model;
        _compose = compose;
        _progress = progress;
        _isOpenDocument = isOpenDocument;
        _documentPath = documentPath;
        _preview = preview;

        Row("Printer:", _printer);
        _printer.Width = 300;
        var sheets = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
        // A set offers all or selected files plus a sheets text that applies to each file; a
        // single document offers current, all, range and selected sheets.
        if (model.IsSet)
        {
            sheets.Controls.Add(_all, 0, 0); sheets.Controls.Add(_selected, 1, 0);
            sheets.Controls.Add(Line(new Label { Text = "Sheets of each file", AutoSize = true, Anchor = AnchorStyles.Left }, _eachSheets), 0, 1);
            // The panel just added at column 0, row 1 is fetched back so it can span both columns.
            sheets.SetColumnSpan(sheets.GetControlFromPosition(0, 1), 2);
        }
        else
        {
            sheets.Controls.Add(_current, 0, 0); sheets.Controls.Add(_all, 1, 0);
            sheets.Controls.Add(Line(_range, _rangeText), 0, 1); sheets.Controls.Add(_selected, 1, 1);
        }
        Row("Sheets:", sheets);
        Row("Markups:", model.IsSet ? Stack(Line(_markups, _forms), _cover, _each) : Stack(Line(_markups, _forms), _summary));
        Row("Scale:", Stack(Line(_scale, _percent, new Label { Text = "%", AutoSize = true, Anchor = AnchorStyles.Left }), _tile, _rotate));
        Row("Paper:", _paper);
        _paper.Width = 300;
        _duplexLabel = Row("Two-sided:", _duplex);
        Row("Colour:", Stack(_colour, _raster));
        Row("Resolution:", _rasterDpi);
        Row("Copies:", _copies);
        _colour.Width = 300;
        var below = new List<Control> { _summaryLine, _note };
        // The preview picture goes first, above the summary and notes, and only when a preview
        // callback exists.
        if (preview != null) below.Insert(0, Stack(_picture, _previewText));
        Build(_print, [.. below], [_pdf]);
        Tips.SetToolTip(_pdf, "Write the composed copy (these sheets, markups, colour, scale and tiles) to a PDF file instead of printing");
        Tips.SetToolTip(_raster, "Send each page as one picture for drivers and print shops that trip on transparency, unusual fonts or very large vector drawings");
        Tips.SetToolTip(_each, "Send each file as its own print job instead of one job for the whole set");
        // The status line sits next to the PDF button in the same button row.
        _pdf.Parent!.Controls.Add(_status);

        // Values are loaded before any handler is attached, so this first load cannot trigger
        // Changed.
        LoadControls();
        foreach (var r in new[] { _current, _all, _range, _selected })
            r.CheckedChanged += (_, _) => { if (r.Checked) Changed(); };
        foreach (var c in new[] { _markups, _forms, _summary, _tile, _rotate, _cover, _each, _raster })
            c.CheckedChanged += (_, _) => Changed();
        // Typed edits pass true so the preview waits the longer TypingDelay instead of rendering
        // after each keystroke.
        _rangeText.TextChanged += (_, _) => Changed(true);
        _eachSheets.TextChanged += (_, _) => Changed(true);
        _percent.ValueChanged += (_, _) => Changed(true);
        _copies.ValueChanged += (_, _) => Changed();
        foreach (var box in new[] { _scale, _colour, _duplex, _rasterDpi })
            box.SelectedIndexChanged += (_, _) => Changed();
        _printer.SelectedIndexChanged += (_, _) => PrinterChanged();
        _paper.SelectedIndexChanged += (_, _) =>
        {
            // Needed because the revert below sets SelectedIndex in code, which raises this event
            // again.
            if (_loading || _paper.SelectedIndex < 0) return;
            // A paper the printer doesn't list can't be chosen: the menu goes back to the last allowed one.
            if (!_papers[_paper.SelectedIndex].Enabled) { _loading = true; _paper.SelectedIndex = _paperIndex; _loading = false; return; }
            _paperIndex = _paper.SelectedIndex;
            Changed();
        };
        // Not awaited; PrintAsync and SavePdfAsync check _busy themselves, so a second click
        // during a compose does nothing.
        _print.Click += (_, _) => _ = PrintAsync();
        _pdf.Click += (_, _) => _ = SavePdfAsync();
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); _ = RefreshPreviewAsync(); };
        _progressTimer.Tick += (_, _) => _ = ShowProgressAsync();
        // The first preview is requested as soon as the dialog appears, with no delay.
        Shown += (_, _) => SchedulePreview(TimeSpan.Zero);
        // _closed is what pending awaits check afterwards, so they stop touching the disposed
        // dialog and delete any copy that arrives late.
        FormClosed += (_, _) => { _closed = true; _previewTimer.Dispose(); _progressTimer.Dispose(); _picture.Image?.Dispose(); };
    }

    /// <summary>What was chosen; null when the dialog was dismissed.</summary>
    public PrintDialogResult? Result { get; private set; }

    private static CheckBox Check(string text) => new() { Text = text, AutoSize = true };

    private static FlowLayoutPanel Stack(params Control[] controls)
    {
        var line = Line(controls);
        line.FlowDirection = FlowDirection.TopDown;
        return line;
    }

    /// <summary>
    /// Fills every control from the model under _loading, then refreshes enabled state, summary and
    /// notes through Enable.
    /// </summary>
    private void LoadControls()
    {
        _loading = true;
        var context = _model.Context;
        var choices = _model.Choices;
        _printer.Items.Clear();
        if (_model.HasPrinters)
        {
            _printer.Items.AddRange(context.Printers.Cast<object>().ToArray());
            // A remembered printer missing from the list gives IndexOf -1, and Math.Max turns that
            // into the first printer.
            _printer.SelectedIndex = Math.Max(0, context.Printers.ToList().IndexOf(_model.Printer));
        }
        else { _printer.Items.Add(context.NoPrinterText); _printer.SelectedIndex = 0; }
        _current.Text = _model.CurrentTitle;
        _all.Text = _model.AllTitle;
        _selected.Text = _model.SelectedTitle;
        if (_model.IsSet)
        {
            _all.Checked = !_model.SetUseSelected;
            _selected.Checked = _model.SetUseSelected;
            _eachSheets.Text = _model.SetSheetsText;
            _cover.Checked = _model.SetCover;
            _each.Checked = _model.SetEach;
        }
        else
        {
            _current.Checked = choices.Sheets == PrintSheets.Current;
            _all.Checked = choices.Sheets == PrintSheets.All;
            _range.Checked = choices.Sheets == PrintSheets.Range;
            _selected.Checked = choices.Sheets == PrintSheets.Selected;
        }
        _rangeText.Text = choices.Range;
        _markups.Checked = choices.Markups;
        _summary.Checked = choices.Summary;
        // With no form fields the box shows unchecked, while ReadControls writes Forms as true, so
        // the stored choice survives: Forms true and FormsEnabled false shows unchecked and reads
        // back false || true = true.
        _forms.Checked = choices.Forms && _model.FormsEnabled;
        Tips.SetToolTip(_forms, _model.FormsEnabled ? "" : "This document has no form fields");
        _scale.SelectedIndex = choices.Scale switch { PrintScale.Actual => 1, PrintScale.Custom => 2, _ => 0 };
        // NumericUpDown rejects a Value outside Minimum and Maximum by throwing, so a stored
        // percent such as 0 or 5000 is clamped first.
        _percent.Value = (decimal)Math.Clamp(choices.Percent, 1, 1000);
        _tile.Checked = choices.Tile;
        _rotate.Checked = choices.AutoRotate;
        _colour.SelectedIndex = choices.Colour switch { PrintColour.Gray => 1, PrintColour.GrayDrawing => 2, _ => 0 };
        _duplex.SelectedIndex = choices.Duplex switch { PrintDuplex.LongEdge => 1, PrintDuplex.ShortEdge => 2, _ => 0 };
        _raster.Checked = choices.Raster;
        // A stored resolution that is not in RasterDpis, such as 250, gives index -1 and falls
        // back to the first entry, 150.
        _rasterDpi.SelectedIndex = Math.Max(0, PrintChoices.RasterDpis.ToList().IndexOf(choices.RasterDpi));
        _copies.Value = Math.Clamp(choices.Copies, 1, 999);
        _papers = _model.PaperChoices();
        _paper.Items.Clear();
        // Papers the printer doesn't list stay in the menu with a marker; the paper handler
        // refuses to select them.
        _paper.Items.AddRange(_papers.Select(p => (object)(p.Enabled ? p.Title : p.Title + " — not listed by this printer")).ToArray());
        // A stored paper key with no match selects the first entry.
        _paperIndex = Math.Max(0, _papers.ToList().FindIndex(p => p.Key == choices.Paper));
        _paper.SelectedIndex = _paperIndex;
        _loading = false;
        Enable();
    }

    /// <summary>
    /// Writes the controls into the model's shared Choices in place, with no copy; a set always
    /// prints all sheets and keeps its own fields on the model.
    /// </summary>
    private void ReadControls()
    {
        var c = _model.Choices;
        if (_model.IsSet)
        {
            _model.SetUseSelected = _selected.Checked;
            _model.SetSheetsText = _eachSheets.Text;
            _model.SetEach = _each.Checked;
            _model.SetCover = _cover.Checked;
            c.Sheets = PrintSheets.All;
        }
        else
            c.Sheets = _range.Checked ? PrintSheets.Range : _all.Checked ? PrintSheets.All
                : _selected.Checked ? PrintSheets.Selected : PrintSheets.Current;
        c.Range = _rangeText.Text;
        c.Markups = _markups.Checked;
        c.Summary = _summary.Checked;
        c.Forms = _forms.Checked || !_model.FormsEnabled;
        c.Scale = _scale.SelectedIndex switch { 1 => PrintScale.Actual, 2 => PrintScale.Custom, _ => PrintScale.Fit };
        c.Percent = (double)_percent.Value;
        c.Tile = _tile.Checked;
        c.AutoRotate = _rotate.Checked;
        // With an empty paper list the index is out of range, and the system paper is used.
        c.Paper = _paperIndex < _papers.Count ? _papers[_paperIndex].Key : PrintPaper.System;
        c.Colour = _colour.SelectedIndex switch { 1 => PrintColour.Gray, 2 => PrintColour.GrayDrawing, _ => PrintColour.Colour };
        c.Duplex = _duplex.SelectedIndex switch { 1 => PrintDuplex.LongEdge, 2 => PrintDuplex.ShortEdge, _ => PrintDuplex.Off };
        c.Raster = _raster.Checked;
        // A menu with no selection reports -1, which the clamp turns into the first resolution.
        c.RasterDpi = PrintChoices.RasterDpis[Math.Clamp(_rasterDpi.SelectedIndex, 0, PrintChoices.RasterDpis.Count - 1)];
        c.Copies = (int)_copies.Value;
    }

    /// <summary>
    /// Does nothing during a load; otherwise the model is updated before Enable so the flags
    /// reflect the latest controls.
    /// </summary>
    private void Changed(bool typing = false)
    {
        if (_loading) return;
        ReadControls();
        Enable();
        SchedulePreview(typing ? PrintPreview.TypingDelay : PrintPreview.Delay);
    }

    private void PrinterChanged()
    {
        // With no printers the menu holds only the no-printer text, which matches no printer.
        if (_loading || !_model.HasPrinters) return;
        var i = _printer.SelectedIndex;
        // Choosing the printer already in use is ignored, so the current edits are not reloaded
        // over.
        if (i < 0 || i >= _model.Context.Printers.Count || _model.Context.Printers[i] == _model.Printer) return;
        // Current edits are read first so SwitchPrinter can work from them; the full reload shows
        // the new printer's papers and stored choices.
        ReadControls();
        _model.SwitchPrinter(_model.Context.Printers[i]);
        LoadControls();
        SchedulePreview(PrintPreview.Delay);
    }

    /// <summary>
    /// Recomputes enabled state from _busy and the model's flags, then refreshes the summary line
    /// and the notes, which are hidden when there are none.
    /// </summary>
    private void Enable()
    {
        var idle = !_busy;
        _printer.Enabled = idle && _model.HasPrinters;
        _current.Enabled = _all.Enabled = _range.Enabled = idle;
        _selected.Enabled = idle && _model.SelectedEnabled;
        _rangeText.Enabled = idle && _model.RangeEnabled;
        _markups.Enabled = _summary.Enabled = _scale.Enabled = _rotate.Enabled = _paper.Enabled = _colour.Enabled = _raster.Enabled = idle;
        _forms.Enabled = idle && _model.FormsEnabled;
        _percent.Enabled = idle && _model.PercentEnabled;
        _tile.Enabled = idle && _model.TileEnabled;
        Tips.SetToolTip(_tile, _model.TileEnabled ? "" : "Tiling prints at Actual size or a Custom %");
        // Duplex is hidden entirely, label included, when the model reports it unavailable, rather
        // than just greyed out.
        _duplex.Visible = _duplexLabel.Visible = _model.DuplexEnabled;
        _duplex.Enabled = idle;
        _rasterDpi.Enabled = idle && _model.RasterDpiEnabled;
        _copies.Enabled = idle && _model.Context.CopiesCarried;
        _print.Enabled = _pdf.Enabled = idle && _model.CanPrint;
        if (_model.IsSet)
        {
            _eachSheets.Enabled = _each.Enabled = idle;
            // A cover belongs to a single job, and a set printed file by file gives no single copy to save.
            _cover.Enabled = idle && !_model.SetEach;
            _pdf.Enabled = idle && _model.CanPrint && !_model.SetEach;
        }
        _summaryLine.Text = _model.Summary();
        _note.Text = string.Join("\n", _model.Notes());
        _note.Visible = _note.Text.Length > 0;
    }

    private void SchedulePreview(TimeSpan delay)
    {
        if (_preview == null || _closed) return;
        _previewTimer.Stop();
        // Restarting the timer makes a burst of edits render only once, after the last; a zero
        // delay becomes 1 ms because the timer does not accept an interval below 1.
        _previewTimer.Interval = (int)Math.Max(1, delay.TotalMilliseconds);
        _previewTimer.Start();
    }

    /// <summary>Renders the first sheet; a change during a render queues one more run, and a
    /// stale picture is not shown.</summary>
    private async Task RefreshPreviewAsync()
    {
        // No preview is started while a compose is running.
        if (_preview == null || _busy) return;
        if (_previewRunning) { _previewAgain = true; return; }
        _previewRunning = true;
        try
        {
            do
            {
                _previewAgain = false;
                ReadControls();
                var options = _model.PreviewOptions();
                // continue jumps to the loop condition, so the loop ends here unless another
                // change has queued a rerun.
                if (options == null) { ShowPreview(null, "No sheets"); continue; }
                var image = await _preview(options);
                if (_closed) return;
                // A change arrived during the render, so this image is stale; it is dropped and
                // the loop renders again with the new choices.
                if (_previewAgain) continue;
                if (image == null) { ShowPreview(null, "No preview"); continue; }
                ShowPreview(image.Png, _model.Preview(image).Text);
            } while (_previewAgain && !_closed);
        }
        finally { _previewRunning = false; }
    }

    /// <summary>
    /// The new image is assigned before the old one is disposed, so the picture box never holds a
    /// disposed image.
    /// </summary>
    private void ShowPreview(byte[]? png, string text)
    {
        var old = _picture.Image;
        _picture.Image = png == null ? null : Image.FromStream(new MemoryStream(png));
        old?.Dispose();
        _previewText.Text = text;
    }

    /// <summary>
    /// Starting busy also starts progress polling and stopping it ends polling; Enable then locks
    /// or frees the controls.
    /// </summary>
    private void SetBusy(bool busy, string status = "")
    {
        _busy = busy;
        _status.Text = status;
        UseWaitCursor = busy;
        Enable();
        if (busy) _progressTimer.Start(); else _progressTimer.Stop();
    }

    private async Task ShowProgressAsync()
    {
        // A query slower than the tick skips the next one rather than stacking calls.
        if (_polling) return;
        _polling = true;
        try
        {
            var s = await _progress();
            if (_busy && !_closed && s != null) _status.Text = s;
        }
        finally { _polling = false; }
    }

    /// <summary>
    /// Setting DialogResult closes the modal dialog, so Result must be set first.
    /// </summary>
    private void Finish(PrintDialogResult result)
    {
        Result = result;
        DialogResult = DialogResult.OK;
    }

    /// <summary>Composes the copy the controls name: its path, or null when nothing is chosen or it failed.</summary>
    private async Task<string?> ComposeAsync()
    {
        // Beeps and returns null when the model yields no sheets, such as a range that matches
        // nothing.
        ReadControls();
        var chosen = _model.Sheets();
        if (chosen == null || chosen.Count == 0) { System.Media.SystemSounds.Beep.Play(); return null; }
        // The choices are stored for this printer before composing, so they persist even if the
        // compose fails.
        PrintStore.Set(_model.Printer, _model.Choices);
        SetBusy(true, PrintText.Composing(chosen.Count));
        while (_previewRunning && !_closed) await Task.Delay(50);
        var composed = await _compose(_model.PageOptions(chosen));
        // If the dialog closed during the compose, nobody will use the copy, so it is removed.
        if (_closed) { PrintComposer.TryDelete(composed.Path); return null; }
        SetBusy(false);
        if (!composed.Ok)
        {
            _status.Text = "Couldn't prepare the print copy";
            MessageBox.Show(this, composed.Error ?? "", "Couldn't prepare the print copy", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        return composed.Path;
    }

    /// <summary>
    /// Ignored while busy. A single document is composed now and its copy's path is handed back; a
    /// set only stores the choices and closes.
    /// </summary>
    private async Task PrintAsync()
    {
        if (_busy) return;
        if (_model.IsSet)
        {
            // A set is printed as a batch after the dialog closes.
            ReadControls();
            if (!_model.CanPrint) { System.Media.SystemSounds.Beep.Play(); return; }
            PrintStore.Set(_model.Printer, _model.Choices);
            // A set result carries an empty path; the batch that prints it runs after the dialog
            // closes.
            Finish(new PrintDialogResult(PrintDialogAction.PrintSet, ""));
            return;
        }
        var path = await ComposeAsync();
        if (path != null) Finish(new PrintDialogResult(PrintDialogAction.Print, path));
    }

    /// <summary>
    /// Asks for a target file first, then either hands a set to the caller or composes a single
    /// document's copy and moves it to the target.
    /// </summary>
    private async Task SavePdfAsync()
    {
        if (_busy) return;
        ReadControls();
        if (!_model.CanPrint) { System.Media.SystemSounds.Beep.Play(); return; }
        var set = _model.IsSet;
        using (var save = new SaveFileDialog
        {
            Title = set ? "Print Set as PDF" : "Print as PDF", Filter = "PDF files (*.pdf)|*.pdf",
            InitialDirectory = Path.GetDirectoryName(set ? _documentPath.TrimEnd('/', '\\') : _documentPath) ?? "",
            FileName = set ? PrintSetBatch.PdfName(_documentPath) : PrintText.PdfName(_documentPath),
        })
        {
            if (save.ShowDialog(this) != DialogResult.OK || _closed) return;
            var target = save.FileName;
            // ".pdf" is added unless the name already ends with it or names an existing file
            // without that extension.
            if (!target.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !File.Exists(target)) target += ".pdf";
            if (_isOpenDocument(target))
            {
                MessageBox.Show(this, "\"" + Path.GetFileName(target) + (set ? "\" is a file of the set." : "\" is open.")
                    + " Choose another name for the copy.", "Couldn't print", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A set's PDF is written by the batch after the dialog closes, so only the target is
            // returned.
            if (set)
            {
                PrintStore.Set(_model.Printer, _model.Choices);
                Finish(new PrintDialogResult(PrintDialogAction.SetPdf, target));
                return;
            }
            var path = await ComposeAsync();
            if (path == null) return;
            try
            {
                // An existing target is deleted before the move; if either step fails, the
                // composed copy is deleted and the error is shown.
                if (File.Exists(target)) File.Delete(target);
                File.Move(path, target);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                PrintComposer.TryDelete(path);
                MessageBox.Show(this, ex.Message, "Couldn't print", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            Finish(new PrintDialogResult(PrintDialogAction.SavedPdf, target));
        }
    }
}
