namespace Allelin;

/// <summary>Edits a markup's text fields from the Markups List (subject, comments, custom columns):
/// one box each, a read-only one shown but not changed. Line breaks come back as "\n".</summary>
internal sealed class MarkupEditDialog : AskSheet
{
    private readonly List<(string Key, TextBox Box)> _boxes = new();

    private MarkupEditDialog(string title, IEnumerable<(string Key, string Title, string Value, bool Multiline, bool ReadOnly)> fields)
        : base(title, null, "Save")
    {
        foreach (var f in fields)
        {
            var box = Row(f.Title + ":", new TextBox
            {
                Text = f.Value.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = f.Multiline,
                ScrollBars = f.Multiline ? ScrollBars.Vertical : ScrollBars.None,
                AcceptsReturn = f.Multiline,
                ReadOnly = f.ReadOnly,
                Width = LogicalToDeviceUnits(300),
                Height = f.Multiline ? LogicalToDeviceUnits(90) : LogicalToDeviceUnits(23),
            });
            if (!f.ReadOnly) _boxes.Add((f.Key, box));
        }
    }

    /// <summary>Each changeable field's text by key; null when cancelled.</summary>
    public static Dictionary<string, string>? Ask(IWin32Window owner, string title,
        IEnumerable<(string Key, string Title, string Value, bool Multiline, bool ReadOnly)> fields)
    {
        using var dialog = new MarkupEditDialog(title, fields);
        return dialog.AskOver(owner) ? dialog._boxes.ToDictionary(b => b.Key, b => b.Box.Text.Replace("\r\n", "\n")) : null;
    }
}
