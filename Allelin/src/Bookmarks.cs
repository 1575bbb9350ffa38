namespace Allelin;

/// <summary>How a bookmark row looks: top-level rows stand out, and a sheet row names its sheet.</summary>
internal static class Bookmarks
{
    public static bool Emphasised(BookmarkRow row) => row.Depth == 0;

    /// <summary>The sheet's label for a row that goes to a sheet; nothing for the others.</summary>
    public static string SheetText(BookmarkRow row, Func<int, string?> labelFor) =>
        row.Page is { } page ? labelFor(page) ?? "" : "";
}
