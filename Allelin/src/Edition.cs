using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Allelin;

// License and trial state for this install. ALLELIN_EDITION can force the
// view-only state being tested.
internal static class Edition
{
    public const string ProName = "Allelin PDF";
    public const string ReaderName = "Allelin PDF";
    public const string LearnMoreUrl = "https://www.docsuite.example/";
    public const string PriceText = "$149 one-time · Mac, Windows and Linux · one computer and one iPad";

    public const int GraceDays = 30;

    /// <summary>A development build is always Pro; this build is not one.</summary>
    public static bool DeveloperBuild => false;

    public static readonly ILicenseVerifier Verifier = LicenseConfig.CreateVerifier();

    private static readonly LicenseKeyring Store = new(LicensePath, new PlainProtector());

    /// <summary>
    /// Static initializers run in textual order: Store must be declared above this line, and this
    /// line above Trial, which reads License.
    /// </summary>
    public static StoredLicense? License { get; private set; } = Store.Load();

    private static string LicensePath => Path.Combine(Xdg.ConfigFolder, "license.json");

    private static string InstanceName => LicenseNames.Instance(
        Environment.MachineName, Environment.UserName, "Linux");

    public static bool IsLicensed => LicenseRules.WithinGrace(License, DateTimeOffset.UtcNow);

    /// <summary>
    /// True for a stored key whose grace period has run out: the key is still kept but no longer
    /// grants Pro.
    /// </summary>
    public static bool NeedsCheck => License != null && !IsLicensed;

    // The dynamic entitlement: Pro while IsLicensed; otherwise Pro only during
    // trial. Developer builds remain fully unlocked.
    public static bool IsPro => !ForcedViewOnly && (DeveloperBuild || IsLicensed || Trial.Phase == TrialPhase.Active);

    // Pro only because the trial is running.
    public static bool InTrial => !ForcedViewOnly && !DeveloperBuild && !IsLicensed && Trial.Phase == TrialPhase.Active;

    // Not Pro, and the trial has run out.
    public static bool TrialEnded => !IsPro && Trial.Phase == TrialPhase.Expired;

    public static string[] TrialPaths =>
    [
        Path.Combine(Xdg.ConfigFolder, "trial"),
        Path.Combine(Xdg.DataFolder, "trial"),
    ];

    public static bool TrialStartedThisLaunch => TrialRecords.StartedNow;

    // The entitlement's own wording, and the word every dialog and diagnosis
    // uses for it.
    public static string EditionName => UpgradeCopy.EditionName(
        DeveloperBuild && !ForcedViewOnly,
        License,
        IsLicensed && !ForcedViewOnly,
        ForcedViewOnly ? TrialStatus.Expired : Trial);

    // The window's header is the one place this label is the application's
    // name rather than a state word.
    public static string DisplayName => ProName;

    // The telemetry wire word.
    public static string Name => IsPro ? "pro" : "free";

    public static event Action? Changed;

    // ── Trial ───────────────────────────────────────────────────────────────

    // The same record written in two places. Either one is enough to say the
    // trial ran.
    private static readonly TrialStore TrialRecords =
        new(TrialPaths.Select(p => (ITrialRecord)new TrialFile(p)).ToArray());

    /// <summary>
    /// Read once, at type initialization. RefreshTrial is the only place that replaces it
    /// afterwards.
    /// </summary>
    public static TrialStatus Trial { get; private set; } = DeveloperBuild
        ? TrialStatus.NotStarted
        : TrialRecords.AtLaunch(DateTimeOffset.UtcNow, License != null);

    // The key is normalized first. Never logged.
    public static async Task<LicenseResult> ActivateAsync(string key, System.Threading.CancellationToken cancellationToken)
    {
        key = LicenseKey.Normalize(key);
        // Checked after normalizing, so a key that normalizes to nothing is rejected without a
        // server call.
        if (key.Length == 0)
        {
            var empty = new LicenseResult.Invalid("Enter your license key.");
            Telemetry.ActivationFailed(empty);
            return empty;
        }

        var result = await Verifier.ActivateAsync(key, InstanceName, cancellationToken);
        if (result is LicenseResult.Valid valid)
        {
            Save(new StoredLicense(key, valid.InstanceId, valid.Licensee, DateTimeOffset.UtcNow, valid.ActivationLimit, valid.ActivationUsage));
            Telemetry.Identify(valid.Email, valid.Licensee, true, valid.ActivationLimit, valid.ActivationUsage);
        }
        else
        {
            Telemetry.ActivationFailed(result);
        }

        return result;
    }

