namespace Allelin;

/// <summary>View ▸ Previous View and Next View (Alt+Left, Alt+Right): the page keeps the views
/// gone through (sheet, zoom and place) and steps back or on through them.</summary>
internal static class ViewHistory
{
    /// <summary>The page's function that steps the views back (a negative step) or on.</summary>
    public static string Function(int step) => step < 0 ? "previousView" : "nextView";
}
