namespace Allelin;

/// <summary>
/// Split View's ledger of relayed edits: each origin's edits are taken once and in order; edits
/// for pane 2 wait while it loads, and those its seed already holds are dropped when they are
/// replayed. Pane 2's own origins are relayed under ids of their own.
/// </summary>
internal sealed class MirrorBook
{
    /// <summary>Pane 2's origins are relayed to the primary from this id on.</summary>
    public const int SecondOrigin = 1_000_000;

    private readonly Dictionary<int, long> _last = new();
    private readonly Dictionary<int, long> _covered = new();
    private readonly List<(int From, long Seq, string Script)> _queue = new();

    /// <summary>Whether the edit is new: a sequence at or below the origin's last is refused.</summary>
    public bool Accept(int from, long seq)
    {
        if (_last.TryGetValue(from, out var last) && seq <= last) return false;
        _last[from] = seq;
        return true;
    }

    public void Enqueue(int from, long seq, string script) => _queue.Add((from, seq, script));

    /// <summary>The seed pane 2 loaded holds this origin's edits up to this sequence.</summary>
    public void Covered(int from, long seq) => _covered[from] = Math.Max(seq, _covered.GetValueOrDefault(from, long.MinValue));

    /// <summary>The waiting edits the seed doesn't hold, in order; the queue empties.</summary>
    public IReadOnlyList<string> Drain()
    {
        var due = _queue.Where(q => !(_covered.TryGetValue(q.From, out var c) && q.Seq <= c)).Select(q => q.Script).ToList();
        _queue.Clear();
        _covered.Clear();
        return due;
    }

    public int RelayFrom(int from) => SecondOrigin + from;

    public void Reset()
    {
        _last.Clear();
        _covered.Clear();
        _queue.Clear();
    }
}
