namespace Allelin;

/// <summary>A new revision: its number (the schedule's next, to start), date (today) and
/// description, as the page's addRevision takes it (<see cref="Revisions.Entry"/>).</summary>
internal sealed class RevisionEntryForm : AskSheet
{
    private readonly TextBox _number, _date, _description;

    private RevisionEntryForm(string title, string detail, string number, string action) : base(title, detail, action)
    {
        _number = Row("Number:", new TextBox { Text = number, Width = LogicalToDeviceUnits(80) });
        _date = Row("Date:", new TextBox { Text = Revisions.Today(), MaxLength = 40, Width = LogicalToDeviceUnits(120), PlaceholderText = "2026-10-13" });
        _description = Row("Description:", new TextBox { Width = LogicalToDeviceUnits(260) });
    }

    /// <summary>The revision entry; null when cancelled.</summary>
    public static System.Text.Json.Nodes.JsonObject? Ask(IWin32Window owner, string title, string detail, string number, string action)
    {
        using var form = new RevisionEntryForm(title, detail, number, action);
        return form.AskOver(owner) ? Revisions.Entry(form._number.Text, form._date.Text, form._description.Text) : null;
    }
}
