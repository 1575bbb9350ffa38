using System;
using System.IO;
using System.Threading;
using Adw;
using Gtk;

namespace Allelin;

/// <summary>
/// The shared License &amp; Firm Access window: status, the key while licensed, and the
/// purchase/firm/remove controls. It reads <see cref="Edition"/> and redraws on its change.
/// Everything here is presentation; the rules it shows live in <see cref="Edition"/>.
///
/// The status text is <see cref="UpgradeCopy.LicenseWindowStatus"/>.
/// </summary>
internal sealed class LicenseWindow
{
    /// <summary>
    /// Created on the first ShowShared and then kept. Hide-on-close makes closing only hide it, so
    /// later opens reuse the same widgets, typed text and last message.
    /// </summary>
    static LicenseWindow? _shared;

    readonly Adw.Window _window = Adw.Window.New();
    readonly WindowTitle _title = WindowTitle.New("", "");
    readonly Gtk.Label _name = Gtk.Label.New("");
    readonly Gtk.Label _status = Gtk.Label.New("");
    /// The exact launch price, shown only while no key is saved.
    readonly Gtk.Label _price = Gtk.Label.New("$149 one-time · Mac, Windows and Linux · one computer and one iPad");
    readonly Gtk.Label _keyLabel = Gtk.Label.New("");
    readonly Gtk.Entry _keyBox = A11y.Named(Gtk.Entry.New(), "License key");
    readonly Gtk.Button _activate = Gtk.Button.NewWithLabel("Activate");
    readonly Gtk.Box _keyRow = Gtk.Box.New(Gtk.Orientation.Horizontal, spacing: 6);
    readonly Gtk.Label _seats = Gtk.Label.New("");
    readonly Gtk.Button _buy = Gtk.Button.NewWithLabel("Buy Allelin PDF…");
    readonly Gtk.Button _firm = Gtk.Button.NewWithLabel("Buying for a Firm…");
    readonly Gtk.Button _moreSeats = Gtk.Button.NewWithLabel("Buy More Seats…");
    readonly Gtk.Button _learnMore = Gtk.Button.NewWithLabel("Learn More");
    readonly Gtk.Button _remove = Gtk.Button.NewWithLabel("Deactivate This Device");
    readonly Gtk.Button _check = Gtk.Button.NewWithLabel("Check Again");
    /// This one activation's informational result: nothing, or why it couldn't be done.
    readonly Gtk.Label _message = Gtk.Label.New("");

