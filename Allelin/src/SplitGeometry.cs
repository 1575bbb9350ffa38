namespace Allelin;

/// <summary>Where Split View's divider goes: each pane keeps at least <c>min</c> pixels beside
/// the divider's <c>divider</c> pixels.</summary>
internal static class SplitGeometry
{
    /// <summary>The smallest length that holds both panes and the divider.</summary>
    public static int MinimumExtent(int divider, int min) => min * 2 + divider;

    /// <summary>The ratio held so that both panes keep their minimum at this length.</summary>
    public static double Clamp(double ratio, int length, int divider, int min)
    {
        var r = double.IsFinite(ratio) ? ratio : 0.5;
        if (length < MinimumExtent(divider, min)) return 0.5;
        double lo = (double)min / length, hi = (double)(length - divider - min) / length;
        return Math.Clamp(r, lo, hi);
    }

    /// <summary>The first pane's length for a ratio.</summary>
    public static int FirstLength(double ratio, int length, int divider, int min) =>
        (int)Math.Round(Clamp(ratio, length, divider, min) * length);

    /// <summary>The default: half each.</summary>
    public static double Reset(int length, int divider, int min) => Clamp(0.5, length, divider, min);
}
