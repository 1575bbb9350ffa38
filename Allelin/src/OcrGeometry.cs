namespace Allelin;

/// <summary>A sheet's size in points as the page draws it, and the part of it to read.</summary>
internal sealed record OcrGeometry(double Width, double Height)
{
    /// <summary>The pixels to read at the scale (pixels per point): the sheet's region
    /// (<c>[x0, y0, x1, y1]</c> in points) held to the sheet, else the whole sheet.</summary>
    public (double X, double Y, double Width, double Height) Area(double scale, double[]? region)
    {
        if (region is not { Length: 4 })
            return (0, 0, Width * scale, Height * scale);
        var x0 = Math.Clamp(Math.Min(region[0], region[2]), 0, Width);
        var x1 = Math.Clamp(Math.Max(region[0], region[2]), 0, Width);
        var y0 = Math.Clamp(Math.Min(region[1], region[3]), 0, Height);
        var y1 = Math.Clamp(Math.Max(region[1], region[3]), 0, Height);
        return (x0 * scale, y0 * scale, (x1 - x0) * scale, (y1 - y0) * scale);
    }
}
