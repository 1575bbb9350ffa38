/*
 * Edits a list of seal presets in a dialog and hands the edited list back. AskAsync builds the
 * sheet, presents it and returns a task. That task completes with the list when Done is pressed,
 * or with null when the dialog closes any other way. Load copies the shown preset into the widgets
 * and Store copies them back; preset switches, New, Choose File and Done all call Store first so
 * edits carry over. While _loading is set, the change handlers do nothing, so filling widgets from
 * code doesn't store, reset the template or preview. The certificate identities in _ids decide
 * whether the signing fields can be used.
 */
using GObject;
using Gtk;

namespace Allelin;

internal sealed class SealPresetsSheet
{
    private readonly Window _parent;
    /// <summary>
    /// Holds p.Clone() of each given preset rather than the caller's objects, and is never left
    /// empty.
    /// </summary>
    private readonly List<SealPreset> _list;
    /// <summary>
    /// Index into _list of the preset the widgets show; the New, Remove and preset handlers keep it
    /// within the list.
    /// </summary>
    private int _index;
    private readonly DropDown _template;
    private readonly IReadOnlyList<(string Id, string Name, string Text)> _templates;
    /// <summary>
    /// Reloaded by FillCertificates; when it is empty, signing can't be turned on and the
    /// certificate is never stored.
    /// </summary>
    private List<SigningIdentity> _ids;
    private readonly Func<(string Text, SealPreset Preset), Task<string>> _previewText;
    private readonly Func<Window, Task<string>> _chooseFileAsync;

    private SealPresetsSheet(Window parent, List<SealPreset> presets,
        IReadOnlyList<(string Id, string Name, string Text)> templates, string select,
        Func<(string Text, SealPreset Preset), Task<string>> preview,
        Func<Window, Task<string>> chooseFile)
    {
        _parent = parent;
        // With no presets given, one new preset is made so there is always one to show.
        _list = presets.Count > 0
            ? [.. presets.Select(p => p.Clone())] : [SealPreset.New(AppSettings.Author, 0)];
        // FindIndex gives -1 when no preset is named select; Max turns that into the first preset.
        _index = Math.Max(0, _list.FindIndex(p => p.Name == select));
        _templates = templates;
        _ids = DigitalSign.Identities(SignSheet.OpenedFiles);
        _previewText = preview;
        _chooseFileAsync = chooseFile;
        // Index 0 is Custom, so template i sits at dropdown index i + 1 and the handlers subtract
        // 1.
        _template = DropDown.NewFromStrings([.. new[] { "Custom" }.Concat(templates.Select(t => t.Name))]);
        // Build must run first: it wires the handlers and creates the certificate dropdown that
        // Load selects in.
        Build();
        FillPresets();
        Load();
        // After Done the result is already set, so this TrySetResult does nothing; any other close
        // yields null.
        _dialog.OnClosed += (_, _) => _done.TrySetResult(null);
    }

