namespace Allelin;

/// <summary>A Slip-Sheet Set run: the pairs it goes through, and what became of each — sheets replaced
/// and saved, or skipped.</summary>
internal sealed class SlipBatch
{
    private readonly List<(SheetSetPair Pair, int Sheets, bool Saved)> _done = [];

    public SlipBatch(IReadOnlyList<SheetSetPair> pairs) => Pairs = pairs;

    public IReadOnlyList<SheetSetPair> Pairs { get; }

    /// <summary>How many files had sheets replaced.</summary>
    public int Replaced => _done.Count(d => d.Sheets > 0);

    /// <summary>The files left as they were: open elsewhere, unreadable, or with nothing matched.</summary>
    public IReadOnlyList<string> Skipped => _done.Where(d => d.Sheets == 0).Select(d => d.Pair.Current).ToList();

    public void Record(SheetSetPair pair, int sheets, bool saved) => _done.Add((pair, sheets, saved));

    public string Summary
    {
        get
        {
            var sheets = _done.Sum(d => d.Sheets);
            var unsaved = _done.Where(d => d.Sheets > 0 && !d.Saved).Select(d => Path.GetFileName(d.Pair.Current)).ToList();
            var text = $"{SetText.Plural(sheets, "sheet")} replaced in {SetText.Plural(Replaced, "file")}.";
            if (Skipped.Count > 0)
                text += $"\n{SetText.Plural(Skipped.Count, "file")} left as they were: " + string.Join(", ", Skipped.Select(Path.GetFileName)) + ".";
            if (unsaved.Count > 0) text += "\nNot saved: " + string.Join(", ", unsaved) + ".";
            return text;
        }
    }
}
