using System.Globalization;

namespace Allelin;

/// <summary>The words of a recent document's or set's card, its menu line and its notices.</summary>
internal static class RecentCard
{
    /// <summary>The file's name without ".pdf", or the set's folder name.</summary>
    public static string Title(RecentItem item) => item.IsSet
        ? System.IO.Path.GetFileName(item.Path.TrimEnd(System.IO.Path.DirectorySeparatorChar)) is { Length: > 0 } n ? n : item.Path
        : System.IO.Path.GetFileNameWithoutExtension(item.Path);

    /// <summary>File ▸ Open Recent's line: a set says so.</summary>
    public static string MenuText(RecentItem item) => item.IsSet ? Title(item) + " (set)" : System.IO.Path.GetFileName(item.Path);

    /// <summary>"12 sheets · 40 markups", or "Missing".</summary>
    public static string Meta(RecentItem item, bool exists)
    {
        if (!exists) return "Missing";
        var parts = new List<string>();
        if (item.Count is { } n) parts.Add(Plural(n, item.IsSet ? "file" : "sheet"));
        if (item.Markups is { } m) parts.Add(Plural(m, "markup"));
        return string.Join(" · ", parts);
    }

    /// <summary>What a screen reader says of a card.</summary>
    public static string AccessibleName(RecentItem item, bool exists) =>
        Title(item) + (item.IsSet ? ", set" : "") + (exists ? (Meta(item, true) is { Length: > 0 } m ? ", " + m : "") : ", missing");

    /// <summary>The count beside the Recent heading.</summary>
    public static string CountText(int count) => count == 0 ? "" : Plural(count, "recent");

    public static string OpenTitle(RecentItem item) => item.IsSet ? "Open Set" : "Open";

    public static string MissingTitle(RecentItem item) => $"“{Title(item)}” can't be found";

    public static string MissingBody(RecentItem item) =>
        $"{(item.IsSet ? "The folder" : "The document")} was at {item.Path}. It may have been moved, renamed or deleted.";

    private static string Plural(int n, string word) =>
        string.Create(CultureInfo.CurrentCulture, $"{n} {word}{(n == 1 ? "" : "s")}");
}