    public static Task<List<SealPreset>> AskAsync(Window parent, List<SealPreset> presets,
        IReadOnlyList<(string Id, string Name, string Text)> templates, string select,
        Func<(string Text, SealPreset Preset), Task<string>> preview,
        Func<Window, Task<string>> chooseFile)
    {
        var sheet = new SealPresetsSheet(parent, presets, templates, select, preview, chooseFile);
        A11y.Present(sheet._dialog, parent);
        return sheet._done.Task;
    }

    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    private readonly DropDown _preset = DropDown.NewFromStrings([]);
    private readonly DropDown _seal = DropDown.NewFromStrings([]);
    private readonly DropDown _signature = DropDown.NewFromStrings([]);
    private readonly DropDown _corner = DropDown.NewFromStrings([.. SealPreset.Corners.Select(c => c.Name)]);
    private readonly DropDown _appearance = DropDown.NewFromStrings([.. SealPreset.Appearances.Select(a => a.Name)]);
    /// <summary>
    /// Not readonly because FillCertificates replaces it with a new dropdown each time.
    /// </summary>
    private DropDown _certificate = DropDown.NewFromStrings([]);
    private readonly Box _certificateBox = Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
    private readonly Entry _name = Entry.New();
    private readonly Entry _licName = Entry.New();
    private readonly Entry _license = Entry.New();
    private readonly Entry _state = Entry.New();
    private readonly Entry _firm = Entry.New();
    private readonly Entry _dx = Entry.New();
    private readonly Entry _dy = Entry.New();
    private readonly Entry _width = Entry.New();
    private readonly Entry _fontSize = Entry.New();
    private readonly Entry _reason = Entry.New();
    private readonly Entry _location = Entry.New();
    private readonly Entry _contact = Entry.New();
    private readonly TextView _statement = TextView.New();
    private readonly Label _preview = PreviewLabel();
    private readonly CheckButton _signOn = CheckButton.NewWithLabel("Sign each file digitally");
    private readonly CheckButton _lock = CheckButton.NewWithLabel("Lock the document after signing");
    private readonly Button _new = Button.NewWithLabel("New");
    private readonly Button _remove = Button.NewWithLabel("Remove");
    private readonly Button _chooseFile = Button.NewWithLabel("Choose File…");
    private readonly Button _certificateFile = Button.NewWithLabel("Certificate File…");
    private readonly Button _cancel = Button.NewWithLabel("Cancel");
    private readonly Button _doneButton = Button.NewWithLabel("Done");
    /// <summary>
    /// Rebuilt on every Load from the Tool Chest; seal dropdown index k maps to entry k - 1, with 0
    /// meaning None.
    /// </summary>
    private List<(string Name, string File)> _sealChoices = [];
    private List<string> _signatureChoices = [];
    /// <summary>
    /// A null result means the sheet was closed without Done.
    /// </summary>
    private readonly TaskCompletionSource<List<SealPreset>?> _done = new();
    /// <summary>
    /// Set while widgets are filled from code so change handlers skip their work.
    /// </summary>
    private bool _loading;

    private static void Section(Widget? label, Widget control) =>
        SealSetSheet.Section(label, control);

    private static Label PreviewLabel()
    {
        var l = Label.New("");
        l.SetXalign(0);
        l.SetWrap(true);
        l.SetMaxWidthChars(64);
        return l;
    }

