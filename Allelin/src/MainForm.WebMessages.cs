using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Drawing.Printing;

namespace Allelin;

sealed partial class MainForm : Form
{
    void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Any message whose source page is not under ResourceBase is dropped before parsing, so no
        // handler below ever sees it.
        if (!e.Source.StartsWith(ResourceBase, StringComparison.OrdinalIgnoreCase))
            return;   // only our own bundled pages may talk to us

        JsonDocument doc;
        try { doc = JsonDocument.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }

        // The document is disposed when this block ends, and its JsonElements are invalid after
        // that. Every handler run later through BeginInvoke is therefore given values parsed here,
        // never m itself.
        using (doc)
        {
            var m = doc.RootElement;
            // SplitIntercept gets the first look at every message. When it returns true, the
            // switch below never runs for that message.
            if (SplitIntercept(sender, m))
                return;
            switch (PageMessage.Type(m))
            {

            // ---------- page → host ----------

            case "ready":
                OnPageReady();
                break;

            case "page":
                OnPageShown(PageMessage.Page(m));
                break;

            case "view":
                OnView(PageMessage.Num(m, "zoom"));
                break;

            case "selection":
                OnSelection(SelectionChanged.Parse(m));
                break;

            case "markups":
                OnMarkups(PageMessage.Markups(m));
                break;

            case "sequenceGap":
                OnSequenceGap(SequenceGap.Parse(m));
                break;

            case "tool":
                OnToolChanged(PageMessage.Str(m, "name"));
                break;

            case "editing":
                OnPageEditing(m);
                break;

            case "typedLength":
                OnTypedLength(PageMessage.TypedLength(m));
                break;

            case "form":
                OnFormMessage(FormMessage.Parse(m));
                break;

            case "formField":
                OnFormFieldMessage(FormFieldMessage.Parse(m));
                break;

            case "formAlert":
                // Parsed now, before the document is disposed; only the parsed result goes into
                // the posted call.
                var formAlert = FormAlertMessage.Parse(m);
                BeginInvoke(() => OnFormAlert(formAlert));
                break;

            case "textSelection":
                OnTextSelection(PageMessage.TextSelection(m));
                break;

            case "calibrate":
                // Parsed before the post for the same reason: m is invalid once the using block
                // ends.
                var calibrate = PageMessage.Calibrate(m);
                BeginInvoke(() => OnCalibrate(calibrate));
                break;

            case "measure":
                ScheduleModelRefresh();
                break;

            case "cutout":
                // Parsed here; OnCutout runs later, after the document is gone.
                var cutout = Cutouts.Parse(m);
                BeginInvoke(() => OnCutout(cutout));
                break;

            case "context":
                OnContext(SplitContextRequest(PageMessage.Context(m)));
                break;

            case "openLink":
                OnOpenLink(m);
                break;

            case "saved":
                var savedMessage = SaveMessages.Saved(m);
                OnSaved(savedMessage.Dirty, savedMessage.Compacted);
                break;

            case "autosaveFailed":
                OnAutosaveFailed(SaveMessages.AutosaveFailed(m));
                break;

            case "protected":
                OnProtected(SaveMessages.Protected(m));
                break;

            case "saveFailed":
                var saveFailure = PageMessage.SaveFailed(m);
                // The order of these tests matters. "export" and "extract" go to the export path
                // first. Markup-exchange export failures are then swallowed here. A signed-save
                // refusal is tried next, and only the rest count as a plain save failure.
                if (saveFailure.Message is "export" or "extract") OnExportFailed(saveFailure.Status, null);
                else if (MarkupExchange.IsExportFailure(saveFailure.Message)) { }
                else if (SignedSave.FromFailure(m) is { } signedRefusal) OnSignedRefusal(signedRefusal);
                else OnSaveFailed(saveFailure.Status, saveFailure.Message);
                break;

            case "editText":
                OnEditText(m);
                break;

            case "dynamicFill":
                OnDynamicFill(DynamicFillRules.Parse(m));
                break;

            case "exported":
                OnExported(PageMessage.Int(m, "bytes"));
                break;

            case "markupsImported":
                var imported = ImportReport.FromMessage(m);
                BeginInvoke(() => OnMarkupsImported(imported));
                break;

            case "batchProgress":
                OnBatchProgress(BatchProgressMessage.Parse(m));
                break;

            case "docToolsProgress":
                OnDocToolsProgress(DocToolsProgressMessage.Parse(m));
                break;

            case "cropDrawn":
                OnCropDrawn(m);
                break;

            case "ocrWanted":
                OnOcrWanted(OcrWanted.Parse(m));
                break;

            case "ocrEdited":
                StoreOcrSidecarAsync();   // a run's text just changed; the sidecar is the store
                break;

            case "printFailed":
                OnPrintFailed(PageMessage.Int(m, "status"), PageMessage.Str(m, "message"));
                break;

            case "viewport":
                // Parsed here so the posted call holds no JsonElement.
                var region = PageMessage.Viewport(m);
                BeginInvoke(() => OnViewport(region));
                break;

            case "autoLinked":
                SetDirty(true);
                ScheduleModelRefresh();
                break;

            case "openFailed":
                OnOpenFailed(PageMessage.OpenFailed(m));
                break;

            case "layers":
                OnLayers(PageMessage.Layers(m));
                break;

            case "searchResults":
                OnSearchResults(PageMessage.SearchResults(m));
                break;

            case "searchProgress":
                OnSearchProgress(SearchProgressMessage.Parse(m));
                break;

            case "visualSearchPicked":
            case "visualSearchProgress":
                OnVisualSearchProgress(PageMessage.Type(m), m);
                break;

            case "searchIndex":
                OnSearchIndex(SearchIndexMessage.Parse(m));
                break;

            case "sheetLabels":
                OnSheetLabels(SheetNaming.ParseLabels(m));
                break;

            case "thumbnail":
                OnThumbnail(PageMessage.Thumbnail(m));
                break;

            case "compare":
                OnCompare(CompareState.Parse(m));
                break;

            case "compareProgress":
                OnCompareProgress(CompareProgressMessage.Parse(m));
                break;

            case "overlayProgress":
                OnOverlayProgress(OverlayProgressMessage.Parse(m));
                break;

            case "slipSheet":
                OnSlipSheeted();
                break;

            case "pages":
                OnPagesChanged(PageOps.Parse(m));
                break;

            case "outline":
                OnOutlineChanged(OutlineChanged.Parse(m));
                break;

            case "syncStatus":
                OnSyncStatus(SyncMessages.Status(m));
                break;

            case "syncPersist":
                OnSyncPersist(m);
                break;

            case "syncVersion":
                OnSyncVersion(SyncMessages.Version(m));
                break;

            case "syncNotice":
                OnSyncNotice(SyncMessages.Notice(m));
                break;

            case "projectTools":
                OnProjectTools(ProjectTools.Parse(m));
                break;

            case "presence":
                OnPresence(m);
                break;

            case "links": case "linkDrawn": case "linkHover": case "linkSelection":
            case "spaces": case "linkEdit": case "linkTarget": case "spaceAdded":
                OnLinkMessage(PageMessage.Type(m), m);
                break;

            // ---------- shell.js event echoes ----------

            case "shellAsync":
                _pageCalls.Complete(m);          // the continuation behind an ExecAsync wait
                break;

            case "shellToolKey":
                OnToolKey(PageMessage.Str(m, "tool"));
                break;

            case "shellOpenFailed":
                OnOpenFailed(PageMessage.Str(m, "text"));
                break;

            case "shellSaveFailed":
                OnSaveFailed(0, PageMessage.Str(m, "text"));
                break;

            case "shellCopyFailed":
                if (PageMessage.Str(m, "fn") == "exportForPrint")
                    OnPrintFailed(0, PageMessage.Str(m, "text"));
                else
                    OnExportFailed(0, PageMessage.Str(m, "text"));
                break;

            case "log":
                break;
            }
        }
    }

    /// <summary>The page loaded and wired itself.</summary>
    async void OnPageReady()
    {
        // _ready is set first because the model and edit paths return early while it is false.
        _ready = true;
        _selectedText = "";
        ResetSetOpsForNewPage();
        await DetectPageFunctionsAsync();
        await AnnounceModelDeltasAsync();
        await DetectRedactionFeaturesAsync();
        await DetectSequenceFeaturesAsync();
        await DetectLinkFeaturesAsync();
        await DetectSheetIndexFeaturesAsync();
        // This must run before SendOpen so the page renders the document read-only from its first
        // frame.
        ApplyReadOnly();            // before the document opens — the page renders to match
        PushAutosave();
        await ApplyAuthorAsync();
        ApplyDefaultScale();
        ApplyDefaultDepth();
        ApplySnap();
        ApplyFillGap();
        PushEditingOptions();
        // Like ApplyReadOnly, this has to reach the page before SendOpen opens the PDF.
        PushOcrAuto();              // before the PDF opens
        ApplyPresenceVisibility();
        ApplyInvertDrawing();
        LoadStampLibraryAsync();

        // The per-document state is reset before SendOpen, so the new document starts with no
        // compare and the select tool.
        _compare = null;
        ResetForm();
        UpdateCommands();
        _tool = "select";
        UpdateToolButtons();
        SendOpen();
        // A pending join runs only after the open has been sent.
        RunPendingJoin();
    }

    /// <summary>The page said the file isn't a readable PDF — say so, as a dialog, and stop waiting for a page that will never render.</summary>
    void OnOpenFailed(string reason)
    {
        // A null _docId means the report belongs to a file that has since been closed. A set
        // _openError means the dialog was already shown; later reports are ignored until something
        // clears it.
        if (_openError is not null || _docId is null)
            return;   // already told (one dialog per failed open), or a late report for a file that was closed and replaced
        // An empty reason from the page falls back to the fixed text.
        _openError = reason.Length > 0 ? reason : "The file isn't a PDF Allelin PDF can read.";
        _awaitingFirstPage = false;   // no page is coming
        FinishLoadWait(loaded: false);    // a Join waiting on this file stops waiting, too
        UpdateStatusBar();

        // The values are copied into locals so the posted dialog shows what was true now, even if
        // the fields change before it runs.
        reason = _openError;
        var name = DisplayName;
        BeginInvoke(() =>
        {
            // The form may close between posting and running.
            if (IsDisposed) return;
            MessageBox.Show(this, $"\"{name}\" couldn't be opened.\n\n{reason}",
                            Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        });
    }

    /// <summary>A link on the page was followed: open the linked file at its page, or else the link's address.</summary>
    void OnOpenLink(JsonElement m)
    {
        // A file target wins over an address. A link with neither does nothing.
        var t = PageMessage.Link(m);
        if (t.File.Length > 0)
            BeginInvoke(() => OpenLinkedFileAsync(t.File, t.FilePage));
        else if (t.Href.Length > 0)
            BeginInvoke(() => OpenLinkAddress(t.Href));
    }

// ---------- model ----------

    /// <summary>Tells shell.js the host takes pushed model deltas and chunked loads, when the page offers delta reads, and notes whether it took them.</summary>
    async Task AnnounceModelDeltasAsync()
    {
        var taken = HasPageFunction("getModelDelta");
        if (taken)
        {
            // The capability call is guarded in the script, so a page without setShellCapabilities
            // returns an empty string instead of throwing.
            var json = Js.DecodeString(await ExecAsync("(window.allelin && typeof window.allelin.setShellCapabilities === 'function') ? window.allelin.setShellCapabilities({ modelDeltas: true, chunkedLoad: true }) : ''"));
            taken = ModelPush.Took(json);
        }
        // Pushed deltas are used only if the page both offers getModelDelta and confirmed the
        // capability. _pendingPush is cleared so nothing queued for the previous page is applied.
        _pushedDeltas = taken;
        _pendingPush = null;
    }

    /// <summary>Applies a pushed delta without requesting another model read.  Returns false when the delta can't be applied.</summary>
    bool TryApplyPushedDelta(MarkupsChanged change)
    {
        // A false return sends the caller back to a pulled read. That happens when pushing was
        // never agreed, the delta is empty, or no document is open.
        if (!_pushedDeltas || change.Delta.Length == 0 || !_ready || _docId is null)
            return false;
        ModelDelta? applied;
        // Push updates _model in place. A malformed delta ends up as false, not as an exception on
        // the message thread.
        try { applied = DocumentModel.Push(ref _model, change.Delta); }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException) { return false; }
        if (applied is null) return false;

        // The pending timer refresh is cancelled because the model is already current.
        _modelTimer.Stop();
        // Bumping the version makes any pull read already in flight drop its result (see
        // RefreshModelAsync), so an older whole read can't overwrite this delta.
        _modelVersion++;
        // Only the first delta of a burst posts a callback. Later ones fold into _pendingPush with
        // Then, so three quick deltas cause one OnModelChanged carrying the combined change.
        var signalNeeded = _pendingPush is null;
        _pendingPush = _pendingPush?.Then(applied) ?? applied;
        if (signalNeeded)
            BeginInvoke(() =>
            {
                // The pending change is read and cleared when the callback runs, not when it was
                // posted, so deltas that arrived in between are included.
                var coalesced = _pendingPush;
                _pendingPush = null;
                if (coalesced is not null && !IsDisposed)
                    OnModelChanged(coalesced);
            });
        return true;
    }

    /// <summary>Each edit and undo step schedules a refresh 300 ms out (60 ms when a delta read is possible); another in the window starts it over.</summary>
    void ScheduleModelRefresh()
    {
        _modelTimer.Stop();
        // The short interval is used only when a delta read is possible, because a delta read is
        // cheap. Each call restarts the timer, so a burst of edits gives one refresh after the
        // last.
        _modelTimer.Interval = _model.Rev.HasValue && HasPageFunction("getModelDelta") ? 60 : 300;
        _modelTimer.Start();
    }

    /// <summary>
    /// Pulls the page's markup model and re-reads our copy of it — as a delta since
    /// the current revision when the page can, else whole.
    /// </summary>
    async System.Threading.Tasks.Task RefreshModelAsync()
    {
        if (!_ready || _docId is null) return;
        // Every read takes a new version. After the await, a result whose version is no longer
        // current is dropped: the newest request wins even when an older read finishes later.
        var version = ++_modelVersion;   // a newer request (an edit, then an undo, racing the read) wins
        var since = _model.Rev;
        var delta = since.HasValue && HasPageFunction("getModelDelta");
        var script = ModelRead(delta ? since : null);
        var json = Js.DecodeString(await ExecAsync(script));
        // A null result, a closed form or a newer request all leave the model as it is.
        if (json is null || IsDisposed || version != _modelVersion) return;

        // A delta that doesn't apply falls back to a whole read.
        ModelDelta? change = null;
        try
        {
            if (delta)
            {
                // ApplyDelta returns null when the delta can't be applied to this revision (for
                // example, the page's history moved on). The code then does one whole read. change
                // stays null, so listeners treat it as a full change.
                change = _model.ApplyDelta(json);
                if (change is null)
                {
                    json = Js.DecodeString(await ExecAsync(ModelRead(null)));
                    // The same staleness check is repeated because the fallback read awaited
                    // again.
                    if (json is null || IsDisposed || version != _modelVersion) return;
                    _model = DocumentModel.Parse(json);
                }
            }
            else
                _model = DocumentModel.Parse(json);
        }
        catch (FormatException)
        {
            // A read that can't be parsed keeps the previous model, and listeners are not told.
            return;
        }
        OnModelChanged(change);
    }

    /// <summary>The model read a refresh sends: the delta form needs a page that owns it; without a revision, a page that takes pushed deltas is asked for the whole model in delta form (since -1).</summary>
    string ModelRead(long? rev)
    {
        var hasModelDelta = HasPageFunction("getModelDelta");
        if (hasModelDelta && rev.HasValue) return Js.Value("getModelDelta", rev);
        // With no revision yet, a delta-capable page that agreed to pushes is asked for everything
        // since -1, so the answer comes back in delta form.
        return hasModelDelta && _pushedDeltas ? Js.Value("getModelDelta", -1L) : Js.Value("getModel");
    }

    /// <summary>
    /// A null change means the whole model was replaced; a delta lets RefreshList update only what
    /// changed.
    /// </summary>
    void OnModelChanged(ModelDelta? change = null)
    {
        RebuildSheets(fromModel: true);
        RequestThumbnailsOnce();
        NoteRecentModel();
        RefreshList(false, change);
        UpdateInspector();
        UpdateEditOpsCommands();    // the selection may have changed kinds
        UpdateStatusBar();
        RefreshModelSearch();            // stale results re-run to the model's truth
        UpdateCompareCommands();         // the selection may have changed kinds
        FinishChunkedLoad();
    }

    /// <summary>Edits the given markups through the page: each is read fresh from the model, changed on a copy, stamped with one time, and sent back in a single call.</summary>
    async Task EditMarkupsAsync(IEnumerable<string> ids, Action<JsonObject> edit)
    {
        var wanted = ids.ToList();
        if (!_ready || wanted.Count == 0 || !Edition.IsPro)
            return;
        // Ids are looked up after a fresh read, so the edit starts from the page's current version
        // of each markup.
        await RefreshModelAsync();
        var now = DateTimeOffset.UtcNow;
        var edits = new JsonArray();
        foreach (var id in wanted)
        {
            var markup = _model.Find(id);
            // Ids no longer in the model are skipped without notice.
            if (markup is null)
                continue;
            // The edit works on a deep clone; _model is not changed here and catches up through
            // the next refresh.
            var copy = (JsonObject)markup.DeepClone();
            edit(copy);
            // All markups in one call carry the same timestamp.
            edits.Add(Markup.Put(copy, now));
        }
        // Nothing is sent when none of the ids was found.
        if (edits.Count > 0)
            await ExecAsync(Js.Call(EditsFunction, edits));
    }

    /// <summary>The function behind pull-model edits: applyEdits once the page shows it, applyOps before that.</summary>
    string EditsFunction => HasPageFunction("applyEdits") ? "applyEdits" : "applyOps";

