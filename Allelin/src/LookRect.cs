namespace Allelin;

/// <summary>A rectangle in layout units, for the look's geometry (wells, ticks, rings).</summary>
internal readonly record struct LookRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double MidY => Y + Height / 2;

    /// <summary>The smallest rectangle holding both.</summary>
    public LookRect Union(LookRect o)
    {
        double x = Math.Min(X, o.X), y = Math.Min(Y, o.Y);
        return new LookRect(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
    }

    /// <summary>Moved by dx across and dy down.</summary>
    public LookRect Offset(double dx, double dy) => this with { X = X + dx, Y = Y + dy };

    /// <summary>Grown by dx each side and dy above and below.</summary>
    public LookRect Inflate(double dx, double dy) => new(X - dx, Y - dy, Width + dx * 2, Height + dy * 2);
}
