namespace Allelin;

// One entry in a cloud folder. Ids are opaque to everything but the client that minted
// them, so nothing above this layer may build or parse one. The path rides along for
// every provider: navigation and breadcrumbs work from it without a lookup.
internal sealed record CloudItem {
  /// <summary>
  /// Id and Name default to empty, never null, so callers read Length without a check.
  /// </summary>
  public string Id { get; init; } = "";
  public string Name { get; init; } = "";
  public bool IsFolder { get; init; }
  public long? Size { get; init; }
  public DateTimeOffset? Modified { get; init; }
  // The provider's content version; it is only ever compared for equality.
  public string VersionId { get; init; }
  // The provider's MIME type when it reports one; PDF detection also checks the name.
  public string Mime { get; init; }
  // Folders above this one, outermost first, with their ids.
  public IReadOnlyList<CloudItem> Path { get; init; } = [];
  // The kind of root this item is, where it is one.
  public CloudRootKind Kind { get; init; }
  // Whether the folder accepts an upload as the signed-in person. True unless the
  // provider says otherwise.
  public bool CanUpload { get; init; } = true;
  // A URL the document is fetched from, where the provider reports one.
  public string DownloadUrl { get; init; }
  // The provider's own lower-cased path for this item, where it reports one.
  public string PathLower { get; init; }

  /// <summary>
  /// A folder is never a PDF, even one whose name ends in .pdf.
  /// </summary>
  public bool IsPdf => !IsFolder && CloudSort.IsPdf(Name, Mime);

  /// <summary>
  /// Outermost first, like Path; a new list is built on each read.
  /// </summary>
  public IReadOnlyList<string> PathNames => [.. Path.Select(p => p.Name)];
}
