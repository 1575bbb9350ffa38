/*
 * Collects the signing choices in a dialog pre-filled from a JSON object of the last choices. On
 * Sign it resolves the chosen identity, asking for a password when needed, and only then fills
 * Identity, Options and Remembered and closes with OK. The appearance popup and _placements are
 * kept parallel by index, and Sync enables the picture popup only for the box appearance.
 * Certificate File imports a PKCS #12 file into _ids, which is the caller's list changed in place,
 * and then refills the certificate popup.
 */
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// File ▸ Document Tools ▸ Sign Digitally…: the digital ID, the appearance, the picture in the box and
/// the reason, location and contact; the saved IDs and their passwords are <see cref="SavedDigitalIds"/>'.
/// After OK, <see cref="Identity"/> holds the chosen ID with its private key opened.
/// </summary>
internal sealed class SignDigitallyForm : Form
{
    /// <summary>
    /// The caller's list: ChooseFile inserts imported IDs at its front, so the change is visible
    /// outside the dialog.
    /// </summary>
    private readonly List<SigningIdentity> _ids;
    private readonly JsonObject? _selectedPicture;
    /// <summary>
    /// Label is the chest entry's name; Id is its picture, stored as the box picture when chosen.
    /// </summary>
    private readonly IReadOnlyList<(string Label, string Id)> _pictures;
    /// <summary>
    /// Passed through unchanged into SignOptions.
    /// </summary>
    private readonly int _page;
    /// <summary>
    /// The appearance codes "picture", "box" and "invisible", one per popup item in the same order.
    /// </summary>
    private readonly List<string> _placements = [];
    private readonly ComboBox _identity = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, AccessibleName = "Certificate" };
    private readonly ComboBox _placement = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, AccessibleName = "Appearance" };
    private readonly ComboBox _picture = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, AccessibleName = "Signature picture" };
    private readonly TextBox _reason = new() { Width = 340, AccessibleName = "Reason" };
    private readonly TextBox _location = new() { Width = 340, AccessibleName = "Location" };
    private readonly TextBox _contact = new() { Width = 340, AccessibleName = "Contact" };
    private readonly CheckBox _lock = new() { Text = "Lock the document after signing", AutoSize = true };
    private readonly Button _sign = new() { Text = "Sign", AutoSize = true };
    private readonly ToolTip _tips = new();

    public SigningIdentity? Identity { get; private set; }
    /// <summary>
    /// Options and Remembered are set only by a successful Sign, so they are null unless the dialog
    /// closed with OK.
    /// </summary>
    public SignOptions Options { get; private set; } = null!;
    /// <summary>The choices to offer again next time.</summary>
    public JsonObject Remembered { get; private set; } = null!;

    public SignDigitallyForm(List<SigningIdentity> ids, JsonObject? selectedPicture, bool signed, JsonObject last,
        List<(string Name, string? Picture)> chest, int page)
    {
        _ids = ids;
        _selectedPicture = selectedPicture;
        _page = page;
        // The box shows a saved signature's picture itself.
        _pictures = chest.Where(c => c.Picture is { Length: > 0 }).Select(c => (c.Name, c.Picture!)).ToList();
        Text = "Sign Digitally";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        // _placements stays index-aligned with the popup's items; "picture" exists only with a selected picture.
        if (selectedPicture != null) { _placements.Add("picture"); _placement.Items.Add("Over the selected signature picture"); }
        _placements.AddRange(["box", "invisible"]);
        _placement.Items.AddRange(["Box at the bottom right of this sheet", "Invisible (no mark on the sheet)"]);
        // Item 0 is "picture" when a picture is selected on the sheet, otherwise "box".
        _placement.SelectedIndex = 0;
        _picture.Items.Add("None");
        // Pictures follow "None" in _pictures order, so popup index n is _pictures[n - 1].
        foreach (var (label, _) in _pictures) _picture.Items.Add(label);
        // A missing label gives -1, which selects "None" at item 0.
        _picture.SelectedIndex = _pictures.ToList().FindIndex(p => p.Label == Markup.Text(last, "picture")) + 1;
        _reason.Text = Markup.Text(last, "reason");
        _location.Text = Markup.Text(last, "location");
        _contact.Text = Markup.Text(last, "contact");
        // The lock's meaning differs when the document already carries a signature, so the tip is
        // chosen by signed.
        _tips.SetToolTip(_lock, signed
            ? "Locks this signature's field: changing it afterwards invalidates the signature."
            : "Certifies the document with no changes allowed after signing: any later change shows as invalidating it.");
        // Runs after _sign is built, because it also enables or disables Sign.
        FillIdentities(Markup.Text(last, "identity"));

        var file = new Button { Text = "Certificate File…", AutoSize = true };
        _tips.SetToolTip(file, "Certificates with private key (PKCS #12)");
        file.Click += (_, _) => ChooseFile();
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        _sign.Click += (_, _) => Sign();
        _placement.SelectedIndexChanged += (_, _) => Sync();

        var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
        // Adds a caption and its control, filling the two-column grid row by row.
        void Row(string caption, Control control)
        {
            grid.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 0) });
            grid.Controls.Add(control);
        }
        Row("Certificate:", _identity);
        // An empty caption keeps the button in the control column, under the certificate popup.
        Row("", file);
        Row("Appearance:", _placement);
        Row("Picture:", _picture);
        Row("Reason:", _reason);
        Row("Location:", _location);
        Row("Contact:", _contact);
        Row("", _lock);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.AddRange([_sign, cancel]);
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(12) };
        layout.Controls.Add(new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(480, 0), Margin = new Padding(0, 0, 0, 8),
            Text = "Signs the file with a certificate and saves it. Changes you haven't saved are saved with the signature; anyone can then check that nothing was changed after it." });
        layout.Controls.Add(grid);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        // Sign has no DialogResult of its own, so Enter closes the dialog only when Sign itself
        // sets OK.
        AcceptButton = _sign;
        CancelButton = cancel;
        Sync();
    }

    /// <summary>Refills the certificate popup, selecting the ID named <paramref name="want"/> (else the first).</summary>
    private void FillIdentities(string want)
    {
        _identity.Items.Clear();
        foreach (var id in _ids) _identity.Items.Add(id.Title);
        // A name not found gives FindIndex -1, which Math.Max turns into 0, the first ID; an empty
        // list leaves nothing selected.
        _identity.SelectedIndex = _ids.Count == 0 ? -1 : Math.Max(0, _ids.FindIndex(i => i.Name == want));
        // With no IDs nothing can be signed until a file is imported.
        _sign.Enabled = _ids.Count > 0;
    }

    /// <summary>
    /// Clamping maps a missing selection (-1) to the first appearance.
    /// </summary>
    private string Placement => _placements[Math.Clamp(_placement.SelectedIndex, 0, _placements.Count - 1)];

    private void Sync()
    {
        var box = Placement == "box";
        // A saved picture only applies to the box, and only when there is at least one.
        _picture.Enabled = box && _pictures.Count > 0;
        _tips.SetToolTip(_picture, DigitalSignText.PictureTip(box, _pictures.Count > 0));
    }

    /// <summary>Reads a certificate file after asking its password, and remembers the ID for next time.</summary>
    private void ChooseFile()
    {
        using var dialog = new OpenFileDialog { Title = "Choose a Certificate File", Filter = "Certificates with private key (PKCS #12)|" + string.Join(";", DigitalSignText.PfxPatterns),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
        // Cancelling either the file dialog or the password prompt stops here with nothing
        // changed.
        if (dialog.ShowDialog(this) != DialogResult.OK || AskPassword(DigitalSignText.PfxPasswordBody(Path.GetFileName(dialog.FileName))) is not { } password) return;
        try
        {
            // Failures from loading or importing arrive as SignFailure and are shown in the
            // warning box below.
            var id = SavedDigitalIds.Import(dialog.FileName, password, DigitalSign.LoadPfx(dialog.FileName, password));
            // Drops a local ID of the same name before putting the new one first, so it is not
            // listed twice; cloud IDs of that name stay.
            _ids.RemoveAll(i => i.Name == id.Name && i.Cloud == null);
            _ids.Insert(0, id);
            // Refills the popup and selects the imported ID.
            FillIdentities(id.Name);
        }
        catch (SignFailure e) { MessageBox.Show(this, e.Message, "Choose a Certificate File", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>Opens a saved ID that still waits on its file's password; another ID passes through unchanged.</summary>
    private SigningIdentity? Resolve(SigningIdentity identity)
    {
        // Cloud IDs, IDs whose certificate already has its private key, and IDs SavedDigitalIds
        // does not find are returned as they are.
        if (identity.Cloud != null || identity.Certificate.HasPrivateKey || SavedDigitalIds.Find(identity) is not { } entry) return identity;
        // The prompt names the file as found now, or else the file name recorded with the entry.
        var fileName = SavedDigitalIds.FileOf(entry) is { } file ? Path.GetFileName(file) : entry.FileName;
        try
        {
            var (remember, stored, password) = SavedDigitalIds.StoredPassword(entry.Id);
            // A stored password is tried first. If it fails while the file still exists, the catch
            // filter lets the code fall through to asking; if the file is gone, the error reaches
            // the outer catch.
            if (stored)
                try { return SavedDigitalIds.Open(entry, password!); }
                catch (SignFailure) when (SavedDigitalIds.FileOf(entry) != null) { /* the file's password changed */ }
            // Without the file, no typed password could open it.
            if (SavedDigitalIds.FileOf(entry) == null) throw new SignFailure(SigningWizardText.SavedMissing(identity.Title));
            // The wording depends on whether the password is to be remembered; Cancel returns
            // null, which keeps the dialog open.
            if (AskPassword(remember ? DigitalSignText.PfxPasswordBody(fileName) : SigningWizardText.PasswordNotRemembered(fileName)) is not { } typed) return null;
            var id = SavedDigitalIds.Open(entry, typed);
            // Stored only after Open succeeded, so a wrong password is never remembered.
            if (remember) SavedDigitalIds.Remember(entry.Id, id.Name, typed);
            return id;
        }
        catch (SignFailure e) { MessageBox.Show(this, e.Message, "Choose a Certificate File", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
    }

    private string? AskPassword(string body)
    {
        // A small modal prompt built on the spot and disposed after it closes.
        using var ask = new Form { Text = "Certificate File Password", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
            ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        var entry = new TextBox { UseSystemPasswordChar = true, Width = 320, AccessibleName = "Password" };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(12) };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([ok, cancel]);
        layout.Controls.AddRange([new Label { Text = body, AutoSize = true, MaximumSize = new System.Drawing.Size(320, 0) }, entry, buttons]);
        ask.Controls.Add(layout);
        ask.AcceptButton = ok;
        ask.CancelButton = cancel;
        // Null on Cancel; the text is read only after OK.
        return ask.ShowDialog(this) == DialogResult.OK ? entry.Text : null;
    }

    private void Sign()
    {
        if (_ids.Count == 0) return;
        // Clamping covers a missing selection; a null from Resolve (cancelled or failed) leaves
        // the dialog open.
        if (Resolve(_ids[Math.Clamp(_identity.SelectedIndex, 0, _ids.Count - 1)]) is not { } id) return;
        var placement = Placement;
        var pick = _picture.SelectedIndex;
        // pick 0 is "None"; pick n maps to _pictures[n - 1].
        string? box = placement == "box" && pick > 0 && pick <= _pictures.Count ? _pictures[pick - 1].Id : null;
        // Over an existing picture, its "id" from the selected picture's JSON is passed on.
        string? existing = placement == "picture" && _selectedPicture != null ? Markup.Text(_selectedPicture, "id") : null;
        Identity = id;
        Options = new SignOptions(_reason.Text, _location.Text, _contact.Text, _lock.Checked, placement, _page, existing, box);
        // "None" is stored when no picture was chosen; next time no label matches it, so FindIndex
        // gives -1 and the popup opens on "None" again.
        Remembered = new JsonObject { ["identity"] = id.Name, ["reason"] = Options.Reason, ["location"] = Options.Location,
            ["contact"] = Options.Contact, ["picture"] = pick > 0 && pick <= _pictures.Count ? _pictures[pick - 1].Label : "None" };
        // Setting DialogResult closes the modal dialog with OK.
        DialogResult = DialogResult.OK;
    }
}
