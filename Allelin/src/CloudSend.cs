using System.Net;

namespace Allelin;

/// <summary>How one request is sent: whether it may be retried after a transient failure, which
/// non-success statuses are answers rather than failures, and how long it may take.</summary>
internal sealed record CloudSend
{
    public bool Retry { get; init; } = true;
    public Func<HttpStatusCode, bool>? Accept { get; init; }
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>A small metadata call.</summary>
    public static CloudSend Default { get; } = new();

    /// <summary>Moving file bytes: given longer.</summary>
    public static CloudSend Transfer { get; } = new() { Timeout = TimeSpan.FromMinutes(10) };
}
