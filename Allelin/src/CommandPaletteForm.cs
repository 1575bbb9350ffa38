using System.Drawing;

namespace Allelin;

/// <summary>
/// The Command Palette (Ctrl+K): a search field over a window's commands, tools, presets, stamps,
/// sheets and markups, as a card near the top of the window. The search, its bands and the recent
/// entries are the shared <see cref="PaletteSearch"/>'s; Enter runs the selected entry after the
/// palette has closed.
/// </summary>
internal sealed class CommandPaletteForm : Form
{
    /// <summary>The open palette of each window.</summary>
    private static readonly Dictionary<Form, CommandPaletteForm> Open = [];

    private readonly Form _owner;
    private readonly IReadOnlyList<PaletteEntry> _catalog;
    private readonly Func<int, Image?> _thumbnail;
    private readonly TextBox _field = new() { Dock = DockStyle.Top, AccessibleName = "Search commands" };
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26, IntegralHeight = false, AccessibleName = "Results" };
    private readonly Label _foot = new() { Dock = DockStyle.Bottom, Height = 22, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText };
    private PaletteResult _result = new([], 0, null);
    private bool _closing;

    /// <summary>The palette open over <paramref name="owner"/>, or null.</summary>
    public static CommandPaletteForm? For(Form owner) => Open.TryGetValue(owner, out var open) ? open : null;

    /// <summary>Opens the palette over <paramref name="owner"/> (the catalog built now, the field holding
    /// <paramref name="query"/>), or closes the one open there.</summary>
    public static void Toggle(Form owner, Func<IReadOnlyList<PaletteEntry>> catalog, Func<int, Image?> thumbnail, string? query)
    {
        if (For(owner) is { } open) { open.Close(); return; }
        var palette = new CommandPaletteForm(owner, catalog(), thumbnail);
        Open[owner] = palette;
        palette._field.Text = query ?? "";
        palette._field.SelectionStart = palette._field.TextLength;
        palette.Show(owner);
    }

    private CommandPaletteForm(Form owner, IReadOnlyList<PaletteEntry> catalog, Func<int, Image?> thumbnail)
    {
        _owner = owner;
        _catalog = catalog;
        _thumbnail = thumbnail;
        Text = "Command Palette";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ControlBox = false;
        ShowInTaskbar = false;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        var width = PaletteText.CardWidth(owner.ClientSize.Width);
        var top = owner.PointToScreen(new Point(0, PaletteText.Top(owner.ClientSize.Height)));
        Bounds = new Rectangle(owner.PointToScreen(Point.Empty).X + (owner.ClientSize.Width - width) / 2, top.Y, width,
            Math.Max(120, Math.Min(460, owner.ClientSize.Height - PaletteText.Top(owner.ClientSize.Height) - 24)));
        Controls.Add(_list);
        Controls.Add(_field);
        Controls.Add(_foot);
        _field.TextChanged += (_, _) => Refilter();
        _list.DrawItem += DrawRow;
        _list.DoubleClick += (_, _) => RunSelected();
        _list.SelectedIndexChanged += (_, _) =>
        {
            // A caption can't be selected: the selection moves to the entry below it.
            if (_list.SelectedIndex is var i and >= 0 && _result.Rows[i].IsHeader) _list.SelectedIndex = _result.Step(i, 1) is var next and >= 0 && next != i ? next : -1;
        };
        KeyDown += OnKey;
        // The palette closes when it loses focus, as a popover does.
        Deactivate += (_, _) => { if (!_closing) Close(); };
        FormClosing += (_, _) => _closing = true;
        FormClosed += (_, _) => { Open.Remove(_owner); _owner.Activate(); };
        Refilter();
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.Escape: Close(); break;
            case Keys.Enter: RunSelected(); break;
            case Keys.Down: Step(1); break;
            case Keys.Up: Step(-1); break;
            case Keys.PageDown: Step(8); break;
            case Keys.PageUp: Step(-8); break;
            default: return;
        }
        e.Handled = e.SuppressKeyPress = true;
    }

    private void Step(int by)
    {
        var to = _result.Step(_list.SelectedIndex, by);
        if (to >= 0) _list.SelectedIndex = to;
    }

    private void Refilter()
    {
        _result = PaletteSearch.Run(_catalog, _field.Text, AppSettings.CommandPaletteRecent);
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var row in _result.Rows)
            _list.Items.Add(row.IsHeader ? PaletteText.KindTitle(row.Kind) : row.Entry!.Spoken);
        _list.EndUpdate();
        // First may be −1 or a caption, which leaves nothing selected; Enter then beeps.
        _list.SelectedIndex = _result.First >= 0 && _result.First < _result.Rows.Count && !_result.Rows[_result.First].IsHeader ? _result.First : -1;
        _foot.Text = (_result.Scope is { } scope ? scope + "  ·  " : "") + _result.CountText;
    }

    private void DrawRow(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= _result.Rows.Count) return;
        var row = _result.Rows[e.Index];
        var g = e.Graphics;
        if (row.Entry is not { } entry)
        {
            g.FillRectangle(SystemBrushes.Window, e.Bounds);
            TextRenderer.DrawText(g, PaletteText.KindTitle(row.Kind) + (row.Kind == PaletteKind.Recent ? "" : "  ·  " + row.Count), Font, e.Bounds, SystemColors.GrayText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            return;
        }
        e.DrawBackground();
        var selected = (e.State & DrawItemState.Selected) != 0;
        var colour = !entry.Enabled ? SystemColors.GrayText : selected ? SystemColors.HighlightText : SystemColors.ControlText;
        var text = e.Bounds;
        text.X += 8;
        // A sheet row shows its thumbnail in front of the title.
        if (entry.Sheet >= 0 && _thumbnail(entry.Sheet) is { } thumb)
        {
            var h = e.Bounds.Height - 4;
            var w = thumb.Height > 0 ? Math.Min(h * 2, h * thumb.Width / thumb.Height) : h;
            g.DrawImage(thumb, new Rectangle(text.X, e.Bounds.Y + 2, w, h));
            text.X += w + 6;
        }
        text.Width = e.Bounds.Right - text.X - 8;
        var title = (entry.Checked ? "✓ " : "") + entry.Title;
        TextRenderer.DrawText(g, title, Font, text, colour, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        var side = string.Join("   ", new[] { entry.Path, entry.Keys }.Where(s => s.Length > 0));
        TextRenderer.DrawText(g, side, Font, text, selected ? colour : SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    /// <summary>Enter: the selected entry runs after the palette closes; with nothing runnable selected it beeps.</summary>
    private void RunSelected()
    {
        if (_list.SelectedIndex is var i and >= 0 && i < _result.Rows.Count && _result.Rows[i].Entry is { Run: { } run } entry && entry.Enabled)
        {
            // Noted before Close, so the next search already lists it among the recent entries.
            if (entry.Remembered) AppSettings.NoteCommandPaletteRecent(entry.Id);
            var owner = _owner;
            Close();
            // After the palette is gone, so a dialog the command opens has the window to itself.
            owner.BeginInvoke(run);
        }
        else System.Media.SystemSounds.Beep.Play();
    }
}
