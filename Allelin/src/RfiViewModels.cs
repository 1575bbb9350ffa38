using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

// Read-only projections of the RFI/Submittal log — what the agent sees on a
// drawing, and what the RFIs & Submittals panel lists. The log is the
// source of truth; these are views of it.
//
// Kept as plain records with a static From/Parse, reading the same
// JsonElement shapes the sheet summaries and tool output carry.

/// <summary>One RFI/submittal's head — the list row / sheet chip shape.</summary>
internal sealed record RfiSummary(
    string Kind, string Number, string AssignedTo, string Due,
    string Location, string Status, bool Overdue)
{
    /// <summary>
    /// Reads the <c>rfi</c> field of one sheet summary; null for a sheet with
    /// no markup.
    /// </summary>
    public static RfiSummary? From(JsonElement s)
    {
        // A non-object summary, or an rfi field that is missing or not an object, means no markup.
        if (s.ValueKind != JsonValueKind.Object
            || !s.TryGetProperty("rfi", out var r)
            || r.ValueKind != JsonValueKind.Object)
            return null;
        return new RfiSummary(
            Kind: RfiRules.Str(r, "kind") == "submittal" ? "submittal" : "rfi",
            Number: RfiRules.Str(r, "number"),
            AssignedTo: RfiRules.Str(r, "assignedTo"),
            Due: RfiRules.Str(r, "due"),
            Location: RfiRules.Str(r, "location"),
            Status: RfiRules.Str(r, "status"),
            Overdue: RfiRules.Bool(r, "overdue"));
    }

    /// <summary>
    /// Whether this sheet can be marked up, as the summary's
    /// <c>rfiMakeable</c> flag says.
    /// </summary>
    public static bool Makeable(JsonElement s) => RfiRules.Bool(s, "rfiMakeable");
}

/// <summary>One RFI/submittal for the log panel — head fields plus thread length.</summary>
internal sealed record RfiLogRow(
    string Id, string Kind, string Number, string Question, string AssignedTo,
    string Due, string Location, string Status, bool Overdue, int Page,
    string Sheet, bool Locked, int Replies)
{
    /// <summary>
    /// Reads one record off the log. Accepts the element the tool output
    /// actually carries (a JSON *string*) as well as a decoded object.
    /// Null when it has no id.
    /// </summary>
    public static RfiLogRow? Parse(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.String)
        {
            var text = v.GetString();
            // A null or empty string skips parsing and falls through to the object check, which
            // returns null.
            if (text is { Length: > 0 })
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    // The clone stays valid after the document is disposed at the end of the
                    // block. If the decoded root is itself a string, it is unwrapped again by the
                    // recursive call.
                    return Parse(doc.RootElement.Clone());
                }
                catch (JsonException) { return null; }
        }
        if (v.ValueKind != JsonValueKind.Object) return null;
        var id = RfiRules.Str(v, "id");
        if (id.Length == 0) return null;
        // A missing or non-array replies field counts as zero.
        var repliesCount = v.TryGetProperty("replies", out var rp) && rp.ValueKind == JsonValueKind.Array
            ? rp.GetArrayLength() : 0;
        // Any kind other than "submittal" becomes "rfi". A missing or empty status reads as
        // "Open".
        return new RfiLogRow(
            Id: id,
            Kind: RfiRules.Str(v, "kind") == "submittal" ? "submittal" : "rfi",
            Number: RfiRules.Str(v, "number"),
            Question: RfiRules.Str(v, "question"),
            AssignedTo: RfiRules.Str(v, "assignedTo"),
            Due: RfiRules.Str(v, "due"),
            Location: RfiRules.Str(v, "location"),
            Status: RfiRules.Str(v, "status").Length is > 0 ? RfiRules.Str(v, "status") : "Open",
            Overdue: RfiRules.Bool(v, "overdue"),
            Page: RfiRules.Int(v, "page"),
            Sheet: RfiRules.Str(v, "sheet"),
            Locked: RfiRules.Bool(v, "locked"),
            Replies: repliesCount);
    }

    /// <summary>
    /// Distinct assignee names across the whole log, name-sorted.
    /// Accepts the same forms <see cref="Parse"/> does: the JSON array itself
    /// as a string, or a decoded array; anything else yields an empty list.
    /// Duplicates fold case-insensitively, keeping the first-seen spelling.
    /// </summary>
    public static List<string> AssignedNames(JsonElement log)
    {
        var names = new List<string>();
        if (log.ValueKind == JsonValueKind.String)
        {
            var text = log.GetString();
            if (text is { Length: > 0 })
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    return AssignedNames(doc.RootElement.Clone());
                }
                catch (JsonException) { return names; }
        }
        if (log.ValueKind != JsonValueKind.Array) return names;
        foreach (var v in log.EnumerateArray())
        {
            var who = RfiRules.Str(v, "assignedTo").Trim();
            // The comparison ignores case, so the first-seen spelling wins: "Ana" then "ANA" keeps
            // "Ana". Each check scans the list, so the cost grows with the square of the distinct
            // names.
            if (who.Length > 0
                && !names.Contains(who, StringComparer.CurrentCultureIgnoreCase))
                names.Add(who);
        }
        // The sort order depends on the current culture.
        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return names;
    }
}

/// <summary>
/// One record's editable head as a pending edit: form values in, a JSON
/// body out. Pure record-in → JSON-out, tested without GTK.
/// </summary>
internal sealed record RfiEdit(
    string Kind, string Number, string Question, string AssignedTo,
    string Due, string Status, string Location)
{
    /// <summary>
    /// The signing body. <c>kind</c>, <c>question</c>, <c>assignedTo</c>,
    /// <c>due</c>, <c>status</c> and <c>location</c> always ride along;
    /// <c>number</c> is sent when the kind is unchanged or the number changed.
    /// </summary>
    public JsonObject ToJson(RfiLogRow original)
    {
        var body = new JsonObject
        {
            ["kind"] = Kind,
            ["question"] = Question.Replace("\r\n", "\n").Trim(),
            ["assignedTo"] = AssignedTo.Trim(),
            ["due"] = Due.Trim(),
            ["status"] = Status,
            ["location"] = Location.Trim(),
        };
        // When the kind switches and the number is left as it was, the number is omitted. For
        // example, original rfi "R-3" edited to submittal "R-3" sends no number, while rfi "R-3"
        // kept as rfi "R-3" does send it. The comparison uses the trimmed number.
        if (Kind == original.Kind || Number.Trim() != original.Number)
            body["number"] = Number.Trim();
        return body;
    }
}
