/*
 * Records what changed in a document between saves as a list of JSON operations, and appends them
 * to a per-document log. SetBaseline snapshots each markup's JSON by id and each page's scales
 * JSON by index. Diff compares the document with that snapshot, emits put, delete and page
 * operations, and then makes the current state the new baseline. Append writes the operations as
 * JSON lines into a .allelin folder beside the document.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

internal sealed class SaveLog
{
    /// <summary>
    /// Markup ids are compared ordinally, so ids that differ only in case are separate entries.
    /// </summary>
    private Dictionary<string, string> _markups = new(StringComparer.Ordinal);
    private Dictionary<int, string> _scales = new();

    /// Anchors the baseline so deltas carry only what changed afterwards.
    public void SetBaseline(DocumentModel doc)
    {
        _markups = doc.Markups.ToDictionary(Markup.Id, m => m.ToJsonString(), StringComparer.Ordinal);
        _scales = Enumerable.Range(0, doc.PageCount).ToDictionary(i => i, doc.ScalesJson);
    }

    public List<JsonObject> Diff(DocumentModel doc, string by, DateTimeOffset at)
    {
        var ops = new List<JsonObject>();
        var stamp = Markup.Iso(at);
        var now = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var markup in doc.Markups)
        {
            var id = Markup.Id(markup);
            var json = markup.ToJsonString();
            now[id] = json;
            // Changes are found by comparing serialized text, so any difference in the JSON text
            // counts as a change. New ids also produce a put. Each op carries a clone of the
            // markup, not the markup itself.
            if (!_markups.TryGetValue(id, out var before) || before != json)
                ops.Add(new JsonObject { ["op"] = "put", ["id"] = id, ["rev"] = null,
                                         ["by"] = by, ["at"] = stamp, ["markup"] = markup.DeepClone() });
        }
        // An id in the baseline that is no longer in the document becomes a delete. Every op
        // leaves rev as null.
        foreach (var id in _markups.Keys.Where(id => !now.ContainsKey(id)))
            ops.Add(new JsonObject { ["op"] = "delete", ["id"] = id, ["rev"] = null,
                                     ["by"] = by, ["at"] = stamp });

        var nowScales = new Dictionary<int, string>();
        for (var i = 0; i < doc.PageCount; i++)
        {
            var json = doc.ScalesJson(i);
            nowScales[i] = json;
            // A page beyond the baseline's count always produces a page op. A page that has
            // disappeared produces none.
            if (!_scales.TryGetValue(i, out var before) || before != json)
                ops.Add(new JsonObject { ["op"] = "page", ["index"] = i, ["rev"] = null,
                                         ["by"] = by, ["at"] = stamp, ["scales"] = JsonNode.Parse(json) });
        }
        // Because the baseline is replaced after every diff, calling Diff twice with no edits in
        // between gives an empty list the second time.
        _markups = now;
        _scales = nowScales;
        return ops;
    }

    /// <summary>
    /// For "D:\jobs\A.pdf", the log path is "D:\jobs\.allelin\A.pdf.log.jsonl".
    /// </summary>
    public static string LogPath(string document) =>
        Path.Combine(Path.GetDirectoryName(document) ?? ".", ".allelin", Path.GetFileName(document) + ".log.jsonl");

    /// Append: a crash between two saves loses at most the ops since the last line on disk.
    public static void Append(string document, IReadOnlyList<JsonObject> ops)
    {
        // With no ops, neither the folder nor the file is created.
        if (ops.Count == 0) return;
        var path = LogPath(document);
        var directory = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(directory))
        {
            var info = Directory.CreateDirectory(directory);
            // The Hidden attribute is set only on Windows, and only when this call creates the
            // folder.
            if (OperatingSystem.IsWindows()) info.Attributes |= FileAttributes.Hidden;
        }
        var text = new StringBuilder();
        foreach (var op in ops) text.Append(op.ToJsonString()).Append('\n');
        // Each op is written as one line ending in '\n', in UTF-8 without a byte-order mark, so
        // lines appended on later saves follow on in the same format.
        File.AppendAllText(path, text.ToString(), new UTF8Encoding(false));
    }
}
