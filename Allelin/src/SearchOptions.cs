using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed record SearchOptions(
    bool MatchCase = false,
    bool WholeWord = false,
    bool Regex = false,
    bool Markups = true)
{
    /// The object the shell sends with every search. The bar's mode rides
    /// along: Search Markups ignores any stored Text flag.
    public JsonObject ToJson()
        => new()
        {
            ["matchCase"] = MatchCase,
            ["wholeWord"] = WholeWord,
            ["regex"] = Regex,
            ["markups"] = Markups,
            ["text"] = true,
        };

    /// <summary>
    /// In Markups mode the text flag is switched off and markups is forced on, so a stored Markups
    /// of false can never leave both flags off.
    /// </summary>
    public JsonObject ToJson(SearchMode mode)
    {
        var o = ToJson();
        if (mode == SearchMode.Markups)
        {
            o["text"] = false;
            o["markups"] = true;
        }
        return o;
    }

    /// The same options plus the toggle for a replace-all pass: true only
    /// counted.
    public JsonObject ToReplaceJson(bool dryRun)
    {
        var o = ToJson();
        // A real pass sends no dryRun key at all, not a false one.
        if (dryRun) o["dryRun"] = true;
        return o;
    }

    /// <summary>
    /// The stored setting always carries "text": true, which FromJson does not read back.
    /// </summary>
    public string ToSetting() => ToJson().ToJsonString();

    public static SearchOptions FromJson(JsonNode? node)
    {
        // Anything but a JSON object yields the defaults. Per key, a missing or non-boolean value
        // falls back to that key's default, so "matchCase": "yes" reads as false.
        if (node is not JsonObject o) return new SearchOptions();
        bool Flag(string key, bool fallback)
            => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : fallback;
        return new SearchOptions(
            Flag("matchCase", false),
            Flag("wholeWord", false),
            Flag("regex", false),
            Flag("markups", true));
    }

    public static SearchOptions FromSetting(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new SearchOptions();
        // Malformed text gives the defaults instead of throwing.
        try { return FromJson(JsonNode.Parse(text)); }
        catch (JsonException) { return new SearchOptions(); }
    }
}
