using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Replies under a markup (markup.replies: <c>[{ author, created, contents }]</c>): a new one, and the inspector's line about them.</summary>
internal static class Replies
{
    public static JsonObject New(string author, DateTimeOffset at, string text) => new()
    {
        ["author"] = author,
        ["created"] = Markup.Iso(at),
        ["contents"] = text.Trim(),
    };

    /// <summary>Adds a reply (<see cref="New"/>) under the markup, after any it has.</summary>
    public static void Append(JsonObject markup, JsonObject reply)
    {
        if (markup["replies"] is not JsonArray replies) markup["replies"] = replies = new JsonArray();
        replies.Add(reply.DeepClone());
    }

    /// <summary>"None", or how many there are and who wrote the last one when.</summary>
    public static string Text(JsonObject markup, CultureInfo culture)
    {
        if (markup["replies"] is not JsonArray { Count: > 0 } replies) return "None";
        var last = replies.OfType<JsonObject>().LastOrDefault();
        string count = replies.Count == 1 ? "1 reply" : $"{replies.Count.ToString(culture)} replies";
        if (last is null) return count;
        string who = Markup.Text(last, "author");
        string when = MarkupTable.FormatDate(Markup.Text(last, "created"), culture);
        return count + " · last" + (who.Length > 0 ? " by " + who : "") + (when.Length > 0 ? ", " + when : "");
    }
}
