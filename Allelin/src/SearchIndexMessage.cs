using System.Text.Json;

namespace Allelin;

/// <summary>The page's "searchIndex" message: the text index it built for one file, to be kept in the
/// cache under the file's key and stamp.</summary>
internal sealed record SearchIndexMessage(string Key, string Stamp, string Index)
{
    public bool Valid => Key.Length > 0 && Stamp.Length > 0 && Index.Length > 0;

    public static SearchIndexMessage Parse(JsonElement m)
    {
        var index = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("index", out var i)
            ? (i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : i.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? i.GetRawText() : "")
            : "";
        return new(PageMessage.Str(m, "key"), PageMessage.Str(m, "stamp"), index);
    }
}
