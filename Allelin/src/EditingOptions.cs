namespace Allelin;

/// <summary>
/// The text-editing preferences the page needs: whether text boxes are checked for spelling while typing.
/// </summary>
internal static class EditingOptions
{
    /// <summary>The call handing the preferences as they stand to the page.</summary>
    public static string Script() => Script(AppSettings.CheckSpelling);

    public static string Script(bool checkSpelling) =>
        $"if (window.allelin && window.allelin.setEditingOptions) window.allelin.setEditingOptions({{ spellcheck: {(checkSpelling ? "true" : "false")} }}); 0";
}
