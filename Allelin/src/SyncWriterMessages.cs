using System.Text.Json;

namespace Allelin;

/// <summary>The fields of the page's writer messages (syncWriter, syncWritten, syncSaved, syncIssue,
/// syncFileRebased); a missing or mistyped field reads as absent.</summary>
internal static class SyncWriterMessages
{
    /// <summary>A trimmed, non-empty string field, else null.</summary>
    public static string? Name(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
        && v.GetString()!.Trim() is { Length: > 0 } s ? s : null;

    static bool Flag(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    static int Count(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var v) && v.TryGetInt32(out var n) && n > 0 ? n : 0;

    /// <summary>syncWritten: who saved the file (their label) and whether that was this user.</summary>
    public static (string? Label, bool You) Written(JsonElement m) => (Name(m, "label") ?? Name(m, "name"), Flag(m, "you"));

    /// <summary>syncSaved: whose save the document now holds.</summary>
    public static string? SavedWriter(JsonElement m) => Name(m, "writer") ?? Name(m, "name");

    public static SyncIssue Issue(JsonElement m) => new(Name(m, "label"), Count(m, "sheets"), Flag(m, "undo"));

    /// <summary>syncFileRebased: the markups taken over from the file's other writers, and whether
    /// this computer's own save went missing in the rebase.</summary>
    public static (int Imported, bool SaveMissing) Rebased(JsonElement m) => (Count(m, "imported"), Flag(m, "saveMissing"));
}
