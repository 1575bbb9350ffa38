using System.Text;

namespace Allelin;

/// <summary>
/// A project's index in a cloud folder: the marker `.allelin-project.json` stored directly in
/// the folder through the cloud provider's client, and a discovery cache of what was found.
/// </summary>
internal static class SyncCloudFolders
{
  /// <summary>The discovery cache: found and not-found both, keyed by <see cref="Key"/>.</summary>
  public static readonly SyncCloudMarkerCache Cache = new();

  /// <summary>The providers the index works through.</summary>
  public static bool Supports(CloudProvider p) =>
    p is CloudProvider.Dropbox or CloudProvider.OneDrive or CloudProvider.GoogleDrive;

  /// <summary>The cache key of a provider account's folder.</summary>
  public static string Key(CloudProvider p, string accountId, string folderId) =>
    $"{CloudProviders.Id(p)}|{accountId}|{folderId}";

  /// <summary>
  /// Whether a folder can hold a project's index: it has an id, it is not a shared-items
  /// root ("shared", "sharedWithMe"), not OneDrive's "me/root" and not Google Drive's "root",
  /// and it either accepts uploads or is a root of a kind that hosts projects.
  /// </summary>
  public static bool Searchable(CloudProvider p, CloudItem folder) =>
    folder.Id.Length != 0 &&
    folder.Id is not "shared" and not "sharedWithMe" &&
    !(p == CloudProvider.OneDrive && folder.Id == CloudIds.Join("me", "root")) &&
    !(p == CloudProvider.GoogleDrive && folder.Id == "root") &&
    (folder.CanUpload || folder.Kind is CloudRootKind.Drive or CloudRootKind.Company);

  /// <summary>
  /// A sheet's folder-relative path, its folders' names then its name joined with "/",
  /// normalized to NFC.
  /// </summary>
  public static string RelativePath(IEnumerable<string> below, string name) =>
    string.Join('/', below.Append(name)).Normalize(NormalizationForm.FormC);

  /// <summary>
  /// The folders a document's ancestry offers to hold an index, nearest first: its own folder
  /// up the ancestor chain, at most eight of them. A candidate that may hold no index
  /// (<see cref="Searchable"/>) ends the walk.
  /// </summary>
  public static IReadOnlyList<SyncCloudFolder> Candidates(CloudOrigin origin)
  {
    // The chain runs from the top ancestor down to the document's own folder, so self[^1] is that
    // folder; a document with no folder item has just its folder.
    var self = origin.FolderItem == null
      ? [origin.Folder]
      : origin.FolderItem.Path.Append(origin.FolderItem).ToList();
    // A document in an issued folder offers no candidate.
    if (self.Count > 0 && IssuedFolder.IsIssued(self[^1].Name))
      return [];
    // The loop walks from the last entry upward so the result is nearest first, and it stops after
    // eight candidates.
    var folders = new List<SyncCloudFolder>();
    for (var i = self.Count - 1; i >= 0 && folders.Count < 8; i--)
    {
      // Each candidate keeps its ancestors as Path, each with an empty Path so the paths do not
      // nest. For example, with self = [A, B, C] and i = 1, the candidate is B with Path [A].
      var f = self[i] with { Path = self.Take(i).Select(c => c with { Path = [] }).ToList() };
      // This is break, not continue, so nothing above a folder that cannot hold an index is
      // offered.
      if (!Searchable(origin.Provider, f))
        break;
      // The relative path holds the folders below the candidate, then the document. With self =
      // [A, B, C], i = 0 and name "x.pdf", it is "B/C/x.pdf"; for C itself it is "x.pdf".
      folders.Add(new(origin.Provider, origin.AccountId, f,
        RelativePath(self.Skip(i + 1).Select(c => c.Name), origin.Name)));
    }
    return folders;
  }

