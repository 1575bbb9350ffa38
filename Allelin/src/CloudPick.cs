namespace Allelin;

/// <summary>
/// What a cloud picker hands back: the account, the folder, the file picked in it (Open, or the file a
/// save would replace), the name, and the folder's listing. Open from Google's picker may carry several files.
/// </summary>
internal sealed record CloudPick(CloudAccount Account, CloudItem Folder, CloudItem? File, string Name, IReadOnlyList<CloudItem> Listing)
{
    /// <summary>Every file picked at once; empty when only <see cref="File"/> was.</summary>
    public IReadOnlyList<CloudItem> Files { get; init; } = [];

    /// <summary>The files Open from Cloud opens: all picked, or the one.</summary>
    public IReadOnlyList<CloudItem> FilesToOpen => Files.Count > 0 ? Files : File is { } f ? [f] : [];
}