    /// <summary>
    /// Labels the widgets, wires every handler and lays the rows out in the grid.
    /// </summary>
    private void Build()
    {
        A11y.Label(_preset, "Preset");
        A11y.Label(_new, "New", "Adds a preset");
        A11y.Label(_remove, "Remove", "Removes the preset shown");
        A11y.Label(_name, "Name");
        _name.SetPlaceholderText("e.g. Washington · Firm seal");

        A11y.Label(_seal, "Seal picture", "A picture stamp or signature from the Tool Chest");
        _chooseFile.SetTooltipText("A PNG, JPEG or PDF of the seal, added to the Tool Chest as a picture stamp");
        A11y.Label(_signature, "Signature picture", "A signature from Tools ▸ Stamps & Symbols ▸ Signatures, placed beside the seal");

        A11y.Label(_licName, "Licensee");
        _licName.SetPlaceholderText("Full name as licensed");
        A11y.Label(_license, "License No.");
        _license.SetPlaceholderText("e.g. 12345");
        A11y.Label(_state, "State / jurisdiction");
        _state.SetPlaceholderText("e.g. Washington");
        A11y.Label(_firm, "Firm");

        A11y.Label(_template, "Template");
        _statement.SetWrapMode(WrapMode.WordChar);
        _statement.SetTopMargin(4);
        _statement.SetBottomMargin(4);
        _statement.SetLeftMargin(6);
        _statement.SetRightMargin(6);
        A11y.Label(_statement, "Statement",
            "Placeholders: {name}, {license}, {state}, {firm}, {date}, {sheet}, {file}");
        var scroll = ScrolledWindow.New();
        scroll.SetChild(_statement);
        scroll.SetMinContentHeight(84);
        scroll.SetHexpand(true);
        scroll.AddCssClass("card");
        A11y.Label(_preview, "Statement preview");

        A11y.Label(_corner, "Corner");
        Number(_dx, "Inches in from the side");
        Number(_dy, "Inches in from the top or bottom");
        Number(_width, "Seal width in inches");
        Number(_fontSize, "Statement text size in points");

        _signOn.OnToggled += (_, _) => SyncSign();
        _certificateFile.SetTooltipText("Certificates with private key (PKCS #12)");
        _certificateFile.OnClicked += (_, _) => ChooseCertificateFileAsync();
        A11y.Label(_reason, "Reason");
        _reason.SetPlaceholderText("e.g. I am the architect of record");
        A11y.Label(_location, "Location");
        _location.SetPlaceholderText("e.g. Seattle, WA");
        A11y.Label(_contact, "Contact");
        _contact.SetPlaceholderText("e.g. phone or email");
        A11y.Label(_appearance, "Appearance");
        _lock.SetTooltipText("Certifies an unsigned file with no changes allowed after signing; on a file already signed it locks this signature's field.");

        _new.OnClicked += (_, _) =>
        {
            // Store first so the shown preset keeps its edits; with two presets the new one is
            // made with 3.
            Store();
            _list.Add(SealPreset.New(AppSettings.Author, _list.Count + 1));
            _index = _list.Count - 1;
            FillPresets();
            Load();
            _name.GrabFocus();
        };
        _remove.OnClicked += (_, _) =>
        {
            // No Store here, since the shown preset is being dropped. Removing index 2 of 3 leaves
            // two presets, and Min moves the index to 1.
            _list.RemoveAt(_index);
            if (_list.Count == 0)
                _list.Add(SealPreset.New(AppSettings.Author, 0));
            _index = Math.Min(_index, _list.Count - 1);
            FillPresets();
            Load();
        };

        OnSelected(_preset, () =>
        {
            // FillPresets selects under _loading, so only a user's pick stores the old preset and
            // loads the new one.
            if (_loading) return;
            Store();
            // Index returns 0 when nothing is selected, and Clamp keeps the result inside the
            // list.
            _index = Math.Clamp(Index(_preset), 0, _list.Count - 1);
            Load();
        });

        _chooseFile.OnClicked += (_, _) => ChooseFileAsync();

        OnSelected(_template, () =>
        {
            // Choosing Custom leaves the statement as it is.
            if (_loading || Index(_template) == 0) return;
            // The buffer change this causes matches the template text, so the handler below keeps
            // the template selected.
            _statement.GetBuffer().SetText(_templates[Index(_template) - 1].Text, -1);
            PreviewAsync();
        });
        _statement.GetBuffer().OnChanged += (_, _) =>
        {
            if (_loading) return;
            // Editing the statement away from the selected template's text switches the template
            // back to Custom.
            if (Index(_template) > 0
                && _templates[Index(_template) - 1].Text != Text(_statement))
            {
                _loading = true;
                _template.SetSelected(0);
                _loading = false;
            }
            PreviewAsync();
        };
        // These four fields fill the statement's placeholders, so typing in them refreshes the
        // preview.
        foreach (var entry in new[] { _licName, _license, _state, _firm })
            entry.OnChanged += (_, _) => { if (!_loading) PreviewAsync(); };

        _cancel.OnClicked += (_, _) => _dialog.Close();
        _doneButton.AddCssClass("suggested-action");
        _doneButton.SetTooltipText("Saves the presets");
        // Store before setting the result so the shown preset's edits are included, then Close
        // after TrySetResult so the closed handler's null is ignored.
        _doneButton.OnClicked += (_, _) => { Store(); _done.TrySetResult(_list); _dialog.Close(); };

        var s = FormStyle.Sheet;
        var grid = new FormGrid(s);
        _preset.SetSizeRequest(s.Wide, -1);
        _seal.SetSizeRequest(s.Wide, -1);
        grid.Row("Preset:", FormGrid.Line(s.PairGap, _preset, _new, _remove),
            FormWidth.Natural, _preset);
        Section(grid.Row("Name:", _name, FormWidth.Full), _name);
        grid.Row("Seal picture:", FormGrid.Line(s.PairGap, _seal, _chooseFile),
            FormWidth.Natural, _seal);
        grid.Row("Signature:", _signature, FormWidth.Full);

        Section(grid.Row("Licensee:", _licName, FormWidth.Full), _licName);
        grid.Row("License No.:", _license, FormWidth.Full);
        grid.Row("Jurisdiction:", _state, FormWidth.Full);
        grid.Row("Firm:", _firm, FormWidth.Full);

        Section(grid.Row("Template:", _template, FormWidth.Full), _template);
        _preview.AddCssClass("rs-form-note");
        _preview.SetMarginTop(2);
        var statement = Box.New(Orientation.Vertical, 0);
        statement.Append(scroll);
        statement.Append(_preview);
        grid.Row("Statement:", statement, FormWidth.Full, _statement, true);
        Section(grid.Row("Corner:", _corner, FormWidth.Full), _corner);
        // The first unit label of both rows shares unitsIn and the second shares unitsPt, so the
        // fields after them line up.
        var unitsIn = SizeGroup.New(SizeGroupMode.Horizontal);
        var unitsPt = SizeGroup.New(SizeGroupMode.Horizontal);
        grid.Row("Offset:", Pairs(_dx, Unit("in from the side", unitsIn),
            _dy, Unit("in from the edge", unitsPt)), FormWidth.Natural, _dx);
        grid.Row("Size:", Pairs(_width, Unit("in seal width", unitsIn),
            _fontSize, Unit("pt statement", unitsPt)), FormWidth.Natural, _width);
        grid.Value(_signOn);
        Section(null, _signOn);
        _certificateBox.SetHexpand(true);
        grid.Row("Certificate:", _certificateBox, FormWidth.Full);
        grid.Row("Reason:", _reason, FormWidth.Full);
        grid.Row("Location:", _location, FormWidth.Full);
        grid.Row("Contact:", _contact, FormWidth.Full);
        grid.Row("Appearance:", _appearance, FormWidth.Full);
        grid.Value(_lock);

        var note = Label.New("The templates are generic wording to start from, not any board's rule: check your jurisdiction's requirements and edit the statement.");
        note.SetXalign(0);
        note.SetWrap(true);
        note.SetMaxWidthChars(70);
        note.AddCssClass("rs-form-note");

        var body = FormGrid.SheetContent(
            FormGrid.Head("Seal Presets", "A preset is the seal and signature pictures, the licensee, the statement and where the block goes on each sheet, with the certificate to sign with. Document ▸ Seal Set… applies one.", 60),
            grid.Grid, note,
            FormGrid.ButtonRow(s, [], _cancel, _doneButton));
        _dialog.SetTitle("Seal Presets");
        _dialog.AddCssClass(s.CssClass);
        _dialog.SetChild(body);
        _dialog.SetContentWidth(640);
        _dialog.SetFollowsContentSize(true);
        _dialog.SetDefaultWidget(_doneButton);
        // Builds the first certificate dropdown; with no preset certificate given it selects the
        // first identity.
        FillCertificates(null);
    }

