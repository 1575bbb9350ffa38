using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

using System.ComponentModel;

namespace Allelin;

sealed partial class MainForm : Form
{
    /// <summary>Builds a menu item with its keyboard shortcut.</summary>
    private static ToolStripMenuItem Item(string text, Keys keys, EventHandler onClick,
        string? display = null)
    {
        ToolStripMenuItem item = new(text, image: null, onClick);
        // Keys.None leaves the item without a shortcut.
        if (keys != Keys.None)
        {
            item.ShortcutKeys = keys;
        }
        if (display is not null)
        {
            item.ShortcutKeyDisplayString = display;
        }
        return item;
    }

    /// <summary>Marks a menu item as disabled without a license, and remembers
    /// it so UpdateCommands can refresh its state.</summary>
    private T Gate<T>(T item, Command command) where T : ToolStripItem
    {
        // Nothing is disabled here; UpdateCommands applies the edition rule on every refresh.
        _editionItems.Add((item, command));
        return item;
    }

    /// <summary>Marks a menu item as needing an open document.</summary>
    private T Doc<T>(T item) where T : ToolStripItem
    {
        _documentItems.Add(item);
        return item;
    }

    /// <summary>Needs a selection, so they are off while there is none.</summary>
    private T Sel<T>(T item) where T : ToolStripItem
    {
        _selectionItems.Add(item);
        return item;
    }

    /// <summary>Needs a function in the drawing view, which may be older than
    /// this build: the program learns what its view can do, so a missing
    /// function leaves the item greyed out rather than broken.</summary>
    private T Feature<T>(T item, string function) where T : ToolStripItem
    {
        _pageFeatureItems.Add((item, function));
        item.ToolTipText = $"Needs the drawing view's {function}(), " +
            "which this version doesn't have yet.";
        return item;
    }

    /// <summary>Find Next/Previous step through a shown text search; Find Next also goes to a sheet.</summary>
    private void UpdateSearchCommands()
    {
        bool open = _ready && _docId is not null;
        _findNextItem.Enabled = open;
        _findPreviousItem.Enabled = open && _search.Shown && _search.Hits.Count > 0;
    }

    /// <summary>F3 and Shift+F3 step through the hits as Find Next and Find Previous do.</summary>
    private bool TrySearchKey(Keys keys)
    {
        if (keys != Keys.F3 && keys != (Keys.F3 | Keys.Shift)) return false;
        if (_ready && _docId is not null) FindStep(keys == Keys.F3 ? 1 : -1);
        return true;
    }

    /// <summary>Marking text needs selected text and applying needs a mark, and nothing runs while
    /// a redaction applies; the Apply item names the count.</summary>
    private void UpdateRedactionCommands()
    {
        var marks = Redaction.Marks(_model.Markups).Count;
        bool open = _ready && _docId is not null;
        foreach (var entry in _redactMenuItems)
        {
            var function = entry.Key switch { RedactionItem.MarkText => "redact.markText", RedactionItem.MarkArea => "redact.markArea", _ => "redact.apply" };
            entry.Value.Enabled = !_redactBusy && Redaction.Enabled(entry.Key, open, Allowed(Command.Redaction),
                HasPageFunction(function), _selectedText.Length > 0, marks);
        }
        if (_redactMenuItems.TryGetValue(RedactionItem.Apply, out var apply)) apply.Text = Redaction.ApplyMenuTitle(marks);
    }

    /// <returns>Whether this edition may use the command.</returns>
    private static bool Allowed(Command command) => EditionRules.Allowed(command, Edition.IsPro);

