/*
 * Receives each JSON message the embedded page sends and routes it by its "type" field to the
 * window's handlers. A message is parsed once, then offered to the usage, ALT+wheel and
 * second-pane filters before the crash log notes its type and the switch dispatches it. Handlers
 * share window fields such as _closed, _dirty, _pageReady and _loaded. "ready" resets per-page
 * state and pushes settings, and a "page" message arriving while _loaded is false runs the
 * one-time load work in OnPage. Markup and selection messages keep the dirty flag, title, model
 * and side panels in step with the page.
 */
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The window, and every message the page sends up over <c>window.allelin</c>.
/// </summary>
internal sealed partial class MainWindow
{
    /// <summary>
    /// fromSecond is used only by SplitIntercept, so second-pane messages can be handled apart
    /// before the shared switch sees them.
    /// </summary>
    private void OnPageMessage(string json, bool fromSecond = false)
    {
        // A null string, or any message arriving after the window has closed, is dropped without
        // parsing.
        if (json is null || _closed) return;

        JsonDocument document;
        // Malformed JSON is ignored silently; only JsonException is caught, so other exceptions
        // from Parse still propagate.
        try { document = JsonDocument.Parse(json); } catch (JsonException) { return; }

        // The document is disposed when dispatch ends, which invalidates every JsonElement from
        // it; a handler that keeps an element past this call must clone it, as the selection
        // summary does.
        using (document)
        {
            var root = document.RootElement;

            // When OnUsageMessage reports that it consumed the message, nothing else sees it.
            if (OnUsageMessage(root)) return;

            // The ALT+wheel gesture's acknowledgement is informational only — no handler should see
            // it.
            if (PageMessage.Type(root) == "wheelWithAlt") return;

            // Messages from the second pane are taken apart from the primary's here.
            if (SplitIntercept(root, fromSecond)) return;
            // The type is noted only after the filters, so the crash log lists only messages that
            // reach the switch.
            CrashLog.NotePageMessage(PageMessage.Type(root));

            // No default case, so an unknown type is parsed and then ignored.
            switch (PageMessage.Type(root))
            {
                // Per-page state is cleared and settings are pushed before SendOpen, so a reloaded
                // page starts clean and then reopens the current path if one is set.
                case "ready":
                    _pageReady = true;
                    _selectedText = "";
                    _pageEditingText = false;
                    ResetSetOpsForNewPage();
                    ResetScaleRuler();
                    ResetDraftingAids();
                    ResetPerspectiveGuides();
                    UpdateTextMenu();
                    ApplyReadOnly();
                    PushAutosave();
                    OptionsRowMoved(true);
                    ApplyAuthor();
                    // Any comparison from the previous page load is discarded.
                    _compare = null;
                    ResetForm();
                    DetectFeaturesAsync();
                    DetectRedactionFeaturesAsync();
                    DetectSequenceFeaturesAsync();
                    DetectTraceFeaturesAsync();
                    DetectLinkFeaturesAsync();
                    DetectSheetIndexFeaturesAsync();
                    PushStencils();
                    // With no path (nothing opened yet) the page is left empty.
                    if (_path is not null) SendOpen();
                    JoinIfAsked();
                    break;
                case "ruler":
                    OnRulerMessage(root);
                    break;
                case "trace":
                    OnTraceMessage(TraceState.Parse(root));
                    break;
                case "ortho":
                    OnPageOrtho(root);
                    break;
                case "orthoPick":
                    OnPageOrthoPick(root);
                    break;
                case "orthoAngle":
                    OnPageOrthoAngle(root);
                    break;
                case "pages":
                    OnPagesChanged(PageOps.Parse(root));
                    break;
                case "page":
                    OnPage(PageMessage.Page(root));
                    break;
                case "view":
                    // Only a positive zoom replaces _zoom; zero or a negative value keeps the old
                    // zoom, but the labels are refreshed either way.
                    var zoom = PageMessage.Num(root, "zoom");
                    if (zoom > 0) _zoom = zoom;
                    UpdateZoomLabels();
                    break;
                case "tool":
                    // The tool name goes to the crash trail, telemetry and the three tool
                    // handlers; the sticky flag goes only to OnPageTool.
                    CrashLog.Trail.Record("tool", PageMessage.Str(root, "name"), default);
                    Telemetry.Count("tool", PageMessage.Str(root, "name"), 1, true);
                    OnOrthoPickTool(PageMessage.Str(root, "name"));
                    OnRfiPageTool(PageMessage.Str(root, "name"));
                    OnPageTool(PageMessage.Str(root, "name"), PageMessage.Bool(root, "sticky"));
                    break;
                case "form":
                    OnFormMessage(FormMessage.Parse(root));
                    break;
                case "warp":
                    var warp = WarpResult.Parse(root);
                    // A refusal beeps and shows a dialog only while the window is open; the dialog
                    // task is discarded and not awaited.
                    if (warp.RefusedText.Length > 0 && !_closed)
                    {
                        Window.GetDisplay().Beep();
                        _ = Dialogs.InfoAsync(Window, "Couldn't reshape the selection", warp.RefusedText);
                    }
                    break;
                case "tipWanted" or "tourEvent" or "tipDone":
                    // A hover-tooltip request, a step of the guided tour, or its completion.
                    OnTipMessage(PageMessage.Type(root), root);
                    break;
                case "ocrWanted":
                    OnOcrWanted(OcrWanted.Parse(root));
                    break;
                case "ocrEdited":
                    StoreOcrSidecarAsync();
                    break;
                case "selection":
                    // The ids are copied into an array, so the selection kept by OnSelection does
                    // not depend on the parsed message.
                    var selectionIds = PageMessage.Selection(root).Ids.ToArray();
                    // The summary is kept only when it is a JSON object, and it is cloned because
                    // the source document is disposed when this method returns.
                    JsonElement? selectionSummary = root.TryGetProperty("summary", out var evt)
                        && evt.ValueKind == JsonValueKind.Object ? evt.Clone() : null;

                    OnSelection(selectionIds, selectionSummary);
                    break;
                case "context":
                    var context = PageMessage.Context(root);
                    // The raw page point is kept for later context-menu actions, while
                    // SplitPoint's converted coordinates place the menu itself.
                    _contextPagePoint = (context.X, context.Y);
                    var (contextX, contextY) = SplitPoint(context.X, context.Y);
                    ShowContextMenu(contextX, contextY, context.Ids.Count > 0, context.Text, context.Callout, context.Count, context.Label);
                    break;
                case "formField":
                    OnFormFieldMessage(FormFieldMessage.Parse(root));
                    break;
                case "formAlert":
                    var alert = FormAlertMessage.Parse(root);
                    if (!_closed) _ = Dialogs.InfoAsync(Window, alert.Title, alert.Body);
                    break;
                case "calibrate":
                    _ = CalibrateAsync(PageMessage.Calibrate(root));
                    break;
                case "thumbnail":
                    OnThumbnail(PageMessage.Thumbnail(root));
                    break;
                case "traceClip":
                    OnTraceClip(TraceClipResult.Parse(root));
                    break;
                case "saved":
                    var saved = SaveMessages.Saved(root);
                    OnSaved(saved.Dirty, saved.Compacted, saved.Written);
                    break;
                case "protected":
                    OnProtected(SaveMessages.Protected(root));
                    break;
                case "textStyle":
                    OnTextStyle(root);
                    break;
                case "slowSheet":
                    OnSlowSheet(root);
                    break;
                case "autosaved":
                    var autosaved = PageMessage.Int(root, "bytes");
                    
                    // A successful autosave is only logged, and only in debug runs; the byte count
                    // is read even when nothing is printed.
                    if (Program.Debug) Console.Error.WriteLine($"[autosave] {autosaved} bytes in {PageMessage.Int(root, "ms")} ms");
                    break;
                case "autosaveFailed":
                    var autosaveReason = SaveMessages.AutosaveFailed(root);
                    // Both failure lines are always written; the second falls back to the numeric
                    // status when the message is empty.
                    Console.Error.WriteLine("[autosave] failed: " + autosaveReason.Text);
                    Console.Error.WriteLine($"[autosave] failed: {(autosaveReason.Message.Length > 0 ? autosaveReason.Message : autosaveReason.Status.ToString())}");
                    break;
                case "saveFailed":
                    var saveError = PageMessage.SaveFailed(root);
                    // The checks run in order and the first match wins: an RFI log failure, then
                    // export, extract or report failures shown as copy failures with the HTTP
                    // status, then markup-exchange exports (ignored), then signed-save refusals,
                    // and anything else as a general save failure.
                    if (RfiPage.IsLogFailure(saveError.Message)) { OnRfiLogFailed(); break; }
                    if (saveError.Message is "export" or "extract" || SitePhotos.IsReportFailure(saveError.Message)) OnCopyFailed(false, $"HTTP status {saveError.Status}");
                    else if (MarkupExchange.IsExportFailure(saveError.Message)) break;
                    else if (SignedSave.FromFailure(root) is { } held) OnSignedRefusal(held);
                    else OnSaveFailed(saveError);
                    break;
                case "openFailed":
                    OnOpenFailed(PageMessage.OpenFailed(root));
                    break;
                case "printFailed":
                    var printMessage = PageMessage.Str(root, "message");
                    // The page's message is shown when it is non-empty; otherwise the HTTP status
                    // is shown, e.g. "HTTP status 500".
                    OnCopyFailed(true, printMessage is { Length: > 0 } ? printMessage : $"HTTP status {PageMessage.Int(root, "status")}");
                    break;
                case "visualSearchPicked" or "visualSearchProgress":
                    OnVisualSearchProgress(PageMessage.Type(root), root);
                    break;
                case "slipSheet":
                    // The markup changed, so the document is dirty and the model stale.
                    if (!_dirty)
                    {
                        _dirty = true;
                        UpdateTitle();
                    }

                    ScheduleModelRefresh(true);
                    // When the page marks the slip sheet as an issue, no sync upload is offered.
                    if (!PageMessage.Bool(root, "issue")) OfferSyncUpload();
                    break;
                case "syncSaved" or "syncWritten" or "syncPersist" or "syncVersion" or "syncStatus" or "syncIssue" or "syncNotice" or "syncWriter" or "syncIssueUndone" or "syncFileRebased":
                    // Synchronization messages.
                    OnSyncMessage(PageMessage.Type(root), root);
                    break;
                case "links" or "linkDrawn" or "linkEdit" or "linkSelection" or "linkTarget" or "linkHover" or "spaces" or "spaceAdded":
                    OnLinkMessage(PageMessage.Type(root), root);
                    break;
                case "openLink":
                    OnOpenLink(PageMessage.Link(root));
                    break;
                case "siteVisitPhotos" or "siteVisits" or "fieldReportExport":
                    OnSiteVisitsMessage(PageMessage.Type(root), root);
                    break;
                case "siteItemAt":
                    OnSiteItemAtAsync(SiteItemAt.Parse(root));
                    break;
                case "photosDropped":
                    OnPhotosDroppedAsync(PhotosDropped.Parse(root));
                    break;
                // A bare "program" message takes no action here, unlike the programOpen,
                // programSave and programFirmTable messages below.
                case "program":
                    break;
                case "programOpen" or "programSave" or "programFirmTable":
                    OnAreaProgramMessage(PageMessage.Type(root), root);
                    break;
                case "rasterizeRegion":
                    OnRasterizeRegion(root);
                    break;
                case "autoLinked":
                    // The same clean-to-dirty step as slipSheet, but with no upload offer.
                    if (!_dirty)
                    {
                        _dirty = true;
                        UpdateTitle();
                    }

                    ScheduleModelRefresh(true);
                    break;
                case "overlayProgress":
                    OnOverlayProgress(OverlayProgressMessage.Parse(root));
                    break;
                case "compareProgress":
                    OnCompareProgress(CompareProgressMessage.Parse(root));
                    break;
                case "compare":
                    OnCompare(CompareState.Parse(root));
                    break;
                case "outline":
                    OnOutlineChanged(OutlineChanged.Parse(root));
                    break;
                case "docToolsProgress":
                    OnDocToolsProgress(DocToolsProgressMessage.Parse(root));
                    break;
                case "batchProgress":
                    OnBatchProgress(BatchProgressMessage.Parse(root));
                    break;
                case "projectTools":
                    OnProjectTools(ProjectTools.Parse(root));
                    break;
                case "presentation":
                    OnPresentation(root);
                    break;
                case "draftReview":
                    // Open the markups list filtered to the asked layer.
                    if (!_listOn) ToggleMarkupsList();
                    if (PageMessage.Str(root, "layer") is { Length: > 0 } reviewLayer)
                        _listFilter.SetText(reviewLayer);
                    break;
                case "sheetLabels":
                    OnSheetLabels(SheetNaming.ParseLabels(root));
                    break;
                case "sequenceGap":
                    OfferRenumberAsync(SequenceGap.Parse(root));
                    break;
                case "layers":
                    OnLayers(PageMessage.Layers(root), LayerFolderState.Parse(root, "markup"));
                    break;
                case "offset":
                    var declined = OffsetResult.Parse(root);
                    // Handled like a refused warp: a beep and an info dialog, only while the
                    // window is open.
                    if (declined.RefusedText.Length > 0 && !_closed)
                    {
                        Window.GetDisplay().Beep();
                        _ = Dialogs.InfoAsync(Window, "Couldn't offset", declined.RefusedText);
                    }
                    break;
                case "guides":
                    OnGuidesMessage(root);
                    break;
                case "drafting":
                    OnDraftingMessage(root);
                    break;
                case "stencil":
                    OnStencilMessage(Stencils.Parse(root));
                    break;
                case "typedLength":
                    OnTypedLength(PageMessage.TypedLength(root));
                    break;
                case "dynamicFill":
                    OnDynamicFill(DynamicFillRules.Parse(root));
                    break;
                case "cropDrawn":
                    OnCropDrawn(root);
                    break;
                case "cutout":
                    OnCutout(Cutouts.Parse(root));
                    break;
                case "textSelection":
                    OnTextSelection(PageMessage.TextSelection(root));
                    break;
                case "copyText":
                    OnCopyTextMessage(root);
                    break;
                case "editText":
                    OnEditText(root);
                    break;
                case "stencilPack":
                    _ = OnStencilPackAsync(Stencils.ParsePack(root));
                    break;
                case "stencilNote":
                    ShowStencilNote(Stencils.ParseNote(root));
                    break;
                case "searchResults":
                    OnSearchResults(PageMessage.SearchResults(root));
                    break;
                case "searchProgress":
                    OnSearchProgress(SearchProgressMessage.Parse(root));
                    break;
                case "markups":
                    OnMarkupsChanged(PageMessage.Markups(root));
                    break;
                case "markupsImported":
                    OnMarkupsImported(ImportReport.FromMessage(root));
                    break;
                case "searchIndex":
                    OnSearchIndex(SearchIndexMessage.Parse(root));
                    break;
                case "snapshotCopied":
                    OnSnapshotCopied(MarkupClipboard.ReadSnapshot(root));
                    break;
                case "exported":
                    if (Program.Debug) Console.Error.WriteLine($"[export] {PageMessage.Int(root, "bytes")} bytes");
                    // These checks are not exclusive, so one export can trigger several handlers
                    // when it matches more than one kind.
                    if (ClientCopyPage.IsClientExport(root)) OnClientCopyExported(root);
                    if (SitePhotos.IsReportExport(root))
                    {
                        OnSiteReportExported(SitePhotos.Report(root));
                    }
                    if (RfiPage.IsLogExport(root)) OnRfiLogExported();
                    // Telemetry records one file per completed export, and only when the message
                    // names a non-empty kind.
                    if (PageMessage.Str(root, "kind") is { Length: > 0 } kind) Telemetry.Capture("export_completed", new Dictionary<string, object> { ["export_kind"] = kind, ["file_count"] = 1 });
                    break;
                case "shellCopyFailed":
                    // A failure from exportForPrint is not reported as an export failure, and the
                    // print flag passed to OnCopyFailed is true only for that function.
                    if (PageMessage.Str(root, "fn") != "exportForPrint") ReportFailureMessage("export", PageMessage.Str(root, "text"));

                    OnCopyFailed(PageMessage.Str(root, "fn") == "exportForPrint", PageMessage.Str(root, "text"));
                    break;
                case "viewport":
                    _ = OnViewportAsync(PageMessage.Viewport(root));
                    break;
                case "presence":
                    OnPresence(root);
                    break;
                // A scale or measurement change alters model values, so a refresh is scheduled.
                case "shellScale" or "measure":
                    ScheduleModelRefresh(true);
                    break;
                case "shellModel":
                    OnModelSnapshot(PageMessage.Int(root, "token"), PageMessage.Str(root, "json"));
                    break;
                case "shellAsync":
                    // The reply resolves a pending page call that is tracked by _pageCalls.
                    _pageCalls.Complete(root);
                    break;
                case "editing":
                    OnPageEditing(root);
                    break;
                case "log":
                    if (Program.Debug) Console.Error.WriteLine("[page] " + PageMessage.Str(root, "text"));
                    // Page log text always goes to the crash log, but reaches the console only in
                    // debug runs.
                    CrashLog.NotePageLog(PageMessage.Str(root, "text"));
                    break;
            }
        }
    }

