using System.Globalization;

namespace Allelin;

/// <summary>Asks from when markups are to be shown: a date and time, or the last revision when
/// there is one (<see cref="ChangesSince"/> gives the start and the words).</summary>
internal sealed class ChangesSincePrompt : AskSheet
{
    private readonly ComboBox _choice;
    private readonly DateTimePicker _when;

    private ChangesSincePrompt(string title, DateTimeOffset? previous, DateTimeOffset? lastRevision)
        : base(title, "Markups created or modified at or after this time.", "Show")
    {
        _choice = Row(null, Choice(new[] { "Since a date and time", ChangesSince.RevisionChoice(lastRevision, CultureInfo.CurrentCulture) }, 0));
        _choice.AccessibleName = "Changes since";
        _when = Row("Time:", new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Width = LogicalToDeviceUnits(160) });
        _when.Value = ChangesSince.Start(previous, lastRevision, DateTime.Now);
        // The time stays editable without a last revision, since that choice then falls back to it.
        _choice.SelectedIndexChanged += (_, _) => _when.Enabled = _choice.SelectedIndex != 1 || lastRevision is null;
    }

    /// <summary>The cut-off; null when cancelled.</summary>
    public static DateTimeOffset? Ask(IWin32Window owner, string title, DateTimeOffset? previous, DateTimeOffset? lastRevision)
    {
        using var dialog = new ChangesSincePrompt(title, previous, lastRevision);
        if (!dialog.AskOver(owner)) return null;
        return dialog._choice.SelectedIndex == 1 && lastRevision is { } revision ? revision : new DateTimeOffset(dialog._when.Value);
    }
}
