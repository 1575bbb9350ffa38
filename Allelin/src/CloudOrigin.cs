namespace Allelin;

/// <summary>
/// Where a cached document came from: the account, the file in the service, and the folder it sits
/// in. Kept per local path by <see cref="CloudOrigins"/>, so a save can be uploaded back.
/// </summary>
internal sealed record CloudOrigin(CloudProvider Provider, string AccountId, CloudItem Item, CloudItem Folder)
{
    /// <summary>The folder with its own path above it, when the service gave one.</summary>
    public CloudItem? FolderItem { get; init; }

    /// <summary>When the document was last opened from the cache; pruning spares the recent ones.</summary>
    public DateTimeOffset? OpenedAt { get; init; }

    /// <summary>A save that hasn't reached the service yet.</summary>
    public bool PendingUpload { get; init; }

    public string Name => Item.Name;
    public string FolderId => Folder.Id;
    public string ProviderName => CloudProviders.Name(Provider);

    /// <summary>"Dropbox ▸ Projects ▸ A-101.pdf", for the tab's tooltip and the window's subtitle.</summary>
    public string Where => CloudWords.Where(ProviderName,
        [.. CloudFlows.FolderPath(Provider, FolderItem is { } f ? [.. f.Path, f] : [Folder]), Name], PendingUpload);
}