  /// <summary>
  /// The folder a just-picked cloud folder is as a candidate, or null when it cannot be one:
  /// not on the origin's own ancestry, with an unnamed folder between it and the origin, or
  /// not a searchable folder.
  /// </summary>
  public static SyncCloudFolder? ForPicked(CloudOrigin origin, CloudAccount account, CloudItem folder)
  {
    var chain = origin.FolderItem == null
      ? [origin.Folder]
      : origin.FolderItem.Path.Append(origin.FolderItem).ToList();
    // Both sides go through CloudGoogleDrive.FileId for every provider. FindLastIndex takes the
    // match nearest the document.
    var i = chain.FindLastIndex(c => CloudGoogleDrive.FileId(c.Id) == CloudGoogleDrive.FileId(folder.Id));
    if (i < 0)
      return null;
    var below = chain.Skip(i + 1).Select(c => c.Name).ToList();
    // An unnamed folder would leave an empty segment in the relative path, such as "A//x.pdf".
    if (below.Any(string.IsNullOrEmpty))
      return null;
    // The path is flattened the same way as in Candidates.
    var f = folder with { Path = chain.Take(i).Select(c => c with { Path = [] }).ToList() };
    return Searchable(account.Provider, f)
      ? new(account.Provider, account.Id, f, RelativePath(below, origin.Name))
      : null;
  }

  /// <summary>
  /// Whether a folder is the origin's own folder, or one above it - so its project's index
  /// covers the current copy.
  /// </summary>
  public static bool Contains(SyncCloudFolder folder, CloudOrigin origin) =>
    origin.Provider == folder.Provider && origin.AccountId == folder.AccountId &&
    (origin.FolderId == folder.Folder.Id ||
     origin.FolderItem?.Path.Any(p => p.Id == folder.Folder.Id) == true);

