namespace Allelin;

/// <summary>
/// The rules of the shortcuts sheet, one session of edits to a copy of the override map:
/// record a key (refused, waiting for Reassign, or applied), unbind, restore one or all. The
/// sheet stores <see cref="Map"/> on OK.
/// </summary>
internal sealed class ShortcutsEditor
{
    /// <summary>One group of rows: a top-level menu, or the tools.</summary>
    internal sealed record Group(string Name, IReadOnlyList<ShortcutRow> Rows);

    public KeyCatalog Catalog { get; }
    private readonly Dictionary<string, string> _map;
    private readonly HashSet<string>? _available;
    private readonly Func<KeySpec, string?>? _holder;
    private readonly Dictionary<string, ShortcutNote> _notes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingKey> _pending = new(StringComparer.Ordinal);

    /// <param name="available">The menu commands this build has (null: all of the catalog's).</param>
    /// <param name="holder">Names what outside the catalog holds a key (a menu item), or null.</param>
    public ShortcutsEditor(KeyCatalog catalog, IReadOnlyDictionary<string, string>? overrides,
        IReadOnlyList<string>? available, Func<KeySpec, string?>? holder)
    {
        Catalog = catalog;
        _map = catalog.Clean(overrides);
        _available = available?.ToHashSet(StringComparer.Ordinal);
        _holder = holder;
    }

    /// <summary>The overrides as edited so far.</summary>
    public IReadOnlyDictionary<string, string> Map => _map;

    public ShortcutRow Row(string id)
    {
        var c = Catalog.Command(id) ?? throw new KeyNotFoundException(id);
        var key = Catalog.Effective(c, _map);
        var changed = !SameKey(key, c.DefaultKey);
        return new ShortcutRow(c, key, changed, _notes.GetValueOrDefault(id), _pending.GetValueOrDefault(id));
    }

    /// <summary>The rows by group, menus in catalog order and the tools last, keeping those
    /// whose title, menu or key holds the filter.</summary>
    public IReadOnlyList<Group> Rows(string? filter)
    {
        var f = (filter ?? "").Trim();
        bool Shows(ShortcutRow r) => f.Length == 0
            || r.Command.DisplayTitle.Contains(f, StringComparison.OrdinalIgnoreCase)
            || r.Command.Menu.Contains(f, StringComparison.OrdinalIgnoreCase)
            || r.KeyText.Contains(f, StringComparison.OrdinalIgnoreCase);
        return Catalog.Commands
            .Where(c => c.IsTool || _available == null || _available.Contains(c.Id))
            .GroupBy(c => c.Id).Select(g => g.First())
            .GroupBy(c => c.IsTool ? "Tools" : c.Group)
            .OrderBy(g => g.Key == "Tools")
            .Select(g => new Group(g.Key, g.Select(c => Row(c.Id)).Where(Shows).ToList()))
            .Where(g => g.Rows.Count > 0).ToList();
    }

    /// <summary>Gives the command the key, unless it is fixed, the key is refused, or another
    /// command holds it (then it waits for <see cref="Reassign"/>).</summary>
    public EditResult Record(string id, KeySpec key)
    {
        if (Catalog.Command(id) is not { } c) return EditResult.Refused;
        _pending.Remove(id);
        if (c.Fixed) return EditResult.Fixed;
        if (Catalog.Check(key, c, _holder) is { } refusal)
        {
            _notes[id] = new ShortcutNote(Reason(refusal, key), true);
            return EditResult.Refused;
        }
        if (SameKey(Catalog.Effective(c, _map), key))
        {
            _notes.Remove(id);
            return EditResult.Unchanged;
        }
        if (Catalog.Conflict(key, c, _map) is { } other)
        {
            _pending[id] = new PendingKey(key, other.Id);
            _notes[id] = new ShortcutNote($"{key.Display} is {other.DisplayTitle}'s", true);
            return EditResult.Waiting;
        }
        Set(c, key);
        _notes.Remove(id);
        return EditResult.Applied;
    }

    /// <summary>Takes the waiting key from the command holding it, which is left without one.</summary>
    public void Reassign(string id)
    {
        if (!_pending.Remove(id, out var p) || Catalog.Command(id) is not { } c) return;
        if (Catalog.Command(p.OtherId) is { } other)
        {
            Set(other, null);
            _notes[other.Id] = new ShortcutNote($"{p.Key.Display} went to {c.DisplayTitle}", false);
        }
        Set(c, p.Key);
        _notes.Remove(id);
    }

    public void DropPending(string id)
    {
        _pending.Remove(id);
        _notes.Remove(id);
    }

    /// <summary>Leaves the command without a key.</summary>
    public void Clear(string id)
    {
        if (Catalog.Command(id) is not { Fixed: false } c) return;
        DropPending(id);
        Set(c, null);
    }

    /// <summary>The command's default key again.</summary>
    public void Reset(string id)
    {
        DropPending(id);
        _map.Remove(id);
    }

    public void RestoreAll()
    {
        _map.Clear();
        _notes.Clear();
        _pending.Clear();
    }

    /// <summary>The footer's count of commands off their defaults.</summary>
    public string Summary() => Summary(_map.Count);

    public static string Summary(int changed) => changed switch
    {
        0 => "All shortcuts are the defaults",
        1 => "1 shortcut changed",
        _ => $"{changed} shortcuts changed",
    };

    // An override, or none where the key is the default ("" unbinds).
    private void Set(CatalogCommand c, KeySpec? key)
    {
        if (SameKey(key, c.DefaultKey)) _map.Remove(c.Id);
        else _map[c.Id] = key?.Base.Spec ?? "";
    }

    private static bool SameKey(KeySpec? a, KeySpec? b) => a is null ? b is null : b is not null && a.Matches(b);

    private static string Reason(Refusal r, KeySpec key) => r.Kind switch
    {
        RefusalKind.Reserved => $"{r.Owner} keeps {key.Display}",
        RefusalKind.Fixed => $"{key.Display} is fixed to {r.Owner}",
        RefusalKind.NeedsModifier => "Needs Ctrl, or a function key",
        _ => "A tool's key is one letter or digit, without Ctrl",
    };
}
