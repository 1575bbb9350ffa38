// .NET Framework 4.8 (and Mono's Windows Forms) lack the TaskDialog API of .NET 5's Windows
// Forms, which the Windows files call. This is that API's members the files use, shown as a plain
// Windows Forms dialog: icon, heading, text, an optional check box and a row of buttons; it
// returns the button clicked, or Cancel when the dialog is closed otherwise.
namespace System.Windows.Forms
{
    /// <summary>
    /// ShowDialog maps each value to a system icon; ShieldSuccessGreenBar shows the plain shield
    /// icon, and a page with no icon gets no picture cell.
    /// </summary>
    public enum TaskDialogIcon { Information, Warning, Error, ShieldSuccessGreenBar }

    /// <summary>
    /// When an owner is given the form is centred on it; with no owner it is centred on the screen.
    /// </summary>
    public enum TaskDialogStartupLocation { CenterOwner }

    public class TaskDialogButton
    {
        public TaskDialogButton(string? text = null, bool enabled = true, bool allowCloseDialog = true)
        {
            Text = text;
            Enabled = enabled;
            AllowCloseDialog = allowCloseDialog;
        }

        public string? Text { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// When false, a click still raises Click, but the dialog stays open and the button does
        /// not become the result.
        /// </summary>
        public bool AllowCloseDialog { get; set; }
        public event EventHandler? Click;
        internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Each read builds a new instance, so a Click handler added to one read is not on the
        /// next; attach handlers to the instance that goes on the page.
        /// </summary>
        public static TaskDialogButton OK => new("OK");
        public static TaskDialogButton Cancel => new("Cancel");

        // The standard buttons are made afresh on each read, and one equals another by its text,
        // as the framework's do.
        internal bool Standard => Text is "OK" or "Cancel" or "Yes" or "No" or "Close";
        /// <summary>
        /// A custom button equals only itself, while any button whose text is a standard name
        /// counts as standard; so new TaskDialogButton("OK") == TaskDialogButton.OK is true.
        /// </summary>
        public override bool Equals(object? obj) =>
            ReferenceEquals(this, obj) || (Standard && obj is TaskDialogButton b && b.Standard && b.Text == Text);
        /// <summary>
        /// Kept in step with Equals: the hash comes from the text for standard buttons and from
        /// identity otherwise.
        /// </summary>
        public override int GetHashCode() => Standard ? Text!.GetHashCode() : base.GetHashCode();
        /// <summary>
        /// A null left side equals only null; a non-null left side never equals null, because
        /// Equals fails both tests.
        /// </summary>
        public static bool operator ==(TaskDialogButton? a, TaskDialogButton? b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(TaskDialogButton? a, TaskDialogButton? b) => !(a == b);
    }

    public class TaskDialogVerificationCheckBox
    {
        public TaskDialogVerificationCheckBox(string? text = null, bool isChecked = false)
        {
            Text = text;
            Checked = isChecked;
        }

        public string? Text { get; set; }
        public bool Checked { get; set; }
    }

    public class TaskDialogButtonCollection : Collections.ObjectModel.Collection<TaskDialogButton>
    {
    }

    public class TaskDialogPage
    {
        public string? Caption { get; set; }
        public string? Heading { get; set; }
        public string? Text { get; set; }
        public TaskDialogIcon? Icon { get; set; }
        /// <summary>
        /// Read only when the form is closing: if false, and no button equals Cancel, a user close
        /// without a pressed button is refused.
        /// </summary>
        public bool AllowCancel { get; set; }
        public TaskDialogButton? DefaultButton { get; set; }
        public TaskDialogVerificationCheckBox? Verification { get; set; }
        public TaskDialogButtonCollection Buttons { get; set; } = new();
    }

    public static class TaskDialog
    {
        public static TaskDialogButton ShowDialog(IWin32Window? owner, TaskDialogPage page,
            TaskDialogStartupLocation startupLocation = TaskDialogStartupLocation.CenterOwner)
        {
            // A page with no buttons gets a lone OK. The result starts as Cancel, so any close
            // that is not a button press reports Cancel.
            var buttons = page.Buttons.Count > 0 ? page.Buttons.ToList() : new List<TaskDialogButton> { TaskDialogButton.OK };
            TaskDialogButton result = TaskDialogButton.Cancel;
            using var form = new Form
            {
                Text = page.Caption ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                StartPosition = owner != null && startupLocation == TaskDialogStartupLocation.CenterOwner
                    ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen,
                Padding = new Padding(12),
            };
            // Icon in cell (0,0), text column in (1,0), and the button row in (0,1), spanning both
            // columns.
            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
            var icon = page.Icon switch
            {
                TaskDialogIcon.Information => SystemIcons.Information,
                TaskDialogIcon.Warning => SystemIcons.Warning,
                TaskDialogIcon.Error => SystemIcons.Error,
                TaskDialogIcon.ShieldSuccessGreenBar => SystemIcons.Shield,
                _ => null,
            };
            if (icon != null)
                layout.Controls.Add(new PictureBox { Image = icon.ToBitmap(), Size = new Drawing.Size(32, 32) }, 0, 0);
            // A MaximumSize of 420 by 0 makes each label wrap at 420 pixels and grow downward as
            // far as the text needs.
            var words = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            if (!string.IsNullOrEmpty(page.Heading))
                words.Controls.Add(new Label { Text = page.Heading, AutoSize = true, MaximumSize = new Drawing.Size(420, 0),
                    Font = new Drawing.Font(Control.DefaultFont.FontFamily, 11f, Drawing.FontStyle.Bold) });
            if (!string.IsNullOrEmpty(page.Text))
                words.Controls.Add(new Label { Text = page.Text, AutoSize = true, MaximumSize = new Drawing.Size(420, 0) });
            CheckBox? verification = null;
            if (page.Verification != null)
                words.Controls.Add(verification = new CheckBox { Text = page.Verification.Text, Checked = page.Verification.Checked, AutoSize = true });
            layout.Controls.Add(words, 1, 0);
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            // The row fills from the right, so adding the buttons in reverse keeps page order: for
            // A, B, C, the row adds C first at the far right and shows A B C left to right.
            foreach (var button in Enumerable.Reverse(buttons))
            {
                var control = new Button { Text = button.Text, Enabled = button.Enabled, AutoSize = true };
                control.Click += (_, _) =>
                {
                    button.OnClick();
                    if (!button.AllowCloseDialog) return;
                    // The result is the page's own button object, not the control, so callers can
                    // compare it with the instances they added. It is set before Close so the
                    // closing check sees a non-Cancel result and lets the close through.
                    result = button;
                    form.Close();
                };
                row.Controls.Add(control);
                // The default button also takes the focus, so that Enter presses it and not the
                // first button in the tab order.
                if (button == page.DefaultButton)
                {
                    form.AcceptButton = control;
                    form.Shown += (_, _) => control.Focus();
                }
            }
            layout.Controls.Add(row, 0, 1);
            layout.SetColumnSpan(row, 2);
            form.Controls.Add(layout);
            // Form.Close from a button also arrives here as UserClosing. A pressed Cancel-text
            // button still passes, because buttons then contains Cancel.
            form.FormClosing += (_, e) =>
            {
                // Closing by the caption button or Escape counts only where the page allows it.
                if (e.CloseReason == CloseReason.UserClosing && result == TaskDialogButton.Cancel
                    && !page.AllowCancel && !buttons.Contains(TaskDialogButton.Cancel))
                    e.Cancel = true;
            };
            form.ShowDialog(owner);
            // The check box state is copied back only after the dialog closes, so callers read
            // page.Verification.Checked once ShowDialog returns.
            if (verification != null) page.Verification!.Checked = verification.Checked;
            return result;
        }
    }
}
