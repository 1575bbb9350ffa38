namespace Allelin;

/// <summary>
/// The cloud jobs from end to end, without widgets: open a file or a set into the cache, fetch a
/// cached document again, upload a save back (refusing to overwrite a newer version unless told
/// to), and list what hasn't been uploaded.
/// </summary>
internal static class CloudFlows
{
    public static ICloudClient ClientFor(CloudAccounts accounts, CloudAccount account) => CloudClients.For(accounts, account, null);

    public static string LocalPath(CloudCache cache, CloudAccount account, CloudItem item) =>
        cache.PathFor(account.Provider, account.Id, item);

    /// <summary>The folder names from the top down, as the status bar and the linked folders show them.</summary>
    public static IReadOnlyList<string> FolderPath(CloudProvider provider, IReadOnlyList<CloudItem> chain) =>
        [.. chain.Select(c => c.Name).Where(n => n.Length > 0)];

    static CloudOrigin OriginOf(CloudAccount account, CloudItem item) =>
        new(account.Provider, account.Id, item, item.Path.Count > 0 ? item.Path[^1] with { Path = [] } : new CloudItem { IsFolder = true })
        {
            FolderItem = item.Path.Count > 0 ? item.Path[^1] : null,
            OpenedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>Downloads the file into the cache (unless the cached copy is already that version) and records its origin.</summary>
    public static async Task<string> OpenFileAsync(CloudAccounts accounts, CloudCache cache, CloudAccount account, CloudItem item,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        var path = LocalPath(cache, account, item);
        var known = cache.Origins.Origin(path);
        // A save not uploaded yet is never overwritten by the service's copy.
        if (known is { PendingUpload: true } && File.Exists(path)) return path;
        var got = await ClientFor(accounts, account).DownloadAsync(item, path, progress, ct).ConfigureAwait(false);
        cache.Origins.Set(path, OriginOf(account, got with { Path = item.Path }));
        return path;
    }

    /// <summary>Every PDF in the folder's listing into one cache folder, which opens as the set.</summary>
    public static async Task<CloudSetResult> OpenSetAsync(CloudAccounts accounts, CloudCache cache, CloudAccount account, CloudItem folder,
        IReadOnlyList<CloudItem> listing, IProgress<CloudSetProgress>? progress, CancellationToken ct)
    {
        var files = listing.Where(i => i.IsPdf).ToList();
        var local = cache.FolderFor(account.Provider, account.Id, folder);
        Directory.CreateDirectory(local);
        var client = ClientFor(accounts, account);
        var downloaded = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var item = files[i] with { Path = [.. folder.Path, folder] };
            var path = Path.Combine(local, Path.GetFileName(cache.PathFor(account.Provider, account.Id, item)));
            var index = i + 1;
            var bytes = new Progress<CloudProgress>(p => progress?.Report(new CloudSetProgress(item.Name, index, files.Count, p)));
            progress?.Report(new CloudSetProgress(item.Name, index, files.Count, new CloudProgress(0, item.Size)));
            try
            {
                var known = cache.Origins.Origin(path);
                if (File.Exists(path) && known is { } k && (k.PendingUpload || (k.Item.VersionId is { Length: > 0 } v && v == item.VersionId)))
                    continue;
                var got = await client.DownloadAsync(item, path, bytes, ct).ConfigureAwait(false);
                cache.Origins.Set(path, OriginOf(account, got with { Path = item.Path }));
                downloaded++;
            }
            catch (CloudException e) when (e.Kind == CloudErrorKind.Cancelled)
            {
                return new CloudSetResult(local, i, downloaded, true);
            }
        }
        return new CloudSetResult(local, files.Count, downloaded, false);
    }

    /// <summary>Fetches a cached document again from its origin; false when its account is gone or signed out.</summary>
    public static async Task<bool> RestoreAsync(CloudAccounts accounts, CloudCache cache, string path, CancellationToken ct)
    {
        if (cache.Origins.Origin(path) is not { } origin) return false;
        if (accounts.Find(origin.Provider, origin.AccountId) is not { SignedOut: false } account) return false;
        try
        {
            var got = await ClientFor(accounts, account).DownloadAsync(origin.Item, path, null, ct).ConfigureAwait(false);
            cache.Origins.Set(path, origin with { Item = got with { Path = origin.Item.Path }, OpenedAt = DateTimeOffset.UtcNow, PendingUpload = false });
            return true;
        }
        catch (CloudException e) when (e.Kind == CloudErrorKind.SignedOut) { return false; }
    }

    /// <summary>
    /// Uploads the saved document back as a new version of its file. Without <paramref name="force"/>, a
    /// file changed in the service since it was fetched is a conflict and nothing is sent. The origin
    /// stays marked pending until the service has the bytes.
    /// </summary>
    public static async Task<CloudUploadResult> UploadAsync(CloudAccounts accounts, CloudCache cache, string path, bool force,
        IProgress<CloudProgress>? progress, CancellationToken ct)
    {
        if (cache.Origins.Origin(path) is not { } origin)
            return new CloudUploadResult(CloudUploadOutcome.NotCloud, null!);
        origin = cache.Origins.Update(path, o => o with { PendingUpload = true }) ?? origin;
        if (accounts.Find(origin.Provider, origin.AccountId) is not { SignedOut: false } account)
            return new CloudUploadResult(CloudUploadOutcome.SignedOut, origin);
        try
        {
            var client = ClientFor(accounts, account);
            if (!force && origin.Item.VersionId is { Length: > 0 } read
                && await client.ItemVersionAsync(origin.Item, ct).ConfigureAwait(false) is { } now && now != read)
                return new CloudUploadResult(CloudUploadOutcome.Conflict, origin);
            var folder = origin.FolderItem ?? origin.Folder;
            var sent = await client.UploadAsync(path, folder, origin.Name, origin.Item, progress, ct).ConfigureAwait(false);
            var done = origin with { Item = sent with { Path = origin.Item.Path }, PendingUpload = false };
            cache.Origins.Set(path, done);
            return new CloudUploadResult(CloudUploadOutcome.Uploaded, done);
        }
        catch (Exception e)
        {
            var failure = CloudException.From(e);
            return failure.Kind switch
            {
                CloudErrorKind.SignedOut => new CloudUploadResult(CloudUploadOutcome.SignedOut, origin),
                CloudErrorKind.Conflict => new CloudUploadResult(CloudUploadOutcome.Conflict, origin),
                _ => new CloudUploadResult(CloudUploadOutcome.Failed, origin, failure.Message),
            };
        }
    }

    /// <summary>Those of the paths whose saves haven't reached the service.</summary>
    public static IReadOnlyList<(string, CloudOrigin)> Pending(CloudCache cache, IEnumerable<string> paths) =>
        [.. paths.Select(p => (p, cache.Origins.Origin(p))).Where(p => p.Item2 is { PendingUpload: true }).Select(p => (p.p, p.Item2!))];
}