    /// <summary>
    /// The page's current sheet, its sheet count, and its label.
    /// </summary>
    private void OnPage(PageShown page)
    {
        // The index, count and label are stored on every page message, before any first-load work
        // reads them.
        var pageCount = page.Count;
        
        _pageIndex = page.Index;
        _pageCount = pageCount;
        _pageLabel = page.Label;

        // The first page of a load.
        if (!_loaded)
        {
            // _loaded is set before the one-time work, so later page messages skip this block
            // until something resets it.
            _loaded = true;
            Telemetry.DocumentOpened(pageCount, _path);
            FinishLoadWait(true);
            RestoreSessionSplit();
            OnTourFirstPage();

            // A chunked load doesn't fetch the model by itself; if none has arrived yet, it is
            // requested once, quietly, after a delay.
            if (_chunkedLoad) { if (_model.Rev is null) GLib.Functions.TimeoutAdd(0, 2500, () => { if (!_closed && _loaded && _model.Rev is null) RequestModel(false); return false; }); }
            else ScheduleModelRefresh(true);

            // A saved restore point is taken once and cleared before use, so it is applied only on
            // this first page.
            if (_restore is { } restore)
            {
                _restore = null;

                // Only a page strictly between 0 and the count is sent; with 5 sheets, a restore
                // page of 3 calls goTo(3), while 0 or 5 is skipped.
                if (restore.Page > 0 && restore.Page < pageCount) Call($"goTo({restore.Page})");

                // A zero or negative restored zoom leaves the page at its default zoom.
                if (restore.Zoom > 0) Call($"zoomTo({Js(restore.Zoom)})");
            }

            UpdateToolbar();
            UpdateInspector();
            UpdateSearchAvailability();
            RefreshLayersAsync();
            LoadOutlineAsync();
            RerunSearchAfterLoad();
            SyncAutoConnect();
            SyncActionStates();
        }

        // This runs on every page message, so on the first page SyncActionStates runs twice, once
        // inside the load block and once here.
        UpdateCurrentSheet();
        SyncActionStates();
        UpdateStatusBar();
    }

