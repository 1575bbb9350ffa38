/*
 * Builds the modal Sign Digitally form and returns the user's choice of digital ID, appearance and
 * signature details through a single task. The constructor fills the placement and picture lists,
 * Build lays out the widgets, and FillIdentities then builds the certificate dropdown. Connecting,
 * disconnecting, removing, choosing a file and the wizard all finish by calling FillIdentities,
 * which replaces the dropdown and refreshes the Sign button and the Remove and Disconnect buttons.
 * The task completes once: with the choice when Sign is pressed, or with null when the dialog
 * closes first. The static helpers open PKCS #12 files and reopen saved IDs whose private key
 * needs a password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

/// <summary>Sign Digitally's form.</summary>
internal sealed class SignSheet
{
    /// <summary>
    /// Owner window for the password, confirmation and info dialogs opened from this form.
    /// </summary>
    private readonly Window _parent;
    private readonly Adw.Dialog _dialog = Adw.Dialog.New();
    /// <summary>
    /// Not readonly because FillIdentities builds a fresh dropdown on every reload; this empty one
    /// exists only until the constructor's first FillIdentities call.
    /// </summary>
    private DropDown _identity = DropDown.NewFromStrings([]);
    /// <summary>
    /// Holds the identity dropdown, the file button and the Remove button; FillIdentities empties
    /// and refills it.
    /// </summary>
    private readonly Gtk.Box _identityBox = Gtk.Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
    private readonly DropDown _placement;
    private readonly DropDown _picture;
    private readonly Entry _reason = Entry.New(), _location = Entry.New(), _contact = Entry.New();
    private readonly CheckButton _lock = CheckButton.NewWithLabel("Lock the document after signing");
    private readonly Button _sign = Button.NewWithLabel("Sign"), _cancel = Button.NewWithLabel("Cancel");
    private readonly Button _file = Button.NewWithLabel("Certificate File…");
    /// <summary>
    /// _connect, _offer and _disconnect are assigned only when their feature is shown, so every use
    /// checks them for null.
    /// </summary>
    private readonly Button _connect;
    private readonly Button _offer;
    private readonly Button _remove = Button.NewWithLabel("Remove…");
    private readonly Button _disconnect;
    private readonly Button _setUp = Button.New();
    /// <summary>
    /// Placement keys parallel to the _placement rows; "picture" leads only when a picture is
    /// selected, so with one the row at index 1 is "box", and without one index 0 is "box".
    /// </summary>
    private readonly List<string> _placements = [];
    /// <summary>
    /// Indexed the same as the identity dropdown rows whenever it is non-empty.
    /// </summary>
    private List<SigningIdentity> _ids = [];
    /// <summary>
    /// Non-null while a cloud sign-in runs; it blocks a second Connect and lets closing the dialog
    /// cancel the sign-in.
    /// </summary>
    private CancellationTokenSource? _connecting;
    /// <summary>
    /// Completed with the chosen ID, options and the values to prefill next time, or with null when
    /// the dialog closes without signing.
    /// </summary>
    private readonly TaskCompletionSource<(SigningIdentity Id, SignOptions O, JsonObject Last)?> _done = new();

    /// <summary>
    /// Picture row 0 is "None", so picture row n maps to _pictures[n - 1].
    /// </summary>
    private readonly IReadOnlyList<(string Label, string Id)> _pictures;
    /// <summary>
    /// Its "id" becomes the existing field to sign when the "picture" placement is chosen.
    /// </summary>
    private readonly JsonObject? _selectedPicture;
    private readonly int _page;
    /// <summary>
    /// Previous choices, used to prefill the identity, picture and text fields.
    /// </summary>
    private readonly JsonObject _last;

    private SignSheet(Window parent, JsonObject? selectedPicture, bool signed, JsonObject last,
                      IReadOnlyList<(string Label, string Id)> pictures, int page)
    {
        _parent = parent;
        _selectedPicture = selectedPicture;
        _pictures = pictures;
        _page = page;
        _last = last;
        // The key list has to be built in the same order as the dropdown strings below, or a row
        // would map to the wrong placement.
        if (selectedPicture != null) _placements.Add("picture");
        _placements.AddRange(["box", "invisible"]);
        _placement = DropDown.NewFromStrings([
            .. selectedPicture != null ? new[] { "Over the selected signature picture" } : [],
            "Box at the bottom right of this sheet", "Invisible (no mark on the sheet)"
        ]);

        _picture = DropDown.NewFromStrings(["None", .. pictures.Select(p => p.Label)]);
        // A missing or "None" previous picture gives -1 here, so i + 1 selects row 0 ("None"); a
        // match at index 2 selects row 3.
        var i = pictures.ToList().FindIndex(p => p.Label == Markup.Text(last, "picture"));
        _picture.SetSelected((uint)(i + 1));

        // The lock tooltip text depends on signed, describing either a field lock or certification
        // with no changes allowed.
        _lock.TooltipText = signed
            ? "Locks this signature's field: changing it afterwards invalidates the signature."
            : "Certifies the document with no changes allowed after signing: any later change shows as invalidating it.";
        // The optional cloud and offer buttons are created only when their feature is shown;
        // otherwise they stay null and Build skips them.
        if (CloudSigningFeature.Shown)
        {
            _connect = Button.NewWithLabel("Connect Cloud Certificate…");
            _connect.OnClicked += (_, _) => _ = ConnectAsync();
            _disconnect = Button.NewWithLabel("Disconnect");
            _disconnect.Visible = false;
            _disconnect.OnClicked += (_, _) => _ = DisconnectAsync();
        }
        if (CertificateOffer.Shown)
        {
            _offer = Button.NewWithLabel("Get a Certificate…");
            _offer.OnClicked += (_, _) => Xdg.Open("https://affiliates.ssl.com/AFFILIATE_ID.html");
        }

        // Build runs before FillIdentities because FillIdentities appends into _identityBox, which
        // Build has already placed in the form.
        Build();
        FillIdentities(Markup.Text(last, "identity"));
        // Closing cancels a running sign-in and completes with null; if Sign already completed the
        // task, TrySetResult leaves its result unchanged.
        _dialog.OnClosed += (_, _) => { _connecting?.Cancel(); _done.TrySetResult(null); };
    }

    /// <summary>
    /// Presents a new form and returns its task, which completes when the user signs or closes the
    /// dialog.
    /// </summary>
    public static Task<(SigningIdentity Id, SignOptions O, JsonObject Last)?> AskAsync(
        Window parent, JsonObject? selectedPicture, bool signed, JsonObject last,
        IReadOnlyList<(string Label, string Id)> pictures, int page)
    {
        var sheet = new SignSheet(parent, selectedPicture, signed, last, pictures, page);
        A11y.Present(sheet._dialog, parent);
        return sheet._done.Task;
    }

    private void Build()
    {
        A11y.Label(_placement, "Appearance");
        A11y.Label(_picture, "Signature picture");
        _reason.PlaceholderText = "e.g. I approve this document";
        _location.PlaceholderText = "e.g. Seattle, WA";
        _contact.PlaceholderText = "e.g. phone or email";
        // Prefill the text fields from the previous signing.
        _reason.SetText(Markup.Text(_last, "reason"));
        _location.SetText(Markup.Text(_last, "location"));
        _contact.SetText(Markup.Text(_last, "contact"));
        A11y.Label(_reason, "Reason");
        A11y.Label(_location, "Location");
        A11y.Label(_contact, "Contact");
        // Changing the appearance re-evaluates whether a picture can be picked.
        _placement.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") Sync(); };

        _file.TooltipText = "Certificates with private key (PKCS #12)";
        _file.OnClicked += (_, _) => _ = ChooseFileAsync();
        _remove.TooltipText = "Remove this digital ID from this computer";
        A11y.Label(_remove, "Remove", "Remove this digital ID from this computer");
        _remove.Visible = false;
        _remove.OnClicked += (_, _) => _ = RemoveSavedAsync();

        _cancel.OnClicked += (_, _) => _dialog.Close();
        _sign.AddCssClass("suggested-action");
        _sign.OnClicked += (_, _) => Sign();

        var form = new FormGrid(FormStyle.Sheet);
        _identityBox.Hexpand = true;
        form.Row("Certificate:", _identityBox);
        var value = Gtk.Box.New(Orientation.Horizontal, FormStyle.Sheet.PairGap);
        _setUp.TooltipText = "A step-by-step guide to getting a digital ID and signing with it";
        _setUp.OnClicked += (_, _) => _ = RunWizardAsync();
        // The label depends on whether saved wizard progress exists.
        SyncSetUp();
        value.Append(_setUp);
        if (_connect != null) value.Append(_connect);
        if (_offer != null) value.Append(_offer);
        if (_disconnect != null) value.Append(_disconnect);
        form.Value(value, FormWidth.Natural);
        form.Row("Appearance:", _placement);
        form.Row("Picture:", _picture);
        form.Row("Reason:", _reason);
        form.Row("Location:", _location);
        form.Row("Contact:", _contact);
        form.Value(_lock, FormWidth.Natural);

        var content = FormGrid.SheetContent(
            FormGrid.Head("Sign Digitally",
                "Signs the file with a certificate from your certificate store and saves it. Changes you haven't saved are saved with the signature; anyone can then check that nothing was changed after it.",
                60),
            form.Grid,
            FormGrid.ButtonRow(FormStyle.Sheet, [], [_cancel, _sign]));
        _dialog.SetTitle("Sign Digitally");
        _dialog.AddCssClass(FormStyle.Sheet.CssClass);
        _dialog.SetChild(content);
        _dialog.SetContentWidth(560);
        _dialog.SetFollowsContentSize(true);
        _dialog.SetDefaultWidget(_sign);
        // Sets the picture dropdown's initial enabled state for the preselected placement.
        Sync();
    }

    /// <summary>
    /// Reloads the digital IDs, rebuilds the dropdown and selects the one named want, falling back
    /// to the first row.
    /// </summary>
    private void FillIdentities(string want)
    {
        _ids = DigitalSign.Identities(SavedDigitalIds.Listed());
        while (_identityBox.GetFirstChild() is { } stale) _identityBox.Remove(stale);
        var blank = CloudSigningFeature.Shown || CertificateOffer.Shown
            ? "No certificate yet"
            : "No signing certificate in your certificate store";
        // With no IDs a single disabled row holds the blank text, which is why Selected and Sign
        // check _ids.Count rather than the dropdown.
        _identity = DropDown.NewFromStrings(_ids.Count == 0 ? [blank] : _ids.Select(i => i.Title).ToArray());
        _identity.Hexpand = true;
        _identity.Sensitive = _ids.Count > 0;
        A11y.Label(_identity, "Certificate");
        var i = _ids.FindIndex(i => i.Name == want);
        // A name that is not found, including "", gives -1 and selects row 0.
        _identity.SetSelected((uint)Math.Max(0, i));
        // The handler is attached to each new dropdown, since the previous one and its handler are
        // discarded.
        _identity.OnNotify += (_, e) => { if (e.Pspec.GetName() == "selected") SyncCloud(); };
        _identityBox.Append(_identity);
        _identityBox.Append(_file);
        _identityBox.Append(_remove);
        // Sign is disabled while there is no ID, and the tooltip explains how to get one.
        _sign.Sensitive = _ids.Count > 0;
        var tip = _ids.Count > 0 ? null :
            "Import a signing certificate (an identity with its private key) into your certificate store first, or choose its file";
        _identity.TooltipText = tip;
        _sign.TooltipText = tip ?? "Sign and save the file";
        A11y.Why(_identity, _ids.Count > 0, tip);
        A11y.Why(_sign, _ids.Count > 0, tip);
        SyncCloud();
    }

    /// <summary>The digital ID picked in the list, or null when there is none.</summary>
    private SigningIdentity? Selected =>
        _ids.Count == 0 ? null : _ids[Math.Clamp((int)_identity.GetSelected(), 0, _ids.Count - 1)];

    private void SyncSetUp()
    {
        // The label reflects whether saved wizard progress exists, and refreshes after each wizard
        // run.
        var label = SigningWizardProgress.Load() != null ? "Continue Setting Up Your Digital ID…" : "Set Up a Digital ID…";
        _setUp.SetLabel(label);
        A11y.Label(_setUp, label.TrimEnd('…'), "A step-by-step guide to getting a digital ID and signing with it");
    }

    private async Task RunWizardAsync()
    {
        // If the wizard returns null, the current ID is selected again after the reload.
        var keep = Selected?.Name ?? "";
        FillIdentities((await SigningWizardDialog.AskAsync(_parent)) ?? keep);
        SyncSetUp();
    }

    /// <summary>
    /// Disconnect is shown only for a cloud ID, and Remove only for an ID saved on this computer.
    /// </summary>
    private void SyncCloud()
    {
        _disconnect?.SetVisible(Selected?.Cloud != null);
        _remove.Visible = Selected is { } id && SavedDigitalIds.Find(id) != null;
    }

    private async Task RemoveSavedAsync()
    {
        // Removing needs both a selected ID and its saved entry; the typed DELETE confirmation
        // must succeed before anything is forgotten.
        if (Selected is not { } id || SavedDigitalIds.Find(id) is not { } entry) return;
        if (!await Dialogs.ConfirmTypedAsync(_parent, SigningWizardText.RemoveSavedTitle(id.Title),
            "Allelin PDF forgets this digital ID and its password on this computer. The file you chose it from isn't changed. This can't be undone. Type DELETE to confirm.",
            "DELETE", "Remove", "Type DELETE to confirm")) return;
        SavedDigitalIds.Remove(entry);
        // After removal the list reloads and row 0 is selected.
        FillIdentities("");
    }

    private async Task ConnectAsync()
    {
        // Does nothing when the cloud feature is off, a sign-in is already running, or no shared
        // accounts exist.
        if (_connect == null || _connecting != null || CloudSigningAccounts.Shared is not { } accounts) return;
        _connect.Sensitive = false;
        // The local flow is what the finally block disposes, so it always disposes this run's
        // source.
        var flow = _connecting = new CancellationTokenSource();
        try
        {
            var added = await CloudSigningSignIn.RunAsync(accounts, url => Xdg.Open(url), flow.Token);
            // Closing the dialog cancels the token; the result is then ignored, though the finally
            // block still resets the state.
            if (flow.IsCancellationRequested) return;
            // A sign-in that adds no credentials ends with advice, offering the certificate link
            // only when that feature is shown.
            if (added.Count == 0)
            {
                var advice = CloudSigningText.NoDocumentSigningCertificate("SSL.com");
                if (CertificateOffer.Shown)
                {
                    if (await Dialogs.ConfirmAsync(_parent, "Connect Cloud Certificate…".TrimEnd('…'), advice, "Get a Certificate…"))
                        Xdg.Open("https://affiliates.ssl.com/AFFILIATE_ID.html");
                }
                else
                    await Dialogs.InfoAsync(_parent, "Connect Cloud Certificate…".TrimEnd('…'), advice);
                return;
            }
            // Reloads the list, then selects the first added credential by matching account and
            // credential IDs; if none matches, row 0 stays selected.
            FillIdentities("");
            var show = _ids.FindIndex(i => i.Cloud is { } c && c.AccountID == added[0].AccountID &&
                                           c.CredentialID == added[0].CredentialID);
            if (show >= 0) _identity.SetSelected((uint)show);
        }
        catch (Exception e) when (e is CloudException or CscException or IOException or UnauthorizedAccessException)
        {
            // Errors after a cancellation are dropped silently, since the dialog is already
            // closed.
            if (flow.IsCancellationRequested) return;
            await Dialogs.InfoAsync(_parent, "Couldn't connect the cloud certificate", CloudSigningSignIn.Reason(e));
        }
        finally
        {
            // Clears _connecting and re-enables Connect so another sign-in can start.
            flow.Dispose();
            _connecting = null;
            _connect.Sensitive = true;
        }
    }

    private async Task DisconnectAsync()
    {
        // Works only on a selected cloud ID with shared accounts present.
        if (Selected is not { Cloud: { } credential } || CloudSigningAccounts.Shared is not { } accounts ||
            _disconnect == null) return;
        _disconnect.Sensitive = false;
        // The button is re-enabled even when disconnecting throws; the reload below runs only
        // after success.
        try { await CloudSigningSignIn.DisconnectAsync(accounts, credential); }
        finally { _disconnect.Sensitive = true; }
        FillIdentities("");
    }

    private async Task ChooseFileAsync()
    {
        // After the reload, the imported ID is selected by thumbprint as well, so it is found even
        // if its name differs from id.Name.
        if (await OpenCertificateFileAsync(_parent) is not { } id) return;
        FillIdentities(id.Name);
        var match = _ids.FindIndex(i => i.Certificate.Thumbprint == id.Certificate.Thumbprint);
        if (match >= 0) _identity.SetSelected((uint)match);
    }

    /// <summary>The digital IDs saved on this computer.</summary>
    public static IReadOnlyList<SigningIdentity> OpenedFiles => SavedDigitalIds.Listed();

    /// <summary>Reads a certificate file after asking its password, and remembers the ID (with its
    /// password) for next time; null when cancelled or when the open or certificate fails.</summary>
    public static async Task<SigningIdentity?> OpenCertificateFileAsync(Window parent)
    {
        // The chooser starts in the home folder and filters to PKCS #12 files; cancelling it
        // returns null.
        if (await Dialogs.OpenFileAsync(parent, "Choose a Certificate File",
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            [Dialogs.Filter("Certificates with private key (PKCS #12)", DigitalSignText.PfxPatterns)]) is not { } path)
            return null;
        if (await AskPasswordAsync(parent, Path.GetFileName(path)) is not { } password) return null;
        // The file is loaded with the password and the result passed to Import; a SignFailure from
        // either shows its message and returns null.
        try { return SavedDigitalIds.Import(path, password, DigitalSign.LoadPfx(path, password)); }
        catch (SignFailure e) { await Dialogs.InfoAsync(parent, "Choose a Certificate File", e.Message); return null; }
    }

    /// <summary>Opens a digital ID that still waits on its file's password; another ID passes through
    /// unchanged.</summary>
    public static async Task<SigningIdentity?> ResolveAsync(Window parent, SigningIdentity identity)
    {
        // Cloud IDs, IDs that already hold a private key, and IDs not saved on this computer are
        // returned as they are.
        if (identity.Cloud != null || identity.Certificate.HasPrivateKey ||
            SavedDigitalIds.Find(identity) is not { } entry) return identity;

        var file = SavedDigitalIds.FileOf(entry);
        // Uses the file's current name when it can be found, and otherwise the name the entry
        // recorded.
        var fileName = file != null ? Path.GetFileName(file) : entry.FileName;
        try
        {
            // A stored password is tried first, before asking the user.
            var (remember, stored, password) = SavedDigitalIds.StoredPassword(entry.Id);
            if (stored)
                try { return SavedDigitalIds.Open(entry, password!); }
                catch (SignFailure) when (SavedDigitalIds.FileOf(entry) != null) { /* the file's password changed */ }
            // With the file gone there is nothing to ask a password for, so it ends as a
            // SignFailure message.
            if (SavedDigitalIds.FileOf(entry) == null) throw new SignFailure(SigningWizardText.SavedMissing(identity.Title));
            // The prompt text tells whether the password will be remembered.
            var body = remember ? DigitalSignText.PfxPasswordBody(fileName) : SigningWizardText.PasswordNotRemembered(fileName);
            if (await AskPasswordAsync(parent, fileName, body) is not { } typed) return null;
            var id = SavedDigitalIds.Open(entry, typed);
            // A typed password is kept only when the entry is set to remember it, and only after
            // it opened the ID.
            if (remember) SavedDigitalIds.Remember(entry.Id, id.Name, typed);
            return id;
        }
        catch (SignFailure e) { await Dialogs.InfoAsync(parent, "Choose a Certificate File", e.Message); return null; }
    }

    /// <summary>
    /// Asks for a password with hidden input; returns the typed text on OK, which may be empty, or
    /// null on Cancel.
    /// </summary>
    private static async Task<string?> AskPasswordAsync(Window parent, string file, string? body = null)
    {
        var entry = Entry.New();
        entry.Visibility = false;
        entry.InputPurpose = InputPurpose.Password;
        entry.ActivatesDefault = true;
        FormGrid.FixWidth(entry, FormStyle.Sheet.Wide);
        A11y.Label(entry, "Password");
        var ask = FormSheet.AskAsync(parent, "Certificate File Password", body ?? DigitalSignText.PfxPasswordBody(file),
            entry, "OK", "Cancel");
        entry.GrabFocus();
        return await ask ? entry.GetText() : null;
    }

    /// <summary>
    /// Clamps the dropdown position into the key list, so an invalid position (uint.MaxValue, which
    /// is -1 as an int) maps to the first key.
    /// </summary>
    private string Placement => _placements[Math.Clamp((int)_placement.GetSelected(), 0, _placements.Count - 1)];

    private void Sync()
    {
        var box = Placement == "box";
        // Pictures can be picked only for the box appearance and only when any exist.
        var picks = box && _pictures.Count > 0;
        _picture.Sensitive = picks;
        var tip = DigitalSignText.PictureTip(box, _pictures.Count > 0);
        _picture.TooltipText = tip;
        A11y.Description(_picture, tip);
    }

    private void Sign()
    {
        // No ID means nothing to sign; the button is disabled then anyway.
        if (_ids.Count == 0) return;
        var id = _ids[Math.Clamp((int)_identity.GetSelected(), 0, _ids.Count - 1)];
        var placement = Placement;
        var pick = (int)_picture.GetSelected();
        // Picture id for the box placement: pick 0 ("None") or any other placement gives null, and
        // pick 2 gives _pictures[1].Id.
        string? box = placement == "box" && pick > 0 && pick <= _pictures.Count ? _pictures[pick - 1].Id : null;
        // The selected field's id is passed only for the "picture" placement.
        string? existing = placement == "picture" && _selectedPicture != null ? Markup.Text(_selectedPicture, "id") : null;
        var options = new SignOptions(_reason.GetText(), _location.GetText(), _contact.GetText(),
            _lock.Active, placement, _page, existing, box);
        // The remembered picture is the picked label or "None", whatever the placement, so the
        // next form preselects it.
        var last = new JsonObject { ["identity"] = id.Name, ["reason"] = options.Reason, ["location"] = options.Location,
            ["contact"] = options.Contact, ["picture"] = pick > 0 && pick <= _pictures.Count ? _pictures[pick - 1].Label : "None" };
        // The result is set before Close so the close handler's null does not replace it.
        _done.TrySetResult((id, options, last));
        _dialog.Close();
    }
}
