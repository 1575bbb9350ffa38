namespace Allelin;

/// <summary>Split View's stored settings: the orientation's key and the first pane's share.</summary>
internal static class SplitSetting
{
    public static string Key(SplitOrientation orientation) => orientation == SplitOrientation.Horizontal ? "horizontal" : "vertical";

    /// <summary>"horizontal" stacks the panes; anything else puts them side by side.</summary>
    public static SplitOrientation Orientation(string? key) => key == "horizontal" ? SplitOrientation.Horizontal : SplitOrientation.Vertical;

    /// <summary>The first pane's share of the length, 0.1 to 0.9; anything else is half.</summary>
    public static double Ratio(double ratio) => double.IsFinite(ratio) && ratio > 0 && ratio < 1 ? Math.Clamp(ratio, 0.1, 0.9) : 0.5;
}
