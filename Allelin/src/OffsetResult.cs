using System.Text.Json;

namespace Allelin;

/// <summary>The page's "offset" message: whether the selection was offset, and if not, why.</summary>
internal sealed record OffsetResult(bool Ok, string Reason)
{
    /// <summary>Reads <c>{ ok, reason }</c>; only a literal true is success.</summary>
    public static OffsetResult Parse(JsonElement m) => new(PageMessage.Bool(m, "ok"), PageMessage.Str(m, "reason"));

    /// <summary>Why it was refused, as a sentence; nothing when it went through.</summary>
    public string RefusedText => Ok
        ? ""
        : Reason.Length == 0
            ? "Select lines or shapes to offset first."
            : $"{char.ToUpperInvariant(Reason[0])}{Reason[1..]}.";
}