    // Two fields with their units on one line.
    private static Box Pairs(Widget a, Label aUnit, Widget b, Label bUnit) =>
        FormGrid.Line(FormStyle.Sheet.PairGap,
            FormGrid.Line(FormStyle.Sheet.SubGap, a, aUnit),
            FormGrid.Line(FormStyle.Sheet.SubGap, b, bUnit));

    // A unit label, sized with its partner so the fields next to them line up.
    private static Label Unit(string text, SizeGroup slot)
    {
        var l = Label.New(text);
        l.SetXalign(0);
        l.AddCssClass("rs-form-sublabel");
        slot.AddWidget(l);
        return l;
    }

    // A number entry: narrow, right-aligned, named.
    private static Entry Number(Entry entry, string name)
    {
        FormGrid.FixWidth(entry, FormStyle.Sheet.Number);
        entry.SetAlignment(1);
        A11y.Label(entry, name);
        return entry;
    }

    /// <summary>
    /// GTK reports uint.MaxValue when nothing is selected; that is read as index 0.
    /// </summary>
    private static int Index(DropDown d) => d.GetSelected() != uint.MaxValue ? (int)d.GetSelected() : 0;

    /// <summary>
    /// Runs the action only for changes of the "selected" property, not for other property
    /// notifications.
    /// </summary>
    private static void OnSelected(DropDown d, Action changed) =>
        d.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") changed(); };

    private static string Text(TextView v)
    {
        var b = v.GetBuffer();
        b.GetBounds(out var start, out var end);
        return b.GetText(start, end, false);
    }

