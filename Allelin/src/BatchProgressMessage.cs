using System.Text.Json;

namespace Allelin;

/// <summary>The page's "batchProgress" message while a batch runs over the files of a set: how many files
/// are done out of how many, and the file in hand. A count the message lacks stays null.</summary>
internal sealed record BatchProgressMessage(int? Done, int? Total, string File)
{
    public static BatchProgressMessage Parse(JsonElement m) => new(
        Count(m, "done"), Count(m, "total"), PageMessage.Str(m, "file"));

    private static int? Count(JsonElement m, string name)
        => m.ValueKind == JsonValueKind.Object && m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? Math.Max(0, PageMessage.Int(m, name)) : null;
}
