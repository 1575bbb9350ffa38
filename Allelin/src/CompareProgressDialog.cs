/*
 * Shows a modal progress window for a comparison that runs as a Task, and turns every way of
 * closing it into a cancel request. The caller constructs it with the step total, the latest
 * progress message (if any) and a cancel callback, then calls Run. Run shows the dialog and, once
 * it is on screen, attaches a continuation that marshals Finish back to the UI thread when the
 * task ends. Update repaints the label and bar from each message. Until Finish has set _finished,
 * the Cancel button, Escape and any close attempt all go through Cancel, which calls the callback
 * once.
 */
using System.Windows.Forms;

namespace Allelin;

/// <summary>Shows what a running comparison is doing and carries its Cancel button. Shown
/// modally; the comparison task's end closes it.</summary>
internal sealed class CompareProgressDialog : SheetForm
{
    private readonly Label _label;
    private readonly ProgressBar _bar;
    private readonly Button _cancel;
    private readonly Action _onCancel;
    /// <summary>
    /// Set only by Finish. It stops late updates and is the one condition under which OnFormClosing
    /// lets the form close.
    /// </summary>
    private bool _finished;

    /// <summary>
    /// latest may be null. When given, it replays the most recent message, so a dialog opened after
    /// work has begun shows the current step straight away.
    /// </summary>
    public CompareProgressDialog(int total, CompareProgressMessage latest, Action onCancel)
    {
        _label = new Label { Text = "Comparing…", AutoSize = true };
        _bar = new ProgressBar();
        _cancel = new Button { Text = "Cancel", AutoSize = true };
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
        _bar.Width = LogicalToDeviceUnits(320);
        _bar.Height = LogicalToDeviceUnits(14);
        _bar.AccessibleName = "Comparison progress";
        _cancel.AccessibleName = "Cancel the comparison";
        _cancel.Click += (_, _) => Cancel();
        // Escape clicks this button, so it reaches Cancel through the Click handler above.
        CancelButton = _cancel;

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        buttons.Controls.Add(_cancel);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(16)) };
        layout.Controls.Add(_label);
        layout.Controls.Add(_bar);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Starts the bar from an empty message sized by total, before any real progress is known.
        SetBar(new CompareProgressMessage(0, total, 0, false));
        if (latest is not null)
        {
            Update(latest);
        }
    }

    private void SetBar(CompareProgressMessage p)
    {
        if (p.Determinate)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            // Maximum is at least 1, so a total of 0 still gives a valid range. Done is clamped
            // into 0..Maximum, so 12 done of 10 shows a full bar and -1 shows an empty one.
            _bar.Maximum = Math.Max(1, p.Total);
            _bar.Value = Math.Clamp(p.Done, 0, _bar.Maximum);
        }
        else
        {
            // Marquee animates without using Value or Maximum, so those keep their last values.
            _bar.Style = ProgressBarStyle.Marquee;
        }
    }

    public void Update(CompareProgressMessage p)
    {
        if (_finished)
        {
            // After Finish the form is closing, so messages still queued from the worker are
            // dropped.
            return;
        }

        // Once Cancel is pressed, only a message that confirms the cancel repaints the label.
        if (!p.Cancelled && !_cancel.Enabled)
        {
            return;
        }

        _label.Text = p.Text;
        SetBar(p);
    }

    private void Cancel()
    {
        // Cancel can be reached from the button, Escape and close attempts. Disabling the button
        // on the first call makes onCancel run at most once.
        if (!_cancel.Enabled)
        {
            return;
        }

        _cancel.Enabled = false;
        _label.Text = "Stopping after this sheet…";
        _onCancel();
    }

    public void Run(IWin32Window owner, Task task)
    {
        // The continuation is attached only once the form is shown, so the handle BeginInvoke
        // needs exists and Close lands on a visible modal form. It runs on the thread pool whether
        // the task succeeds, faults or is cancelled. It marshals Finish to the UI thread and skips
        // a form that is already disposed.
        Shown += (_, _) => task.ContinueWith(
            _ => { if (!IsDisposed) BeginInvoke(Finish); },
            TaskScheduler.Default);
        // Blocks until Finish closes the form.
        ShowDialog(owner);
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
            // While the task runs the close is refused and treated as a cancel request; the form
            // closes later, when the task's end calls Finish.
            e.Cancel = true;
            Cancel();
            return;
        }

        base.OnFormClosing(e);
    }
}
