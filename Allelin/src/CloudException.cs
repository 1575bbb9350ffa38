using System.Net.Http;

using System.Net.Sockets;
using System.Text.Json;

namespace Allelin;

// Every cloud failure, whatever the service said to cause it. Its message is the
// user-facing sentence for its kind; the plain parts stay for callers that branch on them.
internal sealed class CloudException(
    CloudErrorKind kind, string detail = "", int status = 0, long limit = 0, Exception inner = null)
    : Exception(CloudWords.Error(kind, detail, status, limit), inner) {
  public CloudErrorKind Kind { get; } = kind;
  public int Status { get; } = status;
  public long Limit { get; } = limit;
  // The service's own detail, when it gave one, for the error line under the sentence.
  public string Detail { get; } = detail;

  public static CloudException From(Exception e) {
    // An existing CloudException passes through unchanged. OperationCanceledException also covers
    // TaskCanceledException, so HttpClient timeouts become Cancelled. Parse failures get a fixed
    // sentence instead of the parser's message.
    return e switch {
      CloudException c => c,
      OperationCanceledException => new CloudException(CloudErrorKind.Cancelled, inner: e),
      HttpRequestException or SocketException => new CloudException(
          CloudErrorKind.Network, e.Message, inner: e),
      JsonException => new CloudException(CloudErrorKind.Http,
          "The service's answer couldn't be read", inner: e),
      _ => new CloudException(CloudErrorKind.Unknown, e.Message, inner: e)
    };
  }
}
