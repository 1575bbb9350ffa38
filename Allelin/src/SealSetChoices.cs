using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// What Seal Set was last asked to do, remembered in the settings: the preset (by name), the
/// document or the whole set, which sheets, in place or as copies, and whether to sign and add a
/// verification page.
/// </summary>
internal sealed record SealSetChoices(
    string Preset, bool Set, string SheetsMode, string SheetsText, bool SkipCovers, bool Copies, bool Sign, bool Verification)
{
    /// <summary>The first seal: this document, every sheet, in place, nothing more.</summary>
    public static SealSetChoices Default { get; } = new("", false, "all", "", false, false, false, false);

    public JsonObject ToJson() => new()
    {
        ["preset"] = Preset,
        ["set"] = Set,
        ["sheets"] = SheetsMode,
        ["sheetsText"] = SheetsText,
        ["skipCovers"] = SkipCovers,
        ["copies"] = Copies,
        ["sign"] = Sign,
        ["verification"] = Verification,
    };

    /// <summary>The stored choices; a missing or mistyped field keeps the default's value.</summary>
    public static SealSetChoices From(JsonObject? o)
    {
        if (o is null) return Default;
        string S(string k, string fallback) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;
        bool B(string k, bool fallback) => o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
        var d = Default;
        return new SealSetChoices(S("preset", d.Preset), B("set", d.Set), S("sheets", d.SheetsMode), S("sheetsText", d.SheetsText),
            B("skipCovers", d.SkipCovers), B("copies", d.Copies), B("sign", d.Sign), B("verification", d.Verification));
    }
}
