namespace Allelin;

/// <summary>The sizes of a section's own window, and what closing it does.</summary>
internal static class DetachedPanelRules
{
    /// <summary>The narrowest the window goes: the list needs its columns.</summary>
    public static int MinWidthFor(ColumnSection s) => s == ColumnSection.List ? 480 : 220;

    public static int DefaultHeight(ColumnSection s) => s == ColumnSection.List ? 420 : 640;

    /// <summary>The window's title: the section's name.</summary>
    public static string Title(ColumnSection s) => PopOutRules.Name(s);

    /// <summary>The Properties window keeps the column's own 220 to 640 width.</summary>
    public static int ClampWidth(int width) => Math.Clamp(width, 220, 640);

    /// <summary>Whether a remembered corner lies on one of the screens (x, y, width, height).</summary>
    public static bool OnScreen((int X, int Y) corner, IEnumerable<(int X, int Y, int Width, int Height)> screens) =>
        screens.Any(a => corner.X >= a.X && corner.X < a.X + a.Width && corner.Y >= a.Y && corner.Y < a.Y + a.Height);

    /// <summary>Where the window first appears: beside the main window's right edge when the work area
    /// has room for it, else just inside that edge; the list under where Properties' window goes;
    /// always within the work area.</summary>
    public static (int X, int Y) FirstPlace(ColumnSection s, (int X, int Y, int Width, int Height) window,
        (int X, int Y, int Width, int Height) area, (int Width, int Height) size, int propertiesHeight)
    {
        int right = window.X + window.Width;
        int x = right + size.Width <= area.X + area.Width ? right : right - size.Width - 16;
        int y = window.Y + (s == ColumnSection.List ? propertiesHeight + 8 : 0);
        return (Math.Clamp(x, area.X, Math.Max(area.X, area.X + area.Width - size.Width)),
                Math.Clamp(y, area.Y, Math.Max(area.Y, area.Y + area.Height - size.Height)));
    }

    /// <summary>The menu item: what it would do next.</summary>
    public static string MenuText(ColumnSection s, bool detached) => PopOutRules.MenuTitle(s, detached);

    public static string MenuTip(ColumnSection s, bool detached) => detached
        ? $"Put {PopOutRules.Name(s)} back in the window's right column"
        : $"Float {PopOutRules.Name(s)} in a window of its own (for a large monitor)";

    /// <summary>The size kept within nine tenths of the screen, and never under the minimum.</summary>
    public static (int Width, int Height) FitToScreen((int Width, int Height) size, (int Width, int Height) screen, (int Width, int Height) min) =>
        (Math.Max(min.Width, Math.Min(size.Width, screen.Width * 9 / 10)),
         Math.Max(min.Height, Math.Min(size.Height, screen.Height * 9 / 10)));

    /// <summary>Closing the list's window puts the table away; the others go back to the column.</summary>
    public static bool CloseHides(ColumnSection s) => s == ColumnSection.List;
}
