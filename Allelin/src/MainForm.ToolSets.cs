/*
 * Imports tool sets exported from another markup tool into the tool chest. The chosen files are
 * read off the UI thread into named texts. Each text is passed in turn to the page's
 * importToolSet, and the answers and read errors are gathered in a ToolSetImport. The tools are
 * stored only after the user confirms.
 */
namespace Allelin;

// Importing tool sets exported from another markup tool into the tool chest.
internal sealed partial class MainForm
{
    /// <summary>Asks for tool set files, reads them through the page, and adds the tools after confirmation.</summary>
    private async Task ImportToolSetAsync()
    {
        if (!CanImportToolSet)
            return;
        string[] files;
        using (var dialog = new OpenFileDialog
        {
            Title = "Choose a tool set exported from Revu's Tool Chest (.btx), a .zip containing one, or a Revu profile (.bpx) for its tool sets.",
            Filter = "Bluebeam tool sets (*.btx;*.zip;*.bpx)|*.btx;*.zip;*.bpx|XML (*.xml)|*.xml|All files|*.*",
            Multiselect = true,
        })
        {
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.FileNames.Length == 0)
                return;
            files = dialog.FileNames;
        }
        // File reading runs on the thread pool, so the dialog-owning UI thread stays free. Read
        // errors are kept and reported alongside the page's answers.
        var (sources, errors) = await Task.Run(() => ToolSetFiles.Read(files));
        var import = new ToolSetImport();
        foreach (var error in errors)
            import.AddError(error);
        // The reading task starts first. The busy dialog appears only when the task has not
        // already completed synchronously, and the task is awaited afterwards in either case.
        var reading = ReadToolSetsAsync(import, sources);
        if (!reading.IsCompleted)
            BusyDialog.Run(this, "Reading tool set…", reading);
        await reading;
        if (IsDisposed)
            return;
        // With no tools found, the message explains why, using the text ToolSetImport built from
        // the errors and answers.
        if (import.ToolCount == 0)
        {
            MessageBox.Show(this, "Nothing to import\n\n" + import.NothingBody, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (MessageBox.Show(this, import.ConfirmTitle + "\n\n" + import.ConfirmBody, Edition.DisplayName,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // Tools are added to the settings only after OK. Cancel discards the whole import.
        AppSettings.AddToolChestEntries(import.Tools);
    }

    /// <summary>Hands each file's text to the page and records what it answered.</summary>
    private async Task ReadToolSetsAsync(ToolSetImport import, IEnumerable<(string Name, string Text)> sources)
    {
        // Sources go one at a time, each awaiting its own page call. A window closed mid-way stops
        // the loop, and the answers already recorded are left in the import.
        foreach (var (name, text) in sources)
        {
            if (IsDisposed)
                return;
            import.AddAnswer(name, await PageAsync("return await window.allelin.importToolSet(text, name);",
                ToolChest.ImportArgs(text, name)));
        }
    }
}
