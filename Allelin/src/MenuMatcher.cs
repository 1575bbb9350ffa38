using System.Text.RegularExpressions;
namespace Allelin;

internal static class MenuMatcher
{
    /// <summary>
    /// Uses ShortcutCatalog's title cleaning so both sides of a comparison are normalised the same
    /// way.
    /// </summary>
    private static string Clean(string s) => ShortcutCatalog.CleanTitle(s);

    /// <summary>
    /// Each segment is trimmed and cleaned, then rejoined with " ▸ ", matching the form used by
    /// catalog menu paths.
    /// </summary>
    private static string CleanPath(string path) =>
        string.Join(" ▸ ", path.Split('▸').Select(p => Clean(p.Trim())));

    // Titles the running app shows under another name than the catalog: an item
    // shown as "Options" or "Dock Properties" matches "Settings" or "Pop Out Properties".
    private static readonly Dictionary<string, string> TitleAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Options"] = "Settings",
        ["Preferences"] = "Settings",
        ["Exit"] = "Quit Allelin PDF",
        ["Quit"] = "Quit Allelin PDF",
        ["Dock Properties"] = "Pop Out Properties",
        ["Dock Markups List"] = "Pop Out Markups List",
    };

    internal static string AliasedTitle(string title)
    {
        var t = Clean(title);
        return TitleAliases.TryGetValue(t, out var renamed) ? renamed : t;
    }

    /// Match resolves the catalog's menu commands against the items the running app
    /// actually has, returning one entry per item (null when the build has no such item).
    public static IReadOnlyList<CatalogCommand?> Match(KeyCatalog catalog, IReadOnlyList<(string MenuPath, string Title)> items)
    {
        var menuCommands = catalog.Commands.Where(c => !c.IsTool).ToList();
        var result = new CatalogCommand?[items.Count];
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // Items are visited in order and each command can be claimed once, so an earlier item wins
        // when two could take the same command.
        void Claim(Func<int, CatalogCommand?> find)
        {
            for (var i = 0; i < items.Count; i++)
                if (result[i] == null && find(i) is { } c && taken.Add(c.Id))
                    result[i] = c;
        }

        // 1. Same menu path and title.
        Claim(i =>
        {
            var path = CleanPath(items[i].MenuPath);
            var title = AliasedTitle(items[i].Title);
            return menuCommands.FirstOrDefault(c =>
                !taken.Contains(c.Id) &&
                c.Menu == path &&
                c.DisplayTitle.Equals(title, StringComparison.OrdinalIgnoreCase));
        });

        // 2. Title alone, when it is unambiguous and unambiguous among the unmatched items.
        Claim(i =>
        {
            var title = AliasedTitle(items[i].Title);
            var candidates = menuCommands.Where(c =>
                !taken.Contains(c.Id) && c.DisplayTitle.Equals(title, StringComparison.OrdinalIgnoreCase)).ToList();
            if (candidates.Count != 1) return null;
            // Also refused when another still unmatched item shows the same title, since the title
            // alone cannot say which one it is.
            if (Enumerable.Range(0, items.Count).Count(j =>
                    result[j] == null && AliasedTitle(items[j].Title).Equals(title, StringComparison.OrdinalIgnoreCase)) != 1) return null;
            return candidates[0];
        });

        // 3. Same title under the same top-level group, ignoring position.
        Claim(i =>
        {
            // The first segment of the cleaned path is the top-level group compared with Group.
            var top = CleanPath(items[i].MenuPath).Split(" ▸ ")[0];
            var title = AliasedTitle(items[i].Title);
            var candidates = menuCommands.Where(c =>
                !taken.Contains(c.Id) && c.Group == top && c.DisplayTitle.Equals(title, StringComparison.OrdinalIgnoreCase)).ToList();
            // A title found more than once in the group stays unmatched rather than being guessed.
            return candidates.Count == 1 ? candidates[0] : null;
        });

        return result;
    }
}
