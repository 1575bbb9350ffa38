using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Changes Since: shading on the pages the markups made or changed since a time (the page's
/// history.showChanges), that time as asked for, and the last revision's time it can start from.
/// </summary>
internal static class ChangesSince
{
    public static bool ShowEnabled(bool pro, bool open) => pro && open;

    public static bool ClearEnabled(bool pro, bool open, bool shown) => open && shown;

    /// <summary>A time the page answers, as ISO text or milliseconds since 1970; null when none.</summary>
    public static DateTimeOffset? ParseTime(PageCallResult answer)
    {
        if (!answer.Ok) return null;
        var v = answer.Value;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long ms)) return DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return v.ValueKind == JsonValueKind.String
               && DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at : null;
    }

    public static string Iso(DateTimeOffset at) => Markup.Iso(at);

    /// <summary>The arguments of showChanges(since); a null time clears the shading.</summary>
    public static JsonObject ShowArgs(DateTimeOffset? since) => new() { ["since"] = since is { } at ? Iso(at) : null };

    /// <summary>How many changes the page shaded.</summary>
    public static int Count(PageCallResult shown) =>
        !shown.Ok ? 0 : shown.Value.ValueKind == JsonValueKind.Number && shown.Value.TryGetInt32(out int n) ? n : RfiRules.Int(shown.Value, "count");

    /// <summary>Where the dialog starts: the time asked last, else the last revision, else the start of today.</summary>
    public static DateTime Start(DateTimeOffset? previous, DateTimeOffset? lastRevision, DateTime now) =>
        previous?.LocalDateTime ?? lastRevision?.LocalDateTime ?? now.Date;

    public static string RevisionChoice(DateTimeOffset? lastRevision, CultureInfo culture) =>
        lastRevision is { } at ? $"Since the last revision ({at.LocalDateTime.ToString("g", culture)})" : "Since the last revision (none yet)";
}
