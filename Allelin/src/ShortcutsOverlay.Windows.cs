/*
 * Shows the shortcut groups in a borderless form that sits centred over a MainForm and stays out
 * of the taskbar. The groups are laid out in two columns, and the whole list is rebuilt from the
 * filter text each time that text changes. A static dictionary keyed by window records the open
 * overlay: Toggle uses it to close an existing one, or to create, register, show and focus a new
 * one, and FormClosed removes the entry. Closing goes through CloseList so the owner window is
 * activated again.
 */
namespace Allelin;

/// <summary>
/// The Windows program's Keyboard Shortcuts list: a card over the main window with a filter and
/// the menus' shortcuts in two columns. Which shortcuts match and how they split into columns are
/// <see cref="ShortcutCatalog"/>'s. Escape, Ctrl+/ or the toggle again closes it; one window has
/// at most one.
/// </summary>
internal sealed class ShortcutsOverlay : Form
{
    /// <summary>
    /// Keyed by owning window: Toggle adds the entry and FormClosed removes it, so For returns null
    /// once the overlay has closed.
    /// </summary>
    private static readonly Dictionary<MainForm, ShortcutsOverlay> Open = new();
    private readonly MainForm _owner;
    private readonly IReadOnlyList<ShortcutGroup> _catalog;
    private readonly TextBox _filter = new() { Dock = DockStyle.Top, PlaceholderText = "Filter shortcuts", AccessibleName = "Filter shortcuts" };
    private readonly TableLayoutPanel _columns = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
    private readonly Label _empty = new() { Text = "No shortcuts match", Dock = DockStyle.Top, Visible = false, AutoSize = false };

    private ShortcutsOverlay(MainForm owner, IReadOnlyList<ShortcutGroup> catalog)
    {
        _owner = owner;
        _catalog = catalog;
        Text = "Keyboard Shortcuts";
        AccessibleName = "Keyboard Shortcuts. Type to filter, Escape to close.";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Chrome.Surface;
        ForeColor = Chrome.Text;
        Padding = new Padding(LogicalToDeviceUnits(22), LogicalToDeviceUnits(16), LogicalToDeviceUnits(6), LogicalToDeviceUnits(12));
        _columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Docked controls are laid out in reverse order of adding, so _filter takes the top edge
        // first, _empty sits under it and _columns fills what is left; changing this order moves
        // the filter.
        Controls.Add(_columns);
        Controls.Add(_empty);
        Controls.Add(_filter);
        _filter.TextChanged += (_, _) => Rebuild();
        FormClosed += (_, _) => Open.Remove(_owner);
        var area = owner.ClientRectangle;
        // Width is the DPI-scaled 760 capped at the client width minus 48, but never under 320;
        // for a 700-wide client area at 100% scaling that is min(760, 652) = 652. Height works the
        // same way with 600, a 108 margin and a floor of 240, and the floor wins even over a
        // smaller window.
        Size = new Size(Math.Max(320, Math.Min(LogicalToDeviceUnits(760), area.Width - 48)),
            Math.Max(240, Math.Min(LogicalToDeviceUnits(600), area.Height - 108)));
        // Centres the card in the owner's client area, converted to screen coordinates because
        // this is a separate top-level form placed manually.
        Location = owner.PointToScreen(new Point((area.Width - Width) / 2, (area.Height - Height) / 2));
        Rebuild();
    }

    /// <summary>The list open over a window, or null.</summary>
    public static ShortcutsOverlay? For(MainForm window) => Open.TryGetValue(window, out var overlay) ? overlay : null;

    /// <summary>Opens the list over a window, or closes it when it is open.</summary>
    public static void Toggle(MainForm window, IReadOnlyList<ShortcutGroup> catalog)
    {
        if (For(window) is { } open)
        {
            open.CloseList();
            return;
        }
        var overlay = new ShortcutsOverlay(window, catalog);
        // Registered so that the next Toggle or For on this window finds it.
        Open[window] = overlay;
        // Passing the window makes it the owner; the list is modeless.
        overlay.Show(window);
        overlay._filter.Focus();
    }

    /// <summary>Closes the list and gives the keyboard back to the window.</summary>
    public void CloseList()
    {
        Close();
        // Hands the keyboard back to the window the list was covering.
        _owner.Activate();
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // ProcessCmdKey sees keys before the focused filter box does, so Escape and Ctrl+/ close
        // the list even while typing.
        if (keyData is Keys.Escape or (Keys.Control | Keys.OemQuestion))
        {
            CloseList();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Rebuild()
    {
        _columns.SuspendLayout();
        // Copied to a list first because disposing a control removes it from the collection being
        // walked.
        foreach (Control c in _columns.Controls.Cast<Control>().ToList()) c.Dispose();
        var filtered = ShortcutCatalog.Filter(_catalog, _filter.Text);
        _empty.Visible = filtered.Count == 0;
        // Matching and the split into two columns both come from ShortcutCatalog.
        var (left, right) = ShortcutCatalog.Columns(filtered);
        _columns.Controls.Add(Column(left), 0, 0);
        _columns.Controls.Add(Column(right), 1, 0);
        _columns.ResumeLayout();
    }

    private Control Column(IReadOnlyList<ShortcutGroup> groups)
    {
        // Each column is its own two-cell grid: titles stretch, keys size to fit and hug the
        // right, and the right margin keeps the two columns apart.
        var column = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 0, LogicalToDeviceUnits(28), 0) };
        column.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        column.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        foreach (var group in groups)
        {
            var caption = Chrome.Caption(group.Name, DeviceDpi);
            caption.AccessibleRole = AccessibleRole.Grouping;
            column.Controls.Add(caption);
            // The caption spans both cells, so the item rows that follow start on fresh rows.
            column.SetColumnSpan(caption, 2);
            foreach (var item in group.Items)
            {
                // UseMnemonic is off so an '&' in a title shows as written; the accessible name
                // adds the keys' spoken form.
                column.Controls.Add(new Label { Text = item.Title, AutoSize = true, UseMnemonic = false, AccessibleName = $"{item.Title}, {item.Spoken}" });
                column.Controls.Add(new Label { Text = item.Keys, AutoSize = true, UseMnemonic = false, ForeColor = Chrome.TextMuted, Anchor = AnchorStyles.Right });
            }
        }
        return column;
    }
}
