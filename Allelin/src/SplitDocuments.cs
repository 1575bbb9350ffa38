namespace Allelin;

/// <summary>
/// The documents one window's second pane may load over <c>allelin-doc://</c>: a file on disk
/// or bytes held in memory, each under an id of its own. The pane only reads: a write is refused.
/// </summary>
internal sealed class SplitDocuments
{
    private readonly Dictionary<string, (string? Path, byte[]? Pdf)> _docs = new(StringComparer.Ordinal);

    public string RegisterFile(string path) => Add((System.IO.Path.GetFullPath(path), null));

    public string RegisterBytes(byte[] pdf) => Add((null, pdf));

    public bool Owns(string id) => _docs.ContainsKey(id);

    /// <summary>The file, or else the bytes, behind an id; null when it isn't this pane's.</summary>
    public (string? Path, byte[]? Pdf)? Resolve(string id) => _docs.TryGetValue(id, out var d) ? d : null;

    public void Clear() => _docs.Clear();

    /// <summary>The status a request's method gets before any document: 204 for a CORS preflight,
    /// 403 for anything that would write, 200 for a read.</summary>
    public static int StatusFor(string? method) => (method ?? "GET").ToUpperInvariant() switch
    {
        "OPTIONS" => 204,
        "GET" or "HEAD" => 200,
        _ => 403,
    };

    private string Add((string? Path, byte[]? Pdf) doc)
    {
        var id = "split-" + Guid.NewGuid().ToString("N");
        _docs[id] = doc;
        return id;
    }
}
