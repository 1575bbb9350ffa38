using System;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Allelin;

/// Small bodies read into and sent from byte arrays, with errors translated for the cloud
/// clients.
static class CloudSmallFiles
{
    /// The largest small body: 64 KB.
    public const int Limit = 65_536;

    public static CloudException Unsupported() => new(
        CloudErrorKind.Unknown,
        "This service can't keep a sync link in a folder",
        0, 0, null);

    public static async Task<byte[]> BytesAsync(System.Net.Http.HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // With ConfigureAwait(false), the continuation does not resume on the caller's
            // context.
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not CloudException)
        {
            // The filter lets a CloudException pass through without being wrapped again.
            // Everything else, cancellation included, is turned into one by CloudException.From.
            throw CloudException.From(exception);
        }
    }

    /// A small body with its media type set on the content.
    public static System.Net.Http.ByteArrayContent Content(byte[] data, string mediaType) =>
        new(data) { Headers = { ContentType = new MediaTypeHeaderValue(mediaType) } };
}
