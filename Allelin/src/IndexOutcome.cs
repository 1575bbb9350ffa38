namespace Allelin;

/// <summary>What applying a drawing index did, step by step, for its report: the sheets renumbered and
/// retitled, the files written, the files moved in the set's order, the rows that matched no sheet, and
/// the error that stopped it, if any.</summary>
internal sealed class IndexOutcome
{
    public int Renumbered { get; set; }
    public int Retitled { get; set; }
    public int Files { get; set; }
    public int Moved { get; set; }
    public int Unmatched { get; set; }
    public List<string> Failures { get; } = [];
    public string? Error { get; set; }
}
