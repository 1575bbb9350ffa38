/*
 * Draws a clickable pill with its own painting, taking its look from the hover, checked, enabled
 * and focus state. A click, Space or Enter raises Activated but never flips Checked. The owner
 * sets Checked after handling the event, and the setter repaints. Every state change calls
 * Invalidate, so OnPaint can read the fields fresh.
 */
using System.Drawing.Drawing2D;

namespace Allelin;

/// <summary>A pill-shaped choice on the search bar (match case, whole word, a search mode…):
/// filled while checked; a click, Space or Enter activates it.</summary>
internal sealed class SearchChip : Control
{
    private bool _checked, _hot;

    public SearchChip(string text, bool isChecked, AccessibleRole role, string name, string tip)
    {
        // Double-buffered user painting avoids flicker. ResizeRedraw repaints the whole pill when
        // the size changes. Selectable, together with TabStop, lets the chip take focus for
        // keyboard activation.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        Text = text;
        _checked = isChecked;
        AccessibleRole = role;
        AccessibleName = name;
        AccessibleDescription = tip;
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Raised when the chip is clicked or pressed from the keyboard.</summary>
    public event EventHandler? Activated;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value skips the repaint.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
        }
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        if (Enabled) Activated?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Marking the key handled keeps Space or Enter from being processed further once the chip
        // has acted on it.
        if (Enabled && e.KeyCode is Keys.Space or Keys.Enter)
        {
            e.Handled = true;
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's background makes the corners outside the pill blend in.
        // Chrome.Canvas is used when there is no parent.
        g.Clear(Parent?.BackColor ?? Chrome.Canvas);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The half-pixel inset puts the 1-pixel antialiased border on pixel centres. For an 80×24
        // chip the pill is 78.5×22.5, with radius 11.25, so both ends are fully round.
        var pill = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        // Checked wins, then hover on an enabled chip at 8% text colour. A transparent fill skips
        // the fill call.
        Color fill = _checked ? Chrome.AccentTint : _hot && Enabled ? Chrome.Alpha(Chrome.Text, 0.08) : Color.Transparent;
        if (fill.A > 0) Chrome.FillRounded(g, fill, pill, pill.Height / 2);
        using (var path = Chrome.RoundedRect(pill, pill.Height / 2))
        using (var pen = new Pen(_checked ? Chrome.Accent : Chrome.Border))
            g.DrawPath(pen, path);
        // Disabled is tested first, so a disabled checked chip keeps its accent border but draws
        // faint text.
        Color ink = !Enabled ? Chrome.TextFaint : _checked ? Chrome.Accent : Chrome.Text;
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, ink,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues) Chrome.DrawFocusRing(g, ClientRectangle, DeviceDpi, null, 1);
    }
}
