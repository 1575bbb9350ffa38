using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Export Sheets as Images…: one picture per sheet in the chosen set, its format, resolution and
/// markups, the folder, and the names the pictures will take (asked of the page).
/// </summary>
internal sealed class ImagesDialog : PageToolDialog
{
    private readonly SheetScopeModel _scope;
    private readonly IReadOnlyList<SheetFrame> _frames;
    private readonly Func<JsonObject, Task<PageCallResult>> _plan;
    private readonly ComboBox _scopeBox;
    private readonly ComboBox _format = Popup("Format", ImagesOptions.Formats, 1);
    private readonly ComboBox _dpi = Popup("Resolution", ImagesOptions.DpiTitles, 0);
    private readonly CheckBox _markups = new() { Text = "Include markups", AutoSize = true };
    private readonly Label _names = Muted("");
    private readonly Button _export = new() { Text = "Export", AutoSize = true, DialogResult = DialogResult.OK };
    private int _generation;

    public ImagesDialog(ImagesOptions remembered, SheetScopeModel scope, IReadOnlyList<SheetFrame> frames, string? folder,
        Func<JsonObject, Task<PageCallResult>> plan)
        : base("Export Sheets as Images", "One picture per sheet, as it reads on screen, named after the file and the sheet. This document stays as it is.", 520)
    {
        _scope = scope;
        _frames = frames;
        _plan = plan;
        Folder = folder;
        _scopeBox = ScopePopup(scope, "Sheets");
        // Index 1 is JPEG, the same index Options reads back.
        _format.SelectedIndex = remembered.Jpeg ? 1 : 0;
        _dpi.SelectedIndex = ImagesOptions.DpiIndex(remembered.Dpi);
        _markups.Checked = remembered.Markups;
        var (path, choose) = FolderControls();
        path.Width = Dp(300);
        _names.MaximumSize = new Size(Dp(400), 0);

        Row("Sheets:", _scopeBox);
        Row("Format:", _format);
        Row("Resolution:", _dpi);
        Row("", _markups);
        Row("Folder:", Line(path, choose));
        Row("", _names);
        Build(_export);
        ShowFolder(path, Folder);
        // Export stays off until a folder is known.
        _export.Enabled = Folder is not null;
        choose.Click += (_, _) =>
        {
            if (AskFolder("The pictures are written into this folder.", Folder) is not { } chosen) return;
            Folder = chosen;
            ShowFolder(path, Folder);
            _export.Enabled = true;
        };
        // A change in scope, format or resolution asks for the names again.
        foreach (var box in new[] { _scopeBox, _format, _dpi }) box.SelectedIndexChanged += (_, _) => _ = NamesAsync();
        _ = NamesAsync();
    }

    /// <summary>The folder the pictures go into; null until one is known.</summary>
    public string? Folder { get; private set; }

    public SheetScopeKind Scope => _scope.KindAt(_scopeBox.SelectedIndex);

    /// <summary>The sheets of the chosen scope.</summary>
    public IReadOnlyList<int> Pages => _scope.Indexes(Scope);

    public ImagesOptions Options => new()
    {
        Jpeg = _format.SelectedIndex == 1,
        Dpi = ImagesOptions.Dpis[Math.Max(0, _dpi.SelectedIndex)],
        Markups = _markups.Checked,
    };

    /// <summary>The names the exporter would use; a reply overtaken by a newer one is dropped.</summary>
    private async Task NamesAsync()
    {
        var mine = ++_generation;
        var options = Options;
        var pages = Pages;
        var reply = await _plan(options.ToPage(pages));
        if (IsDisposed || mine != _generation) return;
        if (!reply.Ok) { _names.Text = reply.Error; return; }
        var first = pages.Count > 0 && pages[0] < _frames.Count ? _frames[pages[0]] : null;
        _names.Text = ImagesPlan.Parse(reply.Value).NamesLine(first, pages.Count, options.Dpi);
    }
}
