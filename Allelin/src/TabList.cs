namespace Allelin;

/// <summary>
/// A window's tabs in order and which one is current: stepping round them, picking by number
/// (9 is the last), moving one, and which takes over when one closes.
/// </summary>
internal sealed class TabList<T> where T : class
{
    private readonly List<T> _items = [];

    public IReadOnlyList<T> Items => _items;

    public int Count => _items.Count;

    /// <summary>The current tab; null only while the list is empty.</summary>
    public T? Selected { get; private set; }

    public int IndexOf(T item) => _items.IndexOf(item);

    public bool Contains(T item) => _items.Contains(item);

    /// <summary>Adds at the end; it becomes current when focused or when it is the only one.</summary>
    public void Add(T item, bool focus)
    {
        _items.Add(item);
        if (focus || Selected is null) Selected = item;
    }

    /// <summary>Makes a listed tab current; false when it isn't listed.</summary>
    public bool Select(T item)
    {
        if (!_items.Contains(item)) return false;
        Selected = item;
        return true;
    }

    /// <summary>The tab a step away from the current one, round the ends.</summary>
    public T? Step(int step)
    {
        if (_items.Count == 0) return null;
        var at = Selected is null ? 0 : _items.IndexOf(Selected);
        return _items[(((at + step) % _items.Count) + _items.Count) % _items.Count];
    }

    /// <summary>The n-th tab (1-based) as Ctrl+1…8 pick it; 9 is the last; null past the end.</summary>
    public T? ForNumber(int n) =>
        n == 9 && _items.Count > 0 ? _items[^1]
        : n >= 1 && n <= _items.Count ? _items[n - 1]
        : null;

    /// <summary>Moves the tab at one place to another; where it went, or -1 when nothing moved.</summary>
    public int Move(int from, int to)
    {
        if (from < 0 || from >= _items.Count || to < 0 || to >= _items.Count || from == to) return -1;
        var item = _items[from];
        _items.RemoveAt(from);
        _items.Insert(to, item);
        return to;
    }

    /// <summary>Takes a tab out; the tab that takes its place (the next one, else the one
    /// before), which becomes current when the removed one was.</summary>
    public T? Remove(T item)
    {
        var at = _items.IndexOf(item);
        if (at < 0) return null;
        _items.RemoveAt(at);
        var next = _items.Count == 0 ? null : _items[Math.Min(at, _items.Count - 1)];
        if (ReferenceEquals(Selected, item)) Selected = next;
        return next;
    }
}