    LicenseWindow()
    {
        ((Gtk.Window)_window).SetDefaultSize(440, -1);
        ((Gtk.Window)_window).SetResizable(false);
        ((Gtk.Window)_window).SetHideOnClose(true);
        ((Gtk.Window)_window).SetModal(false);
        // The window's whole top band (title bar included) takes the sheet style.
        ((Gtk.Widget)_window).AddCssClass(FormStyle.Sheet.CssClass);

        ((Gtk.Widget)_name).AddCssClass("rs-form-title");
        _name.SetXalign(0f);
        foreach (var label in new[] { _status, _price, _message, _keyLabel, _seats })
        {
            label.SetWrap(true);
            label.SetXalign(0f);
            label.SetMaxWidthChars(52);
        }
        ((Gtk.Widget)_price).AddCssClass("rs-dim");
        ((Gtk.Widget)_message).AddCssClass("rs-dim");
        ((Gtk.Widget)_seats).AddCssClass("rs-dim");

        _keyBox.SetPlaceholderText("License key");
        ((Gtk.Widget)_keyBox).SetHexpand(true);
        ((Gtk.Widget)_activate).AddCssClass("suggested-action");
        // Enter in the key box and the button both start an activation; the _checking guard turns
        // the second of two quick starts into a no-op.
        _keyBox.OnActivate += async (_, _) => await ActivateAsync();
        _activate.OnClicked += async (_, _) => await ActivateAsync();
        _keyRow.Append(_keyBox);
        _keyRow.Append(_activate);

        _learnMore.OnClicked += (_, _) => UpgradePrompt.OpenLearnMore();
        _buy.OnClicked += (_, _) => UpgradePrompt.OpenBuy("license_window");
        _firm.OnClicked += (_, _) => UpgradePrompt.OpenFirmPacks("firm_packs");
        _moreSeats.OnClicked += (_, _) => UpgradePrompt.OpenFirmPacks("seats_full");

        ((Gtk.Widget)_remove).AddCssClass("destructive-action");
        _remove.OnClicked += async (_, _) => await RemoveAsync();

        ((Gtk.Widget)_check).AddCssClass("suggested-action");
        _check.OnClicked += async (_, _) => await CheckAgainAsync();

        // All committed actions sit on one line, trailing. Cancel is the window's close button.
        var actions = Gtk.Box.New(Gtk.Orientation.Horizontal, FormStyle.Sheet.ButtonSpacing);
        ((Gtk.Widget)actions).SetHalign(Gtk.Align.End);
        actions.Append(_learnMore);
        actions.Append(_firm);
        actions.Append(_buy);
        actions.Append(_moreSeats);
        actions.Append(_check);
        actions.Append(_remove);

        var body = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        ((Gtk.Widget)body).SetMarginTop(FormStyle.Sheet.MarginTop);
        ((Gtk.Widget)body).SetMarginBottom(FormStyle.Sheet.MarginBottom);
        ((Gtk.Widget)body).SetMarginStart(FormStyle.Sheet.MarginStart);
        ((Gtk.Widget)body).SetMarginEnd(FormStyle.Sheet.MarginEnd);
        // The heading carries its own bottom space, so the caption beneath it sits closer.
        ((Gtk.Widget)_status).SetMarginTop(FormStyle.Sheet.CaptionSpacing);
        foreach (var gap in new Gtk.Widget[] { _price, _keyLabel, _keyRow, actions })
            ((Gtk.Widget)gap).SetMarginTop(FormStyle.Sheet.SectionSpacing);
        // The seats line and the informational result both run right after their line above.
        ((Gtk.Widget)_seats).SetMarginTop(2);
        ((Gtk.Widget)_message).SetMarginTop(2);
        _keyRow.SetSpacing(FormStyle.Sheet.SubGap);
        foreach (var child in new Gtk.Widget[] { _name, _status, _price, _keyLabel, _seats, _keyRow, _message, actions })
            body.Append(child);

        var header = Adw.HeaderBar.New();
        header.SetTitleWidget(_title);
        var view = Adw.ToolbarView.New();
        view.AddTopBar(header);
        view.SetContent(body);
        _window.SetContent(view);

        // Subscribed once, matching the single shared instance. The immediate Sync makes the first
        // draw match the current state.
        Edition.Changed += Sync;
        Sync();
    }

    /// The one License &amp; Firm Access window for the app, raised again if already open.
    public static void ShowShared(Gtk.Window owner)
    {
        // Later calls skip construction and only re-parent and raise the existing window.
        _shared ??= new LicenseWindow();
        // The flag is true under the same condition as needsKey in Sync.
        Telemetry.LicenseWindowOpened(Edition.License == null && !Edition.DeveloperBuild);
        // Made transient for whichever window asked most recently.
        _shared._window.SetTransientFor(owner);
        _shared._window.Present();
        // Only while no key is saved does the cursor go straight to the key box.
        if (Edition.License == null && !Edition.DeveloperBuild)
            ((Gtk.Widget)_shared._keyBox).GrabFocus();
    }

    /// Redraws from the current <see cref="Edition"/> state.
    void Sync()
    {
        // In a developer build every licence flag below is false, so all licence controls and the
        // message line stay hidden.
        var developerBuild = Edition.DeveloperBuild;
        var recheckNeeded = !developerBuild && Edition.NeedsCheck;
        var licensed = !developerBuild && Edition.IsLicensed;
        var needsKey = !developerBuild && Edition.License == null;

        _title.SetTitle("Allelin PDF License");
        ((Gtk.Window)_window).SetTitle(_title.GetTitle());
        _name.SetLabel(Edition.EditionName);
        // A forced view-only state reads as an expired trial.
        _status.SetLabel(UpgradeCopy.LicenseWindowStatus(developerBuild, Edition.License,
            recheckNeeded, Edition.ForcedViewOnly ? TrialStatus.Expired : Edition.Trial));
        ((Gtk.Widget)_price).SetVisible(needsKey);
        // The key is only ever shown masked.
        _keyLabel.SetLabel(licensed && Edition.License is { } k
            ? "License key:  " + LicenseKey.Mask(k.Key) : "");
        ((Gtk.Widget)_keyLabel).SetVisible(licensed);
        // An empty seats line collapses.
        _seats.SetLabel(licensed ? Edition.License?.SeatsLine ?? "" : "");
        ((Gtk.Widget)_seats).SetVisible(_seats.GetLabel().Length > 0);
        ((Gtk.Widget)_keyRow).SetVisible(needsKey);
        ((Gtk.Widget)_learnMore).SetVisible(needsKey);
        // The buying paths stay hidden until checkout opens.
        ((Gtk.Widget)_buy).SetVisible(needsKey && LicenseConfig.CheckoutOpen);
        ((Gtk.Widget)_firm).SetVisible(needsKey && LicenseConfig.CheckoutOpen);
        ((Gtk.Widget)_moreSeats).SetVisible(needsKey && _seatsFull && LicenseConfig.CheckoutOpen);
        ((Gtk.Widget)_remove).SetVisible(!developerBuild && Edition.License != null);
        ((Gtk.Widget)_check).SetVisible(recheckNeeded);
        ((Gtk.Widget)_message).SetVisible(!developerBuild && _message.GetLabel().Length > 0);
    }

