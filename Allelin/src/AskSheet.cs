namespace Allelin;

/// <summary>The small modal questions of the Windows program (a set operation's choices, where to
/// move sheets, from when to show changes, joining a sync server): a line of detail, the
/// question's fields, and the action and Cancel buttons.</summary>
internal abstract class AskSheet : SheetForm
{
    private readonly TableLayoutPanel _layout;

    protected AskSheet(string title, string? detail, string action)
    {
        Text = title;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _layout = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        if (detail is { Length: > 0 })
            Row(null, new Label { Text = detail, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(360), 0) });
        var ok = new Button { Text = action, DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        Buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        Buttons.Controls.AddRange(new Control[] { cancel, ok });
        Controls.Add(_layout);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private FlowLayoutPanel Buttons { get; }

    /// <summary>Adds a field, with its caption when there is one; the field is named by it.</summary>
    protected T Row<T>(string? caption, T field) where T : Control
    {
        if (caption != null)
        {
            _layout.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            field.AccessibleName ??= caption.TrimEnd(':');
            _layout.Controls.Add(field);
        }
        else
        {
            _layout.Controls.Add(field);
            _layout.SetColumnSpan(field, 2);
        }
        return field;
    }

    /// <summary>Puts the buttons under the fields; a dialog its caller shows itself calls it last.</summary>
    protected void EndRows()
    {
        if (Buttons.Parent != null) return;
        _layout.Controls.Add(Buttons);
        _layout.SetColumnSpan(Buttons, 2);
        // Mono's table sizes its columns without the rows that span both, so the widest of those
        // sets its least width.
        _layout.MinimumSize = new Size(_layout.Padding.Horizontal + _layout.Controls.Cast<Control>()
            .Where(c => _layout.GetColumnSpan(c) > 1).Max(c => c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal), 0);
    }

    /// <summary>Shows the question; true when the user took the action.</summary>
    protected bool AskOver(IWin32Window owner)
    {
        EndRows();
        return ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>Adds a second way out (e.g. Calibrate Instead…) that closes with <paramref name="result"/>.</summary>
    protected void Extra(string text, DialogResult result) =>
        Buttons.Controls.Add(new Button { Text = text, DialogResult = result, AutoSize = true });

    /// <summary>The sheets a scale goes to, when there is more than one choice; null otherwise.</summary>
    protected ComboBox? ScopeRow(IReadOnlyList<ScaleScopeChoice> choices, out IReadOnlyList<ScaleScope> shown)
    {
        var on = choices.Where(c => c.Enabled).ToList();
        shown = on.Select(c => c.Scope).ToList();
        return on.Count < 2 ? null : Row("Apply to:", Choice(on.Select(c => c.Title).ToList(), 0));
    }

    protected static ScaleScope Scope(ComboBox? box, IReadOnlyList<ScaleScope> shown) =>
        box is { SelectedIndex: >= 0 } b && b.SelectedIndex < shown.Count ? shown[b.SelectedIndex]
        : shown.Count > 0 ? shown[0] : ScaleScope.Sheet;

    protected static ComboBox Choice(IReadOnlyList<string> items, int selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        box.Items.AddRange(items.Cast<object>().ToArray());
        if (items.Count > 0) box.SelectedIndex = Math.Max(0, Math.Min(items.Count - 1, selected));
        return box;
    }
}
