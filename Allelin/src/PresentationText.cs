using System.Text.Json;

namespace Allelin;

/// <summary>
/// The markup menu's presentation entry, and the page's activity report
/// (<c>docs/markups/presentation.md</c>).
/// </summary>
/// <remarks>
/// Pure for the same reason as <see cref="ShareLinkWords"/>: what the row
/// reads, the call, and the acknowledgement are verified in the terminal
/// rather than only by eye.
/// </remarks>
internal static class PresentationText
{
    /// <summary>The row. It becomes its negative while a show is running.</summary>
    public const string MenuItem = "Presentation";

    /// <summary>The row while a show is running — ending it.</summary>
    public const string EndMenuItem = "End Presentation";

    /// <summary>
    /// Starts the show. The guard is the same review's rule for every other
    /// page call: a page without the exporter fails in one catchable line, not
    /// a ReferenceError past it.
    /// </summary>
    public const string Start = "window.allelin.presentation && window.allelin.presentation.start(); 0";

    /// <summary>
    /// Same guard as Start: with no presentation namespace, the &amp;&amp; stops before stop() is
    /// reached. The trailing 0 makes the script's value a plain number, whatever stop() returns.
    /// </summary>
    public const string Stop = "window.allelin.presentation && window.allelin.presentation.stop(); 0";

    /// <summary>The presenter page function, for the failure line.</summary>
    public const string Function = "presentation.start";

    /// <summary>The row's title.</summary>
    public static string Title(bool presenting) =>
        presenting ? EndMenuItem : MenuItem;

    /// <summary>
    /// Whether a message is the page reporting its show; anything else is a
    /// malformed reply, read as not presenting.
    /// </summary>
    public static bool Active(JsonElement m) => PageMessage.Bool(m, "active");
}
