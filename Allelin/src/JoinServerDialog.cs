namespace Allelin;

/// <summary>Join a sync server: its address, the invitation code, and the name and email the
/// others will see.</summary>
internal sealed class JoinServerDialog : AskSheet
{
    /// <summary>What was typed, untrimmed.</summary>
    public sealed record Answer(string Server, string Code, string Name, string Email);

    private readonly TextBox _server, _code, _name, _email;

    private JoinServerDialog(string server, string author) : base("Join a Sync Server", "Ask the server's owner for an invitation code.", "Join")
    {
        _server = Row("Server:", new TextBox { Text = server, Width = LogicalToDeviceUnits(260), PlaceholderText = "https://sync.example.com" });
        _code = Row("Invitation code:", new TextBox { Width = LogicalToDeviceUnits(260) });
        _name = Row("Your name:", new TextBox { Text = author, Width = LogicalToDeviceUnits(260) });
        _email = Row("Email:", new TextBox { Width = LogicalToDeviceUnits(260) });
    }

    /// <summary>The answer; null when cancelled.</summary>
    public static Answer? Ask(IWin32Window owner, string server, string author)
    {
        using var dialog = new JoinServerDialog(server, author);
        return dialog.AskOver(owner) ? new Answer(dialog._server.Text, dialog._code.Text, dialog._name.Text, dialog._email.Text) : null;
    }
}
