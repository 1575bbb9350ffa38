namespace Allelin;

/// The controls the bar shows beside the tool palette, and the title it wears in
/// the Tool Options column.
internal sealed record OptionsState(string Title, IReadOnlyList<OptionGroup> Groups, bool Stamp = false, bool Selection = false)
{
    public bool NoOptions => Groups.Count == 0;

    /// What the column heading carries in this state.
    public string ColumnTitle => NoOptions ? OptionsBarRules.NoOptionsTitle(Title) : Title;

    /// <summary>
    /// Groups, title and the stamp flag make up the key; Selection takes no part in it.
    /// </summary>
    public string Key => string.Join(",", Groups) + "|" + Title + (Stamp ? "|stamp" : "");
}
