namespace Allelin;

/// <summary>How a file goes up: in one request while it is small, else in chunks of the size the
/// service takes (Google wants multiples of 256 KiB; Dropbox allows up to 150 MB a request).</summary>
internal static class CloudUploadRules
{
    public const long SimpleLimit = 8L * 1024 * 1024;
    public const long ChunkSize = 8L * 1024 * 1024;

    public static (CloudUploadMode Mode, long ChunkSize) Plan(CloudProvider provider, long size) =>
        size <= SimpleLimit ? (CloudUploadMode.Simple, ChunkSize) : (CloudUploadMode.Chunked, ChunkSize);

    /// <summary>The (offset, length) slices that cover size bytes; a zero-byte file is one empty slice.</summary>
    public static IReadOnlyList<(long Offset, long Length)> Chunks(long size, long chunk)
    {
        var parts = new List<(long, long)>();
        for (long at = 0; at < size; at += chunk) parts.Add((at, Math.Min(chunk, size - at)));
        if (parts.Count == 0) parts.Add((0, 0));
        return parts;
    }
}
