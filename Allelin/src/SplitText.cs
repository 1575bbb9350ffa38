using System.Globalization;

namespace Allelin;

/// <summary>Split View's words: the toggle's title and the second pane's offset.</summary>
internal static class SplitText
{
    public static string ToggleTitle(bool open, SplitOrientation orientation) =>
        open ? "Close Split View"
        : orientation == SplitOrientation.Horizontal ? "Split View (Top and Bottom)" : "Split View (Side by Side)";

    /// <summary>A toggle's state as announced: "on" or "off".</summary>
    public static string Value(bool on) => on ? "on" : "off";

    /// <summary>"Offset 12, −4" (page units, rounded); "" with none.</summary>
    public static string Offset(double x, double y)
    {
        int dx = (int)Math.Round(x), dy = (int)Math.Round(y);
        if (dx == 0 && dy == 0) return "";
        static string N(int v) => v < 0 ? "−" + (-v).ToString(CultureInfo.CurrentCulture) : v.ToString(CultureInfo.CurrentCulture);
        return $"Offset {N(dx)}, {N(dy)}";
    }
}
