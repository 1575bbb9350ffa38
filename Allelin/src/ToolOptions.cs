namespace Allelin;

/// <summary>
/// The drawing tools' own preferences the page needs: whether a tool stays on after a markup
/// is drawn (Tools Stay On) rather than going back to Select.
/// </summary>
internal static class ToolOptions
{
    /// <summary>The call handing the preferences as they stand to the page.</summary>
    public static string Script() => Script(AppSettings.ToolsStayOn);

    public static string Script(bool stayOn) =>
        $"if (window.allelin && window.allelin.setToolOptions) window.allelin.setToolOptions({{ stayOn: {(stayOn ? "true" : "false")} }}); 0";
}
