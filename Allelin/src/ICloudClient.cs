namespace Allelin;

/// <summary>One cloud storage service, as the picker, the flows and the linked folders use it.</summary>
internal interface ICloudClient
{
    Task<IReadOnlyList<CloudItem>> RootsAsync(CancellationToken ct);
    Task<IReadOnlyList<CloudItem>> ListAsync(CloudItem folder, CancellationToken ct);
    Task<CloudItem> DownloadAsync(CloudItem item, string destination, IProgress<CloudProgress>? progress, CancellationToken ct);
    Task<CloudItem> UploadAsync(string file, CloudItem folder, string name, CloudItem? replacing, IProgress<CloudProgress>? progress, CancellationToken ct);
    Task<string?> ItemVersionAsync(CloudItem item, CancellationToken ct);
    Task<CloudIdentity> AccountAsync(CancellationToken ct);
    Task<CloudItem> NewFolderAsync(CloudItem parent, string name, CancellationToken ct);
    /// <summary>Whether the service keeps the small side files (a project marker) beside a document.</summary>
    bool SupportsSmallFiles { get; }
    Task<byte[]?> ReadSmallFileAsync(CloudItem folder, string name, CancellationToken ct);
    Task WriteSmallFileAsync(CloudItem folder, string name, byte[] data, string mediaType, CancellationToken ct);
    Task DeleteSmallFileAsync(CloudItem folder, string name, CancellationToken ct);
}
