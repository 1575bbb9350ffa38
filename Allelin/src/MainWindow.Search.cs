/*
 * Runs the window's search panel: it builds the field, option toggles, scope bar and results list,
 * then drives text and markup searches in the page layer or across the open set's files. A search
 * starts only from Return, a toggle or a scope change; it raises `_searchRun` and opens the
 * `_search` accumulator. Result and progress messages then feed that accumulator, and
 * `ShowSearchResults` rebuilds the list from it, at once or after a short debounce.
 * `_searchRowHit` maps every list row to a hit index, or -1 for a heading, and keyboard stepping,
 * selection and activation all read it. Replace does a dry run first, then the real run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gtk;

namespace Allelin;

sealed partial class MainWindow
{
    /// <summary>
    /// `_thisFileToggle` and `_wholeSetToggle` form one radio group, so only one of them is active
    /// at a time; the other four toggles are independent options.
    /// </summary>
    private ToggleButton _caseToggle, _wordToggle, _regexToggle, _markupsToggle, _thisFileToggle, _wholeSetToggle;
    private Box _scopeBar, _searchToggleRow;
    private ScrolledWindow _searchScroll;
    /// <summary>
    /// One-shot timer that folds a burst of result arrivals into one list rebuild;
    /// `ShowSearchResults` stops it, since a rebuild makes any pending one unneeded.
    /// </summary>
    private UiTimer _searchRefreshTimer;
    /// <summary>
    /// The `_syncing` flags are raised while code sets widget state itself, so toggle and selection
    /// handlers ignore the signals that causes. `_searchRefreshPending` and `_sectionsQueued` stop
    /// a second timer start or idle callback while one is outstanding.
    /// </summary>
    private bool _searchRefreshPending, _sectionsQueued, _syncingSearchList, _syncingSearchToggles, _syncingSections;
    private Button _replaceButton;
    /// <summary>
    /// Capability flags for the document layer: `_hasReplace` gates replace, `_hasSearchSet` gates
    /// whole-set search, `_hasClearSearch` gates the `clearSearch()` call, and `_hasGoToHit` picks
    /// `goToHit` over a plain page `goTo`.
    /// </summary>
    private bool _hasReplace, _hasSearchSet, _hasClearSearch, _hasGoToHit;

    /// <summary>
    /// Builds the page and wires every handler; it sets `_replaceButton` and `_scopeBar`, which
    /// `SyncSearchActions` only touches once `_replaceButton` is non-null.
    /// </summary>
    Box BuildSearchPage()
    {
        // Our own debounce rather than SearchEntry's: its search-changed delay doesn't reschedule, so
        // a busy page could hold a find back indefinitely instead of showing as the reader types.
        _searchRefreshTimer = new UiTimer(
            TimeSpan.FromMilliseconds(150),
            () =>
            {
                // The flag is cleared first, so an arrival during the rebuild can schedule a fresh
                // timer.
                _searchRefreshPending = false;
                ShowSearchResults();
            },
            repeat: false);
        var page = Box.New(Orientation.Vertical, 4);
        _searchBox.SetPlaceholderText("Search the drawings and markups");
        _searchBox.SetHexpand(true);
        _searchBox.OnActivate += (_, _) => SearchReturnPressed();
        _searchBox.OnSearchChanged += (_, _) =>
        {
            // Typing never starts a search by itself; only emptying the field acts, and only when
            // hits are shown or a query was searched, so an already-empty panel is not rebuilt on
            // every keystroke.
            if (_searchBox.GetText().Trim().Length == 0 && (_search.Shown || _searchedText.Length > 0)) ClearSearch();
        };
        _searchBox.OnStopSearch += (_, _) =>
        {
            // GTK emits stop-search on Escape, so Escape empties the field as well as the results.
            _searchBox.SetText("");
            ClearSearch();
        };
        // Up/Down move through the hits from the field — so you can keep typing and don't have to reach
        // the list first. (GTK's own keyup/keydown steps items, which for a text box means the caret.)
        var searchKeys = EventControllerKey.New();
        // Capture phase lets this handler see Up and Down before the entry's own key handling
        // does.
        searchKeys.SetPropagationPhase(PropagationPhase.Capture);
        searchKeys.OnKeyPressed += (_, e) =>
        {
            if (e.Keyval != KeyDown && e.Keyval != KeyUp) return false;
            // `All` is true on an empty list too, so with no rows, or with only heading rows, the
            // keys fall through to the entry.
            if (_searchRowHit.All(h => h < 0)) return false;
            MoveSearchSelection(e.Keyval == KeyDown ? 1 : -1);
            // Returning true marks the key as handled, so the caret does not move as well.
            return true;
        };
        _searchBox.AddController(searchKeys);
        _searchCount.AddCssClass("rs-search-count");
        _searchCount.SetXalign(1);
        _searchCount.SetWidthChars(7);
        A11y.Label(_searchCount, "Search hit count", null);
        _searchCount.SetVisible(false);
        var field = Box.New(Orientation.Horizontal, 4);
        field.AddCssClass("rs-search-field");
        field.AddCssClass(FormStyle.Pane.CssClass);
        field.SetBaselinePosition(BaselinePosition.Center);
        _searchBox.SetValign(Align.BaselineFill);
        _searchCount.SetValign(Align.BaselineFill);
        field.Append(_searchBox);
        field.Append(_searchCount);
        page.Append(field);
        // Both rows are here from the start, so the panel keeps its height as the reader flips Text /
        // Draw — an option that would resize just one would shunt the results underneath it about.
        var (optionsRow, imageOptionsRow) = BuildVisualSearch();
        optionsRow.SetMarginTop(2);
        page.Append(optionsRow);
        page.Append(imageOptionsRow);
        _caseToggle = Toggle("Aa", "Match Case", "Match Case");
        _wordToggle = Toggle("W", "Whole Word", "Whole Word");
        _regexToggle = Toggle(".*", "Regular Expression", "Regular Expression");
        // Empty text makes `Toggle` create a bare button, and the next line gives it an icon
        // instead of a label.
        _markupsToggle = Toggle("", "Search Markups", "Search Markups (subjects, comments, replies, columns, stamps)");
        _markupsToggle.SetIconName("chat-bubble-text-symbolic");
        _replaceButton = Button.NewWithLabel("Replace…");
        _replaceButton.AddCssClass("rs-search-replace");
        // The task is not awaited; the handler returns at once and the dialogs run on their own.
        _replaceButton.OnClicked += (_, _) => ReplaceInMarkupsAsync();
        A11y.Label(
            _replaceButton,
            "Replace in markups",
            "Replace text in this file's markups (subjects, comments, replies)");
        // The option toggles share a row with Replace, which sits at its far end.
        var toggles = Box.New(Orientation.Horizontal, 2);
        toggles.AddCssClass("rs-search-toggles");
        foreach (var t in new[] { _caseToggle, _wordToggle, _regexToggle, _markupsToggle })
            toggles.Append(t);
        var filler = Box.New(Orientation.Horizontal, 0);
        filler.SetHexpand(true);
        toggles.Append(filler);
        toggles.Append(_replaceButton);
        page.Append(toggles);
        _searchToggleRow = toggles;
        _thisFileToggle = ToggleButton.NewWithLabel("This File");
        _wholeSetToggle = ToggleButton.NewWithLabel("Whole Set");
        // Joining the group makes each press deactivate the other button, and both emit toggled;
        // the handlers below act only for the button becoming active.
        _wholeSetToggle.SetGroup(_thisFileToggle);
        foreach (Widget b in new[] { (Widget)_thisFileToggle, _wholeSetToggle })
        {
            b.SetHexpand(true);
            b.SetTooltipText("List the open file's markups, or every file of the set's");
        }
        _thisFileToggle.OnToggled += (_, _) =>
        {
            // The sync flag keeps `SyncSearchActions`' own `SetActive` calls from re-entering
            // `SearchScopeChosen`.
            if (_thisFileToggle.GetActive() && !_syncingSearchToggles) SearchScopeChosen(SearchScope.File);
        };
        _wholeSetToggle.OnToggled += (_, _) =>
        {
            if (_wholeSetToggle.GetActive() && !_syncingSearchToggles) SearchScopeChosen(SearchScope.Set);
        };
        A11y.Label(_thisFileToggle, "This File", "Search scope");
        A11y.Label(_wholeSetToggle, "Whole Set", "Search scope");
        _scopeBar = Box.New(Orientation.Horizontal, 0);
        _scopeBar.AddCssClass("linked");
        _scopeBar.AddCssClass("rs-search-toggles");
        _scopeBar.AddCssClass(FormStyle.Pane.CssClass);
        _scopeBar.Append(_thisFileToggle);
        _scopeBar.Append(_wholeSetToggle);
        // Shown once a set is open — see SyncSearchActions.
        _scopeBar.SetVisible(false);
        page.Append(_scopeBar);
        var mark = BuildMarkSearchButton();
        mark.AddCssClass("rs-search-mark");
        page.Append(mark);
        // Sets the toggles from the saved options under the sync flag, so building the page does
        // not fire a search.
        ApplySearchOptions();
        _searchResults.AddCssClass("rs-search-results");
        _searchResults.SetSelectionMode(SelectionMode.Single);
        // Selecting a row jumps only to hits in the open file, while activating a row jumps to any
        // hit, opening another file if needed.
        _searchResults.OnRowSelected += (_, e) => SearchRowSelected(e.Row);
        _searchResults.OnRowActivated += (_, e) => ActivateSearchRow(e.Row.GetIndex());
        A11y.Label(_searchResults, "Search results", null);
        _searchScroll = ScrolledWindow.New();
        _searchScroll.SetChild(_searchResults);
        _searchScroll.SetVexpand(true);
        page.Append(_searchScroll);
        _searchStatus.AddCssClass("rs-dim");
        _searchStatus.SetXalign(0);
        _searchStatus.SetWrap(true);
        // A one-character maximum with wrapping lets the status wrap within the width the panel
        // gives it, rather than widening the panel to its natural length.
        _searchStatus.SetMaxWidthChars(1);
        _searchStatus.SetMarginStart(8);
        _searchStatus.SetMarginEnd(8);
        _searchStatus.SetMarginBottom(6);
        page.Append(_searchStatus);
        return page;
    }

    /// <summary>
    /// Makes one option toggle; with empty `text` it has no label, and every user toggle reaches
    /// `SearchToggled` unless the sync flag is up.
    /// </summary>
    ToggleButton Toggle(string text, string name, string tip)
    {
        var button = text.Length > 0 ? ToggleButton.NewWithLabel(text) : ToggleButton.New();
        button.AddCssClass("rs-search-toggle");
        button.SetTooltipText(tip);
        A11y.Label(button, name, tip);
        button.OnToggled += (_, _) =>
        {
            if (!_syncingSearchToggles) SearchToggled();
        };
        return button;
    }

    /// <summary>
    /// Pushes `_searchOptions` into the four toggles without triggering `SearchToggled`, which
    /// would otherwise save and re-run the search.
    /// </summary>
    void ApplySearchOptions()
    {
        _syncingSearchToggles = true;
        try
        {
            _caseToggle.SetActive(_searchOptions.MatchCase);
            _wordToggle.SetActive(_searchOptions.WholeWord);
            _regexToggle.SetActive(_searchOptions.Regex);
            _markupsToggle.SetActive(_searchOptions.Markups);
        }
        finally { _syncingSearchToggles = false; }
    }

    /// <summary>
    /// Registers the find actions with two accelerators each and Replace with none; all three go to
    /// the same methods as the field and button.
    /// </summary>
    void BuildSearchActions()
    {
        DocAction("find-next", () => FindStep(1), "<Control>g", "F3");
        DocAction("find-previous", () => FindStep(-1), "<Control><Shift>g", "<Shift>F3");
        DocAction("replace", () => ReplaceInMarkupsAsync());
    }

    // Replace rewrites markup text, so it's Pro-gated; the scope bar shows once a set is open, and
    // Whole Set is dimmed behind the paywall.
    void SyncSearchActions(Action<string, bool> enable)
    {
        // The `enable` callback sets the action state, while the button and scope bar are set
        // directly; when the page isn't built yet, only the action is updated.
        var pro = Edition.IsPro;
        enable("replace", _loaded && pro && _hasReplace);
        if (_replaceButton is null) return;
        _replaceButton.SetSensitive(_loaded && pro && _hasReplace);
        _replaceButton.SetTooltipText(pro
            ? "Replace text in this file's markups (subjects, comments, replies)"
            : "Buy Allelin PDF to use this");
        var setOpen = _setFolder != null && _setFiles.Count > 0;
        // The scope bar is hidden in visual search mode, even with a set open.
        _scopeBar.SetVisible(setOpen && _searchMode != SearchMode.Visual);
        _syncingSearchToggles = true;
        try
        {
            // With no set open, This File shows as active whatever `_listScope` holds; Whole Set
            // shows active only when a set is open and the list scope is Set.
            _thisFileToggle.SetActive(_listScope == ListScope.File || !setOpen);
            _wholeSetToggle.SetActive(setOpen && _listScope == ListScope.Set);
        }
        finally { _syncingSearchToggles = false; }
        // Whole Set's sensitivity ignores whether a set is open, since the bar is hidden then
        // anyway.
        _wholeSetToggle.SetSensitive(pro && _loaded);
        _wholeSetToggle.SetTooltipText(pro
            ? "List the open file's markups, or every file of the set's"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        SyncVisualSearch();
    }

    void UpdateSearchAvailability()
    {
        // Rebuilding also refreshes the status line, which shows the notice when the document
        // layer has no `search()`.
        _searchBox.SetSensitive(_hasSearch && _loaded);
        ShowSearchResults();
    }

    void SearchToggled()
    {
        // Rebuilds the options from all four toggles, saves them, and re-runs only when results
        // are already shown; otherwise the new options wait for the next Return.
        _searchOptions = new SearchOptions(
            _caseToggle.GetActive(),
            _wordToggle.GetActive(),
            _regexToggle.GetActive(),
            _markupsToggle.GetActive()
        );
        AppSettings.SearchToggles = _searchOptions.ToSetting();
        if (_search.Shown) RunSearch();
    }

    void SearchScopeChosen(SearchScope scope)
    {
        // A Set request that can't be honoured offers the upgrade only to the free edition with a
        // set open. Either way, resyncing with a no-op `enable` puts the pressed Whole Set button
        // back to match the current scope.
        if (scope == SearchScope.Set && (_setFolder is null || !Edition.IsPro || !_loaded))
        {
            if (!Edition.IsPro && _setFolder is not null)
                UpgradePrompt.ShowAsync(Window, "gated_command");
            SyncSearchActions((_, _) => { });
            return;
        }
        // Re-runs in the chosen scope before the list scope changes, so the results follow the
        // reader's choice.
        if (_search.Shown) RunSearch(scope);
        SetListScopeAsync(scope == SearchScope.Set ? ListScope.Set : ListScope.File);
    }

    void SearchReturnPressed()
    {
        var text = _searchBox.GetText().Trim();
        if (_searchMode == SearchMode.Visual)
        {
            // With visual hits listed, Return moves to the next one; otherwise it picks a symbol.
            var next = _search is { IsVisual: true, Error.Length: 0, Hits.Count: > 0 } ? _search.Step(1) : null;
            if (next is int i) JumpToHit(i);
            else PickSymbolAsync(null);
            return;
        }
        if (text.Length == 0) return;
        // When the accumulator names a target hit for this text, options and scope, Return jumps
        // to it; a null answer starts a fresh search.
        if (_search.ReturnTarget(text, _searchOptions, SearchScopeNow) is int target) JumpToHit(target);
        else RunSearch();
    }

    // Fresh search: runs (or re-runs) in the page, the hits listed in the panel. Hit navigation is
    // local after that. Searching scopes to whatever's open — this file, or with a set open the
    // whole set.
    void RunSearch(SearchScope? want = null)
    {
        var query = _searchBox.GetText().Trim();
        // The query is stored even when empty; `ClearSearch` then resets it.
        _searchedText = query;
        if (query.Length == 0) { ClearSearch(); return; }
        var scope = want ?? SearchScopeNow;
        // A Set request that isn't allowed quietly falls back to this file.
        if (scope == SearchScope.Set && !CanSearchSet) scope = SearchScope.File;
        // A set search still running is cancelled in the page before the new one starts.
        if (_setSearchRunning) RunScriptAsync("window.allelin.cancelSearch(); 0");
        // The run number tells set searches apart: if run 3 is still finishing when run 4 starts,
        // run 3's task sees `3 != 4` and leaves `_setSearchRunning` set for run 4.
        _searchRun++;
        _search.Begin(query, _searchOptions, scope);
        if (!_loaded || !_hasSearch)
        {
            // Nothing to match against — mirrors showing the "not in this version" notice.
            _search.Finish();
            ShowSearchResults();
            return;
        }
        if (scope == SearchScope.Set)
            RunSetSearchAsync(query, _searchRun);
        else
            Call($"search({Js(query)}, {_searchOptions.ToJson(_searchMode).ToJsonString()})");
        // The list shows straight away in its searching state; hits arrive later through
        // `OnSearchResults`.
        ShowSearchResults();
    }

    /// <summary>
    /// Whole-set search needs the edition rule, a loaded document, an open set with at least one
    /// file, and page-layer support.
    /// </summary>
    bool CanSearchSet => EditionRules.Allowed(EditionFeature.WholeSetSearch, Edition.IsPro) &&
                         _loaded && _setFolder is not null && _setFiles.Count > 0 && _hasSearchSet;

    async Task RunSetSearchAsync(string query, int run)
    {
        _setSearchRunning = true;
        // The options are captured before queueing, so toggles changed while the search waits in
        // the set queue don't alter this run.
        var options = _searchOptions;
        await InSetQueueAsync(async () =>
        {
            await SearchSetAsync(run, query, options);
            return 0;
        });
        if (run == _searchRun) _setSearchRunning = false;
    }

    // "12 of 47" normally, a count alone otherwise — see SearchState.CountText.
    void ShowSearchCount()
    {
        // An empty count text hides the label entirely.
        var text = _search.CountText;
        _searchCount.SetLabel(text);
        _searchCount.SetVisible(text.Length > 0);
    }

    void ClearSearch()
    {
        if (_setSearchRunning) RunScriptAsync("window.allelin.cancelSearch(); 0");
        _setSearchRunning = false;
        // Bumping the run number here keeps a finishing set-search task from touching
        // `_setSearchRunning`, which has already been reset.
        _searchRun++;
        _searchedText = "";
        // `Shown` is read before `Clear`, so the page is told to drop highlights only when it had
        // some.
        var hadHighlights = _search.Shown;
        _search.Clear();
        if (hadHighlights && _hasClearSearch) Call("clearSearch()");
        ShowSearchResults();
    }

    // A finished load runs the search in the field again. A running *set* search isn't this file's
    // to restore.
    void RerunSearchAfterLoad()
    {
        // While a set search is showing, its hits span several files, so a load of one of them
        // doesn't restart it.
        if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder is not null) return;
        if (_searchBox.GetText().Trim().Length > 0) RunSearch();
    }

    void ResetSearchForNewDocument()
    {
        // The same set-search case keeps its results when a new document opens.
        if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder is not null) return;
        _search.Clear();
        _searchedText = "";
        ShowSearchResults();
    }

    void ResetSearchForNewPage() => _searchIndexes.Clear();

    void NoteSearchFileSaved(string key)
    {
        // Only keys with a noted index matter; the index is forgotten both here and in the page,
        // so the next search doesn't match the saved file's old text.
        if (!_searchIndexes.Has(key)) return;
        _searchIndexes.Forget(key);
        RunScriptAsync(SearchScripts.ForgetScript(key));
    }

    // One file has answered. Once the search is done the list is rebuilt at once; until then the
    // rebuild is debounced.
    void OnSearchResults(SearchBatch batch)
    {
        // A batch the accumulator refuses changes nothing. The open file's key falls back to its
        // path, then to an empty string.
        if (!_search.Accept(batch, OpenKey ?? _path ?? "", Path.GetFileName(_path ?? ""))) return;
        if (_search.Done) ShowSearchResults();
        else RequestSearchRefresh();
    }

    void OnSearchProgress(SearchProgressMessage progress)
    {
        // Progress changes only the status and count, never the list.
        if (_search.Accept(progress)) UpdateSearchStatus();
    }

    void OnSearchIndex(SearchIndexMessage message)
    {
        if (!message.Valid) return;
        // The stamp is noted before the disk write is queued, and `ContinueWith` chains each write
        // after the previous one on the thread pool, so writes run in arrival order off the UI
        // thread.
        _searchIndexes.Note(message.Key, message.Stamp);
        var key = message.Key;
        var stamp = message.Stamp;
        var index = message.Index;
        _searchIndexWrites = _searchIndexWrites.ContinueWith(
            _ => TextIndexCache.Write(key, stamp, index),
            TaskScheduler.Default);
    }

    // At most one list rebuild per burst of arrivals.
    void RequestSearchRefresh()
    {
        UpdateSearchStatus();
        // Only the first arrival starts the timer; later ones only refresh the status. Ten batches
        // within 150 ms therefore cause one rebuild, 150 ms after the first.
        if (_searchRefreshPending) return;
        _searchRefreshPending = true;
        _searchRefreshTimer.Start();
    }

    // The panel, rebuilt from scratch out of the accumulator.
    void ShowSearchResults()
    {
        SyncMarkSearchButton();
        _searchRefreshTimer.Stop();
        _searchRefreshPending = false;
        // `RemoveAll` and `SelectRow` emit row-selected; the flag stops `SearchRowSelected` from
        // treating that as the reader's choice.
        _syncingSearchList = true;
        try
        {
            // Whatever A11y attached to the old rows lets go first.
            foreach (var row in A11y.Children(_searchResults)) A11y.Forget(row);
            _searchResults.RemoveAll();
            // `_searchRowHit` is rebuilt in step with the rows, so entry i always describes list
            // row i.
            _searchRowHit.Clear();
            ListBoxRow? selectedRow = null;
            if (_search.Shown)
                foreach (var row in _search.Rows(OpenKey ?? _path))
                {
                    var widget = RowWidget(row, out var selectable);
                    var listRow = ListBoxRow.New();
                    listRow.SetChild(widget);
                    listRow.SetSelectable(selectable);
                    listRow.SetActivatable(selectable);
                    _searchResults.Append(listRow);
                    // Heading rows are stored as -1, which every reader of this list treats as
                    // "not a hit".
                    _searchRowHit.Add(selectable ? row.Hit : -1);
                    A11y.Label(listRow, selectable
                        ? SearchText.Spoken(_search.Hits[row.Hit])
                        : SearchText.SpokenHeader(row.Title, row.Count));
                    // The accumulator's selected hit is selected again after the rebuild, so a
                    // refresh doesn't lose the reader's place.
                    if (selectable && _search.Selected == row.Hit) selectedRow = listRow;
                }
            if (selectedRow is not null) _searchResults.SelectRow(selectedRow);
        }
        finally { _syncingSearchList = false; }
        UpdateSearchStatus();
    }

    // File and sheet rows are captioned and just carry counts. Hit rows show the match in bold within
    // its text; for markups the detail goes beneath and a comment icon in front.
    Widget RowWidget(SearchRow row, out bool selectable)
    {
        // Only hit rows can be selected or activated; file and sheet headings are captions.
        selectable = row.Kind == SearchRowKind.Hit;
        if (row.Kind != SearchRowKind.Hit)
        {
            var line = Box.New(Orientation.Horizontal, 6);
            line.AddCssClass("rs-sheet-row");
            var label = Label.New(
                row.Kind == SearchRowKind.File ? SearchText.FileTitle(row) : row.Title.ToUpperInvariant());
            label.AddCssClass(row.Kind == SearchRowKind.File ? "rs-search-file" : "rs-search-sheet");
            label.SetXalign(0);
            label.SetHexpand(true);
            // File names are cut in the middle, keeping both ends visible; sheet titles are cut at
            // the end.
            label.SetEllipsize(row.Kind == SearchRowKind.File
                ? Pango.EllipsizeMode.Middle
                : Pango.EllipsizeMode.End);
            // A one-character maximum with hexpand lets the label shrink to the row and ellipsize,
            // instead of widening the panel.
            label.SetMaxWidthChars(1);
            // The invariant culture keeps the digits free of locale grouping.
            var n = Label.New(row.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            n.AddCssClass("rs-search-count");
            line.Append(label);
            line.Append(n);
            return line;
        }
        var hit = _search.Hits[row.Hit];
        var (before, matched, after) = SearchText.Split(hit);
        var text = Label.New("");
        // Every part is escaped because `SetMarkup` parses Pango markup; the bold tags appear only
        // when the match is non-empty.
        text.SetMarkup(Escape(before) + (matched.Length > 0 ? "<b>" + Escape(matched) + "</b>" : "") + Escape(after));
        text.AddCssClass("rs-search-hit");
        text.SetXalign(0);
        text.SetEllipsize(Pango.EllipsizeMode.End);
        text.SetMaxWidthChars(1);
        text.SetHexpand(true);
        // The tooltip prefers the snippet and falls back to the hit's text when the snippet is
        // empty.
        text.SetTooltipText(hit.Snippet.Length > 0 ? hit.Snippet : hit.Text);
        var box = Box.New(Orientation.Vertical, 0);
        box.SetHexpand(true);
        box.Append(text);
        if (hit.IsMarkup)
        {
            var detail = Label.New(SearchText.Detail(hit));
            detail.AddCssClass("rs-dim");
            detail.AddCssClass("rs-search-detail");
            detail.SetXalign(0);
            detail.SetEllipsize(Pango.EllipsizeMode.End);
            detail.SetMaxWidthChars(1);
            box.Append(detail);
        }
        var hitRow = Box.New(Orientation.Horizontal, 6);
        hitRow.AddCssClass("rs-sheet-row");
        hitRow.AddCssClass("rs-search-hit-row");
        // Markup hits get a comment icon and visual hits a shape icon; plain text hits have none.
        if (hit.IsMarkup)
        {
            var note = Image.NewFromIconName("chat-bubble-text-symbolic");
            note.AddCssClass("rs-dim");
            note.SetValign(Align.Start);
            note.SetMarginTop(2);
            hitRow.Append(note);
        }
        else if (hit.IsVisual)
        {
            var shape = Image.NewFromIconName("zoom-fit-best-symbolic");
            shape.AddCssClass("rs-dim");
            shape.SetValign(Align.Start);
            shape.SetMarginTop(2);
            hitRow.Append(shape);
        }
        hitRow.Append(box);
        return hitRow;
    }

    static string Escape(string s)
    {
        // The extra capacity leaves room for a few escapes without regrowing the buffer.
        var sb = new System.Text.StringBuilder(s.Length + 8);
        // Line endings become spaces to keep the hit on one line. Only &, < and > need escaping in
        // label text. For example, "a<b\nc" becomes "a&lt;b c".
        foreach (var ch in s.ReplaceLineEndings(" "))
            sb.Append(ch switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                _ => ch.ToString()
            });
        return sb.ToString();
    }

    void UpdateSearchStatus()
    {
        ShowSearchCount();
        // Without `search()` in the document layer, a fixed notice replaces the accumulator's
        // status.
        _searchStatus.SetLabel(!_hasSearch
            ? "Text search needs search() in the document layer, which this " +
              "version doesn't have yet."
            : _search.StatusText);
    }

    // Up/Down move the selected hit, and jump to it when it's in the open file.
    void MoveSearchSelection(int delta)
    {
        // A null step means there is nothing to move to, and the selection stays as it is.
        if (_search.Step(delta) is not int hit) return;
        SelectHitRow(hit);
        // Hits in another file are only selected here; opening them waits for Return or
        // activation.
        if (IsOpenFileKey(_search.Hits[hit].Key)) JumpToHit(hit);
        UpdateSearchStatus();
    }

    // Selects the hit's row and scrolls it into view — with its heading, when the hit is the first
    // under one.
    void SelectHitRow(int hit)
    {
        // -1 means the hit has no row yet, for example before the list's next rebuild.
        var index = _searchRowHit.IndexOf(hit);
        if (index < 0) return;
        var row = _searchResults.GetRowAtIndex(index);
        if (row is null) return;
        // Selecting under the flag keeps `SearchRowSelected` from jumping a second time.
        _syncingSearchList = true;
        try
        {
            _searchResults.SelectRow(row);
        }
        finally { _syncingSearchList = false; }
        var vadj = _searchScroll.GetVadjustment();
        // The row's top is taken in list coordinates, which is what the scroll adjustment's value
        // measures.
        if (vadj is null || !row.TranslateCoordinates(_searchResults, 0, 0, out _, out var rowTop)) return;
        // When the row directly above is a heading, scrolling starts from that heading: a first
        // hit at index 5 under a heading at index 4 brings both into view.
        if (index > 0 && _searchRowHit[index - 1] < 0 &&
            _searchResults.GetRowAtIndex(index - 1) is { } heading &&
            heading.TranslateCoordinates(_searchResults, 0, 0, out _, out var topY)) rowTop = topY;
        var rowBottom = rowTop + row.GetHeight();
        var pageSize = vadj.GetPageSize();
        var value = vadj.GetValue();
        // Scrolls as little as possible. With value 100, page size 300 and a row spanning 380 to
        // 420, the row lies below 400, so the value becomes 120.
        if (rowTop < value) vadj.SetValue(rowTop);
        else if (rowBottom > value + pageSize) vadj.SetValue(rowBottom - pageSize);
    }

    void SearchRowSelected(ListBoxRow? row)
    {
        // Selections made by code and deselection (a null row) are ignored.
        if (_syncingSearchList || row is null) return;
        var index = row.GetIndex();
        if (index < 0 || index >= _searchRowHit.Count) return;
        var hit = _searchRowHit[index];
        if (hit < 0) return;
        _search.Select(hit);
        ShowSearchCount();
        // The `Jumped` check skips the page jump when this hit is already the one last jumped to.
        if (IsOpenFileKey(_search.Hits[hit].Key) && _search.Jumped != hit) JumpToHit(hit);
    }

    void ActivateSearchRow(int index)
    {
        if (index < 0 || index >= _searchRowHit.Count) return;
        var hit = _searchRowHit[index];
        if (hit >= 0) JumpToHit(hit);
    }

    // An empty key stands for the open file.
    bool IsOpenFileKey(string key) =>
        key.Length == 0 || (OpenKey ?? _path) is { } open && SetPaths.Comparer.Equals(key, open);

    // Find Next/Previous walks the hits; with none to step to, Find Next goes to a sheet and Find
    // Previous beeps.
    void FindStep(int delta)
    {
        // Stepping happens only while results are shown, so Find Next with none falls through to
        // sheet navigation.
        if (_search.Shown && _search.Step(delta) is int hit) JumpToHit(hit);
        else if (delta > 0) GoToSheetAsync();
        else Window.GetDisplay()?.Beep();
    }

    // A step lands on the hit — in the open file the page goes to it, in another file of the set the
    // file is opened first and the hit shown when it arrives.
    void JumpToHit(int index)
    {
        // Out-of-range indexes, including -1 from a heading, do nothing.
        if (index < 0 || index >= _search.Hits.Count) return;
        _search.Jump(index);
        SelectHitRow(index);
        ShowSearchCount();
        var hit = _search.Hits[index];
        if (IsOpenFileKey(hit.Key))
        {
            // Without `goToHit` the page only turns to the hit's page; with it, the whole hit is
            // passed as JSON.
            if (!_hasGoToHit) Call($"goTo({hit.Page})");
            else Call("goToHit(" + hit.ToJson().ToJsonString() + ")");
        }
        else OpenHitInOtherFileAsync(hit);
    }

    async Task OpenHitInOtherFileAsync(TextHit hit)
    {
        // The file's hits are gathered now, to be shown once it has opened.
        var same = _search.HitsOf(hit.Key);
        if (_dirty && !await SaveAsync(false)) return; // Unsaved edits that wouldn't save.
        _afterOpen = (hit.Key, () => RunScriptAsync(SearchScripts.ShowAfterOpen(same, hit)));
        // When the file fails to open, the pending after-open action is dropped, so it can't fire
        // for a later file.
        if (!await OpenSetFileAsync(hit.Key)) _afterOpen = null;
    }

    async Task ReplaceInMarkupsAsync()
    {
        // Checks run in order: loaded document, edition, non-empty query, then page-layer support;
        // each failure explains itself and stops.
        if (!_loaded) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }
        var query = _searchBox.GetText().Trim();
        if (query.Length == 0)
        {
            ShowSearch();
            await Dialogs.InfoAsync(Window, "Type the text to replace in the search field first.", "");
            return;
        }
        if (!_hasReplace)
        {
            await Dialogs.InfoAsync(Window, "This version of Allelin PDF can't replace text in markups.", "");
            return;
        }
        var options = _searchOptions;
        var with = await Dialogs.AskTextAsync(
            Window,
            SearchText.ReplaceTitle(query),
            SearchText.ReplaceInfo(DisplayName, options.Regex) + "\n\nReplace with:",
            "",
            "Continue");
        // `_closed` is checked after every await, because the window can close while a dialog or
        // page call is pending.
        if (with is null || _closed) return;
        // The dry run only counts replacements and markups; nothing changes until the reader
        // confirms.
        var preview = await ReplaceCallAsync(query, with, options, dryRun: true);
        if (_closed) return;
        if (preview.Error.Length > 0) { await Dialogs.InfoAsync(Window, "Couldn't replace", preview.Error); return; }
        // Zero replacements explains what Replace covers, since drawing text and stamps are never
        // changed.
        if (preview.Replacements == 0)
        {
            await Dialogs.InfoAsync(
                Window,
                SearchText.ReplaceNoneTitle(query),
                "Replace changes subjects, comments and replies (not the drawing's text, measurements or " +
                "stamps).");
            return;
        }
        if (!await Dialogs.ConfirmAsync(
                Window,
                SearchText.ReplaceConfirmTitle(preview.Replacements, preview.Markups),
                SearchText.ReplaceConfirmBody(query, with),
                "Replace",
                false) || _closed) return;
        var done = await ReplaceCallAsync(query, with, options, dryRun: false);
        if (_closed) return;
        if (done.Error.Length > 0) await Dialogs.InfoAsync(Window, "Couldn't replace", done.Error);
        // A shown search re-runs so the list reflects the rewritten markup text.
        if (_search.Shown) RunSearch();
    }

    async Task<ReplaceResult> ReplaceCallAsync(
        string query,
        string with,
        SearchOptions options,
        bool dryRun)
    {
        // The page script receives the arguments as `q`, `w` and `o`, built by `ReplaceArgs` with
        // the dry-run flag.
        var result = await PageAsync(
            "return window.allelin.replaceInMarkups(q, w, o)",
            SearchScripts.ReplaceArgs(query, with, options, dryRun));
        // A failed page call becomes a result with zero counts and the page's error, so callers
        // check only `Error`.
        return result.Ok ? ReplaceResult.Parse(result.Value) : new ReplaceResult(0, 0, result.Error);
    }

    // Queues one SyncSections for when the main loop is idle, however many edits ask for it.
    void QueueSyncSections()
    {
        // No queueing once closed, while a sync is already queued, or while `SyncSections` is
        // running.
        if (_sectionsQueued || _closed || _syncingSections) return;
        _sectionsQueued = true;
        GLib.Functions.IdleAdd(IdlePriority, () =>
        {
            _sectionsQueued = false;
            if (!_closed) SyncSections();
            // Returning false removes the idle source, so each queued request runs `SyncSections`
            // once.
            return false;
        });
    }
}
