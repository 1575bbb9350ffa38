using System.Text.Json;

namespace Allelin;

/// <summary>The page's "sequenceGap" message: a numbered box was deleted and left a gap in its sequence;
/// <see cref="Offer"/> says whether renumbering is worth offering.</summary>
internal sealed record SequenceGap(string Sequence, string Value, int After, bool Offer)
{
    public static SequenceGap Parse(JsonElement m) => new(
        PageMessage.Str(m, "sequence"), PageMessage.Str(m, "value"), PageMessage.Int(m, "after"), PageMessage.Bool(m, "offer"));
}
