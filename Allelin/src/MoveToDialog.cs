namespace Allelin;

/// <summary>Move To…: where the selected sheets go, before one of the others or at the end.</summary>
internal sealed class MoveToDialog : AskSheet
{
    private readonly ComboBox _place;

    private MoveToDialog(string title, string prompt, IReadOnlyList<string> positions, int current) : base(title, null, "Move") =>
        _place = Row(prompt, Choice(positions, current));

    /// <summary>The chosen position's index in <paramref name="positions"/>; null when cancelled.</summary>
    public static int? Ask(IWin32Window owner, string title, string prompt, IReadOnlyList<string> positions, int current)
    {
        using var dialog = new MoveToDialog(title, prompt, positions, current);
        return dialog.AskOver(owner) && dialog._place.SelectedIndex >= 0 ? dialog._place.SelectedIndex : null;
    }
}
