/*
 * A modal form that collects a stamp's settings. It has title and subtitle boxes, field checkboxes
 * laid out three per row across two rows, and shape and colour drop-downs. The drop-downs are
 * filled from the Stamps lists and preselected with their defaults. Ask creates the dialog and,
 * only on OK, reads the controls into an Answer. It trims the title, keeps the subtitle as typed,
 * collects the Tag ids of checked fields in display order, and passes shape and colour as list
 * indices. Create refuses to close the form while the title is blank.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Windows.Forms;

namespace Allelin;

/// <summary>Asks for the parts of a custom stamp: its title, an optional subtitle, the fields
/// filled in when it is placed, and its shape and colour.</summary>
internal sealed class StampDialog : SheetForm
{
    /// <summary>
    /// Shape and Colour are indices into Stamps.Shapes and Stamps.Colours, which match combo
    /// positions because the items are added in list order.
    /// </summary>
    public sealed record Answer(string Title, string Subtitle, IReadOnlyList<string> Fields, int Shape, int Colour);

    /// <summary>
    /// The placeholder shows only while the box is empty and is not its Text, so an untouched title
    /// still blocks Create.
    /// </summary>
    private readonly TextBox _title = new() { PlaceholderText = "CHECKED", Width = 260 };
    private readonly TextBox _subtitle = new() { PlaceholderText = "Optional, e.g. by {author} on {date}", Width = 260 };
    private readonly List<CheckBox> _fields = new();
    private readonly ComboBox _shape = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    /// <summary>
    /// OwnerDrawFixed sends every item's painting to DrawColour, and all items share one
    /// ItemHeight.
    /// </summary>
    private readonly ComboBox _colour = new() { DropDownStyle = ComboBoxStyle.DropDownList, DrawMode = DrawMode.OwnerDrawFixed, Width = 140 };

    private StampDialog()
    {
        Text = "Create Stamp";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        _shape.Items.AddRange(Stamps.Shapes.Select(s => (object)s.Title).ToArray());
        _shape.SelectedIndex = Stamps.DefaultShapeIndex;
        _colour.Items.AddRange(Stamps.Colours.Select(c => (object)c.Item1).ToArray());
        _colour.SelectedIndex = Stamps.DefaultColourIndex;
        // 18 logical units is 27 pixels at 144 DPI, which gives DrawColour a 21-pixel swatch (27 −
        // 6).
        _colour.ItemHeight = LogicalToDeviceUnits(18);
        _colour.DrawItem += DrawColour;

        var fields = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Margin = Padding.Empty,
        };
        // Row 0 takes fields 0–2 and row 1 takes fields 3–5, so only the first six entries of
        // Stamps.Fields get a checkbox.
        for (int row = 0; row < 2; row++)
        {
            var line = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (StampChoice choice in Stamps.Fields.Skip(row * 3).Take(3))
            {
                // Tag holds the id that Ask returns for a checked box; Text is only its label.
                var box = new CheckBox { Text = choice.Title, Tag = choice.Id, AutoSize = true };
                _fields.Add(box);
                line.Controls.Add(box);
            }
            fields.Controls.Add(line);
        }

        var grid = new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            Margin = new Padding(0, LogicalToDeviceUnits(8), 0, LogicalToDeviceUnits(8)),
        };

        // The grid has two columns and fills left to right, so each label lands in column 0 and
        // its control beside it in column 1.
        void AddRow(string label, Control control)
        {
            grid.Controls.Add(new Label
            {
                Text = label + ":",
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0),
            });
            control.Margin = new Padding(0, LogicalToDeviceUnits(3), 0, LogicalToDeviceUnits(3));
            grid.Controls.Add(control);
        }

        AddRow("Title", _title);
        AddRow("Subtitle", _subtitle);
        AddRow("Fields", fields);
        AddRow("Shape", _shape);
        AddRow("Colour", _colour);

        var create = new Button { Text = "Create", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        // With right-to-left flow, the first-added Cancel sits at the right edge and Create sits
        // to its left.
        buttons.Controls.AddRange(new Control[] { cancel, create });

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        layout.Controls.Add(new Label
        {
            Text = "The stamp joins Tools ▸ Stamps and the Tool Chest. Fields are filled in each time it is placed.",
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(340), 0),
        });
        layout.Controls.Add(grid);
        layout.Controls.Add(buttons);
        Controls.Add(layout);

        // Enter runs Create's click handler, including its title check. Escape presses Cancel,
        // whose DialogResult closes the form.
        AcceptButton = create;
        CancelButton = cancel;

        // Create has no DialogResult of its own, so the form stays open unless this handler sets
        // OK. A title of only spaces counts as empty: it beeps and returns focus to the title.
        create.Click += (_, _) =>
        {
            if (_title.Text.Trim().Length == 0)
            {
                SystemSounds.Beep.Play();
                _title.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
        };
        Shown += (_, _) => _title.Focus();
    }

    private void DrawColour(object sender, DrawItemEventArgs e)
    {
        e.DrawBackground();
        // Index is −1 when the combo draws with no item, so only the background is painted.
        if (e.Index < 0)
            return;

        (string name, string code) = Stamps.Colours[e.Index];
        // When Theme.Rgb gives null for the code, the swatch falls back to black.
        var (r, g, b) = Theme.Rgb(code) ?? ((byte)0, (byte)0, (byte)0);
        // The swatch is square and inset 3 pixels from the item's top-left, and the name starts 6
        // pixels to its right.
        int side = e.Bounds.Height - 6;
        var swatch = new Rectangle(e.Bounds.X + 3, e.Bounds.Y + 3, side, side);
        using (var fill = new SolidBrush(Color.FromArgb(r, g, b)))
            e.Graphics.FillRectangle(fill, swatch);
        e.Graphics.DrawRectangle(SystemPens.ControlDark, swatch);
        TextRenderer.DrawText(e.Graphics, name, e.Font, new Point(swatch.Right + 6, e.Bounds.Y + 1), e.ForeColor);
        e.DrawFocusRectangle();
    }

    /// <summary>Shows the dialog; null when it was cancelled.</summary>
    public static Answer Ask(IWin32Window owner)
    {
        // The using declaration disposes the form when Ask returns, after its controls have been
        // read into the Answer.
        using var dialog = new StampDialog();
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return null;
        return new Answer(
            dialog._title.Text.Trim(),
            dialog._subtitle.Text,
            dialog._fields.Where(f => f.Checked).Select(f => (string)f.Tag).ToList(),
            dialog._shape.SelectedIndex,
            dialog._colour.SelectedIndex);
    }
}
