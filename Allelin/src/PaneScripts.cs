namespace Allelin;

/// <summary>Scripts that put a pane's page where a view says.</summary>
internal static class PaneScripts
{
    /// <summary>Shows a view the page gave as JSON (<c>viewsync.current()</c>).</summary>
    public static string ShowView(string viewJson) => $"window.allelin.viewsync.show({viewJson}); 0";
}
