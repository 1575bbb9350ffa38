using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Stamp All Sheets: which stamp (the selected one first, then the library's), where it
/// goes on each sheet and how far in (<see cref="StampAllOptions"/>), and which sheets
/// (<see cref="SheetScopeModel"/>).</summary>
internal sealed class StampAllDialog : AskSheet
{
    /// <summary>A stamp on offer: its title, where the page takes it from, and whether it is the selected one.</summary>
    public sealed record StampChoice(string Title, JsonObject Source, bool FromSelected);

    private readonly IReadOnlyList<StampChoice> _stamps;
    private readonly SheetScopeModel _scope;
    private readonly ComboBox _stamp, _position, _margin, _sheets;

    public StampAllDialog(IReadOnlyList<StampChoice> stamps, string? remembered, StampAllOptions options, SheetScopeModel scope)
        : base("Stamp All Sheets", "The stamp is placed on each sheet, in the same place.", "Stamp")
    {
        _stamps = stamps;
        _scope = scope;
        Options = options;
        int at = stamps.Count > 0 && stamps[0].FromSelected ? 0 : Math.Max(0, stamps.ToList().FindIndex(s => s.Title == remembered));
        _stamp = Row("Stamp:", Choice(stamps.Select(s => s.Title).ToList(), at));
        _position = Row("Position:", Choice(StampAllOptions.Positions.Select(p => p.title).ToList(), options.Position));
        _margin = Row("Margin:", Choice(StampAllOptions.Margins.Select(m => m.title).ToList(), options.Margin));
        _sheets = Row("Sheets:", Choice(scope.Choices.Select(c => c.Title).ToList(), scope.IndexOf(scope.Initial)));
        _stamp.SelectedIndexChanged += (_, _) => Sync();
        _position.SelectedIndexChanged += (_, _) => Sync();
        Sync();
        EndRows();
    }

    /// <summary>The chosen stamp; null when there is none to choose.</summary>
    public StampChoice? Stamp => _stamp.SelectedIndex >= 0 && _stamp.SelectedIndex < _stamps.Count ? _stamps[_stamp.SelectedIndex] : null;

    public StampAllOptions Options { get; }

    public SheetScopeKind Scope => _scope.KindAt(_sheets.SelectedIndex);

    /// <summary>The options follow the choices; a stamp from the library can't stay "where it
    /// sits", and the margin only counts for a corner or an edge.</summary>
    private void Sync()
    {
        if (_syncing) return;
        _syncing = true;
        try
        {
            Options.Position = Math.Max(0, _position.SelectedIndex);
            Options.Margin = Math.Max(0, _margin.SelectedIndex);
            if (Stamp is { } stamp) Options.Source(stamp.FromSelected);
            if (_position.SelectedIndex != Options.Position) _position.SelectedIndex = Options.Position;
            _margin.Enabled = Options.MarginEnabled;
        }
        finally { _syncing = false; }
    }

    private bool _syncing;

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        Sync();
        base.OnFormClosing(e);
    }
}
