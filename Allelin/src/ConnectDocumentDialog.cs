namespace Allelin;

/// <summary>Connect this document to a sync project: the project, and the path it has there
/// (the file's name, to start).</summary>
internal sealed class ConnectDocumentDialog : AskSheet
{
    private readonly ComboBox _project;
    private readonly TextBox _path;

    private ConnectDocumentDialog(string name, IReadOnlyList<SyncProject> projects, string path)
        : base("Connect to a Project", "The document is shared with the project's members under this path.", "Connect")
    {
        Text = "Connect “" + name + "”";
        _project = Row("Project:", Choice(projects.Select(p => p.Name).ToList(), 0));
        _path = Row("Path:", new TextBox { Text = path, Width = LogicalToDeviceUnits(260) });
    }

    /// <summary>The project and the typed path; null when cancelled.</summary>
    public static (SyncProject Project, string Path)? Ask(IWin32Window owner, string name, IReadOnlyList<SyncProject> projects, string path)
    {
        using var dialog = new ConnectDocumentDialog(name, projects, path);
        return dialog.AskOver(owner) && dialog._project.SelectedIndex >= 0
            ? (projects[dialog._project.SelectedIndex], dialog._path.Text) : null;
    }
}
