namespace Allelin;

/// <summary>
/// Tool tips name their keys inline, "Next Sheet (Ctrl+Down)": after a shortcut change the
/// tips are reworded from each command's current key, found by its title.
/// </summary>
internal sealed class ShortcutTips
{
    private IReadOnlyDictionary<string, string>? _lastMap;
    private IReadOnlyDictionary<string, string> _last = new Dictionary<string, string>();

    /// <summary>Each command's title to its current key as shown ("" when unbound); a title two
    /// commands share names neither. The answer is kept until the map changes.</summary>
    public IReadOnlyDictionary<string, string> KeysByTitle(KeyCatalog catalog, IReadOnlyDictionary<string, string>? map)
    {
        if (ReferenceEquals(map, _lastMap) && _lastMap != null) return _last;
        _lastMap = map;
        return _last = catalog.Commands.GroupBy(c => c.DisplayTitle, StringComparer.Ordinal)
            .Where(g => g.Count() == 1)
            .ToDictionary(g => g.Key, g => catalog.Effective(g.First(), map)?.Display ?? "", StringComparer.Ordinal);
    }

    /// <summary>The tip with the key in its "Title (Keys)" reworded, or dropped when the command
    /// is unbound; a tip of another form, or whose brackets hold no key, is returned as it is.</summary>
    public static string Retip(string tip, IReadOnlyDictionary<string, string> names)
    {
        var open = tip.IndexOf(" (", StringComparison.Ordinal);
        if (open <= 0 || !names.TryGetValue(tip[..open], out var key)) return tip;
        var close = tip.IndexOf(')', open);
        if (close < 0 || KeySpec.Parse(tip[(open + 2)..close]) is null) return tip;
        return key.Length == 0 ? tip[..open] + tip[(close + 1)..] : tip[..(open + 2)] + key + tip[close..];
    }
}
