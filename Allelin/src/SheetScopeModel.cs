using System.Globalization;

namespace Allelin;

/// <summary>
/// Which sheets a page tool acts on: this sheet, the selected sheets, or all of them. The
/// choices are listed in that order (This is left out when not offered); Selected is offered
/// but disabled unless more than one sheet is selected.
/// </summary>
internal sealed class SheetScopeModel
{
    public sealed record Choice(SheetScopeKind Kind, string Title, bool Enabled);

    private readonly int _here;
    private readonly int _total;
    private readonly IReadOnlyList<int> _selected;

    public IReadOnlyList<Choice> Choices { get; }

    /// <summary>The choice the popup opens on.</summary>
    public SheetScopeKind Initial { get; }

    /// <param name="here">The open sheet.</param>
    /// <param name="total">How many sheets the document has.</param>
    /// <param name="selected">The selected sheets.</param>
    /// <param name="label">A sheet's shown name.</param>
    /// <param name="offerThis">Whether "this sheet" is offered.</param>
    /// <param name="defaultAll">Opens on All rather than the selection or this sheet.</param>
    /// <param name="remembered">The key last chosen, taken when it is enabled here.</param>
    /// <param name="initialKey">A key that wins over everything else when enabled.</param>
    public SheetScopeModel(int here, int total, IReadOnlyList<int> selected, Func<int, string> label,
        bool offerThis, bool defaultAll, string? remembered, string? initialKey)
    {
        _here = here;
        _total = total;
        _selected = selected ?? [];
        var choices = new List<Choice>();
        if (offerThis) choices.Add(new(SheetScopeKind.This, "This sheet (" + label(here) + ")", true));
        var many = _selected.Count > 1;
        choices.Add(new(SheetScopeKind.Selected,
            many ? string.Create(CultureInfo.InvariantCulture, $"Selected sheets ({_selected.Count})") : "Selected sheets",
            many));
        choices.Add(new(SheetScopeKind.All,
            string.Create(CultureInfo.InvariantCulture, $"All sheets ({total})"), true));
        Choices = choices;

        SheetScopeKind? Usable(string? key) =>
            Parse(key) is { } kind && choices.Any(c => c.Kind == kind && c.Enabled) ? kind : null;

        Initial = Usable(initialKey) ?? Usable(remembered)
            ?? (defaultAll ? SheetScopeKind.All
                : many ? SheetScopeKind.Selected
                : offerThis ? SheetScopeKind.This : SheetScopeKind.All);
    }

    /// <summary>The popup row of a kind; 0 when it is not listed.</summary>
    public int IndexOf(SheetScopeKind kind) => Math.Max(0, Choices.ToList().FindIndex(c => c.Kind == kind));

    /// <summary>The kind at a popup row; the initial kind for a row out of range.</summary>
    public SheetScopeKind KindAt(int index) =>
        index >= 0 && index < Choices.Count ? Choices[index].Kind : Initial;

    /// <summary>The sheets a kind stands for, in document order.</summary>
    public IReadOnlyList<int> Indexes(SheetScopeKind kind) => kind switch
    {
        SheetScopeKind.This => [_here],
        SheetScopeKind.Selected when _selected.Count > 0 => _selected.Where(i => i >= 0 && i < _total).Distinct().Order().ToList(),
        SheetScopeKind.Selected => [_here],
        _ => Enumerable.Range(0, _total).ToList(),
    };

    /// <summary>The stored name of a kind.</summary>
    public static string Key(SheetScopeKind kind) => kind switch
    {
        SheetScopeKind.This => "this",
        SheetScopeKind.Selected => "selected",
        _ => "all",
    };

    private static SheetScopeKind? Parse(string? key) => key switch
    {
        "this" => SheetScopeKind.This,
        "selected" => SheetScopeKind.Selected,
        "all" => SheetScopeKind.All,
        _ => null,
    };
}
