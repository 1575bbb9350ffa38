using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>The page's answer once a split has run: how many files it wrote, or that it was
/// cancelled.</summary>
internal sealed record SplitResult(bool Cancelled, int Files)
{
    public static SplitResult Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        return new(PageTools.Bool(node?["cancelled"], false), PageTools.Int(node?["files"], 0));
    }

    public string DoneTitle(int planned) =>
        (Files > 0 ? Files : planned) == 1 ? "The document is split into 1 file"
        : string.Create(CultureInfo.InvariantCulture, $"The document is split into {(Files > 0 ? Files : planned)} files");

    public string DoneBody(string folder) => "The files are in " + PageTools.ShortPath(folder) + ".";
}
