using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>The page's answer once files are combined: how many sheets, or that it was stopped.</summary>
internal sealed record CombineResult(bool Cancelled, int Pages)
{
    public static CombineResult Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        return new(PageTools.Bool(node?["cancelled"], false), PageTools.Int(node?["pages"], 0));
    }

    public static string DoneTitle(int files) =>
        string.Create(CultureInfo.InvariantCulture, $"{files} files are combined");

    public string DoneBody(string name) => Pages == 1
        ? name + " holds 1 sheet."
        : string.Create(CultureInfo.InvariantCulture, $"{name} holds {Pages} sheets.");
}
