using System.Text.Json;

namespace Allelin;

/// <summary>The page's save messages: "saved" (whether changes are still unsaved, whether the file was
/// compacted, whether anything was written), "protected" (why some changes can't be kept in this PDF) and
/// "autosaveFailed" (why a crash draft wasn't written).</summary>
internal static class SaveMessages
{
    public sealed record SavedMessage(bool Dirty, bool Compacted, bool Written);

    /// <summary><c>{ dirty, compacted, written }</c>; a save wrote its file unless it says <c>written: false</c>.</summary>
    public static SavedMessage Saved(JsonElement m) => new(PageMessage.Bool(m, "dirty"), PageMessage.Bool(m, "compacted"),
        !(m.ValueKind == JsonValueKind.Object && m.TryGetProperty("written", out var w) && w.ValueKind == JsonValueKind.False));

    /// <summary>The page's words for what the document's protection keeps out.</summary>
    public static string Protected(JsonElement m) =>
        PageMessage.Str(m, "message") is { Length: > 0 } message
            ? message
            : "This PDF's security settings don't allow some changes to be saved in it.";

    /// <summary><c>{ status, message }</c> of the draft's write.</summary>
    public static AutosaveFailure AutosaveFailed(JsonElement m) => new(PageMessage.Int(m, "status"), PageMessage.Str(m, "message"));
}