    /// <summary>
    /// Greys the items that need a document to be open (including the items
    /// that need a selection, when there is none), those the drawing view
    /// can't do yet, those the edition doesn't include, and keeps the page's
    /// buttons in step.
    /// </summary>
    private void UpdateCommands()
    {
        bool open = _ready && _docId is not null;
        bool pro = Edition.IsPro;
        foreach (ToolStripItem item in _documentItems)
        {
            item.Enabled = open;
        }
        foreach (ToolStripItem item in _selectionItems)
        {
            item.Enabled = open && _selection.Count > 0;
        }
        // A function the view has clears the tooltip to empty, which also drops a licence tooltip
        // from the last pass; the edition loop below then puts it back where still needed.
        foreach ((ToolStripItem item, string function) in _pageFeatureItems)
        {
            bool has = HasPageFunction(function);
            // The &= can only turn an item off, so an item the document or selection loop just
            // disabled stays disabled even when the view has the function.
            item.Enabled &= has;
            item.ToolTipText = has ? "" : $"Needs the drawing view's {function}(), " +
                "which this version doesn't have yet.";
        }
        // This loop runs after the feature loop on purpose: its licence tooltip overwrites the
        // feature tooltip, and an allowed item only loses the tooltip when it is the licence text,
        // so other tooltips survive.
        foreach ((ToolStripItem item, Command command) in _editionItems)
        {
            if (EditionRules.Allowed(command, pro))
            {
                if (item.ToolTipText == "Buy Allelin PDF to use this. After the free trial, " +
                    "Allelin PDF without a license opens, searches and prints drawings.")
                {
                    item.ToolTipText = "";
                }
            }
            else
            {
                item.Enabled = false;
                item.ToolTipText = "Buy Allelin PDF to use this. After the free trial, " +
                    "Allelin PDF without a license opens, searches and prints drawings.";
            }
        }
        foreach ((string tool, ToolStripMenuItem item) in _toolMenuItems)
        {
            bool allowed = EditionRules.ToolAllowed(tool, pro);
            item.Enabled = open && allowed;
            item.ToolTipText = allowed ? "" : "Buy Allelin PDF to use this. After the free trial, " +
                "Allelin PDF without a license opens, searches and prints drawings.";
        }
        // Style controls on the strip need both an open document and Pro.
        _optionsPanel.SetEnabledControls(open && Edition.IsPro);
        _undoButton.Enabled = _redoButton.Enabled = open && Allowed(Command.Undo);
        foreach (ToolStripButton button in _toolButtons.Values)
        {
            button.Enabled = open;
        }
        _paletteMenuItem.Enabled = pro;
        _paletteMenuItem.ToolTipText = pro ? "" : "Buy Allelin PDF to use this. After the free trial, " +
            "Allelin PDF without a license opens, searches and prints drawings.";
        _aboutMenuItem.Text = $"&About {Edition.DisplayName}";
        UpdateTextCommands();
        UpdateListCommands();
        UpdateSyncCommands();
        UpdateSetCommands();
        UpdateCompareCommands();
        UpdateOverlayCommands();
        UpdateFormCommands();
        UpdateDocToolsCommands();
        UpdatePageToolsCommands();
        UpdateDigitalSignatureCommands();
        UpdateCompactCommand();
        UpdateOcrCommands();
        UpdateRevisionCommands();
        UpdateSearchCommands();
        UpdateLinkCommands();
        UpdateBookmarkCommands();
        UpdateEditOpsCommands();
        UpdateRedactionCommands();
        UpdateSplitCommands();
        ToolPalette.Mirror(this);
    }

    /// <summary>The keys the viewer handles itself; the menu must leave them.</summary>
    private static bool PageHandles(Keys keys) => keys is (Keys.Control | Keys.D0)
        or (Keys.Control | Keys.A) or (Keys.Control | Keys.D) or (Keys.Control | Keys.Z)
        or (Keys.Control | Keys.Add) or (Keys.Control | Keys.Subtract)
        or (Keys.Control | Keys.Oemplus) or (Keys.Control | Keys.OemMinus)
        or (Keys.Control | Keys.Shift | Keys.Z) or (Keys.Control | Keys.Shift | Keys.Oemplus);

