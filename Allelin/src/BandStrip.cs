using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Allelin;

/// <summary>A middle-dot separator between items on the band.</summary>
internal sealed class BandDot : ToolStripStatusLabel
{
    public BandDot() : base("·")
    {
        AutoToolTip = false;
        AccessibleRole = AccessibleRole.Separator;
    }
}

/// <summary>A status strip whose items can be grouped into wells, each drawn as one rectangle
/// around the visible items of the group.</summary>
internal sealed class BandStrip : StatusStrip
{
    public List<ToolStripItem[]> Wells { get; } = new();

    public IReadOnlyList<RectangleF> WellRects()
    {
        float scale = DeviceDpi / 96f;
        var rects = new List<RectangleF>();
        foreach (ToolStripItem[] well in Wells)
        {
            RectangleF? span = null;
            foreach (ToolStripItem item in well)
            {
                // Items that belong to another strip, are hidden, or have no width yet are
                // skipped, so a well covers only the items that show.
                if (item.Owner != this || !item.Available || !item.Visible || item.Bounds.Width <= 0)
                    continue;
                span = span is RectangleF current ? RectangleF.Union(current, item.Bounds) : item.Bounds;
            }
            // A well with no showing item adds no rectangle, so the result can hold fewer entries
            // than Wells.
            if (span is RectangleF r)
            {
                float height = (float)(28d * scale);
                // Each well is 28 logical units tall, centred on the strip and widened 1.5 units
                // either side of its items; at 96 DPI on a 32 pixel strip it starts at y 2.
                rects.Add(new RectangleF(r.X - 1.5f * scale, (float)Math.Round((double)((Height - height) / 2f)),
                    r.Width + 3f * scale, height));
            }
        }
        return rects;
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // Item bounds change on layout, so the strip is repainted to keep the wells aligned with
        // their items.
        Invalidate();
    }
}
