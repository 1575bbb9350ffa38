using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One finding of a set check, as the page reported it (<see cref="SetCheck.Parse(JsonObject)"/>).</summary>
/// <param name="Key">What ignoring and the set's file go by.</param>
/// <param name="Check">The check that found it (<see cref="SetCheck.CheckName"/>).</param>
/// <param name="Severity">"error" or "check".</param>
/// <param name="Raw">The finding as the page sent it, handed back to the page's show.</param>
internal sealed record CheckFinding(
    string Key,
    string Check,
    string Severity,
    string File,
    string FileKey,
    int Page,
    string Sheet,
    string SheetName,
    string Message,
    IReadOnlyList<string> Markups,
    bool Ignored,
    JsonObject Raw)
{
    public bool IsError => Severity == "error";

    public string SeverityText => IsError ? "Error" : "Check";

    /// <summary>The sheet, named with its file once a set is open.</summary>
    public string SheetText(bool set) => set && File.Length > 0 ? File + " · " + SheetName : SheetName;

    /// <summary>The finding as the page sent it, with the ignored flag as it stands now.</summary>
    public JsonObject ToJson()
    {
        var o = (JsonObject)Raw.DeepClone();
        o["ignored"] = Ignored;
        return o;
    }
}
