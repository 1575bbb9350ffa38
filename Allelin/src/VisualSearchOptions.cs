using System.Globalization;

namespace Allelin;

/// <summary>Visual search's choices: how alike a match must be (0.6 to 0.95), whether turned and
/// resized copies count, and whether every sheet is searched.</summary>
internal sealed record VisualSearchOptions(double Threshold, bool Rotations, bool Sizes, bool AllSheets)
{
    public const double Lowest = 0.6, Highest = 0.95;

    /// <summary>A threshold held to the slider's range; anything unreadable is the default 0.8.</summary>
    public static double Clamp(double threshold) => double.IsFinite(threshold) ? Math.Clamp(threshold, Lowest, Highest) : 0.8;

    /// <summary>"80 %".</summary>
    public string ThresholdText => string.Create(CultureInfo.CurrentCulture, $"{Math.Round(Threshold * 100)} %");
}
