using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace Allelin;

/// <summary>
/// The RFC 3161 receipt: a signed statement of the time a signature existed,
/// and the thing that outlasts the certificate behind it.
///
/// The request is built from the SignerInfo a CMS carries, so the receipt names
/// this signature and nobody else's. A nonce is sent unless the caller gives one.
/// </summary>
internal static class Rfc3161
{
    /// How long the timestamp authority is given.
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// id-aa-signatureTimeStampToken, the unsigned attribute the receipt travels in.
    public const string TokenAttribute = "1.2.840.113549.1.9.16.2.14";

    /// Eight random bytes, the first kept positive and non-zero.
    public static byte[] NewNonce()
    {
        var nonce = RandomNumberGenerator.GetBytes(8);
        // Clearing the top bit keeps the nonce a positive INTEGER, and setting the low bit keeps
        // it from being zero: 0xFF becomes 0x7F, 0x00 becomes 0x01.
        nonce[0] = (byte)((nonce[0] & 0x7F) | 1);
        return nonce;
    }

#if !NETFRAMEWORK // net462's Pkcs has no Rfc3161TimestampRequest: the Windows program asks for no receipt
    /// The request for info's signature.
    public static Rfc3161TimestampRequest Request(SignerInfo info, byte[]? nonce = null) =>
        Rfc3161TimestampRequest.CreateFromSignerInfo(
            info, HashAlgorithmName.SHA256, nonce: nonce ?? NewNonce(), requestSignerCertificates: true);

    /// url's receipt for info's signature, the DER the unsigned attribute carries; null when url
    /// can't be reached, refuses, or answers with something that isn't a receipt. One POST, no
    /// retries: the caller's signature stands without it.
    public static byte[]? Fetch(HttpClient http, string url, SignerInfo info)
    {
        try
        {
            var request = Request(info);
            // Blocks on Post. The ConfigureAwait(false) inside Post keeps its continuations off
            // the caller's context while this waits.
            var body = Post(http, url, request.Encode()).ConfigureAwait(false).GetAwaiter().GetResult();
            if (body is null)
                return null;

            // ProcessResponse checks the nonce and hash against the request. A mismatch throws
            // CryptographicException, which is caught below.
            return request.ProcessResponse(body, out _).AsSignedCms().Encode(); // Matches the request, or throws.
        }
        catch (Exception e) when (e is CryptographicException or HttpRequestException or TaskCanceledException or InvalidOperationException or IOException)
        {
            // Every listed failure means no receipt, and the caller signs without one.
            return null;
        }
    }

    static async Task<byte[]?> Post(HttpClient http, string url, byte[] body)
    {
        // One 15-second limit covers both the POST and reading the body. Running out surfaces as
        // TaskCanceledException.
        using var limit = new CancellationTokenSource(Timeout);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
        using var response = await http.PostAsync(url, content, limit.Token).ConfigureAwait(false);
        // A non-success status yields null rather than an exception, so Fetch returns null.
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(limit.Token).ConfigureAwait(false) : null;
    }
#endif
}
