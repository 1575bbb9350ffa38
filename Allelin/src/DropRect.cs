namespace Allelin;

/// <summary>
/// A rectangle in a shell's points, as <see cref="PanelDocking"/>'s drop arithmetic reads it.
/// </summary>
internal readonly record struct DropRect(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    /// <summary>
    /// Half-open: points on X or Y are inside, those on Right or Bottom outside.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;
    public DropRect Inflate(double by) => new(X - by, Y - by, W + 2 * by, H + 2 * by);
}
