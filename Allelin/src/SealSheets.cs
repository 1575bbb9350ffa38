using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Which sheets a seal goes on: all of them, the sheet numbers listed, or the disciplines
/// listed (the letters a sheet number starts with); cover and general sheets skipped when asked.</summary>
internal sealed record SealSheets(string Mode, string Text, bool SkipCovers)
{
    public static readonly IReadOnlyList<(string Mode, string Label)> Modes =
        [("all", "All sheets"), ("list", "These sheets"), ("discipline", "These disciplines")];

    public static string Placeholder(string mode) => mode switch
    {
        "list" => "A-101, A-102, S-201",
        "discipline" => "A, S, M",
        _ => "",
    };

    public static string Tip(string mode) => mode switch
    {
        "list" => "Sheet numbers, separated by commas or spaces",
        "discipline" => "Discipline letters, separated by commas or spaces: every sheet whose number starts with one",
        _ => "Every sheet of each file",
    };

    /// <summary>The listed sheet numbers or disciplines.</summary>
    public IReadOnlyList<string> Names => [.. Text.Split([',', ';', ' ', '\n', '\t'], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim())];

    /// <summary>A list mode needs something listed.</summary>
    public bool Complete => Mode == "all" || Names.Count > 0;

    public JsonObject ToJson() => new()
    {
        ["mode"] = Mode,
        ["names"] = new JsonArray([.. Names.Select(n => (JsonNode?)n)]),
        ["skipCovers"] = SkipCovers,
    };
}
