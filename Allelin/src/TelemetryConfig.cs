/*
 * Constants the telemetry code reads: where events go, how often queued events flush and summaries
 * are queued, and how long a flush may wait.
 */
using System;

namespace Allelin;

internal static class TelemetryConfig {
    public const string ProjectKey = "YOUR_POSTHOG_PROJECT_KEY";
    public const string Host = "https://eu.i.posthog.com";
    public const int QueueLimit = 500;
    public const int NameLimit = 60;
    public static readonly TimeSpan SendEvery = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan SummaryEvery = TimeSpan.FromHours(4);
    /// <summary>
    /// Both the quit flush and a fatal exception's flush wait at most this long.
    /// </summary>
    public static readonly TimeSpan QuitLimit = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan SessionLongest = TimeSpan.FromHours(24);
}
