namespace Allelin;

/// <summary>
/// The frame for a page tool's dialog in the Windows program: its note at the top, the rows of
/// captioned controls, what goes below them, and the row of buttons with Cancel and the tool's
/// own button last. One implementation, so the dialogs cannot drift apart in how they look or
/// close. A dialog builds its rows with <see cref="Row"/>, then calls <see cref="Build"/>; the
/// caller shows it with ShowDialog, and anything but the tool's button is Cancel.
/// </summary>
internal abstract class PageToolDialog : Form
{
    private readonly int _width;
    private readonly Label _note;
    private readonly TableLayoutPanel _rows = new() { AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
    private readonly Button _cancel = new() { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };

    /// <summary>The dialog's tooltips.</summary>
    protected readonly ToolTip Tips = new();

    protected PageToolDialog(string title, string note, int width)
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
        _width = width;
        _note = Muted(note);
        CancelButton = _cancel;
        FormClosed += (_, _) => Tips.Dispose();
    }

    /// <summary>Logical units in this dialog's device pixels.</summary>
    protected int Dp(int value) => LogicalToDeviceUnits(value);

    /// <summary>A drop-down list of the items, spoken by its name, with the given item chosen.</summary>
    protected static ComboBox Popup(string name, IEnumerable<string> items, int selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = name, Width = 220 };
        box.Items.AddRange(items.Cast<object>().ToArray());
        if (selected < box.Items.Count) box.SelectedIndex = selected;
        return box;
    }

    /// <summary>
    /// A drop-down of a tool's areas. A choice that is not enabled is set back to the last one.
    /// </summary>
    protected static ComboBox ScopePopup(SheetScopeModel scope, string name)
    {
        var box = Popup(name, scope.Choices.Select(c => c.Title), scope.IndexOf(scope.Initial));
        // The last enabled row, restored when a disabled one is picked.
        var last = box.SelectedIndex;
        box.SelectedIndexChanged += (_, _) =>
        {
            if (box.SelectedIndex < 0) return;
            // Setting the index back raises the event again; that pass lands on an enabled row.
            if (!scope.Choices[box.SelectedIndex].Enabled) box.SelectedIndex = last;
            else last = box.SelectedIndex;
        };
        return box;
    }

    /// <summary>A label that wraps, in the dialog's quieter colour.</summary>
    protected static Label Muted(string text) =>
        new() { Text = text, AutoSize = true, ForeColor = SystemColors.GrayText };

    /// <summary>Controls side by side.</summary>
    protected static FlowLayoutPanel Line(params Control[] controls)
    {
        var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        line.Controls.AddRange(controls);
        return line;
    }

    /// <summary>A row of the form: its caption and its control. Returns the caption, so the
    /// dialog can show or hide the row with it.</summary>
    protected Label Row(string caption, Control control)
    {
        var label = new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Right, TextAlign = ContentAlignment.MiddleRight };
        if (control.AccessibleName is null && caption.Length > 0) control.AccessibleName = caption.TrimEnd(':');
        _rows.RowCount++;
        _rows.Controls.Add(label, 0, _rows.RowCount - 1);
        _rows.Controls.Add(control, 1, _rows.RowCount - 1);
        return label;
    }

    /// <summary>
    /// Lays out the dialog: the note, the rows, what goes below them, and the button row with
    /// the extra buttons at the left and Cancel and <paramref name="primary"/> at the right.
    /// Enter presses the primary button.
    /// </summary>
    protected void Build(Button primary, Control[]? below = null, Button[]? extraButtons = null)
    {
        var content = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Dock = DockStyle.Fill,
        };
        _note.MaximumSize = new Size(Dp(_width) - Padding.Horizontal, 0);
        // Mono's wrapping label reports one line's height to the layout, so it is given its wrapped height.
        _note.MinimumSize = new Size(0, _note.GetPreferredSize(new Size(_note.MaximumSize.Width, 0)).Height);
        _note.Margin = new Padding(0, 0, 0, Dp(8));
        content.Controls.Add(_note);
        content.Controls.Add(_rows);
        foreach (var control in below ?? []) content.Controls.Add(control);

        var buttons = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, Dp(8), 0, 0) };
        buttons.MinimumSize = new Size(Dp(_width) - Padding.Horizontal, 0);
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        buttons.Controls.Add(Line(extraButtons ?? []), 0, 0);
        buttons.Controls.Add(Line(_cancel, primary), 1, 0);
        content.Controls.Add(buttons);

        Controls.Add(content);
        AcceptButton = primary;
    }

    /// <summary>A folder's path, shown as a quiet label, and the button that picks it.</summary>
    protected static (Label Path, Button Browse) FolderControls() =>
        (new Label { AutoSize = false, AutoEllipsis = true, ForeColor = SystemColors.GrayText, Anchor = AnchorStyles.Left },
            new Button { Text = "Choose…", AutoSize = true });

    /// <summary>The chosen folder, or a prompt when there is none; the tooltip holds the full path.</summary>
    protected void ShowFolder(Label label, string? folder)
    {
        label.Text = folder is null ? "Choose a folder" : PageTools.ShortPath(folder);
        Tips.SetToolTip(label, folder ?? "");
    }

    /// <summary>Asks for a folder, starting at <paramref name="current"/>; null when cancelled
    /// (or when OK was pressed with no folder chosen, which Mono's dialog allows).</summary>
    protected string? AskFolder(string description, string? current)
    {
        using var dialog = new FolderBrowserDialog { Description = description, SelectedPath = current ?? "" };
        return dialog.ShowDialog(this) == DialogResult.OK && dialog.SelectedPath.Length > 0 ? dialog.SelectedPath : null;
    }
}
