/*
 * Paints a tool strip drop-down button as a rounded, translucent pill with centred single-line
 * text, tinted more strongly while it is selected or pressed.
 */
namespace Allelin;

/// <summary>A drop-down button drawn as a pill (the status band's zoom level).</summary>
internal sealed class PillDropDownButton : ToolStripDropDownButton
{
    public PillDropDownButton(string text) : base(text)
    {
        AutoToolTip = false;
        DisplayStyle = ToolStripItemDisplayStyle.Text;
        AccessibleRole = AccessibleRole.ButtonDropDown;
    }

    /// <summary>
    /// base.OnPaint is not called, so the item's standard renderer painting is replaced by just the
    /// pill and its text.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        var pill = new RectangleF(1, 2, Width - 3, Height - 5);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // A radius of half the pill's height makes both ends full semicircles.
        Chrome.FillRounded(e.Graphics, Chrome.Alpha(Chrome.BarForeground, Selected || Pressed ? 0.2 : 0.1), pill, pill.Height / 2);
        TextRenderer.DrawText(e.Graphics, Text, Font, Rectangle.Round(pill), Chrome.BarForeground,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}
