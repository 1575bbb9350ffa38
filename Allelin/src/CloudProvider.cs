using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// Everything Allelin knows about one cloud service. The app needs these facts in several
/// modules — the providers, the preferences window, the list of machines — so they live here,
/// once, and nothing hardcodes the name or the address again.
sealed record CloudProviderInfo(
    CloudProvider Provider,
    /// The id the settings file stores, lowercase.
    string Id,
    /// What the menu, the account rows and the alerts say.
    string DisplayName,
    /// A shorter name for the places the whole name repeats (the sync button, the cache size).
    string Short,
    /// The sign-in needs the app's client secret as well as the id (Box, Google Drive).
    bool NeedsSecret,
    /// The authorization-code flow runs over PKCE.
    bool UsesPkce,
    /// Authorization endpoint and token endpoint; <paramref name="Scopes"/> is the space-
    /// separated scope list the sign-in asks for. Empty for Procore and Box.
    string AuthorizeUrl,
    string TokenUrl,
    string Scopes,
    /// Where a signed-in account is revoked; null when the service has no endpoint for it.
    string? RevokeUrl);

/// The services Allelin can reach, as data: one row of fixed facts per service.
static class CloudProviders
{
    /// What Google's sign-in asks for without the Picker: the whole drive.
    public const string GoogleFullScopes = "openid email https://www.googleapis.com/auth/drive";

    /// The narrow scope a Picker build asks Google for.
    public const string GoogleFileScope = "https://www.googleapis.com/auth/drive.file";

    /// <summary>
    /// The row at index (int)p must be p's own row, so All has to keep the enum's numeric order
    /// with one row per value. A reordered row hands back another service's facts, and a value past
    /// the end throws.
    /// </summary>
    public static CloudProviderInfo Info(CloudProvider p) => All[(int)p];

    /// What the sign-in asks this service for. On a Picker build Google Drive asks only for
    /// `GoogleFileScope`.
    public static string Scopes(CloudProvider p) =>
        (p == CloudProvider.GoogleDrive && CloudConfig.GooglePicker) ? GoogleFileScope : Info(p).Scopes;

    /// Every service a build can sign in to, in the order the menus and windows show them.
    public static IEnumerable<CloudProviderInfo> Offered =>
        ShownOrder.Select(Info).Where(i => CloudConfig.IsConfigured(i.Provider));

    /// A provider's place in `ShownOrder`.
    public static int ShownRank(CloudProvider p)
    {
        // An array implements IList<T>, so for the array ShownOrder holds, the cast succeeds and
        // the 0 fallback is not taken.
        var list = ShownOrder as IList<CloudProvider>;
        // IndexOf gives -1 for a provider ShownOrder doesn't list. Dropbox gives 0 and Procore
        // gives 5.
        return list is null ? 0 : list.IndexOf(p);
    }

    /// <summary>
    /// The Id is the settings-file key and, upper-cased, the environment variable suffix:
    /// "onedrive" reads ALLELIN_CLOUD_CLIENT_ONEDRIVE. Renaming an Id changes both.
    /// </summary>
    public static string Id(CloudProvider p) => Info(p).Id;

    /// What the menu and the account rows say.
    public static string Name(CloudProvider p) => Info(p).DisplayName;

    /// The provider a stored identifier names — the service's settings-file id, the exact id
    /// only. Null for a value that names no service this build has.
    public static CloudProvider? Find(string id)
    {
        foreach (var info in All)
        {
            // The match is ordinal and case-sensitive, so "Dropbox" or "dropbox " finds nothing. A
            // null id matches no row and also returns null.
            if (string.Equals(info.Id, id, StringComparison.Ordinal))
            {
                return info.Provider;
            }
        }
        // An empty string also lands here, since no row has an empty Id.
        return null;
    }

    /// `ALLELIN_PROCORE_SANDBOX=1` points Procore at its sandbox.
    public static bool ProcoreSandbox => CloudConfig.Env("ALLELIN_PROCORE_SANDBOX") == "1";

    /// <summary>
    /// This is read on every access through CloudConfig.Env, so it follows the Environment seam.
    /// Env trims, so "1\n" counts as on; any other value means production.
    /// </summary>
    public static string ProcoreLogin => ProcoreSandbox ? "https://login-sandbox.procore.com" : "https://login.procore.com";

    /// <summary>
    /// This uses the same ProcoreSandbox read as ProcoreLogin, so the login host and the API host
    /// switch together.
    /// </summary>
    public static string ProcoreApi => ProcoreSandbox ? "https://sandbox.procore.com" : "https://api.procore.com";

