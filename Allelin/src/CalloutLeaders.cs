using System.Text.Json;

namespace Allelin;

// The callout the leader buttons act on: Leader is -1 when no leader was named.
internal sealed record CalloutContext(string Id, int Leader, int Leaders, bool Locked)
{
    /// <summary>
    /// Adding depends only on the lock, never on the leader count or on a named leader.
    /// </summary>
    public bool CanAdd => !Locked;

    // A callout keeps at least one leader.
    public bool CanDelete => !Locked && Leaders > 1 && Leader >= 0 && Leader < Leaders;
}

// The callout leader buttons' state and commands, shared by the editing bar (MainWindow) and its
// tests. The page message is untrusted, so no casts on it and no exceptions.
internal static class CalloutLeaders
{
    public const string AddTitle = "Add Leader";
    public const string DeleteTitle = "Delete Leader";
    public const string AddTip =
        "Add another leader to the selected callout: its tip follows the pointer, click what it points at (Esc cancels)";
    public const string DeleteTip =
        "Remove the leader under the pointer (a callout keeps at least one)";

    // The page's callout context message, null when there is no callout or it has no id (both
    // buttons hidden). Leader -1 when the message names no leader.
    public static CalloutContext? Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object ||
            !m.TryGetProperty("callout", out var callout) || callout.ValueKind != JsonValueKind.Object)
            return null;
        var id = PageMessage.Str(callout, "id");
        // An empty id counts as no id, so both buttons hide.
        if (id.Length == 0) return null;
        // Leader is read only when the message holds a number there, so a missing leader becomes
        // -1 rather than 0 and CanDelete stays false.
        var hasLeader = callout.TryGetProperty("leader", out var leader) && leader.ValueKind == JsonValueKind.Number;
        return new(id, hasLeader ? PageMessage.Int(callout, "leader") : -1,
            PageMessage.Int(callout, "leaders"), PageMessage.Bool(callout, "locked"));
    }

    // The page calls, with the id written as a JSON string.
    public static string AddCall(string id) => "placeLeader(" + (id == null ? "null" : JsonSerializer.Serialize(id)) + ")";
    /// <summary>
    /// Serialize writes the id as a quoted, escaped JSON string, so quotes in it cannot end the
    /// literal: ("c1", 2) gives deleteLeader("c1", 2).
    /// </summary>
    public static string DeleteCall(string id, int index) => $"deleteLeader({JsonSerializer.Serialize(id)}, {index})";
}

// The cloud callout tool: its labels, the intensity options, and the check whether a markup is a
// cloud callout.
internal static class CloudCallouts
{
    public const string Tool = "cloudCallout";
    public const string Title = "Cloud Callout";
    public const string IntensityTitle = "Cloud intensity";
    public const string IntensityTip =
        "How big the cloud's scallops are (the PDF's cloud intensity; other PDF markup apps' cloud callouts use 2)";

    // The intensity options.
    public static readonly IReadOnlyList<(string Label, double Value)> Intensities =
        [("0.5", 0.5), ("1", 1), ("1.5", 1.5), ("2", 2)];

    // The option nearest a value; without a value, the option for 1.
    public static int IntensityIndex(double? v)
    {
        var value = v ?? 1;
        // Starting at index 1 makes a missing value pick "1", and so does NaN, since every
        // comparison with it is false.
        var best = 1;
        // Strict less-than keeps the earlier winner on ties, so 0.75 stays at "1" and 1.75 picks
        // "1.5". Values outside the range go to the end options, so 5 gives "2".
        for (var i = 0; i < Intensities.Count; i++)
            if (Math.Abs(Intensities[i].Value - value) < Math.Abs(Intensities[best].Value - value)) best = i;
        return best;
    }

    // A callout markup whose geometry has a cloud of at least three points.
    public static bool Has(System.Text.Json.Nodes.JsonObject? markup)
        => markup?["type"] is System.Text.Json.Nodes.JsonValue v &&
           v.TryGetValue<string>(out var type) && type == "callout" &&
           markup["geometry"] is System.Text.Json.Nodes.JsonObject geometry &&
           geometry["cloud"] is System.Text.Json.Nodes.JsonArray cloud &&
           cloud.Count >= 3;

    // The same, for the page's JSON message element (untrusted input: no casts)
    public static bool Has(JsonElement markup)
        => markup.ValueKind == JsonValueKind.Object &&
           PageMessage.Str(markup, "type") == "callout" &&
           markup.TryGetProperty("geometry", out var geometry) && geometry.ValueKind == JsonValueKind.Object &&
           geometry.TryGetProperty("cloud", out var cloud) && cloud.ValueKind == JsonValueKind.Array &&
           cloud.GetArrayLength() >= 3;
}
