namespace Allelin;

/// <summary>
/// The local copies of cloud documents: one folder per account and cloud folder under the cache
/// root, with <see cref="CloudOrigins"/> saying where each came from. Pruning and Clear Cloud Cache
/// spare documents that are open and saves not yet uploaded.
/// </summary>
internal sealed class CloudCache(string root)
{
    /// <summary>A cached copy nobody opened for this long is pruned.</summary>
    public static readonly TimeSpan KeepUnopened = TimeSpan.FromDays(30);

    public static CloudCache? Shared { get; private set; }

    public static void Configure(string root) => Shared = new CloudCache(root);

    public string Root { get; } = root;

    public CloudOrigins Origins { get; } = new(Path.Combine(root, "origins.json"));

    /// <summary>The folder a cloud folder's files are cached in.</summary>
    public string FolderFor(CloudProvider provider, string accountId, CloudItem folder) =>
        Path.Combine(Root, CloudProviders.Id(provider), Safe(accountId), Safe(folder.Id.Length > 0 ? folder.Id : "root"));

    /// <summary>Where an item is cached: its folder's cache folder and its own name.</summary>
    public string PathFor(CloudProvider provider, string accountId, CloudItem item) =>
        Path.Combine(FolderFor(provider, accountId, item.Path.Count > 0 ? item.Path[^1] : new CloudItem()), Safe(item.Name));

    /// <summary>A name that is one path part: separators and other unsafe characters become "_".</summary>
    static string Safe(string part)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string([.. part.Select(c => invalid.Contains(c) || c == ':' || c == '\\' ? '_' : c)]).Trim();
        return safe is "" or "." or ".." ? "_" : safe;
    }

    /// <summary>Cached copies that may go: not open, no upload pending, and (when pruning) unopened for a while.</summary>
    IEnumerable<(string Path, CloudOrigin Origin)> Removable(Func<string, bool> isOpen, DateTimeOffset? olderThan) =>
        Origins.All.Where(o => !o.Origin.PendingUpload && !isOpen(o.Path)
            && (olderThan is not { } before || (o.Origin.OpenedAt ?? DateTimeOffset.MinValue) < before));

    public long ClearableBytes(Func<string, bool> isOpen) =>
        Removable(isOpen, null).Sum(o => File.Exists(o.Path) ? new FileInfo(o.Path).Length : 0);

    public void Clear(Func<string, bool> isOpen) => Remove(Removable(isOpen, null).ToList());

    public void Prune(Func<string, bool> isOpen) => Remove(Removable(isOpen, DateTimeOffset.UtcNow - KeepUnopened).ToList());

    void Remove(IReadOnlyList<(string Path, CloudOrigin Origin)> copies)
    {
        foreach (var (path, _) in copies)
        {
            try { File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            Origins.Remove(path);
        }
    }
}
