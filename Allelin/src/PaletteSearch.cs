namespace Allelin;

/// <summary>
/// The Command Palette's search: a leading ">" keeps the sheets, "@" the tools and stamps, "#"
/// the markups. Every word typed must be found in an entry's title (whole, best at a word's
/// start, else letter by letter in order) or its path. Rows come in sections: Recently Run first
/// (with no prefix), then each kind in turn, best match first.
/// </summary>
internal static class PaletteSearch
{
    private static readonly (char Prefix, string Scope, PaletteKind[] Kinds)[] Scopes =
    [
        ('>', "Sheets", [PaletteKind.Sheet]),
        ('@', "Tools", [PaletteKind.Tool, PaletteKind.Stamp]),
        ('#', "Markups", [PaletteKind.Markup]),
    ];

    public static PaletteResult Run(IReadOnlyList<PaletteEntry> catalog, string? query, IReadOnlyList<string>? recents)
    {
        var text = (query ?? "").Trim();
        string? scope = null;
        PaletteKind[]? kinds = null;
        if (text.Length > 0 && Scopes.FirstOrDefault(s => s.Prefix == text[0]) is { Scope: not null } chosen)
        {
            (scope, kinds) = (chosen.Scope, chosen.Kinds);
            text = text[1..].Trim();
        }

        var found = catalog.Select((e, order) => (Entry: e, Order: order, Match: Match(e, text)))
            .Where(f => (kinds == null || kinds.Contains(f.Entry.Kind)) && f.Match != null)
            .ToList();

        var rows = new List<PaletteRow>();
        var listed = new HashSet<PaletteEntry>();
        if (scope == null)
        {
            var recent = (recents ?? []).Select(id => found.FirstOrDefault(f => f.Entry.Remembered && f.Entry.Id == id))
                .Where(f => f.Entry != null).ToList();
            if (recent.Count > 0)
            {
                rows.Add(PaletteRow.Header(PaletteKind.Recent, recent.Count));
                foreach (var f in recent)
                {
                    rows.Add(new PaletteRow(PaletteKind.Recent, 0, f.Entry, f.Match!.Value.Hits));
                    listed.Add(f.Entry);
                }
            }
        }
        foreach (var group in found.Where(f => !listed.Contains(f.Entry)).GroupBy(f => f.Entry.Kind).OrderBy(g => g.Key))
        {
            var ranked = group.OrderByDescending(f => f.Match!.Value.Score).ThenBy(f => f.Order).ToList();
            rows.Add(PaletteRow.Header(group.Key, ranked.Count));
            rows.AddRange(ranked.Select(f => new PaletteRow(group.Key, 0, f.Entry, f.Match!.Value.Hits)));
        }
        return new PaletteResult(rows, rows.FindIndex(r => !r.IsHeader), scope);
    }

    /// <summary>How well an entry answers the words (higher is better) and which of its title's
    /// characters they lit; null when a word is found nowhere.</summary>
    internal static (int Score, int[] Hits)? Match(PaletteEntry entry, string query)
    {
        int score = 0;
        var hits = new SortedSet<int>();
        foreach (var word in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (InTitle(entry.Title, word) is { } m)
            {
                score += m.Score;
                hits.UnionWith(m.Hits);
            }
            else if (entry.Path.Contains(word, StringComparison.OrdinalIgnoreCase)) score += 5;
            else return null;
        }
        return (score, hits.ToArray());
    }

    private static (int Score, IEnumerable<int> Hits)? InTitle(string title, string word)
    {
        // Whole: at a word's start beats inside a word; the title's own start beats both.
        int best = -1, bestScore = 0;
        for (var at = title.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = at + 1 < title.Length ? title.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase) : -1)
        {
            var s = at == 0 ? 100 : !char.IsLetterOrDigit(title[at - 1]) ? 80 : 50;
            if (s > bestScore) (best, bestScore) = (at, s);
        }
        if (best >= 0) return (bestScore, Enumerable.Range(best, word.Length));

        // Letter by letter, in order: the tighter, the better.
        var lit = new List<int>();
        var from = 0;
        foreach (var c in word)
        {
            var at = title.IndexOf(c.ToString(), from, StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            lit.Add(at);
            from = at + 1;
        }
        var span = lit[^1] - lit[0] + 1;
        return (10 + 10 * word.Length / span, lit);
    }
}
