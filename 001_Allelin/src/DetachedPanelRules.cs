namespace Allelin;

/// <summary>The sizes of a section's own window, and what closing it does.</summary>
internal static class DetachedPanelRules
{
    /// <summary>The narrowest the window goes: the list needs its columns.</summary>
    public static int MinWidthFor(ColumnSection s) => s == ColumnSection.List ? 480 : 220;

    public static int DefaultHeight(ColumnSection s) => s == ColumnSection.List ? 420 : 640;

    /// <summary>The size kept within nine tenths of the screen, and never under the minimum.</summary>
    public static (int Width, int Height) FitToScreen((int Width, int Height) size, (int Width, int Height) screen, (int Width, int Height) min) =>
        (Math.Max(min.Width, Math.Min(size.Width, screen.Width * 9 / 10)),
         Math.Max(min.Height, Math.Min(size.Height, screen.Height * 9 / 10)));

    /// <summary>Closing the list's window puts the table away; the others go back to the column.</summary>
    public static bool CloseHides(ColumnSection s) => s == ColumnSection.List;
}