  /// <summary>
  /// A marker's bytes, or null when they are not one: present, at most 64 KiB, in strict
  /// UTF-8, and a valid marker.
  /// </summary>
  public static ProjectMarker? Parse(byte[]? bytes)
  {
    // This rejects null, empty and anything over 64 KiB before decoding.
    if (bytes is not { Length: > 0 and <= 65536 })
      return null;
    string text;
    // With throwOnInvalidBytes, malformed UTF-8 yields null instead of being read with replacement
    // characters.
    try { text = new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
    catch (System.Text.DecoderFallbackException) { return null; }
    // GetString keeps a leading byte order mark, so it is trimmed here before parsing.
    try { return ProjectMarker.Parse(text.TrimStart('\uFEFF')); }
    catch (ArgumentException) { return null; }
  }

  /// <summary>
  /// The marker is written as UTF-8 with no byte order mark.
  /// </summary>
  public static byte[] Bytes(ProjectMarker marker) =>
    new System.Text.UTF8Encoding(false).GetBytes(marker.ToJson());

  /// <summary>The folder's marker, cached; null when it has none.</summary>
  public static async Task<ProjectMarker?> ReadAsync(ICloudClient client, SyncCloudFolder folder,
    CancellationToken ct)
  {
    ProjectMarker? m;
    // A missing file and a file that does not parse are both cached as absence. Any other cloud
    // error propagates before the cache is touched.
    try { m = Parse(await client.ReadSmallFileAsync(folder.Folder, ".allelin-project.json", ct).ConfigureAwait(false)); }
    catch (CloudException e) when (e.Kind == CloudErrorKind.NotFound) { m = null; }
    Cache.Put(folder.Key, m);
    return m;
  }

  /// <summary>
  /// The nearest candidate folder holding a marker, nearest first. Null when none has one.
  /// </summary>
  public static async Task<SyncFolders.Found?> FindAsync(ICloudClient client, CloudOrigin origin,
    CancellationToken ct)
  {
    // A candidate already in the cache needs no read.
    foreach (var candidate in Candidates(origin))
      if (Cache.TryGet(candidate.Key, out var cached))
      {
        // A cached absence moves on to the next candidate with no read; the first marker found
        // wins.
        if (cached != null) { return new(cached, "cloud:" + candidate.Key) { Cloud = candidate }; }
      }
      else if (await ReadAsync(client, candidate, ct).ConfigureAwait(false) is { } m)
        return (new(m, "cloud:" + candidate.Key) { Cloud = candidate });
    return null;
  }

  /// <summary>
  /// A document's cloud origin, or null when the cache has none for it or cannot be read.
  /// </summary>
  public static CloudOrigin? Origin(string path)
  {
    // When there is no shared cloud cache, there is no origin.
    try { return CloudCache.Shared?.Origins.Origin(path); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
  }

  /// <summary>
  /// The cloud client for a provider's account: signed-in accounts of the providers the index
  /// works through only, and only a client that handles small files.
  /// </summary>
  public static ICloudClient? Client(CloudProvider provider, string accountId)
  {
    // An unknown or signed-out account gives no client.
    if (!Supports(provider) || CloudAccounts.Shared?.Find(provider, accountId) is not { SignedOut: false } a)
      return null;
    var client = CloudFlows.ClientFor(CloudAccounts.Shared!, a);
    return client.SupportsSmallFiles ? client : null;
  }

  /// <summary>The marker for a document's folder, nearest first, or null when none has one.</summary>
  public static async Task<SyncFolders.Found?> FindForDocumentAsync(string path)
  {
    if (Origin(path) is not { } origin || Client(origin.Provider, origin.AccountId) is not { } client)
      return null;
    // Only cloud errors are swallowed; the search cannot be cancelled.
    try { return await FindAsync(client, origin, CancellationToken.None).ConfigureAwait(false); }
    catch (CloudException) { return null; }
  }

  /// <summary>
  /// Writes a folder's marker, then forgets the project folders and caches the new marker.
  /// </summary>
  public static async Task WriteAsync(ICloudClient client, SyncCloudFolder folder, ProjectMarker marker,
    CancellationToken ct)
  {
    // The write comes first, so a failed write leaves the project folders and the cache as they
    // were.
    await client.WriteSmallFileAsync(folder.Folder, ".allelin-project.json", Bytes(marker), "application/json", ct)
      .ConfigureAwait(false);
    SyncFolders.Forget();
    Cache.Put(folder.Key, marker);
  }

  /// <summary>
  /// Removes a folder's marker, then forgets the project folders and caches its absence.
  /// A cloud error propagates, the cache untouched.
  /// </summary>
  public static async Task RemoveAsync(ICloudClient client, SyncCloudFolder folder, CancellationToken ct)
  {
    await client.DeleteSmallFileAsync(folder.Folder, ".allelin-project.json", ct).ConfigureAwait(false);
    SyncFolders.Forget();
    Cache.Put(folder.Key, null);
  }

  /// <summary>
  /// The folder-relative paths of the PDFs below a folder whose names match the given bare
  /// names: a breadth-first walk under the indexed folder, capped in listings and matches.
  /// </summary>
  public static async Task<List<string>> MatchedDrawingsAsync(ICloudClient client, CloudItem folder,
    IEnumerable<string> bareNames, CancellationToken ct)
  {
    // Names are compared in lowercase invariant, and duplicates collapse.
    var bare = new HashSet<string>(bareNames.Select(n => n.ToLowerInvariant()), StringComparer.Ordinal);
    var matched = new List<string>();
    if (bare.Count == 0)
      return matched;
    var pending = new Queue<(CloudItem At, string Prefix)>();
    pending.Enqueue((folder, ""));
    var listed = 0;
    // The caps are checked before each listing: at most 200 listings, failed ones included, and a
    // listing starts only while there are 200 or fewer matches.
    while (pending.Count > 0 && listed < 200 && matched.Count <= 200)
    {
      var (at, prefix) = pending.Dequeue();
      IReadOnlyList<CloudItem> children;
      try { children = await client.ListAsync(at, ct).ConfigureAwait(false); }
      catch (CloudException e) when (e.Kind != CloudErrorKind.Cancelled)
      { listed++; continue; }
      foreach (var item in children)
      {
        // Dot-named files and folders, the marker among them, are never matched or walked.
        if (item.Name.StartsWith('.'))
          continue;
        if (item.IsFolder)
          pending.Enqueue((item, prefix + item.Name + "/"));
        else if (prefix.Length > 0 && !IssuedFolder.IsIssued(at.Name) &&
                 item.IsPdf && bare.Contains(item.Name.ToLowerInvariant()))
          matched.Add((prefix + item.Name).Normalize(NormalizationForm.FormC));
      }
      listed++;
    }
    return matched;
  }
}
