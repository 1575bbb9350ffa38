/*
 * Shows a modal progress window for a doc-tools job that runs as a Task, with the state itself
 * kept in a DocToolsProgressModel. Each message goes to the model through Apply, and Sync copies
 * the model's label, mode and fraction onto the label and bar. Run shows the dialog and, once it
 * is on screen, attaches a continuation that marshals Finish to the UI thread when the task ends.
 * Until Finish has set _finished, the Cancel button, Escape and close attempts all go through
 * Cancel, which stops the model, repaints and calls the callback once.
 */
namespace Allelin;

/// <summary>A modal window showing the current doc-tools job's progress (Marquee while the
/// job has no step count, Continuous once it does). State lives in
/// <see cref="DocToolsProgressModel"/>, where it can be tested without a window.</summary>
internal sealed class DocToolsProgressDialog : SheetForm
{
    private readonly Label _label;
    private readonly ProgressBar _bar;
    private readonly Button _cancel;
    private readonly DocToolsProgressModel _model;
    private readonly Action _onCancel;
    /// <summary>
    /// Set only by Finish. It stops further updates and is the one condition under which the form
    /// may close.
    /// </summary>
    private bool _finished;

    public DocToolsProgressDialog(string verb, Action onCancel)
    {
        // A fixed-size label with AutoEllipsis cuts long text with an ellipsis instead of widening
        // the dialog as each message arrives.
        _label = new Label { AutoSize = false, AutoEllipsis = true };
        _bar = new ProgressBar();
        _cancel = new Button { Text = "Cancel", AutoSize = true };
        _model = new DocToolsProgressModel(verb);
        _onCancel = onCancel;
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false; // Escape and Alt+F4 go through Cancel, not around it
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _label.Width = LogicalToDeviceUnits(380);
        _label.Height = LogicalToDeviceUnits(20);
        _bar.Width = LogicalToDeviceUnits(380);
        _bar.Height = LogicalToDeviceUnits(14);
        // With a range of 1000, a fraction of 0.4567 becomes Math.Round(456.7) = 457. The clamp in
        // Sync keeps fractions outside 0..1 on the bar, so 1.2 shows as 1000.
        _bar.Maximum = 1000; // tenths of a percent
        _bar.AccessibleName = verb;
        _cancel.AccessibleName = "Cancel";
        _cancel.Click += (_, _) => Cancel();
        CancelButton = _cancel;

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill
        };
        buttons.Controls.Add(_cancel);
        var layout = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(16))
        };
        layout.Controls.Add(_label);
        layout.Controls.Add(_bar);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Paints the new model's initial state, so the window shows a label and bar mode before
        // the first message.
        Sync();
    }

    private void Sync()
    {
        _label.Text = _model.Label;
        if (_model.Determinate)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Value = Math.Clamp((int)Math.Round(_model.Fraction * 1000), 0, 1000);
        }
        else
        {
            // Marquee animates without using Value, which keeps its last setting.
            _bar.Style = ProgressBarStyle.Marquee;
        }
    }

    public void Update(DocToolsProgressMessage p)
    {
        if (_finished)
        {
            // Messages that arrive after Finish are dropped, because the form is already closing.
            return;
        }

        // The model decides what the message changes; Sync only mirrors the result onto the
        // controls.
        _model.Apply(p);
        Sync();
    }

    private void Cancel()
    {
        // Cancel can come from the button, Escape or a close attempt. The disabled button marks
        // that it already ran, so onCancel is called at most once.
        if (!_cancel.Enabled)
        {
            return;
        }

        _cancel.Enabled = false;
        // The model is stopped and synced before the callback, so the window shows the stopped
        // state even while the callback is still running.
        _model.Stop();
        Sync();
        _onCancel();
    }

    public void Run(IWin32Window owner, Task task)
    {
        // Attached once the form is shown, so BeginInvoke has a handle. The continuation runs on
        // the thread pool however the task ends, marshals Finish to the UI thread, and skips a
        // disposed form.
        Shown += (_, _) => task.ContinueWith(
            _ => { if (!IsDisposed) BeginInvoke(Finish); },
            TaskScheduler.Default);
        ShowDialog(owner); // modal; the task's end calls Finish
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
            e.Cancel = true; // only Finish closes a running job's dialog
            // The refused close becomes a cancel request; the task's end still closes the form
            // later through Finish.
            Cancel();
            return;
        }

        base.OnFormClosing(e);
    }
}
