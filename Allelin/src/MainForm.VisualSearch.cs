/*
 * Drives the search panel in two ways. In visual search, the user boxes a symbol and the page
 * finds look-alikes. In text search, the field's query runs over the open file or a whole set,
 * with matching bookmark titles listed after the hits. The controls feed SearchModeChosen,
 * VisualOptionsChanged and RunSearch. Results arrive either through PickSymbolAsync's page call or
 * through the On… handlers, and are accepted into _search. ShowSearchResults then rebuilds the
 * list and ends by calling SyncVisualSearch and UpdateSearchStatus. The counters _searchRun and
 * _visualRun tag each run, so answers from a superseded run are dropped.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The window's visual search - the toolbar and sidebar controls that drive it, the
/// pick gesture, and acting on the finds - kept apart from the rest of the window's code.
/// </summary>
internal sealed partial class MainForm
{
    /// <summary>
    /// Creates the mode chips and wires every control of the visual bar. Both bars are sized in
    /// device units through Dev.
    /// </summary>
    private void BuildVisualSearch()
    {
        // Chip i stands for (SearchMode)i, so ModeNames must list the modes in the enum's order.
        // Index 2 is the chip that SyncVisualSearch gates on the visual-search rule.
        _modeChips = VisualSearch.ModeNames.Select((name, i) => new SearchChip(
            name, false, AccessibleRole.RadioButton, name, i == 2 ? "Find a symbol boxed on the sheet" : name)
        {
            Size = new Size(Dev(72), Dev(22)), Margin = new Padding(0, 0, Dev(2), 0)
        }).ToArray();
        for (var i = 0; i < _modeChips.Length; i++)
        {
            // The mode is copied into a local on each pass. A lambda capturing the for-loop's i
            // would see its final value.
            var mode = (SearchMode) i;
            _modeChips[i].Activated += (_, _) => SearchModeChosen(mode);
        }
        foreach (var chip in _modeChips) _searchModeBar.Controls.Add(chip);
        _searchModeBar.AccessibleName = "Search for";
        _searchModeBar.Padding = new Padding(Dev(6), Dev(2), Dev(6), 0);
        _searchModeBar.Height = Dev(26);

        _thresholdSlider.Width = Dev(110);
        _thresholdSlider.Height = Dev(26);
        _thresholdSlider.AccessibleName = "Match threshold";
        foreach (var (control, tip) in new (Control, string)[]
        {
            (_pickSymbolButton, "Drag a box around a symbol on the sheet to find every other one"),
            (_thresholdSlider, "Match threshold: how closely a place must look like the symbol"),
            (_rotationsCheck, "Also find the symbol turned 90°, 180° and 270°"),
            (_sizesCheck, "Also find the symbol up to 10 % smaller or larger"),
            (_allSheetsCheck, "Search every sheet of the document, not only this one"),
            (_placeCountsButton, "A Count markup on every symbol found, with the Count tool's symbol"),
            (_markRedactionButton, "A redaction mark over every symbol found"),
        })
            _searchTips.SetToolTip(control, tip);
        _pickSymbolButton.Click += (_, _) => PickSymbolAsync();
        // The label follows every value change while dragging, in invariant culture (for example
        // "85 %"). The options are rebuilt only on mouse or key release.
        _thresholdSlider.ValueChanged += (_, _) =>
            _thresholdLabel.Text = string.Create(CultureInfo.InvariantCulture, $"{_thresholdSlider.Value} %");
        _thresholdSlider.MouseUp += (_, _) => VisualOptionsChanged();
        _thresholdSlider.KeyUp += (_, _) => VisualOptionsChanged();
        foreach (var box in new[] { _rotationsCheck, _sizesCheck, _allSheetsCheck })
            box.CheckedChanged += (_, _) => VisualOptionsChanged();
        // The script refers to the hits as h, which VisualActAsync supplies from the current hits.
        _placeCountsButton.Click += (_, _) => VisualActAsync("return window.allelin.visualSearch.placeCounts(h, null)");
        _markRedactionButton.Click += (_, _) => VisualActAsync("return window.allelin.visualSearch.markForRedaction(h, null)");

        _visualBar.Controls.AddRange([_pickSymbolButton, _thresholdSlider, _thresholdLabel,
            _rotationsCheck, _sizesCheck, _allSheetsCheck, _placeCountsButton, _markRedactionButton]);
        _visualBar.Padding = new Padding(Dev(6), Dev(2), Dev(6), Dev(2));
        _visualBar.Height = Dev(92);
        // Decided edition rules apply from the first frame.
        SyncVisualSearch();
    }

    /// <summary>Keeps the mode chips and the visual bar in step with the search state.</summary>
    private void SyncVisualSearch()
    {
        // An empty chip array means BuildVisualSearch has not run yet. The _modeChips[2] access
        // below would fail in that case.
        if (_modeChips.Length == 0)
            return;
        // Writing the checkboxes below raises CheckedChanged. The flag makes VisualOptionsChanged
        // ignore those events, and finally clears the flag even if a step throws.
        _syncingVisual = true;
        try
        {
            var allowed = EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro);
            // When the edition does not allow Visual, the mode falls back to Text. That way no
            // checked chip is left on a disabled mode.
            if (!allowed && _searchMode == SearchMode.Visual)
                _searchMode = SearchMode.Text;
            for (var i = 0; i < _modeChips.Length; i++)
                _modeChips[i].Checked = (int) _searchMode == i;
            _modeChips[2].Enabled = allowed && _ready;
            _searchTips.SetToolTip(_modeChips[2], allowed
                ? "Find a symbol boxed on the sheet"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");

            var visual = _searchMode == SearchMode.Visual;
            _visualBar.Visible = visual;
            _searchOptionsBar.Visible = !visual;
            _markupsChip.Visible = _searchMode != SearchMode.Markups;
            // The threshold is stored as a fraction, so 0.85 becomes slider value 85.
            _thresholdSlider.Value = (int) Math.Round(_visualOptions.Threshold * 100);
            _thresholdLabel.Text = _visualOptions.ThresholdText;
            _rotationsCheck.Checked = _visualOptions.Rotations;
            _sizesCheck.Checked = _visualOptions.Sizes;
            _allSheetsCheck.Checked = _visualOptions.AllSheets;
            // Acting on hits needs a visual search with at least one hit and a ready page.
            var usable = _search.IsVisual && _search.Hits.Count > 0 && _ready;
            _placeCountsButton.Enabled = usable;
            _markRedactionButton.Enabled = usable;
            // Picking also needs an open document id, matching PickSymbolAsync's own checks.
            _pickSymbolButton.Enabled = allowed && _ready && _docId != null;
            _searchTips.SetToolTip(_pickSymbolButton, allowed
                ? "Drag a box around a symbol on the sheet to find every other one"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            _searchTips.SetToolTip(_placeCountsButton, allowed
                ? "A Count markup on every symbol found, with the Count tool's symbol"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
            _searchTips.SetToolTip(_markRedactionButton, allowed
                ? "A redaction mark over every symbol found"
                : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        }
        finally
        {
            _syncingVisual = false;
        }
    }

    private void SearchModeChosen(SearchMode mode)
    {
        // Choosing a disallowed Visual mode changes nothing. The sync puts the check back on the
        // current mode's chip.
        if (mode == SearchMode.Visual
            && !EditionRules.Allowed(EditionFeature.VisualSearch, Edition.IsPro))
        {
            SyncVisualSearch();
            return;
        }
        var previous = _searchMode;
        _searchMode = mode;
        // Leaving visual mode clears the visual results. Moving between two other modes reruns a
        // shown search, because ToJson takes the mode into account.
        if (mode != SearchMode.Visual && _search.IsVisual)
            ClearSearch();
        else if (mode != SearchMode.Visual && previous != mode && _search.Shown)
            RunSearch();
        // SyncSearchScope hides the scope chips in visual mode and finishes with SyncVisualSearch,
        // which refreshes the chips.
        SyncSearchScope();
    }

    private void VisualOptionsChanged()
    {
        // Ignored while SyncVisualSearch is writing the controls.
        if (_syncingVisual)
            return;
        // A slider value of 85 gives 0.85, which passes through Clamp before it is stored.
        _visualOptions = new VisualSearchOptions(
            VisualSearchOptions.Clamp(_thresholdSlider.Value / 100.0),
            _rotationsCheck.Checked, _sizesCheck.Checked, _allSheetsCheck.Checked);
        // While visual results show and a picked source is remembered, the search reruns at once
        // on that page and rectangle with the new options. No new drag is needed.
        if (_search.IsVisual && _visualSource is { } source)
            PickSymbolAsync(source.Item1, source.Item2);
    }

    /// <summary>
    /// The pick gesture: asks the page to show the picking overlay, then waits for
    /// the drag and runs the search - one call the page holds open until then - or
    /// starts the search itself from a remembered rectangle.
    /// </summary>
    private async Task PickSymbolAsync(int? page = null, double[]? rect = null)
    {
        // Requires a ready page, an open document and a passing RequirePro check.
        if (!_ready || _docId == null || !RequirePro())
            return;
        if (_setSearchRunning || _visualRunning)
            Call("cancelSearch", []); // the overlay outranks a background search
        _setSearchRunning = false;
        _visualRunning = true;
        // Both counters move. Incrementing _searchRun makes any text or set run that is still
        // answering stale, and run is this pick's own token, checked when the page replies.
        _searchRun++;
        var run = ++_visualRun;
        // The state is reset to an empty visual run in file scope before the page is asked, so the
        // panel shows the prompt straight away.
        _searchMode = SearchMode.Visual;
        _searchedText = "";
        _modelHits = [];
        _search.Begin("Visual search", _searchOptions, SearchScope.File);
        _search.SetProgress(rect == null
            ? "Drag a box around a symbol on the sheet"
            : "Looking for the symbol…");
        ShowSearchResults();
        SyncVisualSearch();
        // Without a rectangle, the page shows the pick overlay and the call may stay open for up
        // to an hour while the user drags. With a rectangle, as VisualOptionsChanged passes one,
        // the search runs directly. A null page would become 0.
        var result = rect == null
            ? await PageAsync("return await window.allelin.visualSearch.pick(o)",
                VisualSearch.PickArgs(_visualOptions), TimeSpan.FromHours(1))
            : await PageAsync("return await window.allelin.visualSearch.run(o)",
                VisualSearch.RunArgs(_visualOptions, page.GetValueOrDefault(), rect));
        // A newer pick or a closed window makes this reply stale. It is dropped without touching
        // _visualRunning, which the newer pick now owns.
        if (IsDisposed || run != _visualRun)
            return;
        _visualRunning = false;
        if (!_search.IsVisual)
            return; // the user switched to another mode while it searched
        _search.SetProgress("");
        // A failed call finishes with its error. A parsed batch is accepted under the open key,
        // falling back to the path and then to "". A non-empty batch error becomes the finish
        // message. A reply that cannot be parsed clears the search.
        if (!result.Ok)
        {
            _search.Finish(result.Error);
        }
        else if (VisualSearch.Result(result.Value) is { } batch)
        {
            _search.Accept(batch, OpenKey ?? _path ?? "", Path.GetFileName(_path ?? ""));
            _search.Finish(batch.Error.Length > 0 ? batch.Error : null);
            // The page is then asked for the page and rectangle it last searched. These are kept
            // so that later option changes can rerun the search.
            var source = await PageAsync("return window.allelin.visualSearch.last()", new JsonObject());
            if (source.Ok && VisualSearch.Source(source.Value) is { } picked)
                _visualSource = picked;
        }
        else
        {
            _search.Clear();
        }
        ShowSearchResults();
        SyncVisualSearch();
    }

    /// <summary>Acts on the current visual search's hits - Count markups or redaction marks.</summary>
    private async Task VisualActAsync(string body)
    {
        // Does nothing without visual hits. The page's reply is not examined.
        if (!_search.IsVisual || _search.Hits.Count == 0 || !RequirePro())
            return;
        await PageAsync(body, VisualSearch.HitsArgs(_search.Hits));
    }

    /// <summary>Progress from the picked round, while its waiting call is open.</summary>
    private void OnVisualSearchProgress(string type, JsonElement m)
    {
        // Ignored unless visual results are showing, and ignored when the page marks the round as
        // cancelled. A picked message means the drag is done. Any other message turns done and
        // total into the progress text.
        if (!_search.IsVisual || PageMessage.Bool(m, "cancelled"))
            return;
        _search.SetProgress(type == "visualSearchPicked"
            ? "Looking for the symbol…"
            : VisualSearch.Progress(PageMessage.Int(m, "done"), PageMessage.Int(m, "total")));
        UpdateSearchStatus();
    }

    // ===== Find: the text search the field runs, listed in the search panel =====

    /// <summary>A fresh search of the field's text in the open file, or with a set open and listed
    /// the whole set; the hits are listed in the panel.</summary>
    private void RunSearch()
    {
        // An empty trimmed query clears the search instead of running one.
        var query = _searchBox.Text.Trim();
        _searchedText = query;
        if (query.Length == 0) { ClearSearch(); return; }
        var scope = SearchScopeNow;
        // Set scope falls back to File unless whole-set search is allowed, the page is ready, and
        // the page has searchSet.
        if (scope == SearchScope.Set && !(EditionRules.Allowed(EditionFeature.WholeSetSearch, Edition.IsPro)
                && _ready && HasPageFunction("searchSet")))
            scope = SearchScope.File;
        // The page drops the set search still in flight before a new one begins.
        if (_setSearchRunning) Call("cancelSearch", []);
        // Incrementing _searchRun before Begin marks every earlier run as stale.
        _searchRun++;
        _search.Begin(query, _searchOptions, scope);
        RefreshModelSearch();
        // A page without search() gets an empty, completed search.
        if (!HasPageFunction("search"))
        {
            // Nothing to match against: an empty, completed search shows the status text.
            _search.Finish();
            ShowSearchResults();
            return;
        }
        // The run, query and options are captured now, so later changes to the fields do not reach
        // the queued set search. The queue's task is discarded. A file search is a direct page
        // call with no awaited result.
        if (scope == SearchScope.Set)
        {
            _setSearchRunning = true;
            var run = _searchRun;
            var options = _searchOptions;
            _ = InSetQueueAsync(() => SearchSetAsync(run, query, options));
        }
        else
            Call("search", query, _searchOptions.ToJson(_searchMode));
        // The list is shown immediately, before any hits arrive, so the search's state is visible.
        ShowSearchResults();
    }

    private void ClearSearch()
    {
        if (_setSearchRunning) Call("cancelSearch", []);
        _setSearchRunning = false;
        // Bumped here too, so a set search finishing after the clear leaves the flag alone.
        _searchRun++;
        _searchedText = "";
        _modelHits = [];
        // Only a search that was shown has highlights to remove, and only a page with clearSearch
        // can remove them.
        var hadHighlights = _search.Shown;
        _search.Clear();
        if (hadHighlights && HasPageFunction("clearSearch")) Call("clearSearch", []);
        ShowSearchResults();
    }

    /// <summary>A finished load runs the field's search again; a set search keeps its results.</summary>
    private void RerunSearchAfterLoad()
    {
        // A shown set search with its set still open survives the load. Otherwise the field's
        // text, if any, is searched again in the new file.
        if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder != null) return;
        if (_searchBox.Text.Trim().Length > 0) RunSearch();
    }

    private void ResetSearchForNewDocument()
    {
        // Same rule as RerunSearchAfterLoad: set results last across documents of the open set,
        // and everything else is cleared.
        if (_search.Shown && _search.Scope == SearchScope.Set && _setFolder != null) return;
        _search.Clear();
        _searchedText = "";
        _modelHits = [];
        ShowSearchResults();
    }

    private void OnSearchResults(SearchBatch batch)
    {
        // The list is rebuilt only when Accept reports that the batch was taken. The batch is
        // keyed to the open file, falling back to the path and then to "".
        if (_search.Accept(batch, OpenKey ?? _path ?? "", Path.GetFileName(_path ?? "")))
            ShowSearchResults();
    }

    private void OnSearchProgress(SearchProgressMessage progress)
    {
        // Progress updates only the count and status line, not the list.
        if (_search.Accept(progress)) UpdateSearchStatus();
    }

    private void OnSearchIndex(SearchIndexMessage message)
    {
        // Invalid messages are dropped. The index is noted at once on the UI thread, and only the
        // cache write is deferred.
        if (!message.Valid) return;
        _searchIndexes.Note(message.Key, message.Stamp);
        var (key, stamp, index) = (message.Key, message.Stamp, message.Index);
        // Cache writes run one at a time, in arrival order, off the UI thread.
        _searchIndexWrites = _searchIndexWrites.ContinueWith(_ => TextIndexCache.Write(key, stamp, index), TaskScheduler.Default);
    }

    /// <summary>The bookmarks whose titles hold the searched text, listed after the text hits.</summary>
    private void RefreshModelSearch()
    {
        var query = _searchedText;
        // Empty for an empty query or a visual search. Otherwise it holds every bookmark whose
        // title contains the query, ignoring case in the current culture. A bookmark with no page
        // is stored with -1.
        _modelHits = query.Length == 0 || _search.IsVisual ? [] :
            [.. _bookmarks.Where(b => b.Title.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .Select(b => new SearchListItem { Kind = SearchItemKind.ModelHit, Title = b.Title, Page = b.Page ?? -1, Bookmark = b })];
        // Redrawn only while a search is shown, since the model hits are listed only then.
        if (_search.Shown) ShowSearchResults();
    }

    /// <summary>The panel's list, rebuilt from the search state and the model hits.</summary>
    private void ShowSearchResults()
    {
        // The flag is held throughout the rebuild, including the SelectedIndex change, and finally
        // clears it.
        _syncingSearchList = true;
        try
        {
            _searchItems.Clear();
            var selected = -1;
            if (_search.Shown)
            {
                // Rows come from _search, and the row holding the selected hit supplies the index
                // to select. Rows that are neither hits nor files become sheet headers. A file
                // header is marked Open when its key equals the open key under SetPaths.Comparer.
                foreach (var row in _search.Rows(OpenKey ?? _path))
                {
                    if (row.Kind == SearchRowKind.Hit && _search.Selected == row.Hit) selected = _searchItems.Count;
                    _searchItems.Add(row.Kind switch
                    {
                        SearchRowKind.Hit => new SearchListItem { Kind = SearchItemKind.Hit, HitIndex = row.Hit, Hit = _search.Hits[row.Hit], Page = _search.Hits[row.Hit].Page },
                        SearchRowKind.File => new SearchListItem { Kind = SearchItemKind.FileHeader, Title = row.Title, Count = row.Count,
                            Open = OpenKey != null && SetPaths.Comparer.Equals(row.Key, OpenKey) },
                        _ => new SearchListItem { Kind = SearchItemKind.SheetHeader, Title = row.Title, Count = row.Count },
                    });
                }
                // Bookmark hits follow the text rows under their own header with a count.
                if (_modelHits.Count > 0)
                {
                    _searchItems.Add(new SearchListItem { Kind = SearchItemKind.ModelHeader, Title = "Bookmarks", Count = _modelHits.Count });
                    _searchItems.AddRange(_modelHits);
                }
            }
            _searchResults.BeginUpdate();
            _searchResults.Items.Clear();
            _searchResults.Items.AddRange([.. _searchItems]);
            // When the selected hit is not among the rows, the value stays -1 and nothing is
            // selected.
            _searchResults.SelectedIndex = selected;
            _searchResults.EndUpdate();
        }
        finally { _syncingSearchList = false; }
        // Runs after the flag is cleared, so the controls and status reflect the rebuilt list.
        SyncVisualSearch();
        UpdateSearchStatus();
    }

    private void UpdateSearchStatus()
    {
        _searchCount.Text = _search.CountText;
        _searchCount.Visible = _searchCount.Text.Length > 0;
        // When the page is ready but lacks search(), a notice replaces _search's status text.
        _searchStatus.Text = _ready && !HasPageFunction("search")
            ? "Text search needs search() in the document layer, which this version doesn't have yet."
            : _search.StatusText;
    }

    /// <summary>The scope chips follow the list's scope; they show only with a set open.</summary>
    private void SyncSearchScope()
    {
        // A set counts as open only with a folder and at least one file. "This file" is checked
        // whenever no set is open, whatever _listScope holds.
        var setOpen = _setFolder != null && _setFiles.Count > 0;
        _searchScopeBar.Visible = setOpen && _searchMode != SearchMode.Visual;
        _thisFileChip.Checked = _listScope == ListScope.File || !setOpen;
        _wholeSetChip.Checked = setOpen && _listScope == ListScope.Set;
        // "Whole set" is enabled only on Pro with a ready page. Its tooltip switches on the same
        // Pro test.
        _wholeSetChip.Enabled = Edition.IsPro && _ready;
        _searchTips.SetToolTip(_wholeSetChip, Edition.IsPro
            ? "List the open file's markups, or every file of the set's"
            : "Buy Allelin PDF to use this. After the free trial, Allelin PDF without a license opens, searches and prints drawings.");
        SyncVisualSearch();
    }
}
