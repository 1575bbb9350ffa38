using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Allelin;

/// Where the sign-ins' answers are received and the client identifiers this build compiled.
/// `ALLELIN_CLOUD_CLIENT_*` and `ALLELIN_CLOUD_SECRET_*` override them, so a developer run or a
/// CI build supplies its own without editing this file.
static class CloudConfig
{
    /// The address path a sign-in's answer comes back to.
    public const string RedirectPath = "/allelin/oauth";

    /// Trimmed so a secret written with a trailing newline means what it says.
    internal static string? Env(string name)
    {
        // The lookup goes through the Environment seam rather than the OS directly, so tests can
        // substitute it.
        var value = Environment(name);
        // Unset and empty both give null, which lets ClientId and ClientSecret fall back to the
        // compiled value through ??. A whitespace-only value trims to "", which is not null. It
        // therefore overrides the compiled value and leaves the service unconfigured.
        return string.IsNullOrEmpty(value) ? null : value.Trim();
    }

    /// The redirect address for a sign-in listening on this port.
    public static string RedirectUri(int port)
    {
        return "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + RedirectPath;
    }

    /// <summary>
    /// Invariant upper-casing keeps the "i" in "onedrive" and "googledrive" a plain "I" under a
    /// Turkish culture, so the variable names stay fixed.
    /// </summary>
    static string EnvKey(CloudProvider p) => CloudProviders.Id(p).ToUpperInvariant();

    /// The app's own client identifier for this service: the `ALLELIN_CLOUD_CLIENT_*`
    /// environment override first (a developer run or a CI build), then this build's one
    /// compiled value. Never a user's credential.
    public static string ClientId(CloudProvider p) =>
        Env("ALLELIN_CLOUD_CLIENT_" + EnvKey(p)) ?? CompiledClientIds.GetValueOrDefault(p, "");

    /// The client secret — `ALLELIN_CLOUD_SECRET_*`, then this service's compiled value.
    public static string ClientSecret(CloudProvider p) =>
        Env("ALLELIN_CLOUD_SECRET_" + EnvKey(p)) ?? CompiledSecrets.GetValueOrDefault(p, "");

    /// A service is offered once it has a client identifier, and a client secret where its
    /// sign-in needs one.
    public static bool IsConfigured(CloudProvider p) =>
        ClientId(p).Length > 0 && (!CloudProviders.Info(p).NeedsSecret || ClientSecret(p).Length > 0);

    /// Whether Google Drive is opened through the Picker, which narrows the sign-in to
    /// `CloudProviders.GoogleFileScope`.
    public static readonly bool GooglePicker = true;

    /// The client identifiers this build compiled, per service.
    static readonly IReadOnlyDictionary<CloudProvider, string> CompiledClientIds = new Dictionary<CloudProvider, string>
    {
        [CloudProvider.Acc] = "",
        [CloudProvider.Procore] = "",
        [CloudProvider.Dropbox] = "<DROPBOX_CLIENT_ID>",
        [CloudProvider.Box] = "",
        [CloudProvider.OneDrive] = "<ONEDRIVE_CLIENT_ID>",
        [CloudProvider.GoogleDrive] = "<GOOGLE_CLIENT_ID>",
    };

    /// <summary>
    /// Only Box and Google Drive, the two rows with NeedsSecret, have entries here. Any other
    /// service reads "" through GetValueOrDefault.
    /// </summary>
    static readonly IReadOnlyDictionary<CloudProvider, string> CompiledSecrets = new Dictionary<CloudProvider, string>
    {
        [CloudProvider.Box] = "",
        [CloudProvider.GoogleDrive] = "<GOOGLE_CLIENT_SECRET>",
    };

    /// Test seam: the environment lookup `Env`/`ClientId`/`ClientSecret` read; production
    /// leaves it as the OS environment.
    internal static Func<string, string?> Environment { get; set; } = System.Environment.GetEnvironmentVariable;

    /// The loopback ports a sign-in listens on, tried in order: ten fixed redirect addresses
    /// on `127.0.0.1`.
    public static readonly IReadOnlyList<int> RedirectPorts = Enumerable.Range(51760, 10).ToArray();
}
