namespace Allelin;

/// <summary>The Welcome window's recent documents and sets: one card a row (title, folder, what it
/// held, <see cref="RecentCard"/>'s words), scrolled when they don't fit. A click or Enter opens
/// one; the ✕ at a card's end or Delete takes it off the list.</summary>
internal sealed class RecentGrid : ScrollableControl
{
    private IReadOnlyList<RecentItem> _items = Array.Empty<RecentItem>();
    private int _hot = -1, _focus;

    public RecentGrid()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AutoScroll = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Recent";
    }

    public event Action<RecentItem>? OpenItem;
    public event Action<RecentItem>? RemoveItem;

    public WelcomeFonts? Fonts { get => _fonts; set { _fonts = value; Invalidate(); } }
    private WelcomeFonts? _fonts;

    public int Count => _items.Count;

    private int RowHeight => LogicalToDeviceUnits(52);

    public void SetItems(IReadOnlyList<RecentItem> items)
    {
        _items = items;
        _focus = Math.Min(_focus, Math.Max(0, items.Count - 1));
        AutoScrollMinSize = new Size(0, items.Count * RowHeight);
        Invalidate();
    }

    private int RowAt(Point p)
    {
        int row = (p.Y - AutoScrollPosition.Y) / RowHeight;
        return p.Y >= 0 && row >= 0 && row < _items.Count ? row : -1;
    }

    private Rectangle RemoveBox(int row) =>
        new(ClientSize.Width - RowHeight / 2 - 8, row * RowHeight + AutoScrollPosition.Y + RowHeight / 4, RowHeight / 2, RowHeight / 2);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Font strong = _fonts?.Strong ?? Font, small = _fonts?.Small ?? Font;
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        for (int i = 0; i < _items.Count; i++)
        {
            int top = i * RowHeight + AutoScrollPosition.Y;
            if (top + RowHeight < 0 || top > ClientSize.Height) continue;
            var item = _items[i];
            bool exists = item.Exists;
            var card = new RectangleF(4, top + 3, ClientSize.Width - 8, RowHeight - 6);
            if (i == _hot) Chrome.FillRounded(g, Chrome.Alpha(Chrome.Text, 0.06), card, 6);
            int left = 14, width = ClientSize.Width - left - RowHeight;
            TextRenderer.DrawText(g, RecentCard.Title(item), strong, new Rectangle(left, top + 8, width, strong.Height),
                exists ? Chrome.Text : Chrome.TextFaint, flags);
            string meta = RecentCard.Meta(item, exists);
            TextRenderer.DrawText(g, meta.Length > 0 ? item.Folder + " · " + meta : item.Folder, small,
                new Rectangle(left, top + 12 + strong.Height, width, small.Height), Chrome.TextMuted, flags);
            if (i == _hot)
                TextRenderer.DrawText(g, "✕", small, RemoveBox(i), Chrome.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            if (i == _focus && Focused && ShowFocusCues) Chrome.DrawFocusRing(g, Rectangle.Round(card), DeviceDpi, null, 0);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hot = RowAt(e.Location);
        if (hot == _hot) return;
        _hot = hot;
        AccessibleDescription = hot >= 0 ? RecentCard.AccessibleName(_items[hot], _items[hot].Exists) : null;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        int row = RowAt(e.Location);
        if (row < 0 || e.Button != MouseButtons.Left) return;
        _focus = row;
        if (RemoveBox(row).Contains(e.Location)) RemoveItem?.Invoke(_items[row]);
        else OpenItem?.Invoke(_items[row]);
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (_items.Count == 0) return;
        switch (e.KeyCode)
        {
            case Keys.Up: _focus = Math.Max(0, _focus - 1); break;
            case Keys.Down: _focus = Math.Min(_items.Count - 1, _focus + 1); break;
            case Keys.Enter: OpenItem?.Invoke(_items[_focus]); break;
            case Keys.Delete: RemoveItem?.Invoke(_items[_focus]); break;
            default: return;
        }
        e.Handled = true;
        // Opening or removing may have emptied the list in the meantime.
        AccessibleDescription = _focus < _items.Count ? RecentCard.AccessibleName(_items[_focus], _items[_focus].Exists) : null;
        Invalidate();
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
