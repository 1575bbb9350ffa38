using System.Text;

namespace Allelin;

/// <summary>
/// The shortcuts overlay and the Keyboard Shortcuts page from the menus' accelerators: titles
/// cleaned, one group a menu in menu order, a filter, two balanced columns, the Markdown page,
/// and a warning for every chord that two commands hold.
/// </summary>
internal static class ShortcutCatalog
{
    /// <summary>A menu title without mnemonics ("_File", "&amp;File") or trailing dots ("Open…").</summary>
    public static string CleanTitle(string title)
    {
        var t = title.Replace("__", "\u0001").Replace("_", "").Replace("\u0001", "_")
            .Replace("&&", "\u0001").Replace("&", "").Replace("\u0001", "&").Trim();
        while (t.EndsWith('…') || t.EndsWith('.')) t = t[..^1].TrimEnd();
        return t;
    }

    /// <summary>One group a top-level menu, in the order the menus come; a row shown twice
    /// (same title, same keys) is listed once.</summary>
    public static IReadOnlyList<ShortcutGroup> Build(IEnumerable<MenuShortcut> shortcuts)
    {
        var groups = new List<(string Name, List<MenuShortcut> Items)>();
        foreach (var s in shortcuts)
        {
            var name = CleanTitle(s.Menu);
            var row = s with { Menu = name, Title = CleanTitle(s.Title) };
            var group = groups.FirstOrDefault(g => g.Name == name);
            if (group.Items == null) groups.Add(group = (name, new List<MenuShortcut>()));
            if (!group.Items.Any(i => i.Title == row.Title && i.Keys == row.Keys)) group.Items.Add(row);
        }
        return groups.Select(g => new ShortcutGroup(g.Name, g.Items)).ToList();
    }

    /// <summary>"Ctrl+S: File ▸ Save, File ▸ Save As" for each chord held by more than one
    /// command; tool rows share their keys with the toolbar and are left out.</summary>
    public static IEnumerable<string> Duplicates(IEnumerable<MenuShortcut> shortcuts) =>
        shortcuts.Where(s => !s.IsTool && s.Keys.Length > 0)
            .GroupBy(s => KeySpec.Parse(s.Keys)?.MatchKey ?? s.Keys, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.Select(s => $"{CleanTitle(s.Menu)} ▸ {CleanTitle(s.Title)}").Distinct().ToList() is { Count: > 1 } holders
                ? $"{g.First().Keys}: {string.Join(", ", holders)}" : null)
            .OfType<string>();

    /// <summary>The groups whose name, or the rows whose title or keys, hold the text.</summary>
    public static IReadOnlyList<ShortcutGroup> Filter(IReadOnlyList<ShortcutGroup> groups, string? text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return groups;
        bool Has(string s) => s.Contains(t, StringComparison.OrdinalIgnoreCase);
        return groups
            .Select(g => Has(g.Name) ? g : g with { Items = g.Items.Where(i => Has(i.Title) || Has(i.Keys)).ToList() })
            .Where(g => g.Items.Count > 0).ToList();
    }

    /// <summary>The groups in two columns of about equal rows, the left one taking the first.</summary>
    public static (IReadOnlyList<ShortcutGroup> Left, IReadOnlyList<ShortcutGroup> Right) Columns(IReadOnlyList<ShortcutGroup> groups)
    {
        // A group counts its rows and its heading.
        var total = groups.Sum(g => g.Items.Count + 1);
        int split = 0, rows = 0;
        while (split < groups.Count && rows + (groups[split].Items.Count + 1) / 2.0 <= total / 2.0)
            rows += groups[split++].Items.Count + 1;
        if (split == 0 && groups.Count > 0) split = 1;
        return (groups.Take(split).ToList(), groups.Skip(split).ToList());
    }

    /// <summary>The Keyboard Shortcuts page: a heading, then a table a group.</summary>
    public static string Markdown(IReadOnlyList<ShortcutGroup> groups, string platform)
    {
        var md = new StringBuilder();
        md.Append("# Keyboard Shortcuts (").Append(platform).Append(")\n");
        foreach (var g in groups)
        {
            md.Append("\n## ").Append(g.Name).Append("\n\n| Command | Keys |\n|---|---|\n");
            foreach (var i in g.Items)
                md.Append("| ").Append(Cell(i.Title)).Append(" | ").Append(Cell(i.Keys)).Append(" |\n");
        }
        return md.ToString();
    }

    // A table cell: a pipe would end it early.
    private static string Cell(string s) => s.Replace("|", "\\|");
}
