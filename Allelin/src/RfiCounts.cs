using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// How many RFIs and submittals the current model holds, with the open and overdue counts.
/// </summary>
internal sealed record RfiCounts(int Rfi, int Submittal, int Open, int Overdue)
{
    public static readonly RfiCounts None = new(0, 0, 0, 0);

    public bool Any => Rfi + Submittal > 0;

    /// <summary>
    /// The delivery can arrive either as the object or as a serialised string,
    /// the same both ways.
    /// </summary>
    public static RfiCounts Parse(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.String)
        {
            var text = v.GetString();
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // The parsed root is cloned so it stays valid after the document is disposed
                    // at the end of this block.
                    return Parse(doc.RootElement.Clone());
                }
                catch (JsonException)
                {
                    // A malformed string gives all-zero counts rather than an exception.
                    return None;
                }
            }
        }
        // Null, numbers, arrays and an empty string all come out as all zeros.
        if (v.ValueKind != JsonValueKind.Object) return None;
        // A count that is missing or not a number reads as 0.
        return new RfiCounts(RfiRules.Int(v, "rfi"), RfiRules.Int(v, "submittal"), RfiRules.Int(v, "open"), RfiRules.Int(v, "overdue"));
    }

    /// <summary>
    /// Counted from the markups already at hand, leaving drafts out.
    /// Open and overdue are not counted here, so they stay 0.
    /// </summary>
    public static RfiCounts FromModel(IEnumerable<JsonObject> markups)
    {
        int rfi = 0, submittal = 0;
        foreach (var m in markups)
        {
            var f = RfiFields.From(m["rfi"]);
            // Markups with no RFI fields are skipped, and so are drafts of either kind.
            if (f == null || RfiRules.IsDraft(m)) continue;
            if (f.IsSubmittal) submittal++;
            else rfi++;
        }
        return new RfiCounts(rfi, submittal, 0, 0);
    }

    /// <summary>
    /// The kind an export includes by default: submittals only when there are
    /// submittals and no RFIs, RFIs otherwise.
    /// </summary>
    public string DefaultInclude =>
        Rfi == 0 && Submittal > 0 ? RfiRules.SubmittalKind : RfiRules.RfiKind;
}
