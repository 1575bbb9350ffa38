namespace Allelin;

/// <summary>The modal progress window of a page run that is already going (a set operation, an
/// overlay): a line of text, a bar and Cancel. The run's end closes it; any other close asks the
/// run to stop and waits for it.</summary>
internal abstract class ProgressSheet : SheetForm
{
    protected readonly Label Line = new() { AutoSize = false, AutoEllipsis = true };
    protected readonly ProgressBar Bar = new() { Maximum = 1000 };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true };
    private readonly Func<Task> _onCancel;
    private bool _finished;

    protected ProgressSheet(string title, Func<Task> onCancel)
    {
        _onCancel = onCancel;
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Line.Size = new Size(LogicalToDeviceUnits(360), LogicalToDeviceUnits(20));
        Bar.Size = new Size(LogicalToDeviceUnits(360), LogicalToDeviceUnits(14));
        Bar.AccessibleName = title;
        _cancel.Click += (_, _) => Cancel();
        CancelButton = _cancel;
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_cancel);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.Controls.Add(Line);
        layout.Controls.Add(Bar);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
    }

    protected bool Stopping => !_cancel.Enabled;

    /// <summary>Sets the bar to a fraction of done; null makes it run without an end.</summary>
    protected void Fill(double? fraction)
    {
        if (fraction is not { } f) { Bar.Style = ProgressBarStyle.Marquee; return; }
        Bar.Style = ProgressBarStyle.Continuous;
        Bar.Value = (int)Math.Round(Math.Clamp(f, 0, 1) * Bar.Maximum);
    }

    /// <summary>Shows the window until <paramref name="run"/> ends.</summary>
    public void Run(IWin32Window owner, Task run)
    {
        Shown += (_, _) => run.ContinueWith(_ => { if (!IsDisposed) BeginInvoke((Action)Finish); }, TaskScheduler.Default);
        if (!run.IsCompleted) ShowDialog(owner);
    }

    private void Cancel()
    {
        if (Stopping) return;
        _cancel.Enabled = false;
        Line.Text = "Stopping…";
        _ = _onCancel();
    }

    private void Finish()
    {
        _finished = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_finished)
        {
            e.Cancel = true;
            Cancel();
            return;
        }
        base.OnFormClosing(e);
    }
}