    private void FillPresets()
    {
        _loading = true;
        // The names come from _list, so a name changed and stored on one preset shows here after
        // the next fill.
        _preset.SetModel(StringList.New([.. _list.Select(p => p.Name)]));
        _preset.SetSelected((uint)_index);
        _loading = false;
    }

    // The certificate choices, with `want` selected when it is among them.
    private void FillCertificates(string? want)
    {
        _ids = DigitalSign.Identities(SignSheet.OpenedFiles);
        while (_certificateBox.GetFirstChild() is { } c) _certificateBox.Remove(c);
        // With no identities the single entry is a notice, not a certificate, which is why Load
        // and Store check _ids.Count before using the selection.
        _certificate = DropDown.NewFromStrings(_ids.Count == 0
            ? ["No signing certificate in your certificate store"]
            : [.. _ids.Select(i => i.Title)]);
        _certificate.SetHexpand(true);
        A11y.Label(_certificate, "Certificate");
        // A null or unknown want gives -1, which Max turns into the first entry.
        _certificate.SetSelected((uint)Math.Max(0,
            _ids.FindIndex(i => i.Name == want)));
        _certificateBox.Append(_certificate);
        _certificateBox.Append(_certificateFile);
        SyncSign();
    }

    private async Task ChooseCertificateFileAsync()
    {
        var picked = await SignSheet.OpenCertificateFileAsync(_parent);
        if (picked is null) return;
        // Reloads the identities so the file just opened is listed and selected by its name.
        FillCertificates(picked.Name);
        if (_ids.Count > 0) { _signOn.SetActive(true); SyncSign(); }
    }

    private async Task ChooseFileAsync()
    {
        // Store before and Load after, so the rebuilt seal choices include the new entry and
        // select it by its file.
        var name = await _chooseFileAsync(_parent);
        if (name is null) return;
        Store();
        _list[_index].SealName = name;
        Load();
    }

