namespace Allelin
{
    /// The settings line and the one line it shows when policy has the decision.
    internal static class TelemetryText
    {
        internal const string Setting = "Share usage statistics";
        /// <summary>
        /// Whatever telemetry sends must keep the promise made here: no drawings, markups or file
        /// names.
        /// </summary>
        internal const string Explanation =
            "Sends Brightline Software which tools and commands you use, with the app version and " +
            "your license's email, so we can see what to improve. Never your drawings, markups or file names.";
        internal const string SetByPolicy = "Turned off by your organization.";
    }
}
