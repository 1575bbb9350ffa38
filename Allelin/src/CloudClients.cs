using System.Net.Http;

namespace Allelin;

/// <summary>The client for each service, and the small pieces every client shares.</summary>
internal static class CloudClients
{
    /// <summary>The client for a provider over a transport; only Dropbox and Google Drive have one in this build.</summary>
    public static ICloudClient Create(CloudProvider provider, CloudTransport transport) => provider switch
    {
        CloudProvider.Dropbox => new CloudDropbox(transport),
        CloudProvider.GoogleDrive => new CloudGoogleDrive(transport),
        _ => throw new CloudException(CloudErrorKind.NotConfigured),
    };

    /// <summary>The client for a stored account: its tokens from <paramref name="accounts"/>, renewed as needed,
    /// and the account marked signed out when the service refuses them.</summary>
    public static ICloudClient For(CloudAccounts accounts, CloudAccount account, HttpClient? http)
    {
        http ??= CloudHttp.Shared;
        return Create(account.Provider, new CloudTransport(http,
            (renew, ct) => accounts.AccessTokenAsync(account, renew, http, ct), () => accounts.MarkSignedOut(account)));
    }

    /// <summary>Bytes sent in one slice, reported as the whole upload's progress.</summary>
    public static Action<long> Sent(IProgress<CloudProgress>? progress, long offset, long size) =>
        done => progress?.Report(new CloudProgress(offset + done, size));

    /// <summary>A listing under its folder: each item carries the folder's path, in the picker's order.</summary>
    public static IReadOnlyList<CloudItem> Children(CloudItem folder, IEnumerable<CloudItem> items) =>
        CloudSort.Arrange(items.Select(i => i with { Path = [.. folder.Path, folder] }));

    /// <summary>The item's version as the service has it now; the known one when the service gives none.</summary>
    public static async Task<string?> CurrentVersionAsync(ICloudClient client, CloudItem item, CancellationToken ct) =>
        await client.ItemVersionAsync(item, ct).ConfigureAwait(false) ?? item.VersionId;
}