    /// <summary>
    /// The page's markups changed.
    /// </summary>
    private void OnMarkupsChanged(MarkupsChanged change)
    {
        // Other panes showing this document are notified before the local state changes.
        NotifyPanesShowingThis();

        // The dirty flag follows the page in both directions, e.g. after an undo back to clean,
        // and the title is redrawn only when it actually changes.
        if (change.Dirty != _dirty)
        {
            _dirty = change.Dirty;
            UpdateTitle();
        }

        // A pushed delta is applied in place; anything else refreshes the model.
        if (!TryApplyPushedDelta(change)) ScheduleModelRefresh(false);
        // A "load" reason marks a freshly loaded document, so the upload log baseline and the
        // compact plan are refreshed.
        if (change.Reason == "load")
        {
            // A fresh document: the upload log can look at its baseline now.
            SetLogBaselineAsync();

            RefreshCompactPlanAsync();
        }

        // Only the "sequences" reason refreshes the sequences; any other reason leaves them as
        // they are.
        if (change.Reason == "sequences") RefreshSequencesAsync();
    }

    /// <summary>
    /// The selection inside the page changed — update the inspector, the style strip, the status
    /// bar, the action states, and the lists.
    /// </summary>
    private void OnSelection(string[] ids, JsonElement? summary)
    {
        // The ids and summary are stored first, then the inspector, style strip, status bar,
        // action states, list and layers are refreshed in turn.
        _selection = ids;
        _summary = summary;
        UpdateInspector();
        UpdateStyleStrip();
        UpdateStatusBar();
        SyncActionStates();
        SyncListSelection();
        LayersSelectionChanged();
    }

    private void OnOpenLink(LinkTarget link)
    {
        // A linked file takes priority over an address; when both are empty the link does nothing.
        if (link.File.Length > 0)
            _ = OpenLinkedFileAsync(link.File, link.FilePage);
        else if (link.Href.Length > 0)
            _ = OpenLinkAddressAsync(link.Href);
    }

    private void ApplyAuthor()
    {
        // The author is pushed into the page only once it is ready; the script checks that the
        // model exists and ends with 0, so its final value is a plain number rather than the
        // assigned author.
        if (_pageReady)
            RunScriptAsync("if (window.allelin && window.allelin.model) window.allelin.model.author = " + Js(AppSettings.Author) + "; 0");
        // Standards are pushed whether or not the page is ready.
        PushStandards();
    }
}
