namespace Allelin;

/// <summary>When Rasterize Sheets… can be chosen.</summary>
internal static class RasterizeMenu
{
    public static bool Enabled(bool pro, bool pageReady, bool loaded, bool saved, int sheets, bool busy) =>
        pro && pageReady && loaded && saved && sheets > 0 && !busy;
}
