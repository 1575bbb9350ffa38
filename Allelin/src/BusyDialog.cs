namespace Allelin;

/// <summary>A small modal window saying what is being done, open until the work ends; it has no
/// button, since the work can't be stopped half way.</summary>
internal sealed class BusyDialog : SheetForm
{
    private BusyDialog(string text)
    {
        Text = Edition.DisplayName;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ControlBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layout.Controls.Add(new Label { Text = text, AutoSize = true });
        layout.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = LogicalToDeviceUnits(260) });
        Controls.Add(layout);
    }

    /// <summary>Shows the window over <paramref name="owner"/> until <paramref name="work"/> ends.</summary>
    public static void Run(IWin32Window owner, string text, Task work)
    {
        if (work.IsCompleted) return;
        using var dialog = new BusyDialog(text);
        // The continuation runs on the UI thread the dialog's loop pumps, and ends the loop.
        work.ContinueWith(_ => dialog.BeginInvoke(new Action(dialog.Close)), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        dialog.ShowDialog(owner);
    }
}
