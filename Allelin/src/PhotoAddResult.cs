using System.Text.Json;

namespace Allelin;

/// <summary>What photos.add answers: whether the photos were attached, how many, and the page's reason
/// when some or all were not.</summary>
internal sealed record PhotoAddResult(bool Ok, int Count, string Reason)
{
    /// <summary>Reads {ok, added, reason}.</summary>
    public static PhotoAddResult Parse(JsonElement m) =>
        new(PageMessage.Bool(m, "ok"), PageMessage.Int(m, "added"), PageMessage.Str(m, "reason"));
}
