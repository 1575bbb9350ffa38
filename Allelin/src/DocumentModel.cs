using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The open document as the page last told it: its revision, whether it is still loading, the
/// sheets (label, title, size, scales) and the markups. Read whole, or moved forward by a delta:
/// <c>{rev, base, changed: [markups], removed: [ids], pages?, loading?}</c>.
/// </summary>
internal sealed class DocumentModel
{
    /// <summary>No document. Never changed in place.</summary>
    public static readonly DocumentModel Empty = new(null, null, null, [], []);

    private List<JsonObject> _pages;
    private List<JsonObject> _markups;
    private Dictionary<string, int> _byId;

    private DocumentModel(long? rev, (int Done, int Total)? loading, string? loadingText,
        List<JsonObject> pages, List<JsonObject> markups)
    {
        Rev = rev;
        Loading = loading;
        LoadingText = loadingText;
        _pages = pages;
        _markups = markups;
        _byId = Index(markups);
    }

    /// <summary>The page's revision of the model; null when it keeps none.</summary>
    public long? Rev { get; private set; }

    /// <summary>How far a long load is, while it runs; null once loaded.</summary>
    public (int Done, int Total)? Loading { get; private set; }

    /// <summary>The line shown in place of totals while loading.</summary>
    public string? LoadingText { get; private set; }

    public IReadOnlyList<JsonObject> Markups => _markups;

    public IReadOnlyList<JsonObject> Pages => _pages;

    public int PageCount => _pages.Count;

    /// <summary>The page's entry for a sheet, or null past the end.</summary>
    public JsonObject? PageInfo(int index) => index >= 0 && index < _pages.Count ? _pages[index] : null;

    /// <summary>The sheet's own label, or "" when it has none.</summary>
    public string RawLabelFor(int index) => PageTools.Str(PageInfo(index)?["label"]);

    /// <summary>The sheet's label, or its number.</summary>
    public string LabelFor(int index) =>
        RawLabelFor(index) is { Length: > 0 } label ? label : (index + 1).ToString(CultureInfo.InvariantCulture);

    public string TitleFor(int index) => PageTools.Str(PageInfo(index)?["title"]);

    /// <summary>Whether the sheet has no scale of its own.</summary>
    public bool UsesDefaultScale(int index) => PageInfo(index)?["scales"] is not JsonArray { Count: > 0 };

    /// <summary>The sheet's scale: the first it holds, else the default scale.</summary>
    public Scale ScaleFor(int index) =>
        PageInfo(index)?["scales"] is JsonArray { Count: > 0 } scales && scales[0] is JsonObject o
            ? new Scale(PageTools.Str(o["name"]), PageTools.Num(o["paper"], 1), PageTools.Str(o["paperUnit"]),
                PageTools.Num(o["world"], 1), PageTools.Str(o["worldUnit"]), PageTools.Int(o["precision"], 0))
            : AppSettings.DefaultScaleValue;

    /// <summary>The sheet's own scale, or the given one where it has none.</summary>
    public Scale ScaleOrDefault(int index, Scale fallback) => UsesDefaultScale(index) ? fallback : ScaleFor(index);

    /// <summary>The sheet's scales as JSON text, "[]" when none; compared to spot a change.</summary>
    public string ScalesJson(int index) => PageInfo(index)?["scales"]?.ToJsonString() ?? "[]";

    /// <summary>The document's custom columns, as the model names them under "columns".</summary>
    public IReadOnlyList<ColumnDef> Columns { get; private set; } = [];

    /// <summary>The document's numbering sequences by key, as sequence.list() last answered them.</summary>
    public IReadOnlyDictionary<string, SequenceDef> Sequences { get; private set; } = new Dictionary<string, SequenceDef>();

    /// <summary>Takes sequence.list()'s answer; true when the sequences differ from those held.</summary>
    public bool SetSequences(string raw)
    {
        var list = Allelin.Sequences.ParseList(raw);
        if (list.Count == Sequences.Count && list.All(kv => Sequences.TryGetValue(kv.Key, out var s) && s == kv.Value)) return false;
        Sequences = list;
        return true;
    }

    /// <summary>The markups on one sheet.</summary>
    public IReadOnlyList<JsonObject> OnPage(int page) => _markups.Where(m => Markup.Page(m) == page).ToList();

    public JsonObject? Find(string id) => _byId.TryGetValue(id, out var at) ? _markups[at] : null;

