using System;
using System.Text.Json;

namespace Allelin;

/// The answer when the selected markup has been reshaped by the page's entry point,
/// `reshapeMarkups`: whether it went through, and if not, why.

internal sealed record WarpResult(bool Ok, string Reason) {
    /// A dialog/toast title kept beside the rule that produces it.
    public const string RefusedTitle = "Couldn't reshape the selection";

    /// Reads the page's reply: `{ok, reason}`.
    public static WarpResult Parse(JsonElement m) {
        // Only a literal JSON true counts as success; a missing flag, a string "true" or a 1 all
        // read as refused.
        bool ok = m.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
        // A missing or non-string reason becomes empty, which makes RefusedText fall back to its
        // generic line.
        string reason = m.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
        return new WarpResult(ok, reason);
    }

    /// Why it was refused, phrased to stand on its own with a full stop. The page's
    /// reasons come lower-case; this restores the capital and the full stop, and falls
    /// back to a generic line when there is none.
    public string RefusedText => Ok
        ? ""
        : Reason.Length == 0
            ? "Select pen strokes or lines first."
            : $"{char.ToUpperInvariant(Reason[0])}{Reason[1..]}.";
}
