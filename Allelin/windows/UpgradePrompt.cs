using System.ComponentModel;
using System.Diagnostics;

namespace Allelin;

/// <summary>The Windows program's upgrade prompt for gated commands, and its trial-ended,
/// license-revoked and purchase flows: the Linux program's (../src/UpgradePrompt.cs) in task
/// dialogs.</summary>
internal static class UpgradePrompt
{
    /// <summary>The Pro feature lines, one bulleted line each, then the sets, overlay and sync line.</summary>
    public static readonly string FeatureList =
        string.Concat(EditionRules.ProFeatures.Select(f => "•  " + f + "\n")) +
        "•  Sets, overlay and compare, and sync with your office's own server\n\n";

    /// <summary>The prompt for a command the edition doesn't include.</summary>
    public static void Show(IWin32Window owner, string where = "gated_command", string? command = null)
    {
        Telemetry.UpgradePromptShown(where, command);
        if (Edition.TrialEnded) Telemetry.TrialEndedShown();
        // A developer build counts as having a license for the intro, heading and choices.
        var has = Edition.DeveloperBuild || Edition.IsLicensed;
        var choices = UpgradeCopy.Choices(Edition.Trial, has, Edition.NeedsCheck);
        var buttons = choices.Select(c => (Choice: c, Button: new TaskDialogButton(UpgradeCopy.Title(c)))).ToList();
        var page = new TaskDialogPage
        {
            Caption = "Allelin PDF",
            Heading = UpgradeCopy.FeaturesHeading(has),
            Text = UpgradeCopy.UpgradeIntro(Edition.DeveloperBuild, Edition.License, has, Edition.Trial, Edition.NeedsCheck)
                + "\n\n" + FeatureList + "$149 one-time · Mac, Windows and Linux · one computer and one iPad",
            AllowCancel = true,
            // The first choice is the default.
            DefaultButton = buttons[0].Button,
        };
        foreach (var (_, button) in buttons) page.Buttons.Add(button);
        var picked = TaskDialog.ShowDialog(owner, page);
        // Closing the dialog any other way is Not Now, which opens nothing.
        switch (buttons.FirstOrDefault(b => b.Button == picked).Choice)
        {
            case UpgradeChoice.Buy: OpenBuy(where); break;
            case UpgradeChoice.EnterKey: LicenseForm.ShowShared(owner); break;
            case UpgradeChoice.LearnMore: OpenLearnMore(); break;
        }
    }

    /// <summary>The trial has run out: the drawings stay, and the way forward is offered. While
    /// activation is not open, only OK and Learn More.</summary>
    public static void ShowTrialEnded(IWin32Window owner)
    {
        Telemetry.UpgradePromptShown("trial_ended", null);
        var ok = TaskDialogButton.OK;
        if (!LicenseConfig.ActivationOpen)
        {
            var learn = new TaskDialogButton("Learn More");
            if (Ask(owner, UpgradeCopy.TrialEndedHeading,
                    "Thanks for trying Allelin PDF. Your drawings and their markups are all still here to view, search and print. Allelin PDF goes on sale soon. An app update will let you buy a license and pick up where you left off.",
                    ok, ok, learn) == learn)
                OpenLearnMore();
            return;
        }
        var key = new TaskDialogButton("Enter License Key…");
        var buy = new TaskDialogButton("Buy Allelin PDF…");
        var choice = Ask(owner, UpgradeCopy.TrialEndedHeading,
            "Your drawings and their markups are all still here to view, search and print. Buy Allelin PDF or enter a license key to keep marking up, measuring and saving.\n\n$149 one-time · Mac, Windows and Linux · one computer and one iPad",
            buy, ok, key, buy);
        if (choice == buy) OpenBuy("trial_ended");
        else if (choice == key) LicenseForm.ShowShared(owner);
    }

    /// <summary>The license is no longer active on this computer, for the given reason; a key can
    /// be entered again.</summary>
    public static void ShowLicenseRevoked(IWin32Window owner, string reason)
    {
        var key = new TaskDialogButton("Enter License Key…");
        if (Ask(owner, "Allelin PDF is no longer activated on this computer",
                reason + " Allelin PDF is view-only until a license is entered again; your drawings and their markups stay readable.",
                null, TaskDialogButton.OK, key) == key)
            LicenseForm.ShowShared(owner);
    }

    static TaskDialogButton Ask(IWin32Window owner, string heading, string text, TaskDialogButton? preferred,
        params TaskDialogButton[] buttons)
    {
        var page = new TaskDialogPage { Caption = "Allelin PDF", Heading = heading, Text = text, AllowCancel = true, DefaultButton = preferred };
        foreach (var button in buttons) page.Buttons.Add(button);
        return TaskDialog.ShowDialog(owner, page);
    }

    /// <summary>The license window, from Help ▸ Allelin PDF License….</summary>
    public static void OpenPdfLicense(IWin32Window owner) => LicenseForm.ShowShared(owner);

    /// <summary>Opens the website's Learn More page in the browser.</summary>
    public static void OpenLearnMore() => Open("https://www.cellapdf.example/");

    /// <summary>Opens the purchase page; <paramref name="where"/> names the surface for the
    /// purchase-click telemetry.</summary>
    public static void OpenBuy(string where = "menu")
    {
        Telemetry.BuyClicked(where);
        Open(LicenseConfig.BuyUrl);
    }

    static void Open(string url)
    {
        // Without a registered browser nothing opens.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }
}
