namespace Allelin;

/// <summary>The licence and upgrade wording: every sentence the licence window, the upgrade prompt
/// and the deactivation flow show, from the edition state they are handed.</summary>
internal static class UpgradeCopy
{
    public const string TrialEndedHeading = "Your Allelin PDF trial has ended";

    /// <summary>The edition's own word.</summary>
    public static string EditionName(bool developerBuild, StoredLicense? license, bool licensed, TrialStatus trial) =>
        developerBuild ? "Allelin PDF (developer build)"
        : licensed ? "Allelin PDF"
        : license != null ? "Allelin PDF · license needs checking"
        : trial.Phase == TrialPhase.Active ? "Allelin PDF · " + trial.Label
        : "Allelin PDF · view only";

    /// <summary>
    /// The order matters: developer build, then recheck, then a stored license, then the trial. A
    /// license that needs rechecking shows the view-only text, never "Licensed".
    /// </summary>
    public static string LicenseWindowStatus(bool developerBuild, StoredLicense? license, bool recheckNeeded, TrialStatus trial)
    {
        if (developerBuild) return "This is a developer build: every feature is on.";
        if (recheckNeeded)
            return $"Allelin PDF couldn't confirm your license for {Edition.GraceDays} days, so it is view-only. Connect to the internet and choose Check Again.";
        // The licensee name may be empty; then the text is just "Licensed.".
        if (license != null)
            return license.Licensee.Length > 0 ? $"Licensed to {license.Licensee}." : "Licensed.";
        // NotStarted falls to the default wording.
        return trial.Phase switch
        {
            TrialPhase.Active => trial.Label + ". Enter a license key to keep marking up when the trial ends.",
            TrialPhase.Expired => "The trial has ended. Allelin PDF is view-only until a license key is entered.",
            _ => "Enter a license key to mark up, measure and save.",
        };
    }

    /// <summary>A refusal because every seat of the key is taken (the licence server's wording).</summary>
    public static bool IsSeatsFull(string reason) =>
        reason.Contains("already active on", StringComparison.OrdinalIgnoreCase);

    /// <summary>The seat count as a telemetry property: "1 seat", "5 seats".</summary>
    public static string Seats(int limit) => limit == 1 ? "1 seat" : $"{limit} seats";

    /// <summary>
    /// A null, zero or negative limit leaves the count out. A limit of 5 adds "(the key allows 5
    /// seats)".
    /// </summary>
    public static string DeactivateDetailFor(int? limit) =>
        "This frees this computer's seat" + (limit is > 0 ? $" (the key allows {Seats(limit.Value)})" : "") +
        " so the key can be used on another computer. Allelin PDF becomes view-only here until a key is entered again.";

    /// <summary>The deactivation's words for the stored key's activation limit.</summary>
    public static string DeactivateDetail => DeactivateDetailFor(Edition.License?.ActivationLimit);
    /// <summary>
    /// This is read again on every access, so it follows Edition.License as it changes.
    /// </summary>
    public static string DeactivateOffline => DeactivateOfflineFor(Edition.License?.ActivationLimit);

    /// <summary>
    /// Without a positive limit the sentence ends "one of the key's seats".
    /// </summary>
    public static string DeactivateOfflineFor(int? limit) =>
        "Couldn't reach the license server, so this computer still holds one of the key's " +
        (limit is > 0 ? Seats(limit.Value) : "seats") + ". Connect to the internet and try again.";

    /// <summary>
    /// needsCheck is tested before has, so a license awaiting recheck gets the view-only wording
    /// even when has is true.
    /// </summary>
    public static string UpgradeIntro(bool developerBuild, StoredLicense? license, bool has, TrialStatus trial, bool needsCheck) =>
        needsCheck ? $"Allelin PDF couldn't confirm your license for {Edition.GraceDays} days, so it is view-only until the license is checked again."
        : has ? "This is part of Allelin PDF."
        : trial.Phase == TrialPhase.Expired ? "Your trial has ended, so Allelin PDF is view-only."
        : trial.Phase == TrialPhase.Active ? trial.Label + "."
        : "This needs an Allelin PDF license.";

    public static string FeaturesHeading(bool has) => has ? "Allelin PDF includes:" : "Buy Allelin PDF to get:";

    /// <summary>The prompt's answers, the default first.</summary>
    public static UpgradeChoice[] Choices(TrialStatus trial, bool has, bool needsCheck)
    {
        // With a license there is nothing to buy or enter, so only Not Now is offered.
        if (has) return [UpgradeChoice.NotNow];
        // A license that needs checking is offered key entry, never a purchase.
        if (needsCheck) return [UpgradeChoice.EnterKey, UpgradeChoice.NotNow];
        // CheckoutOpen decides whether Buy or Learn More comes first, as the default. Enter Key
        // and Not Now always follow it.
        return LicenseConfig.CheckoutOpen
            ? [UpgradeChoice.Buy, UpgradeChoice.EnterKey, UpgradeChoice.NotNow]
            : [UpgradeChoice.LearnMore, UpgradeChoice.EnterKey, UpgradeChoice.NotNow];
    }

    /// <summary>
    /// Every other choice, NotNow included, is titled "Not Now".
    /// </summary>
    public static string Title(UpgradeChoice choice) => choice switch
    {
        UpgradeChoice.Buy => "Buy Allelin PDF…",
        UpgradeChoice.EnterKey => "Enter License Key…",
        UpgradeChoice.LearnMore => "Learn More",
        _ => "Not Now",
    };
}