    /// Set when an activation was refused because every seat is taken; it shows Buy More Seats.
    bool _seatsFull;

    /// <summary>
    /// Empty text hides the line rather than leaving a blank gap.
    /// </summary>
    void ShowMessage(string text)
    {
        _message.SetLabel(text);
        ((Gtk.Widget)_message).SetVisible(!Edition.DeveloperBuild && text.Length > 0);
    }

    /// <summary>
    /// Non-null exactly while an activation is in flight.
    /// </summary>
    CancellationTokenSource? _checking;

    async System.Threading.Tasks.Task ActivateAsync()
    {
        if (_checking is not null) return; // one check at a time; Activate may be double-pressed
        var cts = _checking = new CancellationTokenSource();
        ((Gtk.Widget)_activate).SetSensitive(false);
        ((Gtk.Widget)_keyBox).SetSensitive(false);
        ShowMessage("Checking…");
        try
        {
            switch (await Edition.ActivateAsync(_keyBox.GetText(), cts.Token))
            {
                case LicenseResult.Valid:
                    // Cleared only on success, so a refused key stays in the box for correcting.
                    _keyBox.SetText("");
                    _seatsFull = false;
                    ShowMessage("");
                    break;
                case LicenseResult.Invalid invalid:
                    _seatsFull = UpgradeCopy.IsSeatsFull(invalid.Reason);
                    ShowMessage(invalid.Reason);
                    // Redraws so Buy More Seats can join the still-open window.
                    Sync();
                    break;
                case LicenseResult.Unavailable unavailable:
                    // Unavailable leaves _seatsFull as the last refusal set it.
                    ShowMessage(unavailable.Reason);
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file errors from saving the key are reported; any other exception is not caught
            // here.
            ShowMessage("The license couldn't be saved: " + ex.Message);
        }
        finally
        {
            // Cleared before the token is disposed so the next press can start a new check.
            _checking = null;
            cts.Dispose();
            ((Gtk.Widget)_activate).SetSensitive(true);
            ((Gtk.Widget)_keyBox).SetSensitive(true);
        }
    }

    /// <summary>
    /// The disabled button is this method's only guard against overlapping rechecks.
    /// </summary>
    async System.Threading.Tasks.Task CheckAgainAsync()
    {
        ((Gtk.Widget)_check).SetSensitive(false);
        ShowMessage("Checking…");
        var outcome = await Edition.RecheckAsync(true);
        ((Gtk.Widget)_check).SetSensitive(true);
        // A valid outcome clears the message.
        ShowMessage(outcome switch { LicenseResult.Invalid i => i.Reason, LicenseResult.Unavailable u => u.Reason, _ => "" });
        // Redrawn afterwards so Check Again hides once no recheck is needed.
        Sync();
    }

    async System.Threading.Tasks.Task RemoveAsync()
    {
        // The wording follows the key's activation limit.
        var limit = Edition.License?.ActivationLimit;
        // Cancelling the confirmation leaves the key and every control untouched.
        if (!await Dialogs.ConfirmAsync(_window, "Deactivate Allelin PDF on this computer?",
            UpgradeCopy.DeactivateDetailFor(limit), "Deactivate", true))
            return;
        ((Gtk.Widget)_remove).SetSensitive(false);
        try
        {
            var outcome = await Edition.DeactivateAsync();
            // Offline, the message says the seat may still be held.
            ShowMessage(outcome is LicenseResult.Unavailable
                ? UpgradeCopy.DeactivateOfflineFor(limit) : "");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowMessage("Couldn't remove it: " + ex.Message);
        }
        finally { ((Gtk.Widget)_remove).SetSensitive(true); }
        // Runs after success and after a caught failure alike, so Deactivate and the key row match
        // whether a key is still saved.
        Sync();
    }
}
