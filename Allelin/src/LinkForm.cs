namespace Allelin;

/// <summary>The link dialog, for a new link, one over a markup or one being edited: where it goes
/// (a sheet — whole, its width or a region —, a saved view, a web address or a file) and how it
/// looks. Choosing a region or a view hands back to the drawing; the answer says which.
/// The words are <see cref="LinkText"/>'s, the choices <see cref="Links"/>'.</summary>
internal sealed class LinkForm : AskSheet
{
    private const DialogResult RegionResult = DialogResult.Retry, ViewResult = DialogResult.Ignore;
    private readonly LinkDraft _draft;
    private readonly ComboBox _kind, _sheet, _fit, _border;
    private readonly TextBox _url, _file;
    private readonly NumericUpDown _filePage;
    private readonly Label _note;

    private LinkForm(LinkDraft draft, IReadOnlyList<string> labels, int sheets, string? documentPath)
        : base(draft.Title, LinkText.Body, draft.ConfirmButton)
    {
        _draft = draft;
        _kind = Row("Goes to:", Choice(Links.Kinds.Select(k => k.Label).ToList(), Links.KindIndex(draft.Kind)));
        _sheet = Row(LinkText.PageLabel + ":", Choice(Links.SheetChoices(labels, sheets).ToList(), draft.Sheet));
        _fit = Row("Shows:", Choice(Links.Fits.Select(f => f.Label).ToList(), Links.FitIndex(draft.Fit)));
        _note = Row(null, new Label { AutoSize = true, ForeColor = SystemColors.GrayText, MaximumSize = new Size(LogicalToDeviceUnits(360), 0) });
        _url = Row("Address:", new TextBox { Text = draft.Url, PlaceholderText = LinkText.UrlPlaceholder, Width = LogicalToDeviceUnits(260) });
        _file = Row("File:", new TextBox { Text = draft.File, PlaceholderText = LinkText.FilePlaceholder, Width = LogicalToDeviceUnits(260) });
        _filePage = Row("File page:", new NumericUpDown { Minimum = 1, Maximum = 100000, Value = Math.Max(1, draft.FilePage) });
        _border = Row(LinkText.BorderLabel + ":", Choice(Links.Borders.Select(b => b.Label).ToList(), Links.BorderIndex(draft.Border)));
        var chooseFile = Row(null, new Button { Text = LinkText.ChooseFile, AutoSize = true });
        chooseFile.Click += (_, _) =>
        {
            using var open = new OpenFileDialog { Title = LinkText.ChooseFileTitle, Filter = "PDF (*.pdf)|*.pdf",
                InitialDirectory = documentPath is { } p ? Path.GetDirectoryName(p) : null };
            if (open.ShowDialog(this) == DialogResult.OK) _file.Text = open.FileName;
        };
        Extra(LinkText.ChooseRegion, RegionResult);
        Extra(LinkText.ChooseView, ViewResult);
        _kind.SelectedIndexChanged += (_, _) => Follow(labels);
        _fit.SelectedIndexChanged += (_, _) => Follow(labels);
        Follow(labels);
    }

    /// <summary>Only the fields of the chosen kind of link take input.</summary>
    private void Follow(IReadOnlyList<string> labels)
    {
        Store();
        var kind = _draft.Kind;
        _sheet.Enabled = kind is Links.Kind.Page or Links.Kind.View;
        _fit.Enabled = kind == Links.Kind.Page;
        _url.Enabled = kind == Links.Kind.Url;
        _file.Enabled = _filePage.Enabled = kind == Links.Kind.File;
        _note.Text = kind == Links.Kind.View ? Links.ViewNote(_draft, labels) : Links.RegionNote(_draft, labels);
    }

    /// <summary>The fields into the draft.</summary>
    private void Store()
    {
        _draft.Kind = Links.Kinds[Math.Max(0, _kind.SelectedIndex)].Kind;
        _draft.Sheet = Math.Max(0, _sheet.SelectedIndex);
        _draft.Fit = Links.Fits[Math.Max(0, _fit.SelectedIndex)].Fit;
        _draft.Url = _url.Text;
        _draft.File = _file.Text;
        _draft.FilePage = (int)_filePage.Value;
        _draft.Border = Links.Borders[Math.Max(0, _border.SelectedIndex)].Border;
    }

    /// <summary>Shows the dialog over the draft, which takes what was entered unless it was cancelled.</summary>
    public static LinkDialogResult Ask(IWin32Window owner, LinkDraft draft, IReadOnlyList<string> labels, int sheets, string? documentPath)
    {
        using var form = new LinkForm(draft, labels, sheets, documentPath);
        bool save = form.AskOver(owner);
        if (form.DialogResult == DialogResult.Cancel) return LinkDialogResult.Cancel;
        form.Store();
        return save ? LinkDialogResult.Save : form.DialogResult == RegionResult ? LinkDialogResult.PickRegion : LinkDialogResult.PickView;
    }
}