    private void Load()
    {
        _loading = true;
        var p = _list[_index];
        _name.SetText(p.Name);

        _sealChoices = SealPreset.SealChoices(AppSettings.ToolChestEntries);
        _signatureChoices = SealPreset.SignatureChoices(AppSettings.ToolChestEntries);
        _seal.SetModel(StringList.New([.. new[] { "None" }.Concat(_sealChoices.Select(c => c.Name))]));
        // An unknown seal file gives -1 + 1 = 0, so it shows as None and the next Store writes
        // null.
        _seal.SetSelected((uint)(p.SealName is null ? 0 : _sealChoices.FindIndex(c => c.File == p.SealName) + 1));
        _signature.SetModel(StringList.New([.. new[] { "None" }.Concat(_signatureChoices)]));
        // Works like the seal above: a signature not in the list shows as None.
        _signature.SetSelected((uint)(p.SignatureName is null ? 0 : _signatureChoices.IndexOf(p.SignatureName) + 1));

        _licName.SetText(p.LicenseeName);
        _license.SetText(p.License);
        _state.SetText(p.State);
        _firm.SetText(p.Firm);
        _statement.GetBuffer().SetText(p.Statement, -1);
        // A statement equal to a template's text selects that template; any other text gives -1 +
        // 1 = 0, Custom.
        _template.SetSelected((uint)(_templates.ToList().FindIndex(t => t.Text == p.Statement) + 1));
        _corner.SetSelected((uint)Math.Max(0, SealPreset.Corners.ToList().FindIndex(c => c.Id == p.Corner)));
        _dx.SetText(SealPreset.Inches(p.Dx));
        _dy.SetText(SealPreset.Inches(p.Dy));
        _width.SetText(SealPreset.Inches(p.Width));
        // Invariant format keeps a dot: 7.5 shows as "7.5" and 7 as "7".
        _fontSize.SetText(p.FontSize.ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture));
        // Signing shows as on only when it is stored on and a certificate exists.
        _signOn.SetActive(p.SignOn && _ids.Count > 0);
        if (_ids.Count > 0)
            _certificate.SetSelected((uint)Math.Max(0, _ids.FindIndex(i => i.Name == p.Certificate)));
        _reason.SetText(p.Reason);
        _location.SetText(p.Location);
        _contact.SetText(p.Contact);
        _appearance.SetSelected((uint)Math.Max(0, SealPreset.Appearances.ToList().FindIndex(a => a.Id == p.Appearance)));
        _lock.SetActive(p.Lock);
        _loading = false;
        // Runs after _loading is cleared so the enabled state and preview reflect the loaded
        // values.
        SyncSign();
        PreviewAsync();
    }

    // Write the fields back onto the preset shown.
    private void Store()
    {
        // Guards against an index outside the list before any field is written.
        if (_index < 0 || _index >= _list.Count) return;
        var p = _list[_index];
        var name = _name.GetText().Trim();
        // A blank or all-space name is stored as "Untitled seal".
        p.Name = name.Length > 0 ? name : "Untitled seal";
        var sealAt = Index(_seal);
        var signatureAt = Index(_signature);
        // Dropdown index 0 is None and becomes null; index k takes choice k - 1, and out-of-range
        // values also give null.
        p.SealName = sealAt > 0 && sealAt <= _sealChoices.Count ? _sealChoices[sealAt - 1].File : null;
        p.SignatureName = signatureAt > 0 && signatureAt <= _signatureChoices.Count ? _signatureChoices[signatureAt - 1] : null;
        p.LicenseeName = _licName.GetText();
        p.License = _license.GetText();
        p.State = _state.GetText();
        p.Firm = _firm.GetText();
        p.Statement = Text(_statement);
        p.Corner = SealPreset.Corners[Math.Clamp(Index(_corner), 0, SealPreset.Corners.Count - 1)].Id;
        p.Dx = SealPreset.Points(_dx.GetText(), 36);
        p.Dy = SealPreset.Points(_dy.GetText(), 36);
        p.Width = SealPreset.Points(_width.GetText(), 108);
        // A comma is read as a decimal point, so "7,5" is 7.5; "50" is clamped to 36; unparsable
        // text gives 7.
        p.FontSize = double.TryParse(_fontSize.GetText().Trim().Replace(',', '.'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var fs)
            ? Math.Clamp(fs, 4, 36) : 7;
        p.SignOn = _signOn.GetActive();
        // Without identities the stored certificate is left as it was rather than taken from the
        // notice entry.
        if (_ids.Count > 0)
            p.Certificate = _ids[Math.Clamp(Index(_certificate), 0, _ids.Count - 1)].Name;
        p.Reason = _reason.GetText();
        p.Location = _location.GetText();
        p.Contact = _contact.GetText();
        p.Lock = _lock.GetActive();
        p.Appearance = SealPreset.Appearances[Math.Clamp(Index(_appearance), 0, SealPreset.Appearances.Count - 1)].Id;
    }

    private void SyncSign()
    {
        // Signing counts as on only when the box is ticked and at least one identity exists.
        var on = _signOn.GetActive() && _ids.Count > 0;
        // The tick box stays disabled until a certificate is available.
        _signOn.SetSensitive(_ids.Count > 0);
        var why = _ids.Count == 0
            ? "Import a signing certificate (an identity with its private key) into your certificate store first, or choose its file" : null;
        _signOn.SetTooltipText(why
            ?? "Seal Set… signs each file once with this certificate after the seals go on");
        A11y.Why(_signOn, _ids.Count > 0, why);
        _certificate.SetSensitive(on && _ids.Count > 0);
        // The reason, location, contact, appearance and lock fields can be edited only while
        // signing is on.
        foreach (Widget w in new Widget[] { _reason, _location, _contact, _appearance, _lock })
            w.SetSensitive(on);
    }

    private async Task PreviewAsync()
    {
        var statement = Text(_statement);
        // A blank statement shows a note and skips the preview callback.
        if (statement.Trim().Length == 0)
        {
            _preview.SetLabel("No statement: only the pictures go on the sheets.");
            return;
        }
        // Built from the widgets rather than the stored preset so unsaved licensee edits show in
        // the preview; only these four fields are set.
        var probe = new SealPreset
        {
            LicenseeName = _licName.GetText(),
            License = _license.GetText(),
            State = _state.GetText(),
            Firm = _firm.GetText()
        };
        var text = await _previewText((statement, probe));
        // An empty result from the callback clears the preview label.
        _preview.SetLabel(text.Length > 0 ? SealText.Preview(text) : "");
    }
}
