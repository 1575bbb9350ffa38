using System.Globalization;

namespace Allelin;

/// <summary>
/// The search panel's results: the search shown (query, options, scope), the hits gathered as
/// each file answers (in the files' order of arrival, each file's in the page's order), how far
/// a set search has got, the hit selected and the one last jumped to, and the counts and status
/// the panel shows. A visual search is begun under <see cref="VisualQuery"/>; its answer carries
/// no query.
/// </summary>
internal sealed class SearchState
{
    public const string VisualQuery = "Visual search";

    private readonly List<TextHit> _hits = new();
    private readonly List<string> _files = new();
    private readonly Dictionary<string, string> _names = new(SetPaths.Comparer);
    private string _progress = "";
    private SearchProgressMessage? _last;
    private bool _cancelled;

    public string Query { get; private set; } = "";
    public SearchOptions Options { get; private set; } = new();
    public SearchScope Scope { get; private set; }
    /// <summary>A search is listed (begun and not cleared).</summary>
    public bool Shown { get; private set; }
    public bool Done { get; private set; }
    public string Error { get; private set; } = "";
    public bool IsVisual => Shown && Query == VisualQuery;
    public IReadOnlyList<TextHit> Hits => _hits;
    /// <summary>The selected hit's index; -1 for none.</summary>
    public int Selected { get; private set; } = -1;
    /// <summary>The hit last gone to; -1 for none.</summary>
    public int Jumped { get; private set; } = -1;

    public void Begin(string query, SearchOptions options, SearchScope scope)
    {
        Clear();
        Query = query;
        Options = options;
        Scope = scope;
        Shown = true;
    }

    public void Clear()
    {
        _hits.Clear();
        _files.Clear();
        _names.Clear();
        _progress = "";
        _last = null;
        _cancelled = false;
        Query = "";
        Shown = Done = false;
        Error = "";
        Selected = Jumped = -1;
    }

    /// <summary>Ends the search, with the reason when it failed.</summary>
    public void Finish(string? error = null)
    {
        Done = true;
        Error = error ?? "";
    }

    /// <summary>A line the status shows instead of the counts (nothing: the counts again).</summary>
    public void SetProgress(string text) => _progress = text;

    /// <summary>Takes one file's hits when they answer the search shown; an empty key is the open
    /// file. A file answering again replaces its hits. A file search is done with its answer.</summary>
    public bool Accept(SearchBatch batch, string openKey, string openName)
    {
        if (!Shown || (IsVisual ? batch.Query.Length > 0 : batch.Query != Query)) return false;
        var key = batch.Key.Length > 0 ? batch.Key : openKey;
        if (_files.Any(f => SetPaths.Comparer.Equals(f, key)))
        {
            _hits.RemoveAll(h => SetPaths.Comparer.Equals(h.Key, key));
            Selected = Jumped = -1;
        }
        else _files.Add(key);
        _names[key] = batch.File.Length > 0 ? batch.File : batch.Key.Length > 0 ? Path.GetFileName(key) : openName;
        // Hits are kept file by file, so stepping follows the list.
        var at = 0;
        foreach (var file in _files)
        {
            if (SetPaths.Comparer.Equals(file, key)) break;
            at += _hits.Count(h => SetPaths.Comparer.Equals(h.Key, file));
        }
        _hits.InsertRange(at, batch.Hits.Select(h => h.Key.Length > 0 ? h : h with { Key = key }));
        if (Scope == SearchScope.File)
        {
            Done = true;
            if (batch.Error.Length > 0) Error = batch.Error;
        }
        return true;
    }

    /// <summary>Takes a set search's progress when it is the search shown; finished or stopped ends it.</summary>
    public bool Accept(SearchProgressMessage progress)
    {
        if (!Shown || Done || progress.Query != Query) return false;
        _last = progress;
        if (progress.Finished || progress.Cancelled)
        {
            Done = true;
            _cancelled = progress.Cancelled;
        }
        return true;
    }

    public List<TextHit> HitsOf(string key) => _hits.Where(h => SetPaths.Comparer.Equals(h.Key, key)).ToList();

    public void Select(int hit) => Selected = hit >= 0 && hit < _hits.Count ? hit : -1;

    public void Jump(int hit)
    {
        Select(hit);
        Jumped = Selected;
    }

    /// <summary>Moves the selection by the delta, round the ends; null when there are no hits.</summary>
    public int? Step(int delta)
    {
        if (_hits.Count == 0) return null;
        var from = Selected >= 0 ? Selected : delta > 0 ? -1 : 0;
        Selected = ((from + delta) % _hits.Count + _hits.Count) % _hits.Count;
        return Selected;
    }

    /// <summary>The next hit for Return when the field, options and scope are still the listed
    /// search's; null when Return should search afresh.</summary>
    public int? ReturnTarget(string text, SearchOptions options, SearchScope scope) =>
        Shown && !IsVisual && Done && text == Query && options == Options && scope == Scope ? Step(1) : null;

    /// <summary>The list: a heading per file (a set search, or hits outside the open file), a heading per
    /// sheet, and the hits beneath.</summary>
    public List<SearchRow> Rows(string? openKey)
    {
        var rows = new List<SearchRow>();
        var headings = Scope == SearchScope.Set || _files.Any(f => f.Length > 0 && (openKey is null || !SetPaths.Comparer.Equals(f, openKey)));
        var index = 0;
        foreach (var file in _files)
        {
            var hits = _hits.Skip(index).TakeWhile(h => SetPaths.Comparer.Equals(h.Key, file)).ToList();
            if (hits.Count == 0) continue;
            if (headings) rows.Add(new SearchRow(SearchRowKind.File, _names.GetValueOrDefault(file, ""), hits.Count, -1, file));
            foreach (var sheet in hits.Select((h, i) => (h, i: index + i)).GroupBy(x => (x.h.Page, x.h.Sheet)))
            {
                var title = sheet.Key.Sheet.Length > 0 ? sheet.Key.Sheet : "Sheet " + (sheet.Key.Page + 1).ToString(CultureInfo.CurrentCulture);
                rows.Add(new SearchRow(SearchRowKind.Sheet, title, sheet.Count(), -1, file));
                rows.AddRange(sheet.Select(x => new SearchRow(SearchRowKind.Hit, x.h.Text, 1, x.i, file)));
            }
            index += hits.Count;
        }
        return rows;
    }

    /// <summary>"12 of 47" with a hit selected, the count alone otherwise; nothing without hits.</summary>
    public string CountText =>
        !Shown || _hits.Count == 0 ? ""
        : Selected >= 0 ? string.Create(CultureInfo.CurrentCulture, $"{Selected + 1} of {_hits.Count}")
        : _hits.Count.ToString(CultureInfo.CurrentCulture);

    /// <summary>The line under the field: progress while the search runs, then what it found.</summary>
    public string StatusText
    {
        get
        {
            if (_progress.Length > 0) return _progress;
            if (!Shown) return "";
            if (Error.Length > 0) return Error;
            if (!Done)
                return _last is { Total: > 0 } p
                    ? string.Create(CultureInfo.CurrentCulture, $"Searching {p.File}… {p.Done} of {p.Total} files")
                    : "Searching…";
            var found = _hits.Count == 0
                ? IsVisual ? "No matches" : $"No results for “{Query}”"
                : SetText.Plural(_hits.Count, IsVisual ? "match" : "result")
                  + (Scope == SearchScope.Set ? " in " + SetText.Plural(_files.Count(f => _hits.Any(h => SetPaths.Comparer.Equals(h.Key, f))), "file") : "");
            return _cancelled ? found + " (stopped)" : found;
        }
    }
}
