namespace Allelin;

/// <summary>The Pick Points panes' zoom: fitting a picture into its pane, and the steps in and out.</summary>
internal static class OverlayPickZoom
{
    public const double Min = 0.05;
    public const double Max = 8;
    private static readonly double[] Steps = [0.05, 0.1, 0.15, 0.25, 0.33, 0.5, 0.67, 0.75, 1, 1.25, 1.5, 2, 3, 4, 6, 8];

    /// <summary>The zoom that shows the whole picture in the pane.</summary>
    public static double Fit(double paneWidth, double paneHeight, double width, double height)
        => width <= 0 || height <= 0 ? 1 : Math.Clamp(Math.Min(paneWidth / width, paneHeight / height), Min, Max);

    public static double In(double zoom) => Steps.FirstOrDefault(s => s > zoom + 1e-9, Max);

    public static double Out(double zoom) => Steps.LastOrDefault(s => s < zoom - 1e-9, Min);
}
