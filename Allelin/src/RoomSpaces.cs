using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Allelin;

/// <summary>
/// Create Spaces from Rooms: asks the drawing view for the rooms of a sheet (or of every sheet,
/// one at a time so the search can stop between sheets), proposes a space for each, and words
/// the dialog's summary, notes and Create button.
/// </summary>
internal static class RoomSpaces
{
    /// <summary>What a search found; Stopped when it ended early, Error when the drawing view failed.</summary>
    public sealed record Search(IReadOnlyList<RoomProposal> Rows, bool Stopped, string? Error);

    /// <summary>A room that an existing space covers by more than this share is proposed switched off.</summary>
    const double CoveredShare = 0.5;

    public static async Task<Search> FindAsync(bool all, int page, int pageCount, int existing,
        Func<JsonObject, Task<PageCallResult>> call, Action<string> progress, Func<bool> stopped)
    {
        var pages = all ? Enumerable.Range(0, Math.Max(pageCount, 1)).ToList() : new List<int> { page };
        var rows = new List<RoomProposal>();
        for (int i = 0; i < pages.Count; i++)
        {
            if (i > 0 && stopped()) return new Search(rows, true, null);
            if (all) progress($"Looking for rooms on sheet {i + 1} of {pages.Count}…");
            var result = await call(new JsonObject { ["pages"] = new JsonArray(pages[i]) });
            if (!result.Ok) return new Search(rows, false, result.Error);
            rows.AddRange(Parse(result.Value));
        }
        return new Search(rows, false, null);
    }

    /// <summary>
    /// The rooms of the page's answer: an array of { name, colour, area, label, covered } objects,
    /// covered being the share of the room that spaces already cover.
    /// </summary>
    internal static List<RoomProposal> Parse(JsonElement value)
    {
        var rows = new List<RoomProposal>();
        if (value.ValueKind != JsonValueKind.Array) return rows;
        foreach (var item in value.EnumerateArray())
        {
            if (JsonNode.Parse(item.GetRawText()) is not JsonObject room) continue;
            string Text(string key) => room[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
            double covered = room["covered"] is JsonValue c && c.TryGetValue(out double d) ? d : 0;
            string? skip = covered > CoveredShare ? "Already a space" : null;
            rows.Add(new RoomProposal(Text("name").Trim(), Text("colour") is { Length: > 0 } colour ? colour : "#888888",
                Text("area"), Text("label"), skip, skip == null, room));
        }
        return rows;
    }

    public static string Looking(bool all) => all ? "Looking for rooms on every sheet…" : "Looking for rooms on this sheet…";

    public static int UseCount(IReadOnlyList<RoomProposal> rows) => rows.Count(r => r.Use);

    /// <summary>Something is ticked and every ticked row has a name.</summary>
    public static bool CanCreate(IReadOnlyList<RoomProposal> rows) =>
        rows.Any(r => r.Use) && rows.Where(r => r.Use).All(r => r.Name.Trim().Length > 0);

    public static string CreateButton(int count) => count switch
    {
        0 => "Create Spaces",
        1 => "Create 1 Space",
        _ => $"Create {count} Spaces",
    };

    public static string UseLabel(string name) => $"Use {(name.Length > 0 ? name : "this room")}";

    /// <summary>The row's note: why it is off by default, or that it has no name yet.</summary>
    public static string Note(RoomProposal row) =>
        row.Skip ?? (row.Name.Trim().Length == 0 ? "Needs a name" : "");

    public static RoomProposal Renamed(RoomProposal row, string name) => row with { Name = name };

    public static string Summary(IReadOnlyList<RoomProposal> rows)
    {
        if (rows.Count == 0) return "No rooms were found.";
        string found = rows.Count == 1 ? "1 room found" : $"{rows.Count} rooms found";
        int skipped = rows.Count(r => r.Skip != null);
        string covered = skipped == 0 ? "" : skipped == 1 ? "; 1 is already covered by a space" : $"; {skipped} are already covered by spaces";
        return $"{found}{covered}. Ticked rooms become spaces under the name shown.";
    }

    public static string StoppedSummary(IReadOnlyList<RoomProposal> rows) =>
        $"Stopped: {(rows.Count == 1 ? "1 room" : rows.Count.ToString(CultureInfo.CurrentCulture) + " rooms")} found before the search ended.";

    public static string Failed(string error) => "Rooms couldn't be read: " + error;

    /// <summary>The ticked rooms for spaces.addMany(list), each under the name it was given.</summary>
    public static JsonObject CreateArgs(IReadOnlyList<RoomProposal> picked)
    {
        var list = new JsonArray();
        foreach (var row in picked.Where(r => r.Use))
        {
            var room = (JsonObject)row.Room.DeepClone();
            room["name"] = row.Name.Trim();
            list.Add(room);
        }
        return new JsonObject { ["list"] = list };
    }
}
