/*
 * Builds the view menu's item captions and question titles from a view name, each wrapping the
 * name in curly quotation marks; only the renamed title is fixed text.
 */
namespace Allelin;

/// <summary>The words of the Markups List's view menu and its questions.</summary>
internal static class ListViewText
{
    public static string Update(string name) => $"Update \u201c{name}\u201d";
    public static string Reset(string name) => $"Reset \u201c{name}\u201d";
    public static string ReplaceTitle(string name) => $"Replace \u201c{name}\u201d?";
    public static string DeleteTitle(string name) => $"Delete \u201c{name}\u201d?";
    public const string RenamedTitle = "View renamed";
    public static string RenamePrompt(string name) => $"A new name for the view \u201c{name}\u201d.";
}
