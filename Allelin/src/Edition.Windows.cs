/*
 * Decides whether the app runs as the paid edition on Windows by combining three things: a stored
 * license, a trial start record and an environment override. The license is read once from a
 * DPAPI-protected file when the class loads. Activation, rechecks and deactivation ask the
 * verifier, then go through Save or Clear, which write to disk before memory and raise Changed.
 * The trial start is held by TrialStore over two records, a protected file and a registry value,
 * and Trial is read again only when RefreshTrial is called. IsPro, InTrial, TrialEnded and the
 * edition name all derive from these, and the view-only override wins over the license and the
 * trial.
 */
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Allelin;

internal static class Edition
{
    public const string ProName = "Allelin PDF";
    public const string LearnMoreUrl = "https://www.elvanor.com/allelin-pro";
    public const string PriceText = "$149 one-time · Mac, Windows or Linux · one computer and one iPad";
    public const int GraceDays = 30;

    public static event Action? Changed;

    public static bool DeveloperBuild
    {
        get
        {
            return false;
        }
    }

    public static readonly ILicenseVerifier Verifier = LicenseConfig.CreateVerifier();

    /// <summary>
    /// With DPAPI in CurrentUser scope, the file can only be decrypted by the same Windows user
    /// using the same entropy bytes.
    /// </summary>
    private static readonly LicenseStore Store = new(
        Path.Combine(AppSettings.AppDataFolder, "license.dat"),
        new DpapiProtector(System.Text.Encoding.UTF8.GetBytes("com.eldenor.Allelin.license")));

    /// Stored at activation and read after.
    public static StoredLicense? License { get; private set; } = Store.Load();

    /// <summary>
    /// This is worked out against the current time on every read, so it can turn false while the
    /// app runs without any call.
    /// </summary>
    public static bool IsLicensed => LicenseRules.WithinGrace(License, DateTimeOffset.UtcNow);

    /// <summary>
    /// A license that is held but no longer within grace needs a recheck. With no license held,
    /// there is nothing to check.
    /// </summary>
    public static bool NeedsCheck => License is not null && !IsLicensed;

    /// <summary>
    /// The variable is read once, when the class loads.
    /// </summary>
    public static readonly bool ForcedViewOnly = EditionRules.ForcedViewOnly(Environment.GetEnvironmentVariable("ALLELIN_EDITION"));

    // A trial start record kept in a DPAPI-protected file.
    private sealed class DpapiTrialFile : ITrialRecord
    {
        private static readonly byte[] Entropy = "com.eldenor.Allelin.trial"u8.ToArray();
        private readonly string _path;
        public DpapiTrialFile(string path) => _path = path;

        /// <summary>
        /// A missing file, an access failure and a decryption failure all read as no record. A file
        /// written by another Windows user is one case that cannot be decrypted.
        /// </summary>
        public DateTimeOffset? Read()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var cipher = File.ReadAllBytes(_path);
                var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                return TrialClock.Parse(Encoding.UTF8.GetString(plain));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { return null; }
        }

