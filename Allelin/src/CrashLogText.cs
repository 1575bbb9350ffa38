using System.Globalization;

namespace Allelin;

/// <summary>The words and the rule for a drawing view that stops.</summary>
internal static class CrashLogText
{
    /// <summary>Restarts within this long count together.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(2);
    /// <summary>More restarts than this within the window is too many.</summary>
    public const int Restarts = 3;

    /// <summary>Notes a restart now; true when there have been too many lately (the caller gives up).</summary>
    public static bool TooMany(List<DateTime> restarts, DateTime now)
    {
        restarts.RemoveAll(t => now - t > Window || t > now);
        restarts.Add(now);
        return restarts.Count > Restarts;
    }

    /// <summary>The sentence after "restarted" when an autosave holds the changes.</summary>
    public static string ChangesRecoverable(DateTime saved) =>
        string.Create(CultureInfo.CurrentCulture, $" Markup changes up to {saved.ToLocalTime():t} can be recovered when you open the document again.");

    public static string ViewGaveUp(string name) =>
        $"The drawing view stopped several times while showing “{name}”, so the window will close. Reopen the document to try again.";
}
