using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Allelin;

/// <summary>A slice of a file as a request body, read from disk as it is sent and reported to
/// <c>sent</c> as it goes, so an upload never holds the file in memory.</summary>
internal sealed class FileSliceContent : HttpContent
{
    readonly string _file;
    readonly long _offset, _length;
    readonly Action<long>? _sent;

    public FileSliceContent(string file, long offset, long length, Action<long>? sent, string mediaType)
    {
        _file = file;
        _offset = offset;
        _length = length;
        _sent = sent;
        Headers.ContentType = new MediaTypeHeaderValue(mediaType);
    }

    /// <summary>The whole file.</summary>
    public static FileSliceContent Whole(string file, Action<long>? sent, string mediaType) =>
        new(file, 0, new FileInfo(file).Length, sent, mediaType);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
    {
        using var source = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        source.Position = _offset;
        var buffer = new byte[81920];
        long done = 0;
        while (done < _length)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, _length - done))).ConfigureAwait(false);
            if (read == 0) throw new IOException("The file got shorter while it was being sent.");
            await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
            done += read;
            _sent?.Invoke(done);
        }
    }

    protected override bool TryComputeLength(out long length)
    {
        length = _length;
        return true;
    }
}
