using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The page's answer to "what files would this split make": each file's name and
/// the sheets it holds.</summary>
internal sealed class SplitPlan
{
    public sealed record File(string Name, string SheetsText);

    public static readonly SplitPlan Empty = new([]);

    public IReadOnlyList<File> Files { get; }

    private SplitPlan(IReadOnlyList<File> files) => Files = files;

    /// <summary>Reads [{name, sheets}] or {files: [...]}; names are kept inside the folder.</summary>
    public static SplitPlan Parse(JsonElement value)
    {
        var node = PageTools.Node(value);
        var list = (node as JsonArray) ?? (node?["files"] as JsonArray) ?? [];
        var files = new List<File>();
        foreach (var entry in list.OfType<JsonObject>())
        {
            var name = Path.GetFileName(PageTools.Str(entry["name"]));
            if (name.Length > 0) files.Add(new(name, PageTools.Str(entry["sheets"])));
        }
        return files.Count == 0 ? Empty : new SplitPlan(files);
    }

    public IEnumerable<string> Paths(string folder) => Files.Select(f => Path.Combine(folder, f.Name));

    /// <summary>The line under the table, and whether it blocks Split: no folder, a name that
    /// is the document itself, or two files of one name.</summary>
    public (string Text, bool Warning) Summary(string? folder, string document, Func<string, bool> exists, int pageCount)
    {
        if (Files.Count == 0) return ("The split makes no files.", true);
        if (folder is null) return ("Choose a folder for the files.", true);
        var paths = Paths(folder).ToList();
        if (paths.Any(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(document), StringComparison.Ordinal)))
            return ("One of the names is this document's own file. Change “Names start”.", true);
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Count)
            return ("Two files would have the same name.", true);
        var text = Files.Count == 1
            ? "1 file"
            : string.Create(CultureInfo.InvariantCulture, $"{Files.Count} files");
        var existing = paths.Count(exists);
        if (existing > 0)
            text += existing == 1 ? "; 1 file of that name is replaced" :
                string.Create(CultureInfo.InvariantCulture, $"; {existing} files of those names are replaced");
        return (text + ".", false);
    }

    /// <summary>Each file with the address it is written to.</summary>
    public JsonArray RunFiles(string folder, Func<string, string> register) =>
        [.. Files.Select(f => (JsonNode)new JsonObject
        {
            ["name"] = f.Name,
            ["url"] = register(Path.Combine(folder, f.Name)),
        })];
}
