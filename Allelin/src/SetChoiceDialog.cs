namespace Allelin;

/// <summary>Asks the choices of an operation over a set's files (a status, what to compare with
/// and how closely): one list each, starting at its given choice.</summary>
internal sealed class SetChoiceDialog : AskSheet
{
    private readonly List<ComboBox> _lists = new();

    private SetChoiceDialog(string title, string detail, string action, (string[] Items, int Selected)[] lists)
        : base(title, detail, action)
    {
        foreach (var (items, selected) in lists) _lists.Add(Row(null, Choice(items, selected)));
    }

    /// <summary>The chosen index of each list, in order; null when cancelled.</summary>
    public static int[]? Ask(IWin32Window owner, string title, string detail, string action, params (string[] Items, int Selected)[] lists)
    {
        using var dialog = new SetChoiceDialog(title, detail, action, lists);
        return dialog.AskOver(owner) ? dialog._lists.Select(l => l.SelectedIndex).ToArray() : null;
    }
}