// ---------- the Markups menu: columns ----------

    /// <summary>The column-manager dialog over the resolved columns (the document's columns plus every key the markups use); the edited set goes back to the page.</summary>
    void ShowColumnsDialog()
    {
        // Keys used by markups but not declared in the document still appear as columns in the
        // dialog.
        var defs = CustomColumns.Effective(_model.Columns, _model.Markups.SelectMany(m => Markup.Columns(m).Keys));
        var edited = ColumnsDialog.Ask(this, defs, CheckFormulaAsync);
        if (edited is not null)
            Call("setColumns", CustomColumns.ToJson(edited));
    }

    /// <summary>Compiles a formula through the page's <c>checkFormula</c>; null when the page can't say.</summary>
    async Task<string?> CheckFormulaAsync(string formula, IReadOnlyList<ColumnDef> defs, string key)
    {
        if (!HasPageFunction("checkFormula"))
            return null;
        return Js.DecodeString(await ExecAsync(CustomColumns.CheckScript(formula, defs, key)));
    }

    /// <summary>The column rows, shown or hidden with the selection: one "Name:" label plus the matching column control, after the comments box.</summary>
    void ShowColumnRows(IReadOnlyList<JsonObject> selected, bool show, bool editable, bool locked)
    {
        var first = selected.FirstOrDefault();
        // Only the first selected markup's keys widen the columns; the values shown also come from
        // it.
        var defs = CustomColumns.Effective(_model.Columns, first is null ? Array.Empty<string>() : Markup.Columns(first).Keys);
        // Rows are rebuilt only when the resolved columns differ, so refreshing the selection
        // keeps the existing controls and their focus.
        if (_columnRowDefs is null || !defs.SequenceEqual(_columnRowDefs))
            RebuildColumnRows(defs);
        var any = show && first is not null;
        foreach (var r in _columnRows)
        {
            r.Label.Visible = r.Control.Visible = any;
            if (!any)
                continue;
            var key = r.Def.Key;
            var stored = ColumnValues.Stored(first!, key);
            var active = editable && !locked;
            switch (r.Control)
            {
                case System.Windows.Forms.TextBox box:
                    box.Text = stored;
                    box.ReadOnly = !editable;
                    // When read-only but not locked, the box stays enabled so its text can still
                    // be selected. When editable but locked, it is greyed. Not editable and locked
                    // stays enabled, like the read-only case.
                    box.Enabled = !locked || !editable;   // plain read-only unlocked; greyed locked so the lock reads
                    break;
                case System.Windows.Forms.ComboBox combo:
                    combo.Items.Clear();
                    combo.Items.AddRange(ColumnValues.ChoiceItems(r.Def, stored).Cast<object>().ToArray());
                    // An empty stored value selects item 0, the blank choice. A stored value not
                    // in the list also falls back to 0.
                    combo.SelectedIndex = stored.Length == 0 ? 0 : Math.Max(0, combo.Items.IndexOf(stored));
                    combo.Enabled = active;
                    break;
                case System.Windows.Forms.CheckBox check:
                    check.Checked = ColumnValues.IsChecked(stored);
                    check.Enabled = active;
                    break;
                case System.Windows.Forms.Label formula:   // formula value: the page's computed value, red on an error
                    var shown = ColumnValues.Shown(first!, key);
                    formula.Text = shown;
                    formula.ForeColor = shown == "#ERR" ? Color.FromArgb(0xE0, 0x00, 0x00) : Chrome.Text;
                    break;
            }
        }
    }

    /// <summary>Replaces the column rows with one label + control row per def, placed right after the comments box.</summary>
    void RebuildColumnRows(IReadOnlyList<ColumnDef> defs)
    {
        foreach (var r in _columnRows)
        {
            _inspectorGrid.Controls.Remove(r.Label);
            _inspectorGrid.Controls.Remove(r.Control);
            r.Label.Dispose();
            r.Control.Dispose();
        }
        _columnRows.Clear();
        _columnRowDefs = defs.ToList();
        // The tooltip is created once, on the first rebuild, and disposed when the form closes.
        // ColumnControl relies on it being set before it runs.
        if (_columnTips is null)
        {
            _columnTips = new System.Windows.Forms.ToolTip { ShowAlways = true };
            FormClosed += (_, _) => _columnTips?.Dispose();
        }

        // New rows start right after the comments box and use increasing child indexes, so the
        // columns keep the order of defs.
        var at = _inspectorGrid.Controls.GetChildIndex(_commentsBox) + 1;
        foreach (var def in defs)
        {
            var control = ColumnControl(def);
            var label = RowLabel(def.Name);
            _columnTips.SetToolTip(label, def.Name);
            ApplyRowMargins(control, label);
            if (control is System.Windows.Forms.TextBox or System.Windows.Forms.ComboBox)
                control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            _inspectorGrid.Controls.Add(label);
            _inspectorGrid.Controls.SetChildIndex(label, at++);
            _inspectorGrid.Controls.Add(control);
            _inspectorGrid.Controls.SetChildIndex(control, at++);
            _columnRows.Add(new ColumnRow(def, label, control));
        }
        ApplyInspectorChrome();
    }

    /// <summary>The control for one column: a bold label for a formula, a dropdown for a choice, a checkbox, or a text box (committed on Enter and on leaving) for the rest.</summary>
    System.Windows.Forms.Control ColumnControl(ColumnDef def)
    {
        System.Windows.Forms.Control control;
        switch (def.Type)
        {
            case "formula":
                control = new System.Windows.Forms.Label
                {
                    AutoSize = true,
                    AutoEllipsis = true,
                    MaximumSize = new Size(LogicalToDeviceUnits(200), 0),
                    Font = new Font(this.Font, FontStyle.Bold),
                    Padding = new Padding(0, LogicalToDeviceUnits(4), 0, 0),
                };
                _columnTips!.SetToolTip(control, ColumnValues.FormulaTipFor(def));
                break;
            case "choice":
                var combo = new System.Windows.Forms.ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                combo.SelectedIndexChanged += (_, _) => CommitColumn(def, combo);
                control = combo;
                break;
            case "checkbox":
                var check = new System.Windows.Forms.CheckBox { AutoSize = true };
                check.CheckedChanged += (_, _) => CommitColumn(def, check);
                control = check;
                break;
            default:
                var box = new System.Windows.Forms.TextBox();
                if (def.Type == "number")
                {
                    box.PlaceholderText = ColumnValues.NumberPlaceholder(def);
                    _columnTips!.SetToolTip(box, ColumnValues.NumberTip(def));
                }
                box.KeyDown += (_, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        // Suppressing the key press stops the Enter from beeping or reaching the
                        // grid. Leaving the box commits again, and that second commit is a no-op
                        // when the value is equal.
                        e.SuppressKeyPress = true;
                        CommitColumn(def, box);
                    }
                };
                RestoreOnEscape(box);
                box.Leave += (_, _) => CommitColumn(def, box);
                control = box;
                break;
        }
        control.AccessibleName = def.Name;
        return control;
    }

    /// <summary>A commit: the value the control shows, written through the path an inspector edit takes, onto every selected markup.  A number that doesn't parse puts the stored value back; a guessed value is no answer.</summary>
    void CommitColumn(ColumnDef def, System.Windows.Forms.Control control)
    {
        // _syncingInspector is set while the inspector fills controls from the model, so the
        // change events it fires don't write back.
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties))
            return;   // the sync refresh's own events; nothing selected; editing properties not allowed
        var selected = SelectedMarkups();
        if (selected.Count == 0)
            return;
        string value;
        switch (control)
        {
            case System.Windows.Forms.ComboBox combo:
                // Index 0 is the blank entry and commits an empty value.
                value = combo.SelectedIndex > 0 ? combo.Items[combo.SelectedIndex]?.ToString() ?? "" : "";
                break;
            case System.Windows.Forms.CheckBox check:
                value = check.Checked ? "Yes" : "";   // the one checked spelling
                break;
            default:
                var raw = control.Text.Trim();
                if (def.Type == "number")
                {
                    // A number that doesn't parse: the stored value goes back.
                    if (!ColumnValues.TryParseNumber(raw, out value!))
                    {
                        System.Media.SystemSounds.Beep.Play();
                        // The value put back is the first selected markup's, the same one
                        // ShowColumnRows displays.
                        control.Text = ColumnValues.Stored(selected[0], def.Key);
                        return;
                    }
                }
                else
                    value = raw;
                break;
        }
        var key = def.Key;
        // When every selected markup already holds this value, nothing is sent, so no undo step is
        // recorded.
        if (selected.All(m => ColumnValues.Stored(m, key) == value)) return;   // nothing would change; no undo entry
        _ = EditMarkupsAsync(_selection, m => ColumnValues.Set(m, key, value));
    }

