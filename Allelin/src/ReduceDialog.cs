/*
 * Lets the user choose how pictures are resampled and what is cleaned up or discarded, then
 * measures the outcome through the caller's check delegate before anything can be written. Every
 * control change flows through Changed into the shared ReduceModel and back out to the controls,
 * and UpdateState then derives the labels and the enabled buttons from the model. Check Size sends
 * the options to the caller and feeds the success or failure back into the model. Save As and
 * Replace run the caller's delegates and close the sheet only when the write reports success.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The reduction sheet: picks how pictures are resampled and what is cleaned up or
/// discarded, checks the resulting size, and hands Save As and Replace back to the
/// caller. Nothing is written by the sheet itself.
/// </summary>
internal sealed class ReduceDialog : SheetForm
{
    /// <param name="check">Sends a reduce request and reports back; Ok turns the comparison into this sheet's numbers, failures say what went wrong.</param>
    /// <param name="saveAs">Stores the reduced document to a new file and leaves.</param>
    /// <param name="replace">Stores it over the document and leaves.</param>
    public ReduceDialog(
        ReduceModel model, string? documentPath,
        Func<IWin32Window, JsonObject, Task<PageCallResult>> check,
        Func<IWin32Window, Task<bool>> saveAs,
        Func<IWin32Window, Task<bool>> replace)
    {
        // Combo items must exist before ShowOptions sets their SelectedIndex, and the change
        // handlers are attached only after that first load, so the model's starting options never
        // echo back through Changed.
        _model = model; _check = check; _saveAs = saveAs; _replace = replace;
        Text = "Reduce File Size";
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BuildControls(documentPath);
        BuildLayout();
        ShowOptions(model.Options);
        UpdateState();
        CancelButton = _cancel;
        _checkButton.Click  += async (_, _) => await CheckAsync();
        _saveAsButton.Click += async (_, _) => await WriteAsync(_saveAs);
        _replaceButton.Click += async (_, _) => await WriteAsync(_replace);
        // Both combo boxes and check boxes route every edit through Changed, which reads all
        // controls at once rather than just the one that fired.
        foreach (Control c in new Control[] { _pictures, _dpi, _quality, _dedupe, _flatten, _thumbs, _embedded, _private })
            if (c is ComboBox box) box.SelectedIndexChanged += (_, _) => Changed();
            else if (c is CheckBox box2) box2.CheckedChanged += (_, _) => Changed();
    }

    private readonly ReduceModel _model;
    private readonly Func<IWin32Window, JsonObject, Task<PageCallResult>> _check;
    private readonly Func<IWin32Window, Task<bool>> _saveAs;
    private readonly Func<IWin32Window, Task<bool>> _replace;
    /// <summary>
    /// Set while ShowOptions assigns control values, so the change events those assignments raise
    /// do not re-enter Changed and recurse.
    /// </summary>
    private bool _loading;
    private readonly ComboBox _pictures = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _dpi = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _quality = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _dedupe = new() { Text = "Remove unused objects, duplicate fonts and images", AutoSize = true };
    private readonly CheckBox _flatten = new() { Text = "Flatten markups into the sheets", AutoSize = true };
    private readonly CheckBox _thumbs = new() { Text = "Page thumbnails", AutoSize = true };
    private readonly CheckBox _embedded = new() { Text = "Embedded files (attachments)", AutoSize = true };
    private readonly CheckBox _private = new() { Text = "Other applications' private data", AutoSize = true };
    private readonly Label _result = new() { AutoSize = true };
    private readonly Label _detail = new() { AutoSize = true, ForeColor = SystemColors.GrayText };
    private readonly Button _checkButton = new() { Text = "Check Size", AutoSize = true };
    private readonly Button _saveAsButton = new() { Text = "Save As…", AutoSize = true };
    private readonly Button _replaceButton = new() { Text = "Replace", AutoSize = true };
    private readonly Button _cancel = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
    private readonly ToolTip _tips = new();
    /// <summary>
    /// Scales a size in logical pixels to the form's current DPI, so widths and paddings keep their
    /// proportions on high-DPI screens.
    /// </summary>
    private int Dp(int v) => LogicalToDeviceUnits(v);

    private void BuildControls(string? documentPath)
    {
        // Items are added in the same order as the option lists, so a combo's SelectedIndex is
        // also an index into PicturePresets, CustomDpis or CustomQualities; ReadOptions relies on
        // this.
        foreach (var preset in ReduceOptions.PicturePresets)
            _pictures.Items.Add(preset.Label);
        foreach (int dpi in ReduceOptions.CustomDpis)
            _dpi.Items.Add(ReduceOptions.DpiTitle(dpi));
        foreach (int quality in ReduceOptions.CustomQualities)
            _quality.Items.Add(ReduceOptions.QualityTitle(quality));
        _pictures.Width = Dp(250); _dpi.Width = Dp(100); _quality.Width = Dp(100);
        _pictures.AccessibleName = "Pictures"; _dpi.AccessibleName = "Custom resolution";
        _quality.AccessibleName = "Custom JPEG quality";
        _tips.SetToolTip(_pictures,
            "Scans and photos drawn finer than this are averaged down and stored as JPEG; gray stays gray. "
            + "Black-and-white scans are stored as fax (CCITT G4), never under 200 dpi. Line work, pictures with transparency and pictures under 150 KB are left as they are");
        _tips.SetToolTip(_private, "Data other programs keep for themselves (Illustrator's /PieceInfo); Allelin PDF's own data stays");
        _result.Font = new Font("Segoe UI Semibold", 12F);
        _result.AccessibleName = "Result";
        _detail.MaximumSize = new Size(Dp(440), 0);
        _detail.AccessibleName = "Summary";
        // Without a document path the Replace button gets an empty tip.
        _tips.SetToolTip(_replaceButton, documentPath == null ? "" : ReducePlan.For(documentPath, SafeWriter.WasBackedUp(documentPath)).ReplaceTip);
    }

    private void BuildLayout()
    {
        // Caption labels are anchored right so they sit against the control they describe in the
        // two-column grid.
        static Label Caption(string text) => new() { Text = text, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(Dp(16)) };
        root.Controls.Add(new Label { Text = "Reduce File Size", AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 3, 3, Dp(6)) });
        root.Controls.Add(new Label { Text = "Markups, links, bookmarks, page labels and measurements stay exactly as they are. Check the size first; nothing is written until you save.", AutoSize = true, MaximumSize = new Size(Dp(440), 0), ForeColor = SystemColors.GrayText, Margin = new Padding(3, 3, 3, Dp(8)) });
        // Controls fill this two-column grid left to right and row by row, so each empty label
        // keeps its check box or combo in the second column under the previous one.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        var custom = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        custom.Controls.Add(_dpi);
        custom.Controls.Add(_quality);
        grid.Controls.Add(Caption("Pictures:")); grid.Controls.Add(_pictures);
        grid.Controls.Add(new Label { AutoSize = true });          grid.Controls.Add(custom);
        grid.Controls.Add(Caption("Clean up:")); grid.Controls.Add(_dedupe);
        grid.Controls.Add(new Label { AutoSize = true });          grid.Controls.Add(_flatten);
        grid.Controls.Add(Caption("Discard".ToUpperInvariant())); grid.Controls.Add(_thumbs);
        grid.Controls.Add(new Label { AutoSize = true });          grid.Controls.Add(_embedded);
        grid.Controls.Add(new Label { AutoSize = true });          grid.Controls.Add(_private);
        root.Controls.Add(grid);
        _result.Margin = new Padding(3, Dp(10), 3, 0);
        root.Controls.Add(_result);
        root.Controls.Add(_detail);
        // A right-to-left flow puts the first control added at the far right: Replace, then Save
        // As, Check Size, and Cancel on the left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, Dp(10), 0, 0) };
        buttons.Controls.Add(_replaceButton);
        buttons.Controls.Add(_saveAsButton);
        buttons.Controls.Add(_checkButton);
        buttons.Controls.Add(_cancel);
        root.Controls.Add(buttons);
        Controls.Add(root);
    }

    private void ShowOptions(ReduceOptions o)
    {
        _loading = true;
        // The index setters raise SelectedIndexChanged; the _loading flag set just above keeps
        // those events from reaching the model.
        _pictures.SelectedIndex = o.PresetIndex;
        _dpi.SelectedIndex = o.CustomDpiIndex;
        _quality.SelectedIndex = o.CustomQualityIndex;
        _dedupe.Checked = o.Dedupe;
        _flatten.Checked = o.Flatten;
        _thumbs.Checked = o.Thumbnails;
        _embedded.Checked = o.Embedded;
        _private.Checked = o.PrivateData;
        _loading = false;
    }

    private ReduceOptions ReadOptions()
    {
        // A SelectedIndex of -1 (nothing selected) is clamped to 0, so the first preset is used
        // instead.
        var o = _model.Options.WithPreset(Math.Max(0, _pictures.SelectedIndex));
        // The custom combos are read only when the preset is custom and choosing it left the
        // options unchanged; after a switch to the custom preset, the values produced by
        // WithPreset stand and the combos are refreshed to them in Changed.
        if (o.IsCustom && o == _model.Options)
            o = o with
            {
                CustomDpi = ReduceOptions.CustomDpis[Math.Max(0, _dpi.SelectedIndex)],
                CustomQuality = ReduceOptions.CustomQualities[Math.Max(0, _quality.SelectedIndex)],
            };
        // The check boxes apply on top of whichever picture settings were chosen above.
        return o with { Dedupe = _dedupe.Checked, Flatten = _flatten.Checked, Thumbnails = _thumbs.Checked, Embedded = _embedded.Checked, PrivateData = _private.Checked };
    }

    /// <summary>An option changed: the model takes the new options and the controls
    /// show them again.</summary>
    private void Changed()
    {
        if (_loading)
            return;
        // The new options are written back to the controls, so the controls show whatever the
        // model now holds rather than what was clicked.
        _model.Options = ReadOptions();
        _model.Changed();
        ShowOptions(_model.Options);
        UpdateState();
    }

    private void UpdateState()
    {
        _result.Text = _model.Result;
        _detail.Text = _model.Detail;
        // Summary text turns red only while the model holds an error.
        _detail.ForeColor = _model.Error == null ? SystemColors.GrayText : Color.Firebrick;
        bool checking = _model.Checking;
        _checkButton.Enabled = !checking;
        _saveAsButton.Enabled = _model.CanWrite;
        _replaceButton.Enabled = _model.CanReplace;
        // The custom resolution and quality combos are locked while a check is running, and also
        // whenever the model disallows custom values.
        _dpi.Enabled = _quality.Enabled = _model.CustomEnabled && !checking;
        // Enter runs Check Size until a result can be written; after that it runs Save As.
        AcceptButton = _model.CanWrite ? _saveAsButton : _checkButton;
    }

    private async Task CheckAsync()
    {
        _model.Options = ReadOptions();
        DocToolsSettings.Shared.Reduce = _model.Options;     // the settings carry the options to the next sheet
        // The button state is refreshed before awaiting, so Check Size is disabled for the whole
        // duration of the request.
        _model.BeginCheck();
        UpdateState();
        var result = await _check(this, _model.Options.ForPage());
        // The sheet may have been closed while the request was pending; updating its controls then
        // would touch disposed objects.
        if (IsDisposed)
            return;
        if (result.Ok)
            _model.Succeed(ReduceReport.Parse(result.Value));
        else
            _model.Fail(result.Error);
        UpdateState();
    }

    private async Task WriteAsync(Func<IWin32Window, Task<bool>> write)
    {
        // Guards against the button being triggered while the model says nothing can be written.
        if (!_model.CanWrite)
            return;
        // A false result, for example a cancelled file prompt, leaves the sheet open so the user
        // can try again.
        if (await write(this) && !IsDisposed)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
