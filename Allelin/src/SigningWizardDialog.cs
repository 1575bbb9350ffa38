/*
 * Guides the signer to a usable digital ID, either by importing a .pfx or .p12 file or by
 * ordering, connecting and test-signing a cloud ID from SSL.com. Which page follows which comes
 * from Next, Back and Indicator in the statically imported SigningWizard, keyed on the current
 * step and choice. Every move goes through Go, which saves progress and then rebuilds the page
 * through Render, and SyncNext decides whether Continue is enabled. Async work (choosing a file,
 * signing in, test signing) sets a flag, re-renders, and re-renders again at the end only if the
 * wizard is still on that page. Closing the dialog completes the task from AskAsync with _chosen.
 */
using System.Threading.Tasks;
using Adw;
using Gtk;
using static Allelin.SigningWizard;

namespace Allelin;

/// <summary>
/// The certificate wizard: SigningWizard decides which step comes next, and
/// SigningWizardText says what each one reads. Choose one: I already have one, or
/// Get one from SSL.com (only when the build offers SSL.com's order page).
/// </summary>
internal sealed class SigningWizardDialog
{
    readonly Adw.Dialog _dialog = Adw.Dialog.New();
    readonly Gtk.Window _parent;
    readonly Gtk.Label _indicator = Gtk.Label.New("");
    readonly Gtk.Label _title = FormGrid.Title("");
    readonly Gtk.Box _body = Gtk.Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing + 2);
    readonly Gtk.Button _next = Gtk.Button.NewWithLabel("Continue");
    readonly Gtk.Button _back = Gtk.Button.NewWithLabel("Back");
    readonly Gtk.Button _close = Gtk.Button.NewWithLabel("Close");
    readonly Gtk.Button _startOver = Gtk.Button.NewWithLabel("Start Over");
    /// <summary>
    /// Completed from OnClosed with _chosen, so the caller's await ends when the dialog goes away,
    /// whichever way it was closed.
    /// </summary>
    readonly System.Threading.Tasks.TaskCompletionSource<string?> _done = new();

    /// <summary>
    /// Without saved progress this keeps Step's default value, so the first page shown is whichever
    /// step that is; StartOver sets Step.Intro explicitly.
    /// </summary>
    Step _step;
    Choice? _choice;
    Kind? _kind;
    /// <summary>
    /// UTC time at which the SSL.com order page was opened; saved with the progress and shown on
    /// the Buy page as the day the order started.
    /// </summary>
    DateTime? _waitingSince;
    /// <summary>
    /// Null means no lookup has run yet, while an empty list means a lookup ran and found nothing;
    /// ConnectStep shows different text for the two.
    /// </summary>
    System.Collections.Generic.List<CloudCredential>? _found;
    bool _useByDefault = true;
    /// <summary>
    /// Blocks a second ConnectAsync while one runs, disables the connect button and keeps Continue
    /// off on the Connect page.
    /// </summary>
    bool _connectingNow;
    bool _testRunning;
    /// <summary>
    /// Set only by Finish, so OnClosed does not save again the progress Finish just cleared, and
    /// the authenticator prompt gets no parent after that.
    /// </summary>
    bool _closing;
    /// <summary>
    /// The sign-in in flight, kept in a field so OnClosed can cancel it.
    /// </summary>
    System.Threading.CancellationTokenSource? _connecting;
    string? _testResult;
    string? _testPath;
    /// <summary>The credential the wizard ends up with: the one found, or the identity it imported.</summary>
    string? _chosen;

    SigningWizardDialog(Gtk.Window parent)
    {
        _parent = parent;

        // Reopening where the signer left off, or starting at the step that moves on by itself.
        var saved = SigningWizardProgress.Load();
        // Saved progress restores the choice, kind, step and waiting time together, so a reopened
        // wizard lands on the same page of the order.
        if (saved is not null)
        {
            _choice = saved.Choice;
            _kind = saved.Kind;
            _step = saved.Step;
            _waitingSince = saved.WaitingSince;
        }
        else if (!OffersGet)
        {
            // When the build can't offer ordering, Have is the only path, so it is preselected and
            // Intro's Continue is enabled at once.
            _choice = Choice.Have;
        }

        _next.AddCssClass("suggested-action");
        _next.OnClicked += delegate { Forward(); };
        _back.OnClicked += delegate
        {
            // Back returns null on a first page; the Back button is hidden there anyway by Render.
            var previous = Back(_step, _choice);
            if (previous is { } step) Go(step);
        };
        _close.OnClicked += delegate { _dialog.Close(); };
        _close.SetTooltipText("Close this guide. It remembers where you are.");
        _startOver.OnClicked += delegate { StartOver(); };
        A11y.Label(_back, "Back", null);
        A11y.Label(_close, "Close", "Close this guide. It remembers where you are.");
        A11y.Label(_startOver, "Start Over", null);
        A11y.Label(_indicator, "Step", null);

        var style = FormStyle.Sheet;
        _indicator.SetXalign(0);
        _indicator.AddCssClass("rs-form-note");
        _title.SetMarginTop(4);
        _body.SetMarginTop(style.CaptionSpacing);

        var row = FormGrid.ButtonRow(style,
            leading: [_startOver],
            _close, _back, _next);
        row.SetMarginTop(style.SectionSpacing);

        var root = Gtk.Box.New(Orientation.Vertical, 0);
        root.AddCssClass(style.CssClass);
        root.SetMarginTop(style.MarginTop);
        root.SetMarginStart(style.MarginStart);
        root.SetMarginBottom(style.MarginBottom);
        root.SetMarginEnd(style.MarginEnd);
        foreach (var view in new Gtk.Widget[] { _indicator, _title, _body, row })
            root.Append(view);

        _dialog.SetTitle("Set Up a Digital ID");
        _dialog.AddCssClass(style.CssClass);
        _dialog.SetChild(root);
        _dialog.SetContentWidth(560);
        _dialog.SetFollowsContentSize(true);
        _dialog.SetDefaultWidget(_next);
        _dialog.OnClosed += delegate
        {
            _connecting?.Cancel();    // the sign-in browser goes away with the screen
            // A plain close keeps the order's place; SaveProgress itself skips anything that is
            // not the Get path past Intro.
            if (!_closing) SaveProgress();
            // The result is whatever was chosen so far, even if the signer never pressed Done.
            _done.TrySetResult(_chosen);
        };
        Render();
    }

    /// <summary>Shows the wizard; the task ends with the credential the signer ended up with, if any.</summary>
    public static System.Threading.Tasks.Task<string?> AskAsync(Gtk.Window parent)
    {
        var sheet = new SigningWizardDialog(parent);
        A11y.Present(sheet._dialog, parent);
        // This task completes only when the dialog closes, not when a step finishes.
        return sheet._done.Task;
    }

    // ===== Navigation =====

    void Go(Step step)
    {
        _step = step;
        // Saving before rendering means a reopened wizard lands on this step even if the signer
        // closes it right away.
        SaveProgress();
        Render();
    }

    void Forward()
    {
        // Next returns null on the last page for the current choice, which turns Continue into
        // Finish.
        var next = Next(_step, _choice);
        if (next is { } step) { Go(step); return; }
        Finish();
    }

    void Finish()
    {
        // _useByDefault starts true and its checkbox exists only on the Test page, so on the Have
        // path an imported file always becomes the default identity.
        if (_chosen is not null && _useByDefault)
        {
            var saved = AppSettings.DigitalSignOptions;
            saved["identity"] = _chosen;
            AppSettings.DigitalSignOptions = saved;
        }
        SigningWizardProgress.Clear();   // finished, so the next opening starts fresh
        _closing = true;                 // the finish wipes the progress; closing must not put it back
        _dialog.Close();
    }

    /// <summary>Deletes the progress file and reopens at the first step, as if the signer had never chosen.</summary>
    void StartOver()
    {
        SigningWizardProgress.Clear();
        // Mirrors the constructor: without the Get offer, Have stays preselected so Intro's
        // Continue is already enabled.
        _choice = OffersGet ? null : Choice.Have;
        _kind = null;
        _waitingSince = null;
        _found = null;
        _testResult = _testPath = null;
        _step = Step.Intro;
        Render();
    }

    /// <summary>Remembers the certificate order's place, so closing and reopening picks up where the signer left off.</summary>
    void SaveProgress()
    {
        // Only the Get path past Intro is stored; the Have path is never persisted, and Pick
        // clears any saved file when Have is picked.
        if (_choice == Choice.Get && _step != Step.Intro)
            new SigningWizardProgress(_choice.Value, _kind, _step, _waitingSince).Save();
    }

    // ===== Rendering =====

    void Render()
    {
        _indicator.SetText(SigningWizard.Indicator(_step, _choice));
        _title.SetText(SigningWizardText.Title(_step));

        while (_body.GetFirstChild() is { } child) _body.Remove(child);
        switch (_step)
        {
            case Step.Intro: Intro(); break;
            case Step.Have: Have(); break;
            case Step.Kind: KindStep(); break;
            case Step.Buy: Buy(); break;
            case Step.SetUp: SetUpStep(); break;
            case Step.Connect: ConnectStep(); break;
            case Step.Test: TestStep(); break;
        }

        // "Done" needs both no next page and a choice, so Intro with nothing picked still reads
        // "Continue".
        bool last = Next(_step, _choice) is null && _choice is not null;
        _next.SetLabel(last ? "Done" : "Continue");
        A11y.Label(_next, last ? "Done" : "Continue", null);
        _back.SetVisible(Back(_step, _choice) is not null);
        // Start Over appears only on the Get path, the only one with saved progress to wipe.
        _startOver.SetVisible(_choice == Choice.Get);
        SyncNext();
    }

    /// <summary>Continue stays off until the page has what it needs: a path, a finished test, or a connection.</summary>
    void SyncNext() => _next.SetSensitive(_step switch
    {
        Step.Intro => _choice is not null,
        Step.Kind => _kind is not null,
        Step.Connect => _found is { Count: > 0 } && !_connectingNow,
        Step.Test => !_testRunning,
        _ => true,
    });

    // ===== Fragments =====

    void Para(string text, bool muted = false, bool bold = false)
        => _body.Append(Words(text, muted, bold));

    /// <summary>
    /// Shared label factory: left-aligned, wrapping at 64 characters, with muted and bold mapped to
    /// the form's note and title CSS classes.
    /// </summary>
    static Gtk.Label Words(string text, bool muted = false, bool bold = false)
    {
        var label = Gtk.Label.New(text);
        label.SetXalign(0);
        label.SetWrap(true);
        label.SetMaxWidthChars(64);
        if (muted) label.AddCssClass("rs-form-note");
        if (bold) label.AddCssClass("rs-form-title");
        return label;
    }

    /// <summary>
    /// Each line becomes its own wrapping label in a vertical box with 4 pixels between lines.
    /// </summary>
    void List(System.Collections.Generic.IEnumerable<string> lines)
    {
        var box = Gtk.Box.New(Orientation.Vertical, 4);
        foreach (var line in lines) box.Append(Words(line));
        _body.Append(box);
    }

    /// <summary>
    /// Appends the button to the page and returns it so callers can disable it.
    /// </summary>
    Gtk.Button Action(string text, string? tip, System.Action click)
    {
        var button = Gtk.Button.NewWithLabel(text);
        button.SetHalign(Align.Start);
        if (tip is not null) button.SetTooltipText(tip);
        // The accessible name drops a trailing ellipsis, so "Choose a File…" is read as "Choose a
        // File".
        A11y.Label(button, text.TrimEnd('…'), tip);
        button.OnClicked += delegate { click(); };
        _body.Append(button);
        return button;
    }

    /// <summary>
    /// A radio choice with its detail under it: the checked one carries the signer forward, and
    /// recommended says "Recommended" and reads as the job's accent.
    /// </summary>
    Gtk.CheckButton Card(string title, string detail, bool chosen, bool recommended,
        Gtk.CheckButton? group, System.Action pick)
    {
        var radio = Gtk.CheckButton.New();
        var heading = Gtk.Label.New("");
        // The title is escaped before going into markup, so characters like & or < show literally.
        heading.SetMarkup("<b>" + GLib.Functions.MarkupEscapeText(title, -1) + "</b>");
        radio.SetChild(heading);
        // The first card of a page passes no group and becomes the group the later cards join,
        // making them exclusive.
        if (group is not null) radio.SetGroup(group);
        radio.SetActive(chosen);
        // Only the radio that becomes active calls pick; the one being switched off does nothing.
        radio.OnToggled += delegate { if (radio.GetActive()) pick(); };
        A11y.Label(radio, title, (recommended ? "Recommended. " : "") + detail);

        var top = Gtk.Box.New(Orientation.Horizontal, 8);
        top.SetBaselinePosition(BaselinePosition.Center);
        radio.SetValign(Align.BaselineFill);
        top.Append(radio);
        if (recommended)
        {
            var flag = Gtk.Label.New("");
            // Pango sizes are in 1024ths of a point, so 7680 is 7.5 pt, a small tag beside the
            // title.
            flag.SetMarkup("<span size=\"7680\" weight=\"600\">" +
                GLib.Functions.MarkupEscapeText("Recommended", -1) + "</span>");
            flag.AddCssClass("accent");
            flag.SetValign(Align.BaselineFill);
            top.Append(flag);
        }
        var body = Words(detail, muted: true);
        var card = Gtk.Box.New(Orientation.Vertical, 2);
        card.AddCssClass("card");
        top.SetMarginTop(6);
        top.SetMarginStart(12);
        body.SetMarginStart(34);
        body.SetMarginBottom(10);
        body.SetMarginEnd(12);
        card.Append(top);
        card.Append(body);
        _body.Append(card);
        return radio;
    }

    // ===== Steps =====

    void Intro()
    {
        Para("A digital ID (also called a signing certificate) lets you sign drawings digitally. " +
             "The signature proves the file came from you and hasn't changed since you signed it. " +
             "Other PDF apps show it as valid too.");

        // This card anchors the radio group; the Get card joins it only when the build offers
        // ordering.
        var have = Card("I already have one", "I have it as a .pfx or .p12 file.",
            _choice == Choice.Have, recommended: false, group: null,
            pick: () => Pick(Choice.Have));
        if (OffersGet)
            Card("Get one from SSL.com", "This guide walks you through it. SSL.com checks who you are " +
                "and issues your ID.", _choice == Choice.Get, recommended: true, group: have,
                pick: () => Pick(Choice.Get));
    }

    void Pick(Choice choice)
    {
        // Updates the indicator, Start Over and Continue directly, without Render, which would
        // rebuild the cards under the signer's click.
        _choice = choice;
        if (choice == Choice.Have) SigningWizardProgress.Clear();   // starting on this path, not mid-way
        _indicator.SetText(SigningWizard.Indicator(_step, _choice));
        _startOver.SetVisible(choice == Choice.Get);
        SyncNext();
    }

    void Have()
    {
        Para("Choose your digital ID's .pfx or .p12 file: you'll type the password it was saved " +
             "with. It's kept on this computer, with its password in your keyring.");

        // Only local identities are listed here (those with no cloud part); cloud ones belong to
        // the Connect path.
        var have = DigitalSign.Identities(SignSheet.OpenedFiles)
            .Where(i => i.Cloud is null).ToList();
        if (have.Count == 0)
            Para("No digital ID here yet.", muted: true);
        else
        {
            Para("Ready to sign with:", bold: true);
            List(have.Select(i => "• " + i.Title));
        }

        Action("Choose a File…", "Certificates with private key (PKCS #12)",
            () => _ = ChooseFileAsync());
    }

    async System.Threading.Tasks.Task ChooseFileAsync()
    {
        // A null result means the signer closed the chooser, and the page stays where it is.
        var added = await SignSheet.OpenCertificateFileAsync(_parent);
        if (added is null) return;
        // The imported identity becomes the wizard's result, and Finish can make it the default.
        _chosen = added.Name;
        // Re-renders only if the signer is still on this page, so the list picks up the new file.
        if (_step == Step.Have) Render();
    }

    void KindStep()
    {
        Para("Choose what your signature shows.");

        var individual = Card("In my name", "Your signature shows your name. SSL.com asks for a " +
            "photo ID and a short video selfie to check it's you.",
            _kind == Kind.Individual, recommended: false, group: null,
            pick: () => PickKind(Kind.Individual));
        // Joins the first card's group, so picking one kind clears the other.
        Card("In my name and my firm's", "Your signature shows your name and your firm's. SSL.com " +
            "also asks for your firm's business registration details.",
            _kind == Kind.Organization, recommended: false, group: individual,
            pick: () => PickKind(Kind.Organization));

        Para(CloudSigningFeature.Shown
            ? "When you order, choose to keep it in the cloud with SSL.com (they call it eSigner). " +
              "There's no USB key to lose, and you can sign from any of your devices."
            : "When you order, SSL.com asks how to deliver your ID: as a file you download, or on a " +
              "USB key they send you. Allelin PDF can sign with either.");
        Para("SSL.com sets the price and bills you.", muted: true);
    }

    void PickKind(Kind kind)
    {
        _kind = kind;
        SaveProgress();        // the signer coming back finds the order still in progress
        SyncNext();
    }

    void Buy()
    {
        Para("Have these ready:", bold: true);
        List(SigningWizardText.Checklist(_kind).Select(item => "• " + item));
        Action("Open SSL.com", "Opens SSL.com's digital ID page in your browser", delegate
        {
            // Continue on the Kind page needs a kind, so one is normally set; otherwise the enum's
            // default value is used.
            Xdg.Open(CertificateOffer.UrlFor(_kind.GetValueOrDefault()));
            _waitingSince = DateTime.UtcNow;
            SaveProgress();    // Allelin PDF can close now; the next opening picks up while SSL.com checks them
            Render();
        });
        Para("SSL.com checks your identity before it issues your ID. This can take a day or more, " +
            "and they'll email you. You can close this guide: Sign Digitally… brings you back here.",
            muted: true);
        // Shown once the order page has been opened, including after a reopen, since the time is
        // saved.
        if (_waitingSince is { } wait)
            Para(SigningWizardText.Opened(SigningWizardText.Day(wait)));
    }

    void SetUpStep()
    {
        Para("When SSL.com emails that your ID is issued:", bold: true);
        // Cloud setup shows numbered steps; otherwise install steps are shown as bullets.
        if (CloudSigningFeature.Shown)
            List(SigningWizardText.SetUpSteps.Select((line, i) => $"{i + 1}. {line}"));
        else
            List(SigningWizardText.InstallStepsLinux.Select(line => "• " + line));

        Action("Open My SSL.com Account", "Opens your SSL.com account in your browser",
            () => Xdg.Open(SigningConfig.AccountUrl));
    }

    void ConnectStep()
    {
        // Coming back to this page shows what's already connected.
        if (_found is null && CloudSigningAccounts.Shared is { } accounts && accounts.All.Count > 0)
            _found = accounts.All.ToList();

        Para("Sign in to SSL.com in your browser and allow Allelin PDF to use your digital ID. Each " +
             "time you sign, Allelin PDF asks for the 6-digit code from your authenticator app. Your " +
             "ID's key never leaves SSL.com.");
        // Disabled while a sign-in is running, so a second browser flow can't start from this
        // button.
        Action("Connect My SSL.com Account…", "Sign in to SSL.com in your browser",
            () => _ = ConnectAsync()).SetSensitive(!_connectingNow);

        // While waiting, the page stops here so no earlier results are shown beside the waiting
        // note.
        if (_connectingNow)
        {
            Para("Waiting for you to sign in in your browser…", muted: true);
            return;
        }

        if (_found is { Count: > 0 } found)
        {
            Para("Found:", bold: true);
            List(found.Select(credential => "• " + SigningWizardText.FoundLine(
                credential.Name, credential.Issuer, new DateTime?(credential.Expires))));
            return;
        }

        // A non-null empty list means a lookup ran and returned nothing, which offers Check Again.
        if (_found is not null)
        {
            Para("No digital ID found yet", bold: true);
            Para("SSL.com may still be checking your order, or the ID isn't enrolled in eSigner " +
                "yet. Finish the steps before this one, then check again.", muted: true);
            Action("Check Again", null, () => _ = ConnectAsync());
        }
    }

    async System.Threading.Tasks.Task ConnectAsync()
    {
        // Returns quietly on re-entry or when no shared account store exists, so nothing happens
        // in either case.
        if (_connectingNow || CloudSigningAccounts.Shared is not { } accounts) return;
        _connectingNow = true;
        // Kept in a field so closing the dialog cancels this sign-in.
        var flow = _connecting = new System.Threading.CancellationTokenSource();
        // Renders the waiting state: connect button disabled and the sign-in note shown.
        Render();
        try
        {
            var credentials = await CloudSigningSignIn.RunAsync(accounts, url => Xdg.Open(url), flow.Token);
            if (flow.IsCancellationRequested) return;   // the wizard closed during sign-in
            _found = credentials.ToList();
            // The certificate the signer reaches for first is selected; Finish keeps that choice.
            if (credentials.Count > 0) _chosen = credentials[0].Name;
        }
        catch (Exception ex) when (ex is CloudException or CscException or IOException or UnauthorizedAccessException)
        {
            // An error after the wizard closed is dropped, since there is no page left to report
            // to.
            if (flow.IsCancellationRequested) return;
            // A sign-in the signer cancelled shows no dialog; any other listed failure is
            // explained in an info dialog.
            if (ex is not CloudException { Kind: CloudErrorKind.Cancelled })
                await Dialogs.InfoAsync(_parent, "Couldn't connect your SSL.com account",
                    CloudSigningSignIn.Reason(ex));
        }
        finally
        {
            flow.Dispose();
            // Clears the field only if it still holds this flow, so a newer sign-in's source is
            // never dropped.
            if (ReferenceEquals(_connecting, flow)) _connecting = null;
            _connectingNow = false;
            // Re-renders only when not closed and still on Connect, so a finished sign-in never
            // redraws another page.
            if (!flow.IsCancellationRequested && _step == Step.Connect) Render();
        }
    }

    /// <summary>The identity a test run signs with: the one Allelin PDF will use after closing.</summary>
    SigningIdentity? TestIdentity()
    {
        // Only cloud identities count; the chosen one is preferred, otherwise the first, and null
        // when there are none, which disables the test button.
        var usable = DigitalSign.Identities(null).Where(i => i.Cloud is not null).ToList();
        return usable.FirstOrDefault(i => i.Name == _chosen) ?? usable.FirstOrDefault();
    }

    void TestStep()
    {
        Para("Make a test signature to check everything works. It signs a one-page test file, not " +
             "your drawings.");
        Action("Make a Test Signature…", null, () => _ = TestAsync())
            .SetSensitive(!_testRunning && TestIdentity() is not null);
        if (_testRunning) Para("Signing the test file…", muted: true);
        else if (_testResult is not null)
        {
            Para(_testResult);
            if (_testPath is { } path) Action("Show the Test File", null,
                () => Xdg.Open(System.IO.Path.GetDirectoryName(path) ?? path));
        }
        var useDefault = Gtk.CheckButton.NewWithLabel("Use this digital ID by default");
        useDefault.SetActive(_useByDefault);
        // The checkbox only records the wish; Finish reads it when saving the default identity.
        useDefault.OnToggled += delegate { _useByDefault = useDefault.GetActive(); };
        A11y.Label(useDefault, "Use this digital ID by default", null);
        _body.Append(useDefault);
        Para("You're all set. Choose Done, then Sign in Sign Digitally….", muted: true);
    }

    async System.Threading.Tasks.Task TestAsync()
    {
        if (_testRunning || TestIdentity() is not { } identity) return;
        // If nothing was chosen yet, the tested identity becomes the result, so Finish can make it
        // the default.
        _chosen ??= identity.Name;
        _testRunning = true;
        // Clears the previous outcome so the page shows only the running note until this test
        // ends.
        _testResult = _testPath = null;
        Render();
        try
        {
            // The authenticator prompt gets the parent window, or null once Finish has started
            // closing.
            var sign = SignerFor.Make(identity, request => AuthenticatorCodePrompt.AskFromWorker(
                () => _closing ? null : _parent, request)).Sign;
            // Builds and writes the one-page test PDF on a thread-pool thread, keeping the UI
            // responsive while it signs.
            var path = await Task.Run(() =>
                TestSignaturePdf.Write(TestSignaturePdf.Make(identity.Name, DateTime.UtcNow, sign)));
            _testPath = path;
            _testResult = "It worked. Your digital ID signed a test file.";
        }
        catch (Exception ex) when (ex is SignFailure or System.Security.Cryptography.CryptographicException
            or IOException or UnauthorizedAccessException or CscException)
        {
            // A failure becomes the page's result text instead of a separate dialog.
            _testResult = SigningWizardText.TestFailed(ex.Message);
        }
        finally
        {
            _testRunning = false;
            // Re-renders only if the signer is still on the Test page.
            if (_step == Step.Test) Render();
        }
    }
}
