/*
 * Shows a rounded, accent-tinted hint with wrapped text and a close glyph button in its top-right
 * corner. Clicking the hint raises Chosen, while the button raises Dismissed. The owner sets
 * Backdrop so the cleared colour and the tint follow the pane underneath, and calls HeightFor to
 * size the hint to its width.
 */
namespace Allelin;

/// <summary>The one-time hint under the right column's head: a line of text that pops the panel
/// out when clicked, and a ✕ that dismisses it.</summary>
internal sealed class PopOutHint : Control
{
    private const string Message = "Pop these panels out onto a second display";
    private const int Pad = 8, CloseSize = 20;
    private readonly GlyphButton _close = new(GlyphButton.Glyph.Close) { AccessibleName = "Dismiss the pop-out hint" };

    public PopOutHint()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = Message;
        _close.Click += (_, _) => Dismissed?.Invoke();
        Controls.Add(_close);
    }

    /// <summary>The colour of the pane under the hint.</summary>
    public Func<Color>? Backdrop
    {
        get => _backdrop;
        // Setting the backdrop also gives the close button the derived tint, so the button's
        // background matches the pill behind it.
        set { _backdrop = value; _close.Backdrop = () => Tint; }
    }
    private Func<Color>? _backdrop;

    public event Action? Chosen;
    public event Action? Dismissed;

    /// <summary>
    /// Mixes the backdrop (the canvas when none is set) with the accent at 0.12.
    /// </summary>
    private Color Tint => Chrome.Mix(_backdrop?.Invoke() ?? Chrome.Canvas, Chrome.Accent, 0.12);

    /// <summary>
    /// Leaves room for three pads and the button: at width 200 the text gets 200 − 24 − 20 = 156;
    /// it never drops below 1.
    /// </summary>
    private int TextWidth(int width) => Math.Max(1, width - 3 * Pad - CloseSize);

    /// <summary>The height the hint needs at <paramref name="width"/>, its text wrapped.</summary>
    public int HeightFor(int width) =>
        Math.Max(CloseSize, TextRenderer.MeasureText(Message, Font, new Size(TextWidth(width), 0), TextFormatFlags.WordBreak).Height) + 2 * Pad;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        // The button is placed in OnLayout so it follows resizes, Pad in from the top and right
        // edges.
        _close.SetBounds(Width - Pad - CloseSize, Pad, CloseSize, CloseSize);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_backdrop?.Invoke() ?? Chrome.Canvas);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        Chrome.FillRounded(e.Graphics, Tint, new RectangleF(0, 0, Width - 1, Height - 1), 6);
        // The text box uses the same TextWidth as HeightFor, so the wrapping drawn here matches
        // the measured height.
        TextRenderer.DrawText(e.Graphics, Message, Font, new Rectangle(Pad, Pad, TextWidth(Width), Height - 2 * Pad), Chrome.Text,
            TextFormatFlags.WordBreak | TextFormatFlags.Left | TextFormatFlags.Top);
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        Chosen?.Invoke();
    }
}