    /// <summary>How many markups each sheet holds.</summary>
    public IReadOnlyDictionary<int, int> CountsByPage()
    {
        var counts = new Dictionary<int, int>();
        foreach (var m in _markups)
        {
            var page = PageTools.Int(m["page"], -1);
            if (page >= 0) counts[page] = counts.GetValueOrDefault(page) + 1;
        }
        return counts;
    }

    /// <summary>Labels read from the title blocks; null puts the page number back.</summary>
    public void ApplyLabels(IReadOnlyDictionary<int, string?> labels)
    {
        foreach (var (index, label) in labels)
            if (PageInfo(index) is { } page) page["label"] = label;
    }

    public void ApplyTitles(IReadOnlyDictionary<int, string> titles)
    {
        foreach (var (index, title) in titles)
            if (PageInfo(index) is { } page) page["title"] = title;
    }

    /// <summary>The whole model; a FormatException when the text is not one.</summary>
    public static DocumentModel Parse(string json)
    {
        var root = ParseObject(json);
        return new DocumentModel(Long(root["rev"]), LoadingOf(root), Text(root["loadingText"]),
            Objects(root["pages"]), Objects(root["markups"])) { Columns = CustomColumns.FromJson(root["columns"]) };
    }

    /// <summary>Moves this model forward by a delta read against its revision. Null when the
    /// delta is against another revision or says it can't tell what moved, so a whole read is
    /// needed; the model is then unchanged.</summary>
    public ModelDelta? ApplyDelta(string json)
    {
        if (ReferenceEquals(this, Empty)) return null;
        var root = ParseObject(json);
        if (PageTools.Bool(root["whole"], false) || Rev is null || Long(root["base"]) != Rev) return null;
        var changed = new List<string>();
        if (root["removed"] is JsonArray removed)
        {
            var gone = removed.Select(PageTools.Str).Where(id => id.Length > 0).ToHashSet(StringComparer.Ordinal);
            _markups.RemoveAll(m => gone.Contains(PageTools.Str(m["id"])));
            changed.AddRange(gone);
        }
        foreach (var markup in Objects(root["changed"]))
        {
            var id = PageTools.Str(markup["id"]);
            if (id.Length == 0) continue;
            _byId = Index(_markups);
            if (_byId.TryGetValue(id, out var at)) _markups[at] = markup;
            else _markups.Add(markup);
            changed.Add(id);
        }
        _byId = Index(_markups);
        var inPlace = root["pages"] is null;
        if (!inPlace) _pages = Objects(root["pages"]);
        if (root.ContainsKey("columns")) Columns = CustomColumns.FromJson(root["columns"]);
        Rev = Long(root["rev"]) ?? Rev;
        if (root.ContainsKey("loading")) Loading = LoadingOf(root);
        if (root.ContainsKey("loadingText")) LoadingText = Text(root["loadingText"]);
        return new ModelDelta(changed.Distinct(StringComparer.Ordinal).ToList(), inPlace);
    }

    /// <summary>Folds a delta the page pushed unasked into the model. Null when it can't be
    /// folded in (no revision yet, or against another one).</summary>
    public static ModelDelta? Push(ref DocumentModel model, string delta) => model.ApplyDelta(delta);

    private static JsonObject ParseObject(string json)
    {
        try
        {
            return JsonNode.Parse(json) as JsonObject ?? throw new FormatException("The model is not an object.");
        }
        catch (JsonException e)
        {
            throw new FormatException("The model is not JSON: " + e.Message, e);
        }
    }

    private static List<JsonObject> Objects(JsonNode? node) =>
        node is JsonArray array ? array.OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList() : [];

    private static Dictionary<string, int> Index(List<JsonObject> markups)
    {
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < markups.Count; i++)
            if (PageTools.Str(markups[i]["id"]) is { Length: > 0 } id) index[id] = i;
        return index;
    }

    private static (int Done, int Total)? LoadingOf(JsonObject root) =>
        root["loading"] is JsonObject l ? (PageTools.Int(l["done"], 0), PageTools.Int(l["total"], 0)) : null;

    private static long? Long(JsonNode? node) =>
        PageTools.Num(node, double.NaN) is var d && double.IsFinite(d) ? (long)d : null;

    private static string? Text(JsonNode? node) => PageTools.Str(node) is { Length: > 0 } s ? s : null;
}
