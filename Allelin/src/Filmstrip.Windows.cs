namespace Allelin;

/// <summary>
/// The Windows program's sheets strip along the bottom of the drawing: a tile a sheet with its
/// thumbnail, label and markup count, the current one ringed. The tiles, hit testing, scrolling
/// to a tile, arrow-key stepping and the tiles in view are <see cref="StripGeometry"/>'s and
/// <see cref="FilmstripLayout"/>'s. Its top edge is a grip that resizes it; Ctrl+wheel steps the
/// thumbnail size.
/// </summary>
internal sealed class Filmstrip : Control
{
    private const int Grip = 6;
    private readonly HScrollBar _bar = new() { Dock = DockStyle.Bottom, SmallChange = 40 };
    private readonly ToolTip _tips = Chrome.NewToolTip();
    private readonly Dictionary<int, Bitmap> _thumbs = new();
    private IReadOnlyList<StripSheet> _sheets = Array.Empty<StripSheet>();
    private IReadOnlyList<StripTile> _tiles = Array.Empty<StripTile>();
    private int _paper = 96, _current = -1, _hot = -1;
    private int? _gripFrom;
    private int _gripHeight;

    public Filmstrip()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        _bar.ValueChanged += (_, _) => { Invalidate(); NotifyVisible(); };
        Controls.Add(_bar);
    }

    /// <summary>A tile was clicked or stepped to: the sheet's index.</summary>
    public event Action<int>? SheetChosen;
    /// <summary>The tiles in view changed (scroll, resize, new sheets).</summary>
    public event Action<IReadOnlyList<int>>? VisibleSheetsChanged;
    /// <summary>Sheets in view that have no thumbnail yet.</summary>
    public event Action<IReadOnlyList<int>>? ThumbnailsNeeded;
    /// <summary>The grip was dragged: the strip's new height in logical units, and whether the drag ended.</summary>
    public event Action<double, bool>? GripMoved;
    /// <summary>The grip was double-clicked: back to the default height.</summary>
    public event Action? GripReset;
    /// <summary>Ctrl+wheel: a step up (1) or down (-1) in thumbnail size.</summary>
    public event Action<int>? SizeStep;

    /// <summary>While set (during a grip drag), no visible-sheets notice goes out.</summary>
    public bool HoldVisibleNotice { get; set; }

    /// <summary>The thumbnails' height, in logical units.</summary>
    public int Paper
    {
        get => _paper;
        set
        {
            if (_paper == value) return;
            _paper = value;
            Relayout();
        }
    }

    public int Current
    {
        get => _current;
        set
        {
            if (_current == value) return;
            _current = value;
            var sheet = _sheets.FirstOrDefault(s => s.Index == value);
            AccessibleDescription = sheet == null ? null : FilmstripLayout.Tooltip(sheet);
            Invalidate();
        }
    }

    /// <summary>The sheets whose tiles show now.</summary>
    public IReadOnlyList<int> VisibleSheets =>
        ClientSize.Width <= 0 ? Array.Empty<int>() : FilmstripLayout.VisibleSheets(_tiles, Logical(_bar.Value), Logical(ClientSize.Width));

    public void SetSheets(IReadOnlyList<StripSheet> sheets)
    {
        _sheets = sheets;
        Relayout();
    }

    /// <summary>Keeps a copy of a sheet's picture, scaled to the strip's paper height.</summary>
    public void SetThumbnail(int index, Image full)
    {
        int height = Math.Max(1, LogicalToDeviceUnits(_paper));
        int width = Math.Max(1, (int)Math.Round(full.Width * (double)height / Math.Max(1, full.Height)));
        var copy = new Bitmap(width, height);
        using (var g = Graphics.FromImage(copy))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(full, 0, 0, width, height);
        }
        if (_thumbs.TryGetValue(index, out var old)) old.Dispose();
        _thumbs[index] = copy;
        Invalidate();
    }

    public void ClearThumbnails()
    {
        foreach (var bitmap in _thumbs.Values) bitmap.Dispose();
        _thumbs.Clear();
        Invalidate();
    }

    /// <summary>After the sheets were reordered: <paramref name="sources"/>[new] is the old index whose
    /// thumbnail the sheet keeps (null: none); the sheets in <paramref name="stale"/> lose theirs.</summary>
    public void RemapThumbnails(int?[] sources, HashSet<int> stale)
    {
        var kept = new Dictionary<int, Bitmap>();
        for (int to = 0; to < sources.Length; to++)
            if (sources[to] is { } from && !stale.Contains(to) && _thumbs.TryGetValue(from, out var bitmap))
            {
                kept[to] = bitmap;
                _thumbs.Remove(from);
            }
        ClearThumbnails();
        foreach (var pair in kept) _thumbs[pair.Key] = pair.Value;
        Invalidate();
    }

    /// <summary>Scrolls as little as shows the current tile with <paramref name="margin"/> round it.</summary>
    public void ScrollToCurrent(int margin)
    {
        if (FilmstripLayout.Find(_tiles, _current) is not { } tile) return;
        double value = FilmstripLayout.ScrollToShow(tile, Logical(_bar.Value), Logical(ClientSize.Width),
            FilmstripLayout.ContentWidth(_tiles), margin);
        _bar.Value = Math.Max(_bar.Minimum, Math.Min(ScrollMax, LogicalToDeviceUnits((int)Math.Round(value))));
    }

    /// <summary>Sends the visible-sheets notice now (a held one, after a grip drag).</summary>
    public void NoticeVisible()
    {
        var visible = VisibleSheets;
        if (visible.Count == 0) return;
        VisibleSheetsChanged?.Invoke(visible);
        var missing = visible.Where(i => !_thumbs.ContainsKey(i)).ToList();
        if (missing.Count > 0) ThumbnailsNeeded?.Invoke(missing);
    }

    private void NotifyVisible()
    {
        if (!HoldVisibleNotice) NoticeVisible();
    }

    private double Logical(int device) => device * 96.0 / Math.Max(1, DeviceDpi);

    private int ScrollMax => Math.Max(0, _bar.Maximum - _bar.LargeChange + 1);

    private void Relayout()
    {
        _tiles = StripGeometry.Tiles(_sheets, _paper);
        int content = LogicalToDeviceUnits((int)Math.Ceiling(FilmstripLayout.ContentWidth(_tiles)));
        _bar.Maximum = Math.Max(0, content);
        _bar.LargeChange = Math.Max(1, ClientSize.Width);
        _bar.Visible = content > ClientSize.Width;
        if (_bar.Value > ScrollMax) _bar.Value = ScrollMax;
        Invalidate();
        NotifyVisible();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Relayout();
    }

    private Rectangle TileBounds(StripTile tile) =>
        new(LogicalToDeviceUnits((int)tile.X) - _bar.Value, Grip, LogicalToDeviceUnits((int)tile.Width),
            ClientSize.Height - Grip - (_bar.Visible ? _bar.Height : 0));

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Chrome.Canvas);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var rule = new Pen(Chrome.Border)) g.DrawLine(rule, 0, 0, Width, 0);
        int paper = LogicalToDeviceUnits(_paper);
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        foreach (var tile in _tiles)
        {
            var box = TileBounds(tile);
            if (box.Right < 0 || box.Left > ClientSize.Width) continue;
            var sheet = _sheets.FirstOrDefault(s => s.Index == tile.Index);
            int thumbWidth = LogicalToDeviceUnits((int)tile.ThumbWidth);
            var well = new Rectangle(box.X + (box.Width - thumbWidth) / 2, box.Y + 2, thumbWidth, paper);
            using (var page = new SolidBrush(Color.White)) g.FillRectangle(page, well);
            if (_thumbs.TryGetValue(tile.Index, out var thumb))
            {
                var (x, y, w, h) = FilmstripLayout.FitPixels(well.Width, well.Height, thumb.Width, thumb.Height, upscale: true);
                g.DrawImage(thumb, well.X + x, well.Y + y, w, h);
            }
            using (var edge = new Pen(tile.Index == _current ? Chrome.Accent : tile.Index == _hot ? Chrome.BorderStrong : Chrome.Border,
                       tile.Index == _current ? 2 : 1))
                g.DrawRectangle(edge, well);
            if (sheet == null) continue;
            TextRenderer.DrawText(g, sheet.Label, Font, new Rectangle(box.X, well.Bottom + 2, box.Width, Font.Height),
                tile.Index == _current ? Chrome.Text : Chrome.TextMuted, flags);
            if (FilmstripLayout.Badge(sheet.Count) is { Length: > 0 } badge)
            {
                var size = TextRenderer.MeasureText(badge, Chrome.CaptionFont);
                var pill = new RectangleF(well.Right - size.Width - 4, well.Y + 2, size.Width + 2, size.Height);
                Chrome.FillRounded(g, Chrome.Accent, pill, pill.Height / 2);
                TextRenderer.DrawText(g, badge, Chrome.CaptionFont, Rectangle.Round(pill), Color.White, flags | TextFormatFlags.VerticalCenter);
            }
        }
        if (Focused && ShowFocusCues) Chrome.DrawFocusRing(g, ClientRectangle, DeviceDpi, null, 1);
    }

    private int? HitTest(Point p) =>
        p.Y < Grip ? null : FilmstripLayout.HitTest(_tiles, Logical(p.X + _bar.Value));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        if (e.Y < Grip)
        {
            _gripFrom = PointToScreen(e.Location).Y;
            _gripHeight = Height;
            Capture = true;
        }
        else if (HitTest(e.Location) is { } index) SheetChosen?.Invoke(index);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_gripFrom is { } from)
        {
            GripMoved?.Invoke(Logical(_gripHeight + from - PointToScreen(e.Location).Y), false);
            return;
        }
        Cursor = e.Y < Grip ? Cursors.SizeNS : Cursors.Default;
        int hot = HitTest(e.Location) ?? -1;
        if (hot == _hot) return;
        _hot = hot;
        var sheet = _sheets.FirstOrDefault(s => s.Index == hot);
        _tips.SetToolTip(this, sheet == null ? "" : FilmstripLayout.Tooltip(sheet));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_gripFrom is not { } from) return;
        _gripFrom = null;
        Capture = false;
        GripMoved?.Invoke(Logical(_gripHeight + from - PointToScreen(e.Location).Y), true);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Y < Grip) GripReset?.Invoke();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if ((ModifierKeys & Keys.Control) != 0)
        {
            SizeStep?.Invoke(Math.Sign(e.Delta));
            return;
        }
        _bar.Value = Math.Max(0, Math.Min(ScrollMax, _bar.Value - e.Delta / 2));
    }

    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right or Keys.Home or Keys.End || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        StripKey? key = e.KeyCode switch
        {
            Keys.Left => StripKey.Left, Keys.Right => StripKey.Right, Keys.Home => StripKey.Home, Keys.End => StripKey.End, _ => null,
        };
        if (key is not { } k || FilmstripLayout.Step(_tiles, _current, k) is not { } to) return;
        e.Handled = true;
        SheetChosen?.Invoke(to);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            ClearThumbnails();
            _tips.Dispose();
        }
        base.Dispose(disposing);
    }
}
