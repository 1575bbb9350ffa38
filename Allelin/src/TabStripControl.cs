/*
 * Draws one tab per window of the group that the _group callback returns, positioned by
 * TabStripLayout in 96-dpi units and scaled to device pixels. Painting, hit testing and mouse
 * handling each recompute the tabs, so a resize or DPI change shows on the next paint. _hot is
 * shared between mouse move, mouse leave and paint: it raises the hovered tab and chooses the
 * tooltip. The strip starts hidden.
 */
namespace Allelin;

/// <summary>The row of tabs over a window that shares its place with others (<see cref="TabGroup"/>):
/// one tab a window, laid out by <see cref="TabStripLayout"/>, the current one raised, a dot on a
/// tab with unsaved changes, and a "+" that opens files in new tabs. Clicking a tab brings its
/// window forward; a middle click closes it.</summary>
internal sealed class TabStripControl : Control
{
    private readonly Func<TabGroup?> _group;
    private readonly Action _openInNewTabs;
    private readonly ToolTip _tips = Chrome.NewToolTip();
    /// <summary>
    /// Hover target as HitTest reports it: a tab index, -2 for the "+" button, or -1 for nothing.
    /// </summary>
    private int _hot = -1;

    /// <param name="owner">The window the strip sits on (one strip a window; each shows the whole group).</param>
    public TabStripControl(MainForm owner, Func<TabGroup?> group, Action openInNewTabs)
    {
        _group = group;
        _openInNewTabs = openInNewTabs;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Visible = false;
        AccessibleRole = AccessibleRole.PageTabList;
        AccessibleName = "Tabs";
    }

    /// <summary>
    /// With no group the list is empty, so no tabs are drawn and the "+" sits at x 0.
    /// </summary>
    private IReadOnlyList<MainForm> Windows => _group()?.Windows ?? Array.Empty<MainForm>();

    /// <summary>
    /// The layout's widths are logical, so the width is converted down and each edge is scaled back
    /// up. For example, at 192 dpi a Width of 1000 is 500 logical. Three tabs then get (500-32)/3 =
    /// 156 each, which is 312 device pixels.
    /// </summary>
    private IReadOnlyList<(int X, int Width)> Tabs() =>
        TabStripLayout.Tabs(Windows.Count, DeviceToLogical(Width)).Select(t => (LogicalToDeviceUnits(t.Item1), LogicalToDeviceUnits(t.Item2))).ToList();

    /// <summary>
    /// Math.Max keeps a DeviceDpi of 0 from dividing by zero.
    /// </summary>
    private int DeviceToLogical(int value) => value * 96 / Math.Max(1, DeviceDpi);

    /// <summary>The tab under a point: its index, -2 for the "+" button, -1 for none.</summary>
    private int HitTest(Point p)
    {
        var tabs = Tabs();
        for (int i = 0; i < tabs.Count; i++)
            if (p.X >= tabs[i].X && p.X < tabs[i].X + tabs[i].Width) return i;
        // The "+" hit area starts at the last tab's right edge, matching where OnPaint draws it.
        int end = tabs.Count > 0 ? tabs[tabs.Count - 1].X + tabs[tabs.Count - 1].Width : 0;
        return p.X >= end && p.X < end + LogicalToDeviceUnits(TabStripLayout.AddButton) ? -2 : -1;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Chrome.Material);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var windows = Windows;
        var tabs = Tabs();
        var current = _group()?.Current;
        // The counts are checked separately because Tabs() and Windows each call _group again.
        for (int i = 0; i < tabs.Count && i < windows.Count; i++)
        {
            var form = windows[i];
            var box = new Rectangle(tabs[i].X, 0, tabs[i].Width, Height);
            bool on = ReferenceEquals(form, current);
            if (on || i == _hot)
                Chrome.FillRounded(g, on ? Chrome.Canvas : Chrome.Alpha(Chrome.Text, 0.06),
                    new RectangleF(box.X + 2, 3, box.Width - 4, box.Height - 3), 6);
            // The text box keeps 10 px on the left and 14 px on the right, where the unsaved dot
            // is drawn; these margins are device pixels and are not DPI-scaled.
            var text = new Rectangle(box.X + 10, 0, box.Width - 24, Height);
            TextRenderer.DrawText(g, TabText.Title(form.DocumentPath), Font, text, on ? Chrome.Text : Chrome.TextMuted,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (form.IsDirty)
                using (var dot = new SolidBrush(Chrome.Accent))
                    g.FillEllipse(dot, box.Right - 14, Height / 2f - 3, 6, 6);
        }
        int end = tabs.Count > 0 ? tabs[tabs.Count - 1].X + tabs[tabs.Count - 1].Width : 0;
        TextRenderer.DrawText(g, "+", Font, new Rectangle(end, 0, LogicalToDeviceUnits(TabStripLayout.AddButton), Height),
            _hot == -2 ? Chrome.Text : Chrome.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hot = HitTest(e.Location);
        // Returning early updates the tooltip and repaints only when the hover target actually
        // changes.
        if (hot == _hot) return;
        _hot = hot;
        var windows = Windows;
        _tips.SetToolTip(this, hot >= 0 && hot < windows.Count ? TabText.Tooltip(windows[hot].DocumentPath)
            : hot == -2 ? "Open in New Tabs" : "");
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        // Clearing _hot keeps a tab from staying raised after the pointer leaves.
        _hot = -1;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        int hit = HitTest(e.Location);
        var windows = Windows;
        // The "+" reacts only to the left button; a middle click on it does nothing.
        if (hit == -2 && e.Button == MouseButtons.Left) _openInNewTabs();
        else if (hit >= 0 && hit < windows.Count)
        {
            if (e.Button == MouseButtons.Middle) windows[hit].CloseTab();
            else if (e.Button == MouseButtons.Left) _group()?.Select(windows[hit]);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is created by this control, so it is disposed here.
        if (disposing) _tips.Dispose();
        base.Dispose(disposing);
    }
}
