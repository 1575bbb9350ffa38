namespace Allelin;

/// <summary>
/// The Overlay Pages dialog of the Windows program: up to four sheets of this document or of other
/// PDF files, each in its own colour, aligned automatically or not at all, with a preview of the
/// result; it inserts the overlay as a new sheet or saves it as a new file. What it chose is
/// <see cref="OverlayModel"/>'s; null when cancelled. The Windows program has no window to pick
/// points in yet, so choosing Pick Points is handed to the model as a cancelled pick.
/// </summary>
internal sealed class OverlayPagesDialog : PageToolDialog
{
    private readonly OverlayHost _host;
    private readonly OverlayModel _model;
    private readonly System.Windows.Forms.Timer _timer = new();
    private readonly TableLayoutPanel _rows = new() { AutoSize = true, ColumnCount = 5, Margin = Padding.Empty };
    private readonly Button _add = new() { Text = "+ Add Sheet", AutoSize = true };
    private readonly ComboBox _align = Popup("Alignment", OverlayPages.Alignments.Select(a => a.Title), 0);
    private readonly RadioButton _insert = new() { Text = "Insert as New Sheet", AutoSize = true, Checked = true };
    private readonly RadioButton _save = new() { Text = "Save as PDF…", AutoSize = true };
    private readonly PictureBox _preview = new() { SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Preview of the overlay" };
    private readonly Label _line = Muted("");
    private readonly Button _ok = new() { Text = "Overlay", AutoSize = true };
    /// <summary>Counts preview runs; a run shows its answer only when no later one started.</summary>
    private int _generation;
    /// <summary>True while the code itself sets controls, so their handlers don't take it as a choice.</summary>
    private bool _loading;
    private string _label = "";
    private OverlayChoice? _choice;

    private OverlayPagesDialog(OverlayHost host, IReadOnlyList<OverlaySource> initial)
        : base("Overlay Pages", "Up to four sheets, each in its own colour, laid over each other.", 520)
    {
        _host = host;
        _model = new OverlayModel(initial, host.Context.SheetCount);
        _preview.Size = new Size(Dp(480), Dp(300));
        Tips.SetToolTip(_align, "Automatic finds the offset between the sheets (plot shifts up to 48 pt); "
            + "None lays the top left corners together");
        Tips.SetToolTip(_insert, "A new sheet right after the first sheet, named “Overlay of …”; Edit ▸ Undo takes it out");
        _add.Click += (_, _) =>
        {
            if (_model.AddSource()) SourcesChanged();
        };
        _align.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            // Picking points needs a window the Windows program doesn't have yet.
            if (_model.SetAlign(OverlayPages.AlignAt(_align.SelectedIndex))) _model.PickCancelled();
            UpdateAlignControls();
            SchedulePreview();
        };
        _insert.CheckedChanged += (_, _) => _model.Output = _insert.Checked ? OverlayOutput.Insert : OverlayOutput.Save;
        _ok.Click += (_, _) => Accept();
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            _ = RunPreviewAsync();
        };
        Row("", _rows);
        Row("", _add);
        Row("Alignment:", _align);
        Row("Output:", Line(_insert, _save));
        Build(_ok, [_preview, _line]);
        RebuildRows();
        UpdateAlignControls();
        // Every way of closing ends here; a preview still running discards its answer.
        FormClosed += (_, _) =>
        {
            _timer.Stop();
            _timer.Dispose();
            _generation++;
            _host.Release();
        };
        // The first preview comes at once, not after the usual delay.
        SchedulePreview(TimeSpan.FromMilliseconds(30));
    }

    /// <summary>The chosen sources and output, or null when cancelled.</summary>
    public static OverlayChoice? Ask(IWin32Window owner, OverlayHost host, IReadOnlyList<OverlaySource> initial)
    {
        using var dialog = new OverlayPagesDialog(host, initial);
        dialog.ShowDialog(owner);
        return dialog._choice;
    }

    private void RebuildRows()
    {
        _loading = true;
        _rows.SuspendLayout();
        _rows.Controls.Clear();
        _rows.RowCount = 0;
        IReadOnlyList<string> others = _host.Context.Others;
        for (int i = 0; i < _model.Sources.Count; i++)
        {
            int row = i;
            OverlaySource source = _model.Sources[i];
            var number = new Label { Text = (i + 1).ToString(), AutoSize = true, Anchor = AnchorStyles.Left };
            var colour = new Button { Width = Dp(28), BackColor = Chrome.Hex(source.Color), AccessibleName = OverlayPages.ColorLabel(i) };
            Tips.SetToolTip(colour, OverlayPages.ColorName(source.Color));
            colour.Click += (_, _) =>
            {
                using var pick = new ColorDialog { Color = colour.BackColor };
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                _model.SetColor(row, Styles.Hex(pick.Color.R, pick.Color.G, pick.Color.B));
                colour.BackColor = pick.Color;
                Tips.SetToolTip(colour, OverlayPages.ColorName(_model.Sources[row].Color));
                SchedulePreview();
            };
            // Index 0 is this document, then the other files, then Choose File….
            var file = Popup(OverlayPages.FileLabel(i), OverlayPages.FileItems(others), OverlayPages.FileIndex(source.File, others));
            file.Width = Dp(180);
            Tips.SetToolTip(file, source.File ?? _host.Context.ThisName);
            file.SelectedIndexChanged += (_, _) =>
            {
                if (!_loading) FileChosen(row, file.SelectedIndex);
            };
            IReadOnlyList<string> labels = _host.Context.SheetItems(source.File);
            var sheet = Popup(OverlayPages.SheetLabel(i), labels, source.Page);
            sheet.SelectedIndexChanged += (_, _) =>
            {
                if (_loading || sheet.SelectedIndex < 0) return;
                _model.SetPage(row, sheet.SelectedIndex);
                SourcesChanged(rebuild: false);
            };
            var remove = new Button { Text = "−", Width = Dp(28), Enabled = _model.CanRemove, AccessibleName = OverlayPages.RemoveLabel(i) };
            Tips.SetToolTip(remove, OverlayPages.RemoveLabel(i));
            remove.Click += (_, _) =>
            {
                if (_model.RemoveSource(row)) SourcesChanged();
            };
            _rows.RowCount++;
            _rows.Controls.AddRange([number, colour, file, sheet, remove]);
        }
        _rows.ResumeLayout();
        _add.Enabled = _model.CanAdd;
        _loading = false;
    }

    private void FileChosen(int row, int index)
    {
        IReadOnlyList<string> others = _host.Context.Others;
        if (index <= 0) _model.SetFile(row, null);
        else if (index <= others.Count) _model.SetFile(row, others[index - 1]);
        else
        {
            _ = ChooseFileAsync(row);
            return;
        }
        SourcesChanged();
    }

    /// <summary>Picks a file for a row and counts its sheets before adopting it; a file that can't
    /// be read is reported and the row keeps what it had.</summary>
    private async Task ChooseFileAsync(int row)
    {
        OverlayContext ctx = _host.Context;
        string? path;
        using (var open = new OpenFileDialog
        {
            Title = "Choose File", Filter = "PDF documents (*.pdf)|*.pdf",
            InitialDirectory = ctx.ThisPath is null ? "" : Path.GetDirectoryName(ctx.ThisPath),
        })
        {
            path = open.ShowDialog(this) == DialogResult.OK ? open.FileName : null;
        }
        if (path != null)
        {
            if (ctx.IsThisDocument(path)) _model.SetFile(row, null, 0);
            else
            {
                (int count, string? error) = await _host.CountSheets(path);
                if (IsDisposed) return;
                if (count <= 0)
                {
                    MessageBox.Show(this, error ?? "", "Couldn't read “" + Path.GetFileName(path) + "”",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    path = null;
                }
                else
                {
                    ctx.Learn(path, count);
                    _model.SetFile(row, path, 0);
                }
            }
        }
        if (IsDisposed) return;
        // Rebuilt either way, which also takes "Choose File…" off the row.
        if (path != null) SourcesChanged();
        else BeginInvoke(new Action(RebuildRows));
    }

    private void SourcesChanged(bool rebuild = true)
    {
        // Rebuilt once the combo box's own handler has returned.
        if (rebuild) BeginInvoke(new Action(RebuildRows));
        UpdateAlignControls();
        SchedulePreview();
    }

    private void UpdateAlignControls()
    {
        _loading = true;
        _align.SelectedIndex = OverlayPages.AlignIndex(_model.Align);
        _loading = false;
        _ok.Enabled = _model.CanOverlay;
    }

    private void SchedulePreview(TimeSpan? delay = null)
    {
        _timer.Stop();
        _timer.Interval = (int)(delay ?? OverlayPages.PreviewDelay).TotalMilliseconds;
        _timer.Start();
    }

    private async Task RunPreviewAsync()
    {
        if (IsDisposed) return;
        int generation = ++_generation;
        PageCallResult result = await _host.Preview(_model.ToSpec(_host.UrlFor));
        if (IsDisposed || generation != _generation) return;
        if (!result.Ok)
        {
            // A cancelled run keeps the previous image; any other failure clears it.
            if (OverlayPages.IsCancelled(result.Error)) return;
            SetImage(null);
            _label = "";
            _line.Text = OverlayPages.PreviewLine(null, result.Error);
            return;
        }
        OverlayPreview shown = OverlayPreview.Parse(result.Value)!;
        SetImage(shown.Png);
        _label = shown.Label;
        _line.Text = OverlayPages.PreviewLine(shown, null);
    }

    /// <summary>Shows the PNG, or nothing when there is none or it can't be read.</summary>
    private void SetImage(byte[]? png)
    {
        Image? old = _preview.Image;
        Image? image = null;
        if (png != null)
        {
            try { image = Image.FromStream(new MemoryStream(png)); }
            catch (ArgumentException) { }
        }
        _preview.Image = image;
        old?.Dispose();
    }

    private void Accept()
    {
        if (!_model.CanOverlay) return;
        string? savePath = null;
        if (_model.Output == OverlayOutput.Save)
        {
            // Cancelling the save dialog keeps this dialog open.
            savePath = _host.AskSavePath(this, OverlayPages.SaveFileName(_label));
            if (savePath == null) return;
        }
        _choice = new OverlayChoice(_model, savePath);
        DialogResult = DialogResult.OK;
    }
}
