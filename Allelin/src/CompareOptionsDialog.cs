/*
 * Builds and shows the modal options form for a document comparison, and returns the user's
 * choices as a CompareSettings. The constructor fills five drop-down lists from the CompareDocs
 * tables and preselects each from the matching index in the previous settings. Ask shows the
 * dialog over its owner. On OK it passes the five selected indices and the checkbox state to
 * CompareSettings.FromDialog; on any other result it returns null. The colour list is owner-drawn:
 * DrawColour looks up CompareDocs.Colours by item index, so the list items and that table must
 * stay in the same order.
 */
using System.Windows.Forms;

namespace Allelin;

/// <summary>The Compare dialog: which sheets to pair, which side is newer, sensitivity, the
/// smallest change worth marking and the cloud colour.</summary>
internal sealed class CompareOptionsDialog : SheetForm
{
    private readonly ComboBox _sheets;
    private readonly ComboBox _newer;
    private readonly ComboBox _sensitivity;
    private readonly ComboBox _size;
    private readonly ComboBox _colour;
    private readonly CheckBox _cloud;

    /// <summary>
    /// DropDownList allows no typed text, so each SelectedIndex always points into the CompareDocs
    /// table the list was filled from. The shared width keeps the grid's right column even.
    /// </summary>
    private static ComboBox Combo() =>
        new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };

    /// <summary>
    /// The two names are used only to build the intro text above the grid; the last settings supply
    /// the starting selections and the checkbox.
    /// </summary>
    private CompareOptionsDialog(string thisName, string otherName, CompareSettings last)
    {
        _sheets = Combo();
        _newer = Combo();
        _sensitivity = Combo();
        _size = Combo();
        _colour = Combo();
        _cloud = new CheckBox { Text = "Cloud the changes", AutoSize = true };
        Text = "Compare Documents";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // With Dpi scaling, the margins, padding and sizes below are given in logical units and
        // converted through LogicalToDeviceUnits, so spacing grows with the monitor's DPI.
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // Every control carries its label's name (WCAG 4.1.2), so a screen reader announces
        // "Sheets to compare, combo box".
        void Fill(ComboBox box, IEnumerable<string> titles, int selected, string name)
        {
            box.Items.AddRange(titles.Select(t => (object)t).ToArray());
            // A stale stored index is pulled into range, so an index of 7 with five titles selects
            // the last one and -1 selects the first. Math.Clamp needs min ≤ max, so each table
            // must have at least one entry.
            box.SelectedIndex = Math.Clamp(selected, 0, box.Items.Count - 1);
            box.AccessibleName = name;
        }

        // Only indices go in and come out, so the order of each CompareDocs table is what links a
        // stored setting to its choice.
        Fill(_sheets, CompareDocs.SheetModes.Select(c => c.Title), last.SheetsIndex,
            "Sheets to compare");
        Fill(_newer, CompareDocs.NewerChoices.Select(c => c.Title), last.NewerIndex,
            "This document is");
        Fill(_sensitivity, CompareDocs.Sensitivities.Select(c => c.Title), last.SensitivityIndex,
            "Sensitivity");
        Fill(_size, CompareDocs.Sizes.Select(s => s.Title), last.SizeIndex,
            "Ignore changes smaller than");
        Fill(_colour, CompareDocs.Colours.Select(c => c.Item1), last.ColourIndex, "Cloud colour");
        // With OwnerDrawFixed the list paints nothing itself, and every item, including the closed
        // box's current one, is drawn by DrawColour.
        _colour.DrawMode = DrawMode.OwnerDrawFixed;
        _colour.DrawItem += DrawColour;
        _cloud.Checked = last.Cloud;

        var tips = new ToolTip();
        tips.SetToolTip(_sheets,
            "All Matching Sheets pairs sheets by sheet number when both files are sets, else page by page");
        tips.SetToolTip(_sensitivity, "Higher finds fainter changes (and more noise)");

        // A two-column TableLayoutPanel places added controls left to right, row by row, so each
        // Row call must add exactly one label and then one control.
        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true,
            Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)) };
        void Row(string label, Control control)
        {
            // The label's larger top margin (6 against the control's 3) sets its text lower in the
            // row, beside the combo's text rather than its top edge.
            grid.Controls.Add(new Label { Text = label + ":", AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0) });
            control.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(control);
        }

        Row("Sheets", _sheets);
        Row("This document is", _newer);
        Row("Sensitivity", _sensitivity);
        Row("Smallest change", _size);
        Row("Cloud colour", _colour);
        // An empty label takes the left cell, so the checkbox falls into the right column under
        // the combos.
        grid.Controls.Add(new Label { AutoSize = true });
        grid.Controls.Add(_cloud);

        var compare = new Button { Text = "Compare", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill
        };
        // In a right-to-left flow the first control added sits rightmost, so Cancel ends up on the
        // right with Compare to its left.
        buttons.Controls.AddRange(new Control[] { cancel, compare });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true,
            Padding = new Padding(LogicalToDeviceUnits(12)) };
        // A MaximumSize width of 360 logical units makes the intro text wrap; the height of 0
        // leaves its height unlimited.
        layout.Controls.Add(new Label
        {
            Text = CompareDocs.OptionsBody(thisName, otherName), AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(360), 0)
        });
        layout.Controls.Add(grid);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Enter presses Compare and Escape presses Cancel, and their DialogResult values close the
        // form with OK or Cancel.
        AcceptButton = compare;
        CancelButton = cancel;
    }

    /// <summary>Paints each colour's swatch beside its name, so the choice is a colour and not a
    /// colour name (WCAG 1.4.1) — and the name is still the item, so a screen reader speaks it.</summary>
    private void DrawColour(object sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // The combo asks to draw with Index -1 when it has no current item, and an index past the
        // table would throw, so only the background is painted then.
        if (e.Index < 0 || e.Index >= CompareDocs.Colours.Count)
        {
            return;
        }

        var (text, hex) = CompareDocs.Colours[e.Index];
        // The swatch is a square 6 logical units shorter than the item and centred vertically. At
        // 96 DPI with a 20-pixel item it is 14 pixels wide, and its top sits 3 pixels down.
        var size = e.Bounds.Height - LogicalToDeviceUnits(6);
        var swatch = new Rectangle(
            e.Bounds.Left + LogicalToDeviceUnits(4), e.Bounds.Top + (e.Bounds.Height - size) / 2, size, size);
        // The table holds each colour as an HTML colour string, which ColorTranslator.FromHtml
        // turns into a Color for the brush.
        using (var brush = new SolidBrush(System.Drawing.ColorTranslator.FromHtml(hex)))
        {
            e.Graphics.FillRectangle(brush, swatch);
        }

        // The outline gives the swatch a visible edge when its colour is close to the background.
        using (var outline = new Pen(SystemColors.ControlDark))
        {
            e.Graphics.DrawRectangle(outline, swatch);
        }

        // The name's rectangle begins 6 logical units right of the swatch and runs to the item's
        // right edge.
        var label = new Rectangle(swatch.Right + LogicalToDeviceUnits(6), e.Bounds.Top,
            e.Bounds.Right - swatch.Right - LogicalToDeviceUnits(6), e.Bounds.Height);
        // EndEllipsis cuts off a name too long for the combo with an ellipsis instead of
        // overflowing the item.
        TextRenderer.DrawText(e.Graphics, text, e.Font, label, e.ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        e.DrawFocusRectangle();
    }

    /// <summary>Null when cancelled. The last choice is the caller's to remember.</summary>
    public static CompareSettings Ask(IWin32Window owner, string thisName, string otherName, CompareSettings last)
    {
        // The using declaration keeps the dialog alive until return, so its controls are still
        // readable when the selections are copied out below.
        using var dialog = new CompareOptionsDialog(thisName, otherName, last);
        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // Only the raw indices are passed here; mapping them to modes, sizes and colours is
        // FromDialog's work.
        return CompareSettings.FromDialog(dialog._sheets.SelectedIndex, dialog._newer.SelectedIndex,
            dialog._sensitivity.SelectedIndex, dialog._size.SelectedIndex, dialog._colour.SelectedIndex,
            dialog._cloud.Checked);
    }
}