    /// Procore signs in on its own web addresses, so its two endpoints follow the sandbox
    /// switch; every other service keeps the address the table compiled (`ProcoreLogin` has
    /// the rule).
    public static string AuthorizeUrl(CloudProvider p) =>
        p == CloudProvider.Procore ? ProcoreLogin + "/oauth/authorize" : CloudConfig.Env("ALLELIN_CLOUD_HOST") is { } host ? host + new Uri(Info(p).AuthorizeUrl).AbsolutePath : Info(p).AuthorizeUrl;

    /// <summary>
    /// The Procore row's compiled addresses are the production login ones. This override replaces
    /// them in either mode, so those row values are not what Procore signs in with.
    /// </summary>
    public static string TokenUrl(CloudProvider p) =>
        p == CloudProvider.Procore ? ProcoreLogin + "/oauth/token" : CloudConfig.Env("ALLELIN_CLOUD_HOST") is { } host ? host + new Uri(Info(p).TokenUrl).AbsolutePath : Info(p).TokenUrl;

    /// The table itself: one row per service.
    public static readonly IReadOnlyList<CloudProviderInfo> All = new[]
    {
        new CloudProviderInfo(
            Provider: CloudProvider.Acc,
            Id: "acc",
            DisplayName: "Autodesk Construction Cloud",
            Short: "Autodesk",
            NeedsSecret: false,
            UsesPkce: true,
            AuthorizeUrl: "https://developer.api.autodesk.com/authentication/v2/authorize",
            TokenUrl: "https://developer.api.autodesk.com/authentication/v2/token",
            Scopes: "data:read data:write data:create account:read openid",
            RevokeUrl: null),
        new CloudProviderInfo(
            Provider: CloudProvider.Procore,
            Id: "procore",
            DisplayName: "Procore",
            Short: "Procore",
            NeedsSecret: false,
            UsesPkce: true,
            AuthorizeUrl: "https://login.procore.com/oauth/authorize",
            TokenUrl: "https://login.procore.com/oauth/token",
            /// Procore's own roles and permissions decide what a token reads.
            Scopes: "",
            RevokeUrl: null),
        new CloudProviderInfo(
            Provider: CloudProvider.Dropbox,
            Id: "dropbox",
            DisplayName: "Dropbox",
            Short: "Dropbox",
            NeedsSecret: false,
            UsesPkce: true,
            AuthorizeUrl: "https://www.dropbox.com/oauth2/authorize",
            TokenUrl: "https://api.dropboxapi.com/oauth2/token",
            Scopes: "account_info.read files.metadata.read files.content.read files.content.write",
            RevokeUrl: "https://api.dropboxapi.com/2/auth/token/revoke"),
        new CloudProviderInfo(
            Provider: CloudProvider.Box,
            Id: "box",
            DisplayName: "Box",
            Short: "Box",
            NeedsSecret: true,
            UsesPkce: false,
            AuthorizeUrl: "https://account.box.com/api/oauth2/authorize",
            TokenUrl: "https://api.box.com/oauth2/token",
            /// Box grants a token its registered scopes; the app's settings hold them.
            Scopes: "",
            RevokeUrl: "https://api.box.com/oauth2/revoke"),
        new CloudProviderInfo(
            Provider: CloudProvider.OneDrive,
            Id: "onedrive",
            DisplayName: "OneDrive",
            Short: "OneDrive",
            NeedsSecret: false,
            UsesPkce: true,
            /// One application covers personal accounts and every organization.
            AuthorizeUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/authorize",
            TokenUrl: "https://login.microsoftonline.com/common/oauth2/v2.0/token",
            Scopes: "offline_access User.Read Files.ReadWrite.All Sites.Read.All",
            RevokeUrl: null),
        new CloudProviderInfo(
            Provider: CloudProvider.GoogleDrive,
            Id: "googledrive",
            DisplayName: "Google Drive",
            Short: "Google Drive",
            NeedsSecret: true,
            UsesPkce: true,
            AuthorizeUrl: "https://accounts.google.com/o/oauth2/v2/auth",
            TokenUrl: "https://oauth2.googleapis.com/token",
            Scopes: GoogleFullScopes,
            RevokeUrl: "https://oauth2.googleapis.com/revoke"),
    };

    /// The account list's order: the services people use most first, the two enterprise ones
    /// at the foot. It is every window's one chance to order the list, so nothing else
    /// decides this.
    public static readonly IReadOnlyList<CloudProvider> ShownOrder = new[]
    {
        CloudProvider.Dropbox, CloudProvider.GoogleDrive, CloudProvider.OneDrive,
        CloudProvider.Box, CloudProvider.Acc, CloudProvider.Procore,
    };
}
