/*
 * A modal dialog that asks for one text value: Ask builds it with the prompt, default text and
 * single or multiline box, shows it over the owner, and returns the box's text on OK or null on
 * Cancel. The label, box and button row stack top-down in an autosizing panel, so the window grows
 * to fit them.
 */
namespace Allelin;

/// <summary>Asks for one line of text (or several, for a reply): a prompt, the box, OK and Cancel.</summary>
internal sealed class InputDialog : SheetForm
{
    private readonly TextBox _box;

    private InputDialog(string title, string prompt, string def, bool multiline)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // LogicalToDeviceUnits scales the 360-pixel width with the screen's DPI, and the label's
        // maximum width wraps long prompts at the box's width.
        var label = new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(360), 0) };
        // With AcceptsReturn false, Enter still presses OK in a multiline box.
        _box = new TextBox
        {
            Text = def, Multiline = multiline, AcceptsReturn = false, AccessibleName = prompt.TrimEnd(':'),
            Width = LogicalToDeviceUnits(360), Height = multiline ? LogicalToDeviceUnits(90) : 0,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Right-to-left flow puts OK, added first, at the right edge.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        var layout = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        layout.Controls.AddRange(new Control[] { label, _box, buttons });
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
        // Selecting the default text on show lets typing replace it.
        Shown += (_, _) => _box.SelectAll();
    }

    /// <summary>The text entered, or null when the dialog was cancelled.</summary>
    public static string? Ask(IWin32Window owner, string title, string prompt, string? def = "", bool multiline = false)
    {
        using var dialog = new InputDialog(title, prompt, def ?? "", multiline);
        // The text is read before the using block disposes the dialog.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._box.Text : null;
    }
}
