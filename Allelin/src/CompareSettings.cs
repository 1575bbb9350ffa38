using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Compare Documents' choices, remembered between runs: which sheets (an index into
/// <see cref="CompareDocs.SheetModes"/>), whether this document is the newer issue, the sensitivity,
/// the smallest change that counts, the clouds' colour, and whether changes are clouded at all.
/// </summary>
internal sealed record CompareSettings(int Sheets, int NewerIndex, int SensitivityIndex, int SizeIndex, int ColourIndex, bool Cloud)
{
    public const int SingleSheetIndex = 0;
    public const int AllMatchingSheetsIndex = 2;

    public static readonly CompareSettings Default = new(SingleSheetIndex, 0, 1, 1, 0, true);

    public int SheetsIndex => Sheets;

    /// <summary>Which side holds the newer issue, as the set comparison names it: "this" or "other".</summary>
    public string Newer => NewerIndex == 0 ? "this" : "other";

    /// <summary>The dialog's choices, each held to its list.</summary>
    public static CompareSettings FromDialog(int sheets, int newer, int sensitivity, int size, int colour, bool cloud) =>
        new(Index(sheets, CompareDocs.SheetModes.Count), Index(newer, CompareDocs.NewerChoices.Count),
            Index(sensitivity, CompareDocs.Sensitivities.Count), Index(size, CompareDocs.Sizes.Count),
            Index(colour, CompareDocs.Colours.Count), cloud);

    /// <summary>The stored choices; with none (or unreadable ones), the default — every sheet page
    /// by page for a document of several.</summary>
    public static CompareSettings Parse(string? json, int sheetCount)
    {
        try
        {
            if (JsonNode.Parse(json ?? "") is JsonObject o)
                return FromDialog(Int(o, "sheets"), Int(o, "newer"), Int(o, "sensitivity"), Int(o, "size"), Int(o, "colour"),
                    o["cloud"] is not JsonValue c || !c.TryGetValue<bool>(out var cloud) || cloud);
        }
        catch (JsonException) { }
        return Default with { Sheets = sheetCount > 1 ? 1 : SingleSheetIndex };
    }

    public string ToJson() => new JsonObject
    {
        ["sheets"] = Sheets, ["newer"] = NewerIndex, ["sensitivity"] = SensitivityIndex,
        ["size"] = SizeIndex, ["colour"] = ColourIndex, ["cloud"] = Cloud,
    }.ToJsonString();

    /// <summary>The page's compare.diff(url, map, options) and its clouds' style and switch.</summary>
    public JsonObject ToArgs(string url, string otherName) => new()
    {
        ["url"] = url,
        ["name"] = otherName,
        ["map"] = CompareDocs.SheetModes[Index(Sheets, CompareDocs.SheetModes.Count)].Key,
        ["options"] = new JsonObject
        {
            ["newer"] = CompareDocs.NewerChoices[Index(NewerIndex, CompareDocs.NewerChoices.Count)].Key,
            ["sensitivity"] = CompareDocs.Sensitivities[Index(SensitivityIndex, CompareDocs.Sensitivities.Count)].Key,
            ["minSize"] = CompareDocs.Sizes[Index(SizeIndex, CompareDocs.Sizes.Count)].Points,
        },
        ["cloud"] = Cloud,
        ["style"] = new JsonObject { ["stroke"] = CompareDocs.Colours[Index(ColourIndex, CompareDocs.Colours.Count)].Item2 },
    };

    private static int Index(int i, int count) => Math.Clamp(i, 0, Math.Max(0, count - 1));

    private static int Int(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
}