    /// <summary>Keys that edit text while the drawing's text is being edited.</summary>
    private static bool TextEditingKey(Keys keys) => keys is (Keys.Control | Keys.A)
        or (Keys.Control | Keys.C) or (Keys.Control | Keys.L) or (Keys.Control | Keys.R)
        or (Keys.Control | Keys.V) or (Keys.Control | Keys.X) or (Keys.Control | Keys.Y)
        or (Keys.Control | Keys.Z) or (Keys.Control | Keys.Shift | Keys.Z);

    private void OnWebViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (WebViewKeyboardKey(e))
        {
            return;
        }
        Keys keys = e.KeyData;
        int tabNumber = TabNumber(keys);
        if (tabNumber > 0)
        {
            e.Handled = true;
            BeginInvoke(() => SelectTabNumber(tabNumber));
            return;
        }
        Keys key = keys & Keys.KeyCode;
        // Alt+letter without Control selects a combined tool, but not while the page is editing
        // text, where the key stays with the page.
        if ((keys & Keys.Alt) != 0 && (keys & Keys.Control) == 0
            && key >= Keys.A && key <= Keys.Z && !_pageEditing
            && Tools.ForShortcut(Tools.Combo(
                (keys & Keys.Shift) != 0, true, key.ToString()))
                is ToolInfo combined)
        {
            e.Handled = true;
            BeginInvoke(() => SelectTool(combined.Name, false));
            return;
        }
        // These keys are left unhandled so the page acts on them; while text is being edited on
        // the page, its editing keys go to the page before any menu shortcut can take them.
        if (PageHandles(keys) || (_pageEditing && TextEditingKey(keys)))
        {
            return;
        }
        if (TrySearchKey(keys))
        {
            e.Handled = true;
            return;
        }
        ToolStripMenuItem? item = FindShortcut(MainMenuStrip!.Items, keys);
        if (item is null)
        {
            return;
        }
        // Handled keeps the key from the page; the click runs after the key
        // event has returned.
        e.Handled = true;
        // Deferred so the click runs after the key event has returned to the view.
        BeginInvoke(() => item.PerformClick());
    }

    private static ToolStripMenuItem? FindShortcut(ToolStripItemCollection items, Keys keys)
    {
        foreach (ToolStripMenuItem item in items.OfType<ToolStripMenuItem>())
        {
            // A disabled or hidden item with the same shortcut is skipped, so the search goes on
            // and the first enabled match in depth-first order wins.
            if (item.ShortcutKeys == keys && item.Enabled && item.Available)
            {
                return item;
            }
            if (item.HasDropDownItems && FindShortcut(item.DropDownItems, keys) is { } inner)
            {
                return inner;
            }
        }
        return null;
    }

    private static Control? FocusedControl() => Control.FromChildHandle(GetFocus());

    /// <summary>Keys a text box handles itself while it has the focus.</summary>
    private static bool TextBoxKey(Keys keys) => keys is (Keys.Control | Keys.End)
        or (Keys.Control | Keys.Home) or (Keys.Control | Keys.Up) or (Keys.Control | Keys.Down)
        or (Keys.Control | Keys.A) or (Keys.Control | Keys.C) or (Keys.Control | Keys.V)
        or (Keys.Control | Keys.X) or (Keys.Control | Keys.Y) or (Keys.Control | Keys.Z)
        or (Keys.Control | Keys.Shift | Keys.End) or (Keys.Control | Keys.Shift | Keys.Home);

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (ProcessKeyboardKey(keyData))
        {
            return true;
        }
        if (TrySearchKey(keyData))
        {
            return true;
        }
        int tabNumber = TabNumber(keyData);
        if (tabNumber > 0)
        {
            SelectTabNumber(tabNumber);
            return true;
        }
        // Leave the text box its own editing keys while it has the focus.
        if (TextBoxKey(keyData) && FocusedControl() is TextBoxBase)
        {
            return false;
        }
        switch (keyData)
        {
            // 0.8 is 1/1.25, so one step in and one step out return to the same zoom; with no view
            // ready, the key falls through to the base handling.
            case Keys.Control | Keys.Add: if (_ready) { Call("zoomBy", 1.25); return true; } break;
            case Keys.Control | Keys.Subtract: if (_ready) { Call("zoomBy", 0.8); return true; } break;
            case Keys.Control | Keys.NumPad0: if (_ready) { Call("fit"); return true; } break;
            // Escape leaves full screen only while the drawing view lacks the focus, so the page
            // still gets Escape for itself.
            case Keys.Escape
                    when _preFullScreen.HasValue && !_webView.ContainsFocus:
                ToggleFullScreen();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    private bool EditFocusedText(Action<TextBoxBase> edit)
    {
        Control? control = FocusedControl();
        // A text box gets the edit; an editable combo box keeps the key for itself.
        if (control is TextBoxBase text)
        {
            edit(text);
            return true;
        }
        // An editable combo box reports the key as handled without an edit, so the command never
        // reaches the drawing view.
        return control is ComboBox combo && combo.DropDownStyle == ComboBoxStyle.DropDown;
    }

    private void Undo()
    {
        if (!EditFocusedText(t => t.Undo()) && Allowed(Command.Undo))
        {
            Call("undo");
        }
    }
    private void Redo()
    {
        // With a text box focused, redo is swallowed here and never sent to the drawing view.
        if (!EditFocusedText(_ => { }) && Allowed(Command.Redo))
        {
            Call("redo");
        }
    }
    private void DeleteSelection()
    {
        if (Allowed(Command.Delete))
        {
            Call("deleteSelection");
        }
    }

    /// <summary>
    /// Created on first use and shared by every recognition in this window.
    /// </summary>
    private static IOcrEngine OcrEngineShared => _ocrEngine ??= WindowsOcrEngine.Create();

    private ToolStripMenuItem AddOcrDocumentItems(ToolStripMenuItem document)
    {
        _ocrItem = Item("Recognize Text (OCR)…", Keys.None, (_, _) => RecognizeTextAsync());
        document.DropDownItems.AddRange([new ToolStripSeparator(), _ocrItem]);
        return document;
    }

    private void AddOcrViewItem(ToolStripMenuItem view)
    {
        _ocrShowItem = Item("Show Recognized Text", Keys.None, (_, _) =>
        {
            _ocrOverlay = !_ocrOverlay;
            _ocrShowItem.Checked = _ocrOverlay;
            if (_ready)
            {
                ExecAsync(OcrScripts.ShowOverlay(_ocrOverlay));
            }
        });
        // IndexOf gives -1 when the item isn't in this menu, so the new item is then inserted
        // first.
        view.DropDownItems.Insert(view.DropDownItems.IndexOf(_showSpacesMenuItem) + 1,
            _ocrShowItem);
    }

    private void UpdateOcrCommands()
    {
        if (_ocrShowItem is not null)
        {
            _ocrShowItem.Enabled = _ready && _docId is not null;
            _ocrShowItem.Checked = _ocrOverlay;
            _ocrShowItem.ToolTipText = OcrText.ShowTip(Edition.IsPro);
        }
        if (_ocrItem is null)
        {
            return;
        }
        bool pro = Edition.IsPro;
        // Off while a recognition runs and when the document has no pages or no file path.
        _ocrItem.Enabled = pro && _ready && _docId is not null && _path is not null
            && PageTotal > 0 && !_ocrRunning;
        _ocrItem.ToolTipText = pro ? "Make scanned sheets searchable and selectable"
            : "Buy Allelin PDF to use this. After the free trial, " +
              "Allelin PDF without a license opens, searches and prints drawings.";
    }

    /// <summary>
    /// Recognizes the text of the sheets chosen in a dialog (by default those
    /// the viewer says have none of their own), asks whether to keep it for
    /// the session or write it in, and reports what was read.
    /// </summary>
    private async Task RecognizeTextAsync()
    {
        if (!RequirePro() || !_ready || _docId is null || _path is null || _ocrRunning)
        {
            return;
        }
        string? missing = OcrEngineShared.Unavailable;
        if (missing is not null)
        {
            ShowAlert("Text recognition isn't available", missing, TaskDialogIcon.Information);
            return;
        }
        PageCallResult found = await PageAsync("if (!window.allelin.ocr) throw new Error(" +
            "'This version of the drawing view has no OCR.'); " +
            "return await window.allelin.ocr.candidates(s, i)",
            OcrScripts.CandidatesArgs(OcrScope.Untexted));
        // The window may have closed during the await; the same check follows every await below.
        if (IsDisposed)
        {
            return;
        }
        if (!found.Ok)
        {
            ShowAlert("Couldn't read the sheets", found.Error, TaskDialogIcon.Warning);
            return;
        }
        OcrCandidates candidates = OcrCandidates.Parse(found.Value);
        int now = _pageIndex;
        string? label = SheetLabelOrEmpty(now);
        // An empty label falls back to the one-based number: index 0 shows as "Sheet 1".
        string current = label is { Length: > 0 } ? label : $"Sheet {now + 1}";
        OcrChoice? choice = OcrDialog.Ask(this, current, PageTotal, candidates.Pages.Count,
            OcrText.AskBody("on this PC"));
        if (choice is null)
        {
            return;
        }
        IReadOnlyList<OcrCandidate> pages = candidates.Pages;
        // The first query only counted the untexted sheets for the dialog; any other scope needs
        // its own list, and the current sheet is passed only for the Current scope.
        if (choice.Scope != OcrScope.Untexted)
        {
            PageCallResult scoped = await PageAsync("if (!window.allelin.ocr) throw new Error(" +
                "'This version of the drawing view has no OCR.'); " +
                "return await window.allelin.ocr.candidates(s, i)",
                OcrScripts.CandidatesArgs(choice.Scope, choice.Scope == OcrScope.Current ? now : null));
            // A failed second query gives an empty list, which RunOcrAsync handles as nothing to
            // read.
            pages = scoped.Ok ? OcrCandidates.Parse(scoped.Value).Pages : [];
        }
        await RunOcrAsync(pages, choice.Embed, region: false, quiet: false, keep: choice.Keep);
    }

    /// <summary>
    /// Renders and recognizes the given pages, showing a cancellable progress
    /// view unless quiet, and stores the results.
    /// </summary>
    private async Task RunOcrAsync(IReadOnlyList<OcrCandidate> pages, bool embed,
        bool region, bool quiet, bool keep = true)
    {
        // Checked before the running flag is set, so an empty list never greys the commands.
        if (pages.Count == 0)
        {
            if (!quiet)
            {
                ShowAlert("No sheets to read", "Every sheet already has text of its own.",
                    TaskDialogIcon.Information);
            }
            return;
        }
        if (_path is null || _ocrRunning || IsDisposed)
        {
            return;
        }
        // Set before the first await and shown at once, so the menu command and automatic
        // recognition can't start a second run meanwhile.
        _ocrRunning = true;
        UpdateCommands();
        // The file is registered under a key so the view can fetch it at DocumentBase plus that
        // key; the finally unregisters it even when recognition throws.
        string key = _docs.Register(_path);
        OcrRun run = new((body, args) => PageAsync(body, args,
            timeout: TimeSpan.FromMinutes(5)), OcrEngineShared, DocumentBase + key,
            PageTotal) { Log = _ => { }, Keep = keep };
        OcrReport report;
        try
        {
            Task<OcrReport> recognition = run.RunAsync(pages, region);
            if (!quiet)
            {
                using OcrProgressDialog dialog = new(run.Cancel);
                run.Progress = dialog.Update;
                dialog.Run(this, recognition);
                // Progress is detached once the dialog is gone so later updates don't reach a
                // disposed dialog.
                run.Progress = null;
            }
            report = await recognition;
        }
        finally
        {
            _docs.Unregister(key);
            _ocrRunning = false;
            if (!IsDisposed)
            {
                UpdateCommands();
            }
        }
        if (IsDisposed)
        {
            return;
        }
        // Returns before the sidecar is written, so text read from changed sheets is never kept.
        if (report.NeedsSave)
        {
            // The sheets moved or changed under the recognition: recording the
            // file's text by page number would put words on other sheets.
            if (!quiet)
            {
                ShowAlert("Save the document first",
                    "The sheets were changed (moved, turned, cropped or replaced) since " +
                    "the file was saved. Save it, then recognize the text.",
                    TaskDialogIcon.Information);
            }
            return;
        }
        // Keep the text with the file however the result ends up being used.
        await StoreOcrSidecarAsync();
        bool baked = false;
        if (embed && !report.Cancelled && report.Pages.Count > 0)
        {
            PageCallResult applied = await PageAsync("return await window.allelin.ocr.embed(p)",
                new JsonObject { ["p"] = new JsonArray(report.Pages.Select(i => (JsonNode)i).ToArray()) },
                timeout: TimeSpan.FromMinutes(5));
            if (IsDisposed)
            {
                return;
            }
            if (!applied.Ok)
            {
                ShowAlert("Couldn't write the text layer", applied.Error, TaskDialogIcon.Warning);
                return;
            }
            // baked reports whether the save that follows the embedding succeeded.
            baked = await SaveAsync();
        }
        if (quiet || IsDisposed)
        {
            return;
        }
        (string heading, string message) = OcrText.Summary(report, baked);
        ShowAlert(heading, message, TaskDialogIcon.Information);
    }

    /// <summary>Reads the recognized text for the open file from the drawing view and keeps it beside the file.</summary>
    private async Task StoreOcrSidecarAsync()
    {
        if (!_ready || _path is null)
        {
            return;
        }
        // Copied before the await so a later change of the open file can't redirect the write;
        // empty text writes nothing and leaves any earlier sidecar as it is.
        string path = _path;
        PageCallResult found = await PageAsync("return window.allelin.ocr ? window.allelin.ocr.sidecar(n) : ''",
            new JsonObject { ["n"] = Path.GetFileName(path) });
        if (found.Ok && Ocr.Text(found.Value) is { Length: > 0 } text)
        {
            OcrSidecar.Write(path, text);
        }
    }

    private string? OcrPreloadScript() => OcrScripts.Preload(_path is null ? null : OcrSidecar.Read(_path));

    /// <summary>
    /// Sends the automatic-recognition switch to the drawing view, and follows
    /// later changes of the switch or the edition for as long as the window is
    /// open. Without Pro, automatic recognition is sent as off.
    /// </summary>
    private void PushOcrAuto()
    {
        // The handlers are attached once per window and removed on dispose, so a closed window no
        // longer reacts to the setting or the edition.
        if (!_ocrAutoHooked)
        {
            _ocrAutoHooked = true;
            AppSettings.OcrAutomaticChanged += OnOcrAutomaticChanged;
            Edition.Changed += OnOcrAutomaticChanged;
            Disposed += (_, _) =>
            {
                AppSettings.OcrAutomaticChanged -= OnOcrAutomaticChanged;
                Edition.Changed -= OnOcrAutomaticChanged;
            };
        }
        if (_ready)
        {
            // Without Pro this always sends off, whatever the setting holds.
            ExecAsync(OcrScripts.SetAuto(Edition.IsPro && AppSettings.OcrAutomatic));
        }
        if (_ready && _ocrOverlay)
        {
            ExecAsync(OcrScripts.ShowOverlay(true));
        }
    }

    /// <summary>Sends the switch again on the UI thread.</summary>
    private void OnOcrAutomaticChanged()
    {
        if (!IsDisposed && IsHandleCreated)
        {
            // Posted to the UI thread, and only while a handle exists to post to.
            BeginInvoke(PushOcrAuto);
        }
    }

    /// <summary>
    /// The drawing view finished scanned sheets it has no text for: recognize
    /// them now and put the text in. Only with a licence and the policy on.
    /// Like the manual command, this is skipped while another recognition runs.
    /// </summary>
    private async void OnOcrWanted(OcrWanted wanted)
    {
        if (!Edition.IsPro || !AppSettings.OcrAutomatic || _ocrRunning
            || wanted.Pages.Count == 0 || _path is null || OcrEngineShared.Unavailable is not null)
        {
            return;
        }
        PageCallResult result = await PageAsync("if (!window.allelin.ocr) throw new Error(" +
            "'This version of the drawing view has no OCR.'); " +
            "return await window.allelin.ocr.candidates(s, i)",
            OcrScripts.CandidatesArgs(OcrScope.All));
        if (!result.Ok || IsDisposed)
        {
            return;
        }
        // All sheets are fetched and then narrowed to those the view reported; recognition runs
        // quietly and never embeds.
        List<OcrCandidate> pages = wanted.Pick(OcrCandidates.Parse(result.Value));
        if (pages.Count == 0)
        {
            return;
        }
        await RunOcrAsync(pages, embed: false, region: true, quiet: true);
    }

    /// <summary>
    /// Puts the options panel in its row under the menu, wires its requests
    /// and keeps its height in step with the screen's scaling.
    /// </summary>
    private void BuildOptionsBar()
    {
        _optionsRow.Controls.Add(_optionsPanel);
        // The row is exactly as tall as the panel.
        _optionsRow.Height = _optionsPanel.Height = LogicalToDeviceUnits(32);
        _optionsPanel.PatchRequested += patch => ApplyStyle(patch);
        _optionsPanel.GapRequested += gap => AppSettings.FillGap = gap;
        AppSettings.FillGapChanged += OnFillGapChanged;
        _optionsPanel.PickColour = fill => ChooseColour(fill ? _shownStyle.Fill : _shownStyle.Stroke);
        // Deferred, and skipped once the window is disposed.
        DpiChanged += (_, _) => BeginInvoke(() =>
        {
            if (!IsDisposed)
            {
                _optionsRow.Height = _optionsPanel.Height = LogicalToDeviceUnits(32);
            }
        });
        FormClosed += (_, _) =>
        {
            AppSettings.FillGapChanged -= OnFillGapChanged;
            _fillNoteTimer?.Dispose();
            _editTextNoteTimer?.Dispose();
            // The handler is removed here so the setting no longer reaches a closed window.
            _optionsPanel.Dispose();
        };
    }

    /// <summary>Mirrors the setting on the strip and sends a change into a live document.</summary>
    private void ApplyFillGap()
    {
        _optionsPanel.SetGap(AppSettings.FillGap);
        // Unlike OnFillGapChanged, this sends only the values that need sending and leaves a new
        // document at its default otherwise.
        if (_ready && _docId is not null && DynamicFillRules.NeedsSending(AppSettings.FillGap) && HasPageFunction("setFillGap"))
        {
            ExecAsync(DynamicFillRules.Script(AppSettings.FillGap));
        }
    }

    /// <summary>Another window changed the setting: same, here.</summary>
    private void OnFillGapChanged()
    {
        if (IsDisposed)
        {
            return;
        }
        _optionsPanel.SetGap(AppSettings.FillGap);
        if (_ready && _docId is not null && HasPageFunction("setFillGap"))
        {
            // A change from dynamic back to none needs sending too: the field
            // otherwise keeps the value this document was opened with.
            ExecAsync(DynamicFillRules.Script(AppSettings.FillGap));
        }
    }

    /// <summary>Shows how a new fill followed the marks it crosses, then lets the note go.</summary>
    private void OnDynamicFill(DynamicFillResult result)
    {
        _fillNote = DynamicFillRules.Note(result) ?? "";
        // Stopping first gives each new note the full interval; an empty note leaves the timer
        // stopped and the bar cleared.
        _fillNoteTimer?.Stop();
        if (_fillNote.Length > 0)
        {
            _fillNoteTimer ??= new System.Windows.Forms.Timer { Interval = (int)DynamicFillRules.NoteTime.TotalMilliseconds };
            // Removing before adding keeps exactly one handler however often a note arrives.
            _fillNoteTimer.Tick -= FillNoteTick;
            _fillNoteTimer.Tick += FillNoteTick;
            _fillNoteTimer.Start();
        }
        UpdateStatusBar();
    }

    /// <summary>Takes the note off the status bar when its time is up.</summary>
    private void FillNoteTick(object? sender, EventArgs e)
    {
        _fillNoteTimer?.Stop();
        _fillNote = "";
        if (!IsDisposed)
        {
            UpdateStatusBar();
        }
    }

    /// <summary>The strip's colours: the same surface as the toolbars above it.</summary>
    private void ApplyOptionsBarChrome()
    {
        _optionsRow.BackColor = Chrome.Surface;
        _optionsPanel.ApplyColours();
    }

    /// <summary>Types and subjects of the selected marks, for the style picker's rows.</summary>
    private List<(string Type, string Subject)> SelectedTypes()
    {
        List<(string Type, string Subject)> types = [];
        foreach (string id in _selection)
        {
            if (_model.Find(id) is { } mark)
            {
                types.Add((Markup.Type(mark), Markup.Subject(mark)));
            }
            else if (_selection.Count == 1 && _summary is { } summary)
            {
                types.Add((summary.Type, summary.Subject ?? ""));
            }
        }
        // When none of several selected marks is known, one "multiple" row per selected id is
        // added, so three selected give three rows.
        if (types.Count == 0 && _selection.Count > 1)
        {
            types.AddRange(Enumerable.Repeat(("multiple", ""), _selection.Count));
        }
        return types;
    }

    /// <summary>What the strip should show for the current tool and selection.</summary>
    private OptionsState ComputeOptionsState() => OptionsBarRules.StateFor(
        _tool, SelectedTypes(), restricted: !EditionRules.InspectorEditable(Edition.IsPro));

    /// <summary>Recomputes and shows what the strip should hold.</summary>
    private void UpdateOptionsBar()
    {
        OptionsState state = ComputeOptionsState();
        // While the palette is out, the strip is counted as hidden and gets no groups.
        _optionsShown = state.NoOptions == false && !_paletteOut;
        _optionsPanel.SetState(_paletteOut ? state with { Groups = [] } : state);
        _optionsPanel.SetStyle(_shownStyle, _lastFill);
        ToolPalette.Mirror(this);
    }

    /// <summary>Shows the colours of what the mouse is over, without touching the shown state.</summary>
    private void ShowOptionsStyle(StyleView style)
    {
        _optionsPanel.SetStyle(style, _lastFill);
    }

    /// <summary>What the strip shows now, for the tests: which rows, which controls.</summary>
    internal string OptionsDescription => $"{(_optionsShown ? string.Join(",", _optionsPanel.Showing) : "hidden")}" +
        $" (height {_optionsRow.Height}, first control x {_optionsPanel.AnchorX}, reveals {_optionsPanel.RevealCount})";

    private ToolStripMenuItem BuildOverlayPagesItem()
    {
        // Needs an open document and the edition rule for Compare.
        _overlayPagesMenuItem = Gate(Doc(Item(
            "Overlay &Pages…", Keys.None, (_, _) => OverlayPagesAsync(null))), Command.Compare);
        return _overlayPagesMenuItem;
    }
}
