using System.Globalization;

namespace Allelin;

/// <summary>A tab's words: its title, its tip, what a screen reader says, and its line in the
/// shortcuts list.</summary>
internal static class TabText
{
    /// <summary>The tabs are chosen with Alt and a digit, which no menu lists.</summary>
    public static readonly MenuShortcut CatalogEntry = new("Window", "Show Tab 1 to 9", "Alt+1…9", false);

    /// <summary>The file's name, or "Untitled" for a window without one.</summary>
    public static string Title(string? path) =>
        string.IsNullOrEmpty(path) ? "Untitled" : System.IO.Path.GetFileName(path);

    /// <summary>The full path, or that nothing is open.</summary>
    public static string Tooltip(string? path) => string.IsNullOrEmpty(path) ? "No document open" : path;

    /// <summary>"A-101.pdf, tab 2 of 3, selected, unsaved changes".</summary>
    public static string Spoken(string? path, int index, int count, bool current, bool dirty) =>
        string.Create(CultureInfo.InvariantCulture, $"{Title(path)}, tab {index + 1} of {count}")
        + (current ? ", selected" : "") + (dirty ? ", unsaved changes" : "");
}
