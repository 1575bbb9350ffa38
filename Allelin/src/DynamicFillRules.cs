/*
 * Keeps the fill-gap setting between 0 and 12 points on a half-point grid, and turns it into
 * slider ticks, toolbar text and a page script call. It also reads the page's Dynamic Fill answer
 * into a result, with a note to show when the answer is a failure. Each public conversion of a gap
 * goes through Clamp first, so an out-of-range or non-finite gap is normalized before it is shown,
 * sent or turned into a tick.
 */
using System.Globalization;
using System.Text.Json;

namespace Allelin;

// What a Dynamic Fill answer means, and the fill-gap setting sent to the page.
internal sealed record DynamicFillResult(bool Ok, string? Id, string Reason);

internal static class DynamicFillRules
{
    public const double MinGap = 0;
    public const double MaxGap = 12;
    public const double DefaultGap = 4;
    public const double Step = 0.5;
    public const int Steps = 24;
    public const string Tip = "Fill gap: door openings narrower than this count as closed";

    /// <summary>
    /// A non-finite gap falls back to 4. Any other gap is clamped, then snapped to the nearest half
    /// point with halves rounded away from zero: 3.3 gives 3.5, 3.25 gives 3.5, 20 gives 12 and -1
    /// gives 0.
    /// </summary>
    public static double Clamp(double gap) =>
        double.IsFinite(gap) ? Math.Round(Math.Min(MaxGap, Math.Max(MinGap, gap)) / Step, MidpointRounding.AwayFromZero) * Step : DefaultGap;

    // Slider positions are integer ticks, not doubles.
    public static int ToStep(double gap) => (int)Math.Round(Clamp(gap) / Step);
    /// <summary>
    /// Ticks run from 0 to 24 (12 / 0.5). FromStep(7) gives 3.5, and a tick past 24 clamps to 12.
    /// </summary>
    public static double FromStep(int step) => Clamp(step * Step);

    /// What the toolbar shows.
    public static string Title(double gap)
    {
        gap = Clamp(gap);
        // A whole gap drops its decimal, so 4 shows as "4 pt" and 2.5 shows as "2.5 pt".
        return (gap == Math.Round(gap) ? ((int)gap).ToString(CultureInfo.InvariantCulture) : gap.ToString("0.0", CultureInfo.InvariantCulture)) + " pt";
    }

    public static string Script(double gap) => "window.allelin.setFillGap(" + Clamp(gap).ToString("0.##", CultureInfo.InvariantCulture) + "); 0";

    /// <summary>
    /// A gap that clamps to the default 4 is not sent, and that includes NaN and infinity.
    /// </summary>
    public static bool NeedsSending(double gap) => Clamp(gap) != DefaultGap;

    /// <summary>
    /// If the answer is not an object, or a property is missing or has the wrong type, that field
    /// becomes false, null or an empty reason. A malformed answer therefore still gives a result.
    /// </summary>
    public static DynamicFillResult Parse(System.Text.Json.JsonElement m) =>
        new(m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True,
            m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty("id", out var id) && id.ValueKind == System.Text.Json.JsonValueKind.String ? id.GetString() : null,
            m.ValueKind == System.Text.Json.JsonValueKind.Object && m.TryGetProperty("reason", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String ? r.GetString() ?? "" : "");

    /// <summary>
    /// A note is shown only for a failed answer whose reason is not blank.
    /// </summary>
    public static string? Note(DynamicFillResult r) => !r.Ok && r.Reason.Trim().Length > 0 ? "Dynamic Fill: " + r.Reason.Trim() : null;

    /// How long the reason stays shown.
    public static readonly TimeSpan NoteTime = TimeSpan.FromSeconds(6);
}
