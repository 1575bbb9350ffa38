namespace Allelin;

/// <summary>
/// The progress window for one recognition run in the Windows program: the sheet being read, a
/// bar, and Cancel. Run shows it modally until the recognition ends; every way of closing it
/// while the run goes on is a cancel.
/// </summary>
internal sealed class OcrProgressDialog : Form
{
    private readonly Action _onCancel;
    private readonly Label _label = new() { Text = "Reading the sheets…", AutoSize = false, AutoEllipsis = true, Width = 380 };
    private readonly ProgressBar _bar = new() { Width = 380, Maximum = 1000, AccessibleName = "Recognize Text (OCR)" };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    private bool _stopping;
    private bool _done;

    public OcrProgressDialog(Action onCancel)
    {
        _onCancel = onCancel;
        Text = "Recognize Text (OCR)";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        var content = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill,
        };
        _cancel.Anchor = AnchorStyles.Right;
        content.Controls.AddRange([_label, _bar, _cancel]);
        Controls.Add(content);
        CancelButton = _cancel;
        _cancel.Click += (_, _) => Cancel();
        // Until the run ends, closing means cancelling; the window closes when the run does.
        FormClosing += (_, e) =>
        {
            if (_done) return;
            e.Cancel = true;
            Cancel();
        };
    }

    /// <summary>Shows the window over the owner until the recognition has ended.</summary>
    public void Run(IWin32Window owner, Task recognition)
    {
        if (recognition.IsCompleted) return;
        recognition.ContinueWith(_ => BeginInvoke(new Action(() =>
        {
            _done = true;
            Close();
        })), TaskScheduler.FromCurrentSynchronizationContext());
        ShowDialog(owner);
    }

    public void Update(int done, int total, string text)
    {
        // After stopping, updates are ignored, so the "Stopping" text stays on screen.
        if (_done || _stopping || IsDisposed) return;
        _bar.Value = (int)(Math.Min(Math.Max((double)done / Math.Max(1, total), 0d), 1d) * _bar.Maximum);
        _label.Text = text;
    }

    private void Cancel()
    {
        // The run is cancelled at most once, however many ways the user tries to close.
        if (_stopping || _done) return;
        _stopping = true;
        _cancel.Enabled = false;
        _label.Text = "Stopping after this part of the sheet…";
        _onCancel();
    }
}