    /// <summary>Call when the app becomes active. Failures are not revocation.</summary>
    public static async Task<LicenseResult?> RecheckAsync(bool force = false)
    {
        // A recheck that arrives while another is awaiting the server is dropped, not queued.
        // force does not bypass this guard.
        if (DeveloperBuild || _checking) return null;

        if (License is not { } license) return null;

        var now = DateTimeOffset.UtcNow;
        if (!force && !LicenseRules.CheckDue(license, _lastAttempt, now)) return null;

        _checking = true;
        // Recorded before the call, so a failed attempt still counts when CheckDue decides whether
        // the next check is due.
        _lastAttempt = now;
        LicenseResult result;
        try
        {
            // If ValidateAsync throws, the exception propagates; finally still clears _checking so
            // later rechecks can run.
            result = await Verifier.ValidateAsync(license.Key, license.InstanceId, System.Threading.CancellationToken.None);
        }
        finally
        {
            _checking = false;
        }

        // Drop the result if the key was activated, replaced or deactivated while the call was
        // pending.
        if (License is not { } current || current.Key != license.Key || current.InstanceId != license.InstanceId)
            return null;

        // Any other result, such as Unavailable, leaves the record and CheckedAt untouched, so the
        // grace period keeps counting from the last success.
        switch (result)
        {
            case LicenseResult.Valid valid:
                var refreshed = license with { CheckedAt = DateTimeOffset.UtcNow };
                // An empty licensee or a null limit from the server keeps the stored value. Usage
                // is taken from the server only when the server also sent a limit.
                refreshed.Licensee = valid.Licensee.Length > 0 ? valid.Licensee : license.Licensee;
                refreshed.ActivationLimit = valid.ActivationLimit ?? license.ActivationLimit;
                refreshed.ActivationUsage = valid.ActivationLimit is not null
                    ? valid.ActivationUsage : license.ActivationUsage;
                Telemetry.Identify(valid.Email, refreshed.Licensee, false, null, null);
                try { Save(refreshed); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The server has said it; a read-only container cannot stop the app
                    // from running, so the refresh still happens for this run.
                    Set(refreshed); // same rule as write failure: in memory, still Pro
                }

                break;
            case LicenseResult.Invalid:
                try { Clear(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Revoked by the server; the record cannot be erased, so this
                    // run ends as Free without forgetting the key.
                    Set(null);
                }

                break;
        }

        return result;
    }

    public static async Task<LicenseResult> DeactivateAsync()
    {
        // With no stored license there is nothing to deactivate, so this reports success with
        // empty fields.
        if (License is not { } license) return new LicenseResult.Valid("", "", "", null, null);
        var result = await Verifier.DeactivateAsync(license.Key, license.InstanceId, System.Threading.CancellationToken.None);

        // Do not forget the key or activation when the server cannot be reached.
        if (result is LicenseResult.Unavailable) return result;

        Clear();
        Telemetry.Capture("license_deactivated", null);
        return result;
    }

    private static void Save(StoredLicense license)
    {
        // The disk write comes first, so memory changes only after it succeeds. RecheckAsync
        // relies on this when it falls back to Set.
        Store.Save(license);
        Set(license);
    }

    private static void Clear()
    {
        // Same order as Save: in memory the license is cleared only after the file is gone.
        Store.Delete();
        Set(null);
    }

    private static void Set(StoredLicense? license)
    {
        License = license;
        // Raised on every Set, even when the value did not change.
        Changed?.Invoke();
    }

    /// <summary>Adopt a fresher trial reading (another of this app's windows
    /// had one). True when it changed anything.</summary>
    public static bool RefreshTrial()
    {
        if (DeveloperBuild) return false;
        var read = ReadTrial();
        // Unchanged when the record on disk reads the same as the current status.
        if (read == Trial) return false;
        Trial = read;
        return true;
    }

    /// <summary>Every edition window applies this. Settings buys no window.</summary>
    public static void NotifyChanged() => Changed?.Invoke();

    private static TrialStatus ReadTrial() =>
        TrialClock.Status(TrialRecords.Load(), DateTimeOffset.UtcNow);

    /// <summary>
    /// Read once, at startup; changing the variable later has no effect on this run.
    /// </summary>
    public static readonly bool ForcedViewOnly =
        EditionRules.ForcedViewOnly(Environment.GetEnvironmentVariable("ALLELIN_EDITION"));

    private sealed class PlainProtector : IDataProtector
    {
        public byte[] Protect(byte[] data) => data;
        public byte[] Unprotect(byte[] data) => data;
    }

    private static DateTimeOffset? _lastAttempt;
    private static bool _checking;
}

/// <summary>
/// File-backed record: one ISO-8601 timestamp per path.
/// </summary>
internal sealed class TrialFile(string path) : ITrialRecord
{
    public DateTimeOffset? Read()
    {
        try
        {
            // A missing or unreadable file reads as null, the same as no record.
            return File.Exists(path)
                ? TrialClock.Parse(File.ReadAllText(path).Trim())
                : (DateTimeOffset?)null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The trailing newline is stripped again by the Trim in Read.
    /// </summary>
    public void Write(DateTimeOffset start) =>
        Xdg.WritePrivateFile(path, System.Text.Encoding.UTF8.GetBytes(TrialClock.Format(start) + "\n"));
}