// ---------- the Markups menu: cut-out ----------

    /// <summary>Added once at startup: a row with the area's cut-out count and its cut-out and remove buttons, then its edges checkbox.</summary>
    void BuildCutoutRows()
    {
        // The count label and both buttons share one panel, so ShowCutoutRows can show or hide the
        // three as a single row through its parent.
        var countRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty,
            Controls = { _cutoutCount, _cutoutButton, _cutoutRemoveButton } };
        _cutoutCount.Margin = new Padding(0, LogicalToDeviceUnits(6), LogicalToDeviceUnits(8), 0);   // centre beside the buttons
        AddRow("Cut-outs:", countRow);
        AddRow("", _cutoutEdgesBox);

        var tips = new System.Windows.Forms.ToolTip { ShowAlways = true };
        FormClosed += (_, _) => tips.Dispose();
        tips.SetToolTip(_cutoutButton, "Draw a polygon to subtract from this area (Markups ▸ Cut Out from Area; Alt with the Area tool)");
        tips.SetToolTip(_cutoutRemoveButton, "Remove this area's cut-outs");
        tips.SetToolTip(_cutoutEdgesBox, "Count the cut-outs' edges in the perimeter (length) as well as the outline");

        _cutoutButton.Click += (_, _) => CutOutFromArea();
        _cutoutRemoveButton.Click += (_, _) =>
        {
            // Removing cut-outs and toggling edges act only on a single selected area.
            if (!Allowed(Command.EditProperties) || _selection.Count != 1) return;
            _ = EditMarkupsAsync(_selection, Cutouts.Remove);
        };
        _cutoutEdgesBox.CheckedChanged += (_, _) =>
        {
            // The same _syncingInspector guard as CommitColumn keeps the inspector's own Checked
            // update from writing back.
            if (_syncingInspector || !Allowed(Command.EditProperties) || _selection.Count != 1) return;
            var on = _cutoutEdgesBox.Checked;
            _ = EditMarkupsAsync(_selection, m => Cutouts.SetIncludeEdges(m, on));
        };
    }

    /// <summary>Shows only the selected area's count + remove + edges-option rows; a locked area shows them disabled.</summary>
    void ShowCutoutRows(JsonObject? area, bool editable, bool locked)
    {
        // The row panel is the count label's parent; hiding it hides the buttons with it.
        ShowRow(_cutoutCount.Parent!, area is not null);   // the row panel shows whole or hides whole
        var n = area is null ? 0 : Cutouts.Count(area);
        // The edges option is hidden when the area has no cut-outs.
        ShowRow(_cutoutEdgesBox, area is not null && n > 0);   // no cut-outs, nothing to count
        if (area is null)
            return;
        _cutoutCount.Text = Cutouts.CountText(n);
        _cutoutRemoveButton.Visible = n > 0;   // "Cut Out" always; a remove only with cut-outs
        _cutoutEdgesBox.Checked = Cutouts.IncludeEdges(area);
        _cutoutButton.Enabled = _cutoutRemoveButton.Enabled = _cutoutEdgesBox.Enabled = editable && !locked && Allowed(Command.CutOut);
    }

    /// <summary>Markups ▸ Cut Out from Area: the host half of the page's draw mode.</summary>
    void CutOutFromArea()
    {
        // The page function, an open document and the Pro check are all required before draw mode
        // starts.
        if (_docId is null || !HasPageFunction("cutOut") || !RequirePro())
            return;
        _ = ExecAsync(Cutouts.ToolScript);
        // Focus moves to the web view so Esc reaches the page's draw mode and not the side panel.
        _webView.Focus();   // keyboard cancel (Esc) lands on the page
    }

    void AddCutOutItem(System.Windows.Forms.ToolStripMenuItem markups)
    {
        _cutOutMenuItem = this.Gate(this.Doc(this.Feature(Item("Cut &Out from Area", Keys.None,
            (_, _) => CutOutFromArea()), "cutOut")), Command.CutOut);
        // The item goes right after Insert Legend; _insertLegendMenuItem has to exist before this
        // runs.
        markups.DropDownItems.Insert(markups.DropDownItems.IndexOf(_insertLegendMenuItem!) + 1, _cutOutMenuItem);
    }

    void OnCutout(CutoutResult result)
    {
        // Success needs no message; the model update arrives through the model messages.
        if (result.Ok || IsDisposed)
            return;
        System.Media.SystemSounds.Beep.Play();
        MessageBox.Show(this, Cutouts.RefusedText(result.Reason),
            "Couldn't cut out", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Asks the page which redaction functions it has; each one it has joins the page
    /// functions, and the commands follow.</summary>
    private async Task DetectRedactionFeaturesAsync()
    {
        // A JSON array of four booleans in this order: markText, count, apply, markSearch.
        var raw = Js.DecodeString(await ExecAsync(
            "JSON.stringify(['markText', 'count', 'apply', 'markSearch'].map(function (k) { return !!(window.allelin && window.allelin.redact && typeof window.allelin.redact[k] === 'function'); }))")) ?? "[]";
        var (text, count, apply) = Redaction.ParseDetect(raw);
        if (text) _pageFunctions.Add("redact.markText");
        // Mark Area goes by count, as the Linux window's does (the commands ask for "redact.markArea").
        if (count) _pageFunctions.Add("redact.markArea");
        if (apply) _pageFunctions.Add("redact.apply");
        // Marking search results also needs text marking, so it is never on without it.
        _hasMarkSearch = text && Redaction.ParseHasMarkSearch(raw);
        UpdateCommands();
    }
}
