/*
 * Asks for the layer to put the selected markups on, through a modal form with one editable combo
 * box. The box lists the layers passed in, completes typed text from them, and starts with the
 * current layer's name, all selected once the form is shown. Ask returns the trimmed text on OK
 * and null otherwise, so an empty string (no layer) stays distinct from a cancel.
 */
using System.Windows.Forms;

namespace Allelin;

/// <summary>"Move to layer…" — pick a layer to file the selection on, or leave it empty to take
/// markups off theirs. The box offers the layers the document already uses, and a new name
/// can be typed too.</summary>
internal sealed class MoveToLayerDialog : SheetForm
{
    private readonly ComboBox _layer;

    private MoveToLayerDialog(IReadOnlyList<string> used, string current)
    {
        // DropDown leaves the text editable, so a new layer name can be typed. Autocomplete
        // suggests only from the list items, which are the layers passed in.
        _layer = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            AutoCompleteMode = AutoCompleteMode.SuggestAppend,
            AutoCompleteSource = AutoCompleteSource.ListItems,
        };
        Text = "Move to Layer";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // The names are added in the given order, and none are removed if repeated.
        _layer.Items.AddRange(used.Cast<object>().ToArray());
        // The current name is set as text, so it shows even when it is not one of the listed
        // layers.
        _layer.Text = current;
        _layer.Width = LogicalToDeviceUnits(260);
        A11y.Name(_layer, "Layer");

        var ok = new Button { Text = "Move", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill
        };
        buttons.Controls.AddRange(new Control[] { cancel, ok });

        var layout = new TableLayoutPanel
        {
            ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12))
        };
        layout.Controls.Add(new Label
        {
            Text = "The selected markups go on this layer (View ▸ Layers shows and hides it). "
                 + "Leave it empty for no layer.",
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(320), 0),
        });
        layout.Controls.Add(_layer);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = ok;
        CancelButton = cancel;
        // Focusing and selecting everything on Shown means the first keystroke replaces the
        // current name.
        Shown += (_, _) =>
        {
            _layer.Focus();
            _layer.SelectAll();
        };
    }

    /// <returns>The layer name (possibly empty), or null when cancelled.</returns>
    public static string Ask(IWin32Window owner, IReadOnlyList<string> used, string current)
    {
        using var dialog = new MoveToLayerDialog(used, current);
        // Trim makes a blank entry such as "  " the empty string, which means no layer. The text
        // is read while the using declaration still holds the dialog open.
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog._layer.Text.Trim() : null;
    }
}
