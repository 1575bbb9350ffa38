/*
 * Draws a ToolStrip as the status band. The background is a vertical gradient from Top to Bottom,
 * then, on a BandStrip only, a faint rounded well behind each rectangle the strip reports. The
 * border is a single line along the top edge. Button, drop-down and label backgrounds all go
 * through Cell, and item text takes the band's colours.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>Draws the status band: its top-to-bottom gradient, a well behind each group of cells
/// (<see cref="BandStrip.WellRects"/>), and the cells' hover, pressed and checked tints, with the
/// band's text colours.</summary>
internal sealed class StatusBarRenderer : ToolStripRenderer
{
    public Color BarColour { get; set; } = SystemColors.Control;
    public Color Top { get; set; } = SystemColors.Control;
    public Color Bottom { get; set; } = SystemColors.Control;
    public Color Fore { get; set; } = SystemColors.ControlText;
    public Color Dim { get; set; } = SystemColors.GrayText;
    /// <summary>
    /// A fully transparent tint means that state draws nothing.
    /// </summary>
    public Color Hover { get; set; } = Color.Transparent;
    public Color Pressed { get; set; } = Color.Transparent;
    public Color Checked { get; set; } = Color.Transparent;

    /// <summary>The items drawn as cells (tinted on hover, press and check).</summary>
    public HashSet<ToolStripItem> Cells { get; set; } = new();

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        var bounds = e.AffectedBounds;
        // An empty rectangle is skipped, because a LinearGradientBrush cannot be built from one.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        using (var fill = new LinearGradientBrush(bounds, Top, Bottom, LinearGradientMode.Vertical))
            e.Graphics.FillRectangle(fill, bounds);
        if (e.ToolStrip is not BandStrip band) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float radius = Chrome.Radius(band.DeviceDpi, 6);
        // Each well is Fore at alpha 20 out of 255, so it stays faint on either a light or a dark
        // band.
        foreach (var well in band.WellRects())
            Chrome.FillRounded(e.Graphics, Color.FromArgb(20, Fore), well, radius);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        // The pen colour is mixed from BarColour and Fore at 0.12.
        using var pen = new Pen(Chrome.Mix(BarColour, Fore, 0.12));
        e.Graphics.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e) => Cell(e);
    protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e) => Cell(e);
    protected override void OnRenderLabelBackground(ToolStripItemRenderEventArgs e) => Cell(e);

    private void Cell(ToolStripItemRenderEventArgs e)
    {
        ToolStripItem item = e.Item;
        // Buttons and drop-down items are always tinted; a plain label is tinted only when it is
        // listed in Cells.
        if (!Cells.Contains(item) && item is not ToolStripButton and not ToolStripDropDownItem) return;
        // Pressed wins over checked, and checked wins over hover, so a checked button being
        // clicked shows Pressed.
        Color tint = item.Pressed ? Pressed
            : item is ToolStripButton { Checked: true } ? Checked
            : item.Selected ? Hover : Color.Transparent;
        if (tint.A == 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The tint is inset 1 px at each side and 2 px at the top and bottom.
        var r = new RectangleF(1, 2, item.Width - 2, item.Height - 4);
        // An item with no owner falls back to 96 DPI for its corner radius.
        Chrome.FillRounded(e.Graphics, tint, r, Chrome.Radius(item.Owner?.DeviceDpi ?? 96, 4));
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled text is always Dim; enabled text keeps the item's own ForeColor unless that
        // colour is empty.
        e.TextColor = e.Item.Enabled ? (e.Item.ForeColor.IsEmpty ? Fore : e.Item.ForeColor) : Dim;
        base.OnRenderItemText(e);
    }
}
