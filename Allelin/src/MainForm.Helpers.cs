using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The viewer window.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>A copy of a cached model's Markups, or null when it is not cached.</summary>
    private List<JsonObject>? MarkupsOf(string path)
    {
        var model = _setCache.Get(path);
        // This is a new list, so the caller can add or remove items without touching the cached
        // model. The JsonObject items are still shared with the cache.
        return model is null ? null : [.. model.Model.Markups];
    }

    /// <summary>Deletes each of the session's staged copies, best-effort.</summary>
    private static void ReleaseSessionCopies(ref SequenceSession session)
    {
        foreach (string copy in session.copies)
        {
            PrintComposer.TryDelete(copy);
        }
    }

    /// <summary>True once the run can stop: the form is gone, a newer pane-2 load started, the
    /// pane's webview was replaced, or the split is closed.</summary>
    private bool SplitRunAbandoned(ref SplitRunState state) =>
        IsDisposed || state.token != _secondLoad || !ReferenceEquals(_web2, state.pane2) || !_split.IsOpen;

    /// <summary>An item's width on the toolbar row, or 0 when it is not available.</summary>
    internal static int ToolbarDemand(ToolStripItem i) => !i.Available ? 0 : ItemWidth(i);

    /// <summary>A logical-pixel length expressed in device pixels.</summary>
    private int Dev(int v) => LogicalToDeviceUnits(v);

    /// <summary>Watches mouse-button presses anywhere in this window so a click leaves
    /// keyboard-navigation mode and the focus rings are redrawn.</summary>
    private sealed class ClickFilter : IMessageFilter
    {
        private readonly MainForm _form;
        public ClickFilter(MainForm form) => _form = form;

        public bool PreFilterMessage(ref Message m)
        {
            // These are the Win32 left, right and middle button-down messages; releases, moves and
            // double-clicks pass straight through.
            if (m.Msg is not (0x0201 or 0x0204 or 0x0207))
            {
                return false; // not a mouse-button press
            }
            if (!_form._keyboardNav)
            {
                return false; // the form already left keyboard mode
            }
            // FromChildHandle also resolves handles inside child windows of a control. FindForm
            // then rejects clicks in other forms and dialogs.
            Control? owner = Control.FromChildHandle(m.HWnd)?.FindForm();
            if (!ReferenceEquals(owner, _form))
            {
                return false; // a click in another window
            }
            _form._keyboardNav = false;
            _form.QueueFocusRings();
            // The filter only observes, so it always returns false and the click still reaches the
            // control under the pointer.
            return false;
        }
    }

    private sealed record ColumnRow(ColumnDef Def, Label Label, Control Control);

    /// <summary>A markup list row and the text it displays.</summary>
    private sealed class ListEntry
    {
        public MarkupListItem? Item;
        public string Text;
        public ListEntry(MarkupListItem? item, string text) => (Item, Text) = (item, text);
        public override string ToString() => Text;
    }

    /// <summary>A row of the search result list.</summary>
    private sealed class SearchListItem
    {
        public SearchItemKind Kind { get; init; }
        public string Title { get; init; } = "";
        public int Count { get; init; }
        public bool Open { get; init; }
        /// <summary>
        /// -1 marks a row with no hit index.
        /// </summary>
        public int HitIndex { get; init; } = -1;
        public TextHit? Hit { get; init; }
        public int Page { get; init; }
        public BookmarkRow? Bookmark { get; init; }
        public bool Selectable => Kind is SearchItemKind.Hit or SearchItemKind.ModelHit;
        public bool IsMarkup => Hit?.IsMarkup ?? false;

        public override string ToString() => Kind switch
        {
            SearchItemKind.Hit when Hit != null => SearchText.Spoken(Hit),
            SearchItemKind.ModelHit => Title,
            _ => SearchText.SpokenHeader(Title, Count),
        };
    }

    /// <summary>A set run's results, extra data, duration in milliseconds, and error, if any.</summary>
    private sealed record SetRun(List<BatchResult> Results, JsonObject Extra, int Ms, string? Error);

    /// <summary>Runs a whole-set search in the viewer page and shows its results, unless the form
    /// closed or a newer search started meanwhile.</summary>
    private async Task<int> SearchSetAsync(int run, string query, SearchOptions options)
    {
        if (IsDisposed || run != _searchRun || _setFolder == null)
        {
            return 0;
        }

        // Snapshot the fields before Task.Run so the background preparation never reads state the
        // UI thread may change meanwhile.
        string folder = _setFolder;
        List<SetFile> files = _setFiles.ToList();
        var openKey = OpenKey;
        Dictionary<string, string> urls = files.ToDictionary(f => f.Path, f => DocUrl(f.Path), SetPaths.Comparer);
        (JsonArray fileArgs, Dictionary<string, string> indexes, _) =
            await Task.Run(() => TextIndexCache.Files(files, folder, openKey, f => urls[f.Path], _searchIndexes, null, null));
        // A newer search or a closed form makes this result stale; skip the page call.
        if (IsDisposed || run != _searchRun)
        {
            return 0;
        }

        PageCallResult result = await PageAsync(
            "return await window.allelin.searchSet(files, q, o, openKey)",
            SearchScripts.SetArgs(fileArgs, query, options, openKey, _searchMode),
            SetBatch.Timeout);
        // Indexes are recorded before the disposal and run checks, so prepared work is kept even
        // when the results are discarded.
        foreach ((string path, string index) in indexes)
        {
            _searchIndexes.Note(path, index);
        }
        if (IsDisposed)
        {
            return 0;
        }
        // Only the current run clears the running flag; a newer run owns it.
        if (run == _searchRun)
        {
            _setSearchRunning = false;
            _search.Finish(result.Ok ? null : result.Error);
            ShowSearchResults();
        }
        return 0;
    }
}
