namespace Allelin;

/// <summary>The toolbar: a tool strip whose items can be grouped into wells, each drawn behind the
/// visible items of its group as one rounded rectangle (<see cref="Look.Wells"/>).</summary>
internal sealed class WellToolStrip : ToolStrip
{
    public List<ToolStripItem[]> Wells { get; } = new();

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        base.OnPaintBackground(e);
        var groups = Wells.Select(well => well
            .Where(i => i.Owner == this && i.Available && i.Visible && i.Bounds.Width > 0)
            .Select(i => new LookRect(i.Bounds.X, i.Bounds.Y, i.Bounds.Width, i.Bounds.Height)));
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var w in Look.Wells(groups))
            Chrome.FillRounded(e.Graphics, Chrome.Material, new RectangleF((float)w.X, (float)w.Y, (float)w.Width, (float)w.Height),
                Chrome.Radius(DeviceDpi, 6));
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Item bounds change on layout; the wells follow them.
        Invalidate();
    }
}
