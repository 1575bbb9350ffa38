namespace Allelin;

/// <summary>What a report says about this build and the system it runs on.</summary>
internal sealed record BugAppFacts(string AppName, string Version, string Build, bool Pro, string Platform, string Os);
