namespace Allelin;

/// <summary>The upgrade prompt for gated commands, and the trial-ended, license-revoked, deactivation
/// and purchase flows.</summary>
internal static class UpgradePrompt
{
    /// <summary>The Pro feature lines shown in the upgrade prompt, one bulleted line each, followed by
    /// the sets, overlay and sync line.</summary>
    public static readonly string FeatureList =
        string.Concat(EditionRules.ProFeatures.Select(f => "•  " + f + "\n")) +
        "•  Sets, overlay and compare, and sync with your office's own server\n\n";

    /// <summary>
    /// The "where" value names the surface for the prompt telemetry, and "command" is the gated
    /// command, if any.
    /// </summary>
    public static async Task ShowAsync(Gtk.Window owner, string where = "gated_command", string? command = null)
    {
        Telemetry.UpgradePromptShown(where, command);
        if (Edition.TrialEnded) Telemetry.TrialEndedShown();
        // A developer build counts as having a license for the intro, heading and choices.
        var has = Edition.DeveloperBuild || Edition.IsLicensed;
        var body =
            UpgradeCopy.UpgradeIntro(
                Edition.DeveloperBuild, Edition.License, has, Edition.Trial, Edition.NeedsCheck) + "\n\n" +
            UpgradeCopy.FeaturesHeading(has) + "\n\n" +
            FeatureList +
            "$149 one-time · Mac, Windows and Linux · one computer and one iPad";
        var choices = UpgradeCopy.Choices(Edition.Trial, has, Edition.NeedsCheck);
        // The choices go to the dialog in reverse order, and the first choice is the default.
        string pick = await Dialogs.ChooseAsync(owner, "Allelin PDF", body,
            choices.Reverse().Select(c => (c.ToString(), UpgradeCopy.Title(c))).ToList(), choices[0].ToString());
        // Any answer that is not an UpgradeChoice name becomes NotNow, which opens nothing.
        var chosen = Enum.TryParse(pick, out UpgradeChoice c) ? c : UpgradeChoice.NotNow;
        switch (chosen)
        {
            case UpgradeChoice.Buy: OpenBuy(where); break;
            case UpgradeChoice.EnterKey: LicenseWindow.ShowShared(owner); break;
            case UpgradeChoice.LearnMore: OpenLearnMore(); break;
        }
    }

    /// <summary>
    /// The trial has run out: says that the drawings stay and offers the way forward. While activation
    /// is not open, only OK and Learn More are offered; otherwise OK, Enter License Key and Buy.
    /// </summary>
    public static async Task ShowTrialEndedAsync(MainWindow window)
    {
        Telemetry.UpgradePromptShown("trial_ended", null);
        // While activation is closed, nothing can be bought or entered, so only Learn More leads
        // anywhere.
        if (!LicenseConfig.ActivationOpen)
        {
            var pick = await Dialogs.ChooseAsync(window.Window, UpgradeCopy.TrialEndedHeading,
                "Thanks for trying Allelin PDF. Your drawings and their markups are all still here to view, search and print. Allelin PDF goes on sale soon. An app update will let you buy a license and pick up where you left off.",
                [("ok", "OK"), ("learn", "Learn More")], "ok");
            if (pick == "learn") OpenLearnMore();
            return;
        }
        var choice = await Dialogs.ChooseAsync(window.Window, UpgradeCopy.TrialEndedHeading,
            "Your drawings and their markups are all still here to view, search and print. Buy Allelin PDF or enter a license key to keep marking up, measuring and saving.\n\n$149 one-time · Mac, Windows and Linux · one computer and one iPad",
            [("ok", "OK"), ("key", "Enter License Key…"), ("buy", "Buy Allelin PDF…")], "buy");
        if (choice == "buy") OpenBuy("trial_ended");
        else if (choice == "key") LicenseWindow.ShowShared(window.Window);
    }

    /// <summary>Tells the user the license is no longer active on this computer, with the given reason,
    /// and offers to enter a key again.</summary>
    public static async Task ShowLicenseRevokedAsync(MainWindow window, string reason)
    {
        var choice = await Dialogs.ChooseAsync(window.Window, "Allelin PDF is no longer activated on this computer",
            reason + " Allelin PDF is view-only until a license is entered again; your drawings and their markups stay readable.",
            [("ok", "OK"), ("key", "Enter License Key…")], null);
        if (choice == "key") LicenseWindow.ShowShared(window.Window);
    }

    /// <summary>The Settings → License → Deactivate button's flow: confirm, call
    /// the server (which frees the seat), and remove the local record only when that
    /// succeeds, so a key is never left half-released.</summary>
    public static async Task DeactivateAsync(Gtk.Window owner)
    {
        if (Edition.License is null) return;
        // The limit is read before deactivating, because the offline message below still needs it.
        var limit = Edition.License?.ActivationLimit;
        if (!await Dialogs.ConfirmAsync(owner, "Deactivate Allelin PDF on this computer?",
                UpgradeCopy.DeactivateDetailFor(limit), "Deactivate", destructive: true)) return;
        try
        {
            // Unavailable means the server could not be reached, so the license stays active here.
            // The user is told the offline way to free the seat.
            if (await Edition.DeactivateAsync() is LicenseResult.Unavailable)
                await Dialogs.InfoAsync(owner, "Allelin PDF is still activated on this computer",
                    UpgradeCopy.DeactivateOfflineFor(limit));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file errors from removing the local record are shown here. Any other exception
            // goes on to the caller.
            await Dialogs.InfoAsync(owner, "Couldn't remove the license", e.Message);
        }
    }

    /// <summary>Opens the website's Learn More page in the browser.</summary>
    public static void OpenLearnMore() => Xdg.Open("https://www.cellapdf.example/");

    /// <summary>Opens the purchase page in the browser. <paramref name="where"/> is the surface the click
    /// came from and goes to the purchase-click telemetry.</summary>
    public static void OpenBuy(string where = "menu") { Telemetry.BuyClicked(where); Xdg.Open(LicenseConfig.BuyUrl); }
    /// <summary>
    /// Firm pack clicks are sent through the same purchase-click telemetry, with their own surface
    /// name.
    /// </summary>
    public static void OpenFirmPacks(string where) { Telemetry.BuyClicked(where); Xdg.Open(LicenseConfig.FirmPacksUrl); }
}
