using System.IO;

namespace Allelin;

/// <summary>
/// Launch-time profile work: the firm profile check, then the standards start-up.
/// </summary>
static class ProfileLaunch
{
    /// <summary>Checks the firm profile, logs the outcome, and launches the standards.</summary>
    public static void Run()
    {
        try
        {
            var result = ProfileService.Default.LaunchCheck("auto");
            // Outcomes other than Unreadable and Applied log nothing.
            if (result.Outcome == FirmOutcome.Unreadable)
            {
                System.Console.Error.WriteLine("[profile] Couldn't read the firm profile: " + result.Text);
            }
            else if (result.Outcome == FirmOutcome.Applied)
            {
                System.Console.Error.WriteLine("[profile] firm profile applied: " + result.Text);
            }
        }
        catch (System.Exception e) when (e is IOException or System.UnauthorizedAccessException
                                              or System.Text.Json.JsonException)
        {
            // Launch proceeds regardless; the failure is only logged.
            System.Console.Error.WriteLine($"[profile] {e.Message}");
        }
        // A delegate, so the edition is read each time it is asked for rather than fixed at
        // launch. It is set before Launch so Launch already sees it.
        Standards.IsPro = () => Edition.IsPro;
        Standards.Launch();
    }
}
