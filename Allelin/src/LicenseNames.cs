namespace Allelin;

/// <summary>How this computer is named to the licence server, so the buyer can tell seats apart.</summary>
internal static class LicenseNames
{
    public static string Instance(string machine, string user, string platform) =>
        $"{(machine.Trim() is { Length: > 0 } m ? m : "Computer")} ({user.Trim()}, {platform})";
}
