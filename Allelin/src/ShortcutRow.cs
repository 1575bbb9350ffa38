namespace Allelin;

/// <summary>One command's line in the shortcuts sheet: its key now, whether that differs from
/// the default, the note beside it, and a key waiting for Reassign.</summary>
internal sealed record ShortcutRow(CatalogCommand Command, KeySpec? Key, bool Changed, ShortcutNote? Note, PendingKey? Pending)
{
    public bool Fixed => Command.Fixed;

    /// <summary>The key cell's text.</summary>
    public string KeyText => Key?.Display ?? "None";
}
