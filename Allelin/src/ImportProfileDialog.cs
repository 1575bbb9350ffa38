/*
 * Builds a modal dialog that lists each content group of a profile JSON object. Each group gets a
 * check box and a gray detail label, and tool sets, columns, shortcuts and views also get a
 * Replace/Merge combo box. The static Ask shows the dialog and, on OK, reads the checked and
 * enabled boxes plus the four combo selections into a ProfileOptions; on any other result it
 * returns null. The four combos are fields created once and placed in the grid only when their
 * group is available, so a group that is not available gets an empty label and its combo keeps its
 * default.
 */
namespace Allelin;

using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>Shows what a profile contains and asks what the import should apply (F10.4).</summary>
internal sealed class ImportProfileDialog : SheetForm
{
    /// <summary>
    /// Filled in the constructor with one box per item from ProfileFile.Contents; a repeated group
    /// overwrites the earlier entry, so Ask reads only the last box for it.
    /// </summary>
    private readonly Dictionary<ProfileGroup, CheckBox> _boxes = new();
    private readonly ComboBox _toolMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _columnMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _shortcutMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _viewMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };

    private ImportProfileDialog(JsonObject profile)
    {
        Text = ProfileText.ImportTitle(ProfileFile.Name(profile));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9F);
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        foreach (var box in new[] { _toolMode, _columnMode, _shortcutMode, _viewMode })
        {
            box.Items.AddRange(new object[] { "Replace", "Merge" });
            // Replaces the initializer width of 80 with one scaled to the dialog's DPI.
            box.Width = LogicalToDeviceUnits(80);
        }
        // Index 0 is "Replace" and 1 is "Merge", so tool sets default to Replace and the other
        // three to Merge; Ask treats index 1 as Merge.
        _toolMode.SelectedIndex = 0;
        _columnMode.SelectedIndex = 1;
        _shortcutMode.SelectedIndex = 1;
        _viewMode.SelectedIndex = 1;

        var tips = new ToolTip();
        tips.SetToolTip(_toolMode, "Replace: your tool sets become the profile's (stamps and signatures stay). Merge: yours stay, the profile's new tools are added.");
        tips.SetToolTip(_columnMode, "Replace: the profile's columns only. Merge: your profile columns stay, new names are added.");
        tips.SetToolTip(_shortcutMode, "Replace: only the profile's shortcut changes. Merge: your changes stay, the profile's win where both change a command.");
        tips.SetToolTip(_viewMode, "Replace: the profile's Markups List views only. Merge: the profile's views first, then yours with other names.");
        // The ToolTip is not a child control, so the form disposes it explicitly when it is
        // disposed.
        Disposed += (_, _) => tips.Dispose();

        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Padding = new Padding(LogicalToDeviceUnits(12)) };
        var intro = new Label
        {
            Text = ProfileText.ImportInfo(profile, System.Globalization.CultureInfo.CurrentCulture),
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(460), 0),
            Margin = new Padding(3, 0, 3, 8),
        };
        grid.Controls.Add(intro);
        grid.SetColumnSpan(intro, 3);
        // The first row auto-sizes so the intro text can wrap within its 460-pixel logical width
        // and set its own height.
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        foreach (var item in ProfileFile.Contents(profile))
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, LogicalToDeviceUnits(28)));
            var box = new CheckBox
            {
                Text = ProfileGroups.Title(item.Group),
                AutoSize = true,
                Checked = item.Available,
                Enabled = item.Available,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 0, 12, 0),
            };
            _boxes[item.Group] = box;
            var detail = new Label
            {
                Text = item.Detail,
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                AutoEllipsis = true,
                Anchor = AnchorStyles.Left,
                MaximumSize = new Size(LogicalToDeviceUnits(260), 0),
                Margin = new Padding(3, 0, 12, 0),
            };
            grid.Controls.Add(box);
            grid.Controls.Add(detail);

            // Every row needs a third cell to keep the three-column grid aligned, so a group with
            // no mode, or one not available, gets a blank Label as filler.
            Control choice = item.Group == ProfileGroup.ToolSets && item.Available ? _toolMode
                : item.Group == ProfileGroup.Columns && item.Available ? _columnMode
                : item.Group == ProfileGroup.Shortcuts && item.Available ? _shortcutMode
                : item.Group == ProfileGroup.Views && item.Available ? _viewMode
                : new Label();
            choice.Margin = new Padding(3, 0, 3, 0);
            choice.Anchor = AnchorStyles.Left;
            grid.Controls.Add(choice);
        }

        var import = new Button { Text = "Import", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(3, 12, 3, 3),
        };
        buttons.Controls.AddRange(new Control[] { cancel, import });
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.Controls.Add(buttons);
        grid.SetColumnSpan(buttons, 3);

        Controls.Add(grid);
        // Enter and Escape press these buttons, and each button's DialogResult closes the modal
        // dialog.
        AcceptButton = import;
        CancelButton = cancel;
    }

    /// <summary>What the import would do; null = cancelled (F10.4).</summary>
    public static ProfileOptions? Ask(IWin32Window owner, JsonObject profile)
    {
        using var dialog = new ImportProfileDialog(profile);
        // Any close other than Import, including the title-bar close button, counts as cancelled.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
        var chosen = dialog._boxes
            .Where(kv => kv.Value.Checked && kv.Value.Enabled)
            .Select(kv => kv.Key)
            .ToHashSet();
        // Tool mode becomes a ToolMode value; the column, shortcut and view modes are passed as
        // booleans where true means Merge.
        return new ProfileOptions(chosen, dialog._toolMode.SelectedIndex == 1 ? ToolMode.Merge : ToolMode.Replace,
            dialog._columnMode.SelectedIndex == 1, dialog._shortcutMode.SelectedIndex == 1, dialog._viewMode.SelectedIndex == 1);
    }
}
