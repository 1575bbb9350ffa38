using System.Net.Http;

namespace Allelin;

/// <summary>The one HTTP client the cloud services share, so sockets are reused.</summary>
internal static class CloudHttp
{
    public static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(100) };
}
