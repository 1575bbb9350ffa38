/*
 * Edits the header and footer spec it is given and previews the first sheet. ShowSpec copies the
 * spec into the controls while _loading is set, and the handlers are attached only after that
 * load. Every later edit goes through Changed, which calls UpdateState and SchedulePreview.
 * UpdateState writes the controls back into the same HeadersSpec, shows its problems or warnings,
 * and enables Apply. SchedulePreview restarts a 200 ms timer, and the timer's tick renders a
 * preview tagged with the version at that moment. Apply stores the spec as the shared setting. The
 * spec object is changed by edits even if Apply is never pressed.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Headers &amp; Footers…: the six boxes around the sheet, the macros that go into them, the
/// size, margin and mode, the Bates numbering, the sheets, and a preview of the first sheet.
/// The rules are <see cref="HeadersSpec"/>'s; <see cref="Spec"/> holds what was applied.
/// </summary>
internal sealed class HeadersDialog : PageToolDialog
{
    private readonly HeadersSpec _spec;
    private readonly int _pages;
    private readonly Func<JsonObject, Task<PageCallResult>> _preview;
    /// <summary>
    /// The six boxes are placed row by row in three columns (i % 3, i / 3): boxes 0–2 form the top
    /// row and boxes 3–5 the bottom row.
    /// </summary>
    private readonly TextBox[] _zones = Enumerable.Range(0, 6).Select(i => new TextBox { Width = 150, AccessibleName = HeadersSpec.Placeholder(i) }).ToArray();
    private readonly ComboBox _macro = Popup("Macro", HeadersSpec.Macros.Select(m => m.Label), 0),
        _size = Popup("Size", HeadersSpec.Sizes.Select(s => s.ToString(CultureInfo.InvariantCulture) + " pt"), 1),
        _margin = Popup("Margin", HeadersSpec.Margins.Select(m => m.Label), 1),
        _mode = Popup("Mode", DocToolsText.ModeChoices, 0);
    private readonly TextBox _batesStart = Small("Bates start"), _batesDigits = Small("Bates digits"),
        _batesPrefix = Small("Bates prefix"), _batesSuffix = Small("Bates suffix"), _from = Small("From"), _to = Small("To");
    private readonly RadioButton _all = new() { Text = "All sheets", AutoSize = true }, _range = new() { Text = "Sheets", AutoSize = true };
    private readonly PictureBox _picture = new() { Width = 320, Height = 240, SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Preview" };
    private readonly Label _problem = Muted("");
    private readonly Button _apply = new() { Text = "Apply", AutoSize = true };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    /// <summary>
    /// This is the box Insert writes into. It is updated whenever a zone gets the focus.
    /// </summary>
    private TextBox _last;
    private bool _loading, _closed;
    /// <summary>
    /// Counts scheduled previews. A preview whose version is older than this when its answer
    /// arrives is dropped.
    /// </summary>
    private int _version;

    public HeadersDialog(HeadersSpec spec, int pageCount, Func<JsonObject, Task<PageCallResult>> preview)
        : base("Headers & Footers", "Text at the edges of every sheet. Macros fill in each sheet's own number, title, page and date.", 560)
    {
        _spec = spec;
        // At least one sheet, so the range check and "To" have a page.
        _pages = Math.Max(1, pageCount);
        _preview = preview;
        // Until a box is entered, Insert goes into the bottom row's middle box.
        _last = _zones[4];
        var zones = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = Padding.Empty };
        for (var i = 0; i < 6; i++) zones.Controls.Add(_zones[i], i % 3, i / 3);
        var insert = new Button { Text = "Insert", AutoSize = true };
        Row("Text:", zones);
        Row("Macro:", Line(_macro, insert));
        Row("Size:", _size);
        Row("Margin:", _margin);
        Row("Mode:", _mode);
        Row("Bates:", Line(new Label { Text = "Start", AutoSize = true }, _batesStart, new Label { Text = "Digits", AutoSize = true }, _batesDigits,
            new Label { Text = "Prefix", AutoSize = true }, _batesPrefix, new Label { Text = "Suffix", AutoSize = true }, _batesSuffix));
        Row("Sheets:", Line(_all, _range, _from, new Label { Text = "to", AutoSize = true }, _to));
        Build(_apply, [_problem, _picture]);
        ShowSpec();
        // Called once by hand because no TextChanged handler exists yet to call it.
        UpdateState();
        foreach (var zone in _zones)
        {
            zone.Enter += (_, _) => _last = zone;
            zone.TextChanged += (_, _) => Changed();
        }
        foreach (var box in new[] { _batesStart, _batesDigits, _batesPrefix, _batesSuffix, _to })
            box.TextChanged += (_, _) => Changed();
        // Typing a first sheet means a range.
        _from.TextChanged += (_, _) => { if (!_loading) _range.Checked = true; Changed(); };
        foreach (var box in new[] { _size, _margin, _mode }) box.SelectedIndexChanged += (_, _) => Changed();
        _range.CheckedChanged += (_, _) => Changed();
        insert.Click += (_, _) => InsertMacro(HeadersSpec.Macros[Math.Max(0, _macro.SelectedIndex)].Token);
        _apply.Click += (_, _) => Apply();
        // The timer stops itself, so it fires once per pause of 200 ms. For example, three
        // keystrokes inside that time give a single render, for version 3.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = RefreshPreviewAsync(_version); };
        // The first preview waits until the dialog is on screen.
        Shown += (_, _) => SchedulePreview();
        FormClosed += (_, _) => { _closed = true; _timer.Dispose(); _picture.Image?.Dispose(); };
    }

    /// <summary>The spec as applied (also stored as the shared setting).</summary>
    public HeadersSpec Spec => _spec;

    private static TextBox Small(string name) => new() { Width = 60, AccessibleName = name };

    private void ShowSpec()
    {
        _loading = true;
        for (var i = 0; i < _zones.Length; i++) _zones[i].Text = _spec.Text[i];
        _size.SelectedIndex = Math.Clamp(_spec.SizeIndex, 0, HeadersSpec.Sizes.Count - 1);
        _margin.SelectedIndex = Math.Clamp(_spec.MarginIndex, 0, HeadersSpec.Margins.Count - 1);
        // A true IntoContent selects mode 1; false or null selects mode 0.
        _mode.SelectedIndex = _spec.IntoContent == true ? 1 : 0;
        _batesStart.Text = _spec.BatesStart;
        _batesDigits.Text = _spec.BatesDigits;
        _batesPrefix.Text = _spec.BatesPrefix;
        _batesSuffix.Text = _spec.BatesSuffix;
        _from.Text = _spec.From;
        // "To" always starts at the last sheet.
        _to.Text = _pages.ToString(CultureInfo.InvariantCulture);
        _all.Checked = !_spec.Range;
        _range.Checked = _spec.Range;
        _loading = false;
    }

    private void ReadSpec()
    {
        for (var i = 0; i < _zones.Length; i++) _spec.Text[i] = _zones[i].Text;
        _spec.SizeIndex = _size.SelectedIndex;
        _spec.MarginIndex = _margin.SelectedIndex;
        _spec.IntoContent = _mode.SelectedIndex == 1;
        _spec.BatesStart = _batesStart.Text;
        _spec.BatesDigits = _batesDigits.Text;
        _spec.BatesPrefix = _batesPrefix.Text;
        _spec.BatesSuffix = _batesSuffix.Text;
        _spec.Range = _range.Checked;
        _spec.From = _from.Text;
        _spec.To = _to.Text;
    }

    /// <summary>Into the box last edited, at its cursor.</summary>
    private void InsertMacro(string token)
    {
        // HeadersSpec returns both the new text and the caret position, which is restored after
        // the box takes the focus.
        var (text, cursor) = HeadersSpec.InsertMacro(_last.Text, _last.SelectionStart, token);
        _last.Text = text;
        _last.Focus();
        _last.SelectionStart = cursor;
    }

    private void Changed()
    {
        // This keeps ShowSpec's own control changes, and events raised after closing, from reading
        // the spec or starting a preview.
        if (_loading || _closed) return;
        UpdateState();
        SchedulePreview();
    }

    private void UpdateState()
    {
        ReadSpec();
        var problems = _spec.Problems(_pages);
        // Problems take the place of warnings; Apply waits until none remains.
        _problem.Text = string.Join("\n", problems.Count > 0 ? problems : _spec.Warnings());
        _problem.ForeColor = problems.Count > 0 ? Color.Firebrick : SystemColors.GrayText;
        _problem.Visible = _problem.Text.Length > 0;
        _apply.Enabled = problems.Count == 0;
    }

    private void SchedulePreview()
    {
        // Bumping the version makes any render already in flight stale.
        _version++;
        _timer.Stop();
        _timer.Start();
    }

    /// <summary>Renders the first sheet; an answer overtaken by a newer change isn't shown, and
    /// an invalid spec leaves the last good preview.</summary>
    private async Task RefreshPreviewAsync(int version)
    {
        ReadSpec();
        // An invalid spec makes no call, so the last good picture stays.
        if (_spec.Problems(_pages).Count > 0) return;
        var result = await _preview(_spec.ToJson(_pages));
        // After the await, the dialog may have closed or newer edits may have arrived; either
        // case, or a failed call, leaves the picture as it is.
        if (_closed || version != _version || !result.Ok) return;
        if (DocToolsPage.PreviewPng(result.Value) is not { } png) return;
        try
        {
            // The old image is disposed only after the PictureBox has been given the new one.
            var old = _picture.Image;
            _picture.Image = Image.FromStream(new MemoryStream(png));
            old?.Dispose();
        }
        catch (ArgumentException) { }
    }

    private void Apply()
    {
        ReadSpec();
        // The checks run again on the controls as they stand now.
        if (_spec.Problems(_pages).Count > 0) return;
        DocToolsSettings.Shared.Headers = _spec;
        // Setting DialogResult on a form shown with ShowDialog closes it.
        DialogResult = DialogResult.OK;
    }
}
