namespace Allelin;

/// <summary>Export Markups: the file's format and whether it holds every markup or only the
/// selected ones (<see cref="MarkupExchange"/>'s words).</summary>
internal sealed class ExportMarkupsDialog : AskSheet
{
    /// <summary>What to export.</summary>
    public sealed record Choice(MarkupFormat Format, bool SelectedOnly);

    private readonly ComboBox _format, _scope;

    private ExportMarkupsDialog(int all, int selected) : base("Export Markups", null, "Export…")
    {
        _format = Row("Format:", Choice(new[] { MarkupExchange.FormatName(MarkupFormat.Bax), MarkupExchange.FormatName(MarkupFormat.Json) }, 0));
        // Only the whole list is offered when nothing is selected.
        _scope = Row("Markups:", Choice(selected > 0 ? new[] { MarkupExchange.AllLabel(all), MarkupExchange.SelectedLabel(selected) }
            : new[] { MarkupExchange.AllLabel(all) }, selected > 0 ? 1 : 0));
        Row(null, new Label
        {
            Text = "A .bax goes to any app that imports .bax markups. The Allelin PDF file keeps everything, for another Allelin PDF user.",
            AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(360), 0), ForeColor = SystemColors.GrayText,
        });
    }

    /// <summary>The choice; null when cancelled.</summary>
    public static Choice? Ask(IWin32Window owner, int all, int selected)
    {
        using var dialog = new ExportMarkupsDialog(all, selected);
        return dialog.AskOver(owner)
            ? new Choice(dialog._format.SelectedIndex == 1 ? MarkupFormat.Json : MarkupFormat.Bax, dialog._scope.SelectedIndex == 1)
            : null;
    }
}
