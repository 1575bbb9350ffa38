using System.Text.Json;

namespace Allelin;

/// <summary>The status-bar hint offered once a session when a sheet is slow to draw.</summary>
internal static class RasterizeHint
{
    public static bool ShownThisSession { get; set; }

    public static bool ShouldShow(bool turnedOff, bool shownThisSession, bool pro, bool busy) =>
        pro && !turnedOff && !shownThisSession && !busy;

    /// <summary>The slow sheet from the page's message, or -1.</summary>
    public static int Page(JsonElement m) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty("page", out var p) && p.TryGetInt32(out var page) ? page : -1;
}
