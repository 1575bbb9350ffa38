using System.Text.Json;

namespace Allelin;

/// <summary>A markup's photos as window.allelin.photos.list(id) answers them: each with its index on the
/// markup, its reference, its caption, and whether this copy of the document lacks its bytes.</summary>
internal sealed record PhotoList(IReadOnlyList<PhotoRow> Photos)
{
    public static readonly PhotoList None = new([]);

    /// <summary>Reads [{ index, ref, caption, missing }] or { photos: [...] }; anything else is no photos.</summary>
    public static PhotoList Parse(JsonElement m)
    {
        var list = m.ValueKind == JsonValueKind.Object && m.TryGetProperty("photos", out var p) ? p : m;
        if (list.ValueKind != JsonValueKind.Array) return None;
        var rows = new List<PhotoRow>();
        foreach (var e in list.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var index = e.TryGetProperty("index", out var i) && i.TryGetInt32(out var n) ? n : rows.Count;
            rows.Add(new PhotoRow(index, PageMessage.Str(e, "ref"), PageMessage.Str(e, "caption"), PageMessage.Bool(e, "missing")));
        }
        return new PhotoList(rows);
    }
}