        public void Write(DateTimeOffset start)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(TrialClock.Format(start)), Entropy, DataProtectionScope.CurrentUser);
            // The record is written to a temp file and then moved over the target. A failed write
            // therefore leaves the previous file in place rather than a half-written one.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, cipher);
            File.Move(temp, _path, overwrite: true);
        }
    }

    private sealed class RegistryTrialValue : ITrialRecord
    {
        private const string KeyPath = @"Software\Northwind Studio\Allelin";
        private const string ValueName = "TrialStart";

        /// <summary>
        /// A missing key passes null on to TrialClock.Parse. Access failures read as no record.
        /// </summary>
        public DateTimeOffset? Read()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                return TrialClock.Parse(key?.GetValue(ValueName) as string);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
        }

        public void Write(DateTimeOffset start)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath)!;
            key.SetValue(ValueName, TrialClock.Format(start), RegistryValueKind.String);
        }
    }

    /// <summary>
    /// The protected file comes first and the registry value second. How the two are combined is
    /// decided by TrialStore.
    /// </summary>
    private static readonly TrialStore TrialRecords = new(new ITrialRecord[]
    {
        new DpapiTrialFile(Path.Combine(AppSettings.AppDataFolder, "trial.dat")),
        new RegistryTrialValue(),
    });

    /// <summary>
    /// This is computed once when the class loads. Later changes to the records show up only after
    /// RefreshTrial.
    /// </summary>
    public static TrialStatus Trial { get; private set; } = DeveloperBuild
        ? TrialStatus.NotStarted
        : TrialRecords.AtLaunch(DateTimeOffset.UtcNow, License is not null);

    public static bool IsPro
    {
        get
        {
            // The view-only override takes precedence over the developer build, the license and
            // the trial.
            if (ForcedViewOnly) return false;
            return DeveloperBuild || IsLicensed || Trial.Phase == TrialPhase.Active;
        }
    }

    public static bool InTrial => !ForcedViewOnly && !DeveloperBuild && !IsLicensed && Trial.Phase == TrialPhase.Active;

    public static bool TrialEnded => !IsPro && Trial.Phase == TrialPhase.Expired;

    /// <summary>
    /// Under the override, the validity flag is false and the trial is passed as expired, so the
    /// name agrees with IsPro being false.
    /// </summary>
    public static string EditionName =>
        UpgradeCopy.EditionName(DeveloperBuild && !ForcedViewOnly, License, IsLicensed && !ForcedViewOnly,
            ForcedViewOnly ? TrialStatus.Expired : Trial);

    public static string DisplayName => ProName;

    public static string Name => IsPro ? "pro" : "free";

    private static string InstanceName => Environment.MachineName + " (Windows)";

    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Returns true only when the status read from the records differs from the one held, so
    /// callers know when to update. It does not raise Changed.
    /// </summary>
    public static bool RefreshTrial()
    {
        if (DeveloperBuild) return false;
        var now = ReadTrial();
        if (now == Trial) return false;
        Trial = now;
        return true;
    }

    private static TrialStatus ReadTrial() => TrialClock.Status(TrialRecords.Load(), DateTimeOffset.UtcNow);

    internal sealed class DpapiProtector : IDataProtector
    {
        private readonly byte[] _entropy;
        public DpapiProtector(byte[] entropy) => _entropy = entropy;
        public byte[] Protect(byte[] data) => ProtectedData.Protect(data, _entropy, DataProtectionScope.CurrentUser);
        public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, _entropy, DataProtectionScope.CurrentUser);
    }

    private static DateTimeOffset? _lastAttempt;
    private static bool _checking;

    /// <summary>
    /// An empty normalized key is rejected without calling the verifier. A Valid answer is saved
    /// with the current time as its last check, and any other answer leaves the held license as it
    /// was.
    /// </summary>
    public static async Task<LicenseResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        key = LicenseKey.Normalize(key);
        if (key.Length == 0) return new LicenseResult.Invalid("Enter your license key.");
        var result = await Verifier.ActivateAsync(key, InstanceName, cancellationToken);
        if (result is LicenseResult.Valid valid)
            Save(new StoredLicense(key, valid.InstanceId, valid.Licensee, DateTimeOffset.UtcNow));
        return result;
    }

    /// <summary>
    /// Returns null when no request is made: a developer build, a check already running, no license
    /// held, or a check that is not yet due unless force is set.
    /// </summary>
    public static async Task<LicenseResult?> RecheckAsync(bool force = false)
    {
        if (DeveloperBuild || _checking || License is not { } key) return null;
        var now = DateTimeOffset.UtcNow;
        if (!force && !LicenseRules.CheckDue(key, _lastAttempt, now)) return null;

        _checking = true;
        // The attempt time is recorded before the request goes out, so a failed or unavailable
        // answer still spaces out the next try.
        _lastAttempt = now;
        LicenseResult result;
        try { result = await Verifier.ValidateAsync(key.Key, key.InstanceId, CancellationToken.None); }
        finally { _checking = false; }

        // Activated again while the request was away means the answer is for a
        // key that is no longer the one held; clearing on it would destroy a
        // newer activation.
        var held = License;
        if (held is null || held.Key != key.Key || held.InstanceId != key.InstanceId) return null;

        switch (result)
        {
            case LicenseResult.Valid valid:
                // If the answer carries a blank licensee, the stored name is kept.
                var rechecked = key with
                {
                    CheckedAt = DateTimeOffset.UtcNow,
                    Licensee = valid.Licensee.Length > 0 ? valid.Licensee : key.Licensee,
                };
                // Kept in memory even when the disk refuses the write.
                try { Save(rechecked); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { Set(rechecked); }
                break;
            case LicenseResult.Invalid:
                // If the file cannot be deleted, memory is still cleared, so an invalid key stops
                // counting as licensed for the rest of this run.
                try { Clear(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { Set(null); }
                break;
        }
        // Any other result, such as Unavailable, leaves the held license untouched.
        return result;
    }

    public static async Task<LicenseResult?> DeactivateAsync()
    {
        // With no license held, this reports success without calling the verifier.
        if (License is not { } key) return new LicenseResult.Valid("", "");
        var result = await Verifier.DeactivateAsync(key.Key, key.InstanceId, CancellationToken.None);
        // Unavailable keeps the license. Any other answer, Invalid included, clears it locally.
        if (result is LicenseResult.Unavailable) return result;
        Clear();
        return result;
    }

    /// Persistence first, memory second: a failed write leaves memory on the old
    /// key, so memory never says more than the disk does.
    private static void Save(StoredLicense license)
    {
        Store.Save(license);
        Set(license);
    }

    private static void Clear()
    {
        Store.Delete();
        Set(null);
    }

    /// <summary>
    /// Every change to License goes through here, so Changed listeners see each update.
    /// </summary>
    private static void Set(StoredLicense? license)
    {
        License = license;
        Changed?.Invoke();
    }
}
