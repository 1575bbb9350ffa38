using System.Drawing;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.WinForms;
using static Allelin.KeyText;

namespace Allelin;

sealed partial class MainForm
{
    /// <summary>
    /// Adds the document menu's Detect Revisions item after a separator;
    /// inert without the page function.
    /// </summary>
    private ToolStripMenuItem AddDetectRevisionsItem(ToolStripMenuItem document)
    {
        var item = Gate(
            Doc(
                Feature(
                    Item("Detect Revisions…", Keys.None,
                        (_, _) => DetectRevisionsAsync()),
                    "detectRevisions")),
            Command.Revisions);
        item.ToolTipText =
            "Read the revision table in every sheet's title block " +
            "and propose the revision schedule";
        // The separator goes in first so the item sits apart from the menu's earlier commands.
        document.DropDownItems.AddRange(new ToolStripItem[] { new ToolStripSeparator(), item });
        return document;
    }

    /// <summary>
    /// Owns Detect Revisions from its progress to the offer's answer,
    /// across one sheet or the whole set.
    /// </summary>
    private async Task DetectRevisionsAsync()
    {
        // Checked again when the command runs, not only when the item was gated.
        if (!Allowed(Command.Revisions) || !HasPageFunction("detectRevisions"))
        {
            return;
        }
        // Set mode needs both a set folder and at least one file; otherwise only the open sheet is
        // read.
        var set = _setFolder != null && _setFiles.Count > 0;
        // A set run or its progress already in hand blocks a second one.
        if (set && (_setBusy || _setProgress != null))
        {
            return;
        }
        // A set is read from the saved files, so the open sheet's edits
        // are saved first.
        if (set && _dirty && !await SaveAsync())
        {
            return;
        }
        // The save is awaited, so the form may have closed in the meantime.
        if (set && IsDisposed)
        {
            return;
        }
        // The dialog finds the revisions - across the whole set or in
        // the open sheet - and proposes one answer.
        var answer = await DetectRevisionsDialog.AskAsync(this,
            set
                ? FindSetRevisionsAsync
                : FindRevisionsAsync,
            set ? _setFiles.Count : 0);
        // A null answer, or a form closed while the dialog was up, ends the command with nothing
        // applied.
        if (answer == null || IsDisposed)
        {
            return;
        }
        if (set)
        {
            // The set path applies through the set run and returns, so the open-sheet apply below
            // never also runs.
            await ApplySetRevisionsAsync(answer);
            return;
        }
        // Applies the answer to the open sheet.
        var result = await PageAsync(
            "return window.allelin.applyDetectedRevisions(o);", answer);
        // A failure is shown only while the form is still there to own the message box.
        if (!IsDisposed && !result.Ok)
        {
            MessageBox.Show(this, result.Error, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Finds revisions in every set file, in one batch step.</summary>
    private async Task<(DetectedRevisions, string?)> FindSetRevisionsAsync()
    {
        var files = _setFiles.Select(FileArg).ToList();
        var result = await InSetQueueAsync(() => PageAsync(
            "return await window.allelin.batch.detectRevisions(files);",
            DetectRevisions.SetFindArgs(files),
            SetBatch.Timeout));
        // No queue result reads as nothing found, with no error to show.
        if (result == null)
        {
            // The queue gave no result.
            return (DetectedRevisions.Empty, null);
        }
        return result.Ok
            ? (DetectRevisions.Parse(result.Value), null)
            : (DetectedRevisions.Empty, result.Error);
    }

    /// <summary>Applies the set revisions to every set file; <paramref name="answer"/> the dialog's.</summary>
    private async Task ApplySetRevisionsAsync(JsonObject answer)
    {
        var run = await RunSetOpAsync(
            SetOp.Revisions,
            "return await window.allelin.batch.applyDetectedRevisions(args, files);",
            _setFiles.Select(FileArg).ToList(),
            DetectRevisions.SetApplyArgs(answer));
        // No run means nothing to report.
        if (run == null)
        {
            return;
        }
        await AfterSetRunAsync(run);
        // AfterSetRunAsync is awaited, so the form may be gone before the report.
        if (IsDisposed)
        {
            return;
        }
        var (line, report) = DetectRevisions.SetReport(run.Results, run.Extra, run.Error);
        // Cancelled files count as neither success nor failure; only a run error or a real failure
        // marks the report.
        ShowSetReport(line, report, run.Error != null ||
            run.Results.Any(r => !r.Ok && !r.Cancelled));
    }

    /// <summary>
    /// Reads the open sheet's revision table.
    /// </summary>
    private async Task<(DetectedRevisions, string?)> FindRevisionsAsync()
    {
        // One sheet gets a ten-minute limit; the set step uses SetBatch.Timeout.
        var result = await PageAsync(
            "return await window.allelin.detectRevisions({});",
            new JsonObject(), TimeSpan.FromMinutes(10));
        return result.Ok
            ? (DetectRevisions.Parse(result.Value), null)
            : (DetectedRevisions.Empty, result.Error);
    }

    /// <summary>A <see cref="FocusPane"/>'s name.</summary>
    private static string PaneName(FocusPane p) => p switch
    {
        FocusPane.Sidebar => "Sheets sidebar",
        FocusPane.Strip => "Sheets strip",
        FocusPane.Drawing => "Drawing",
        FocusPane.SecondDrawing => "Second drawing",
        FocusPane.Properties => "Properties",
        _ => "Markups List"
    };
    /// <summary>Every top-level menu command with its shortcut.</summary>
    internal IEnumerable<MenuShortcut> MenuShortcuts()
    {
        // Commands that are also tool buttons are flagged as such.
        var tools = new HashSet<ToolStripItem>(_toolMenuItems.Values);
        // OfType skips separators and other non-menu items at the top level.
        foreach (var top in MainMenuStrip.Items.OfType<ToolStripMenuItem>())
        {
            foreach (var item in MenuItems(top.DropDownItems))
            {
                yield return new MenuShortcut(top.Text ?? "", item.Text ?? "",
                    ShortcutText(item), tools.Contains(item));
            }
        }
    }

    /// <summary>
    /// A menu's commands, descending into visible submenus (Calibrate…).
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> MenuItems(ToolStripItemCollection items)
    {
        foreach (var item in items.OfType<ToolStripMenuItem>())
        {
            // An unavailable item is skipped together with its whole submenu.
            if (!item.Available)
            {
                continue;
            }
            // A submenu's own item is not listed, only its leaf commands.
            if (item.HasDropDownItems)
            {
                foreach (var sub in MenuItems(item.DropDownItems))
                {
                    yield return sub;
                }
            }
            else
            {
                yield return item;
            }
        }
    }

    /// <summary>An item's shortcut, as the menu shows it.</summary>
    private static string ShortcutText(ToolStripMenuItem item)
    {
        // A display string wins, so texts such as Ctrl++ show as set rather than as enum names.
        if (!string.IsNullOrEmpty(item.ShortcutKeyDisplayString))
        {
            return item.ShortcutKeyDisplayString;
        }
        // Items with no shortcut give an empty string.
        return item.ShortcutKeys == Keys.None ? "" : KeysText(item.ShortcutKeys);
    }

    /// <summary>Keys spelt the way the shortcuts overlay shows them.</summary>
    internal static string KeysText(Keys keys)
    {
        // KeyCode strips the modifier bits, so the key name comes from the Keys enum's own name,
        // e.g. OemMinus.
        return KeySpec.FromWinForms(
            (keys & Keys.KeyCode).ToString(),
            (keys & Keys.Control) != 0,
            (keys & Keys.Alt) != 0,
            (keys & Keys.Shift) != 0)?.Display ?? "";
    }

    /// <summary>
    /// The overlay's groups: the menu commands plus the tab entry.
    /// </summary>
    internal IReadOnlyList<ShortcutGroup> ShortcutGroups() =>
        ShortcutCatalog.Build(MenuShortcuts().Append(TabText.CatalogEntry));

    /// <summary>
    /// Shows the shortcuts overlay, or closes it if open.
    /// </summary>
    private void ToggleKeyboardShortcuts()
    {
        ShortcutsOverlay.Toggle(this, ShortcutGroups());
    }

    /// <summary>
    /// The shortcuts overlay as Markdown; duplicate chords come out on
    /// <paramref name="warnings"/> first.
    /// </summary>
    internal string ShortcutsMarkdown(TextWriter warnings)
    {
        // Duplicates are checked among the menu commands only; the tab entry is not included.
        foreach (var d in ShortcutCatalog.Duplicates(MenuShortcuts()))
        {
            warnings.WriteLine("[shortcuts] warning: " + d);
        }
        return ShortcutCatalog.Markdown(ShortcutGroups(), "Windows");
    }

    /// <summary>
    /// The Windows-specific keyboard: tab order, focus given back after
    /// strip clicks, focus rings, the click filter and accessible names.
    /// </summary>
    private void InstallKeyboard()
    {
        // ToolStrips are not tab stops by default; the order is toolbar 0, stage 1, filmstrip host
        // 2, status bar 3.
        _toolbar.TabStop = true;
        _toolbar.TabIndex = 0;
        _stage.TabIndex = 1;
        _filmstripHost.TabIndex = 2;
        _statusBar.TabStop = true;
        _statusBar.TabIndex = 3;
        // Clicking a strip takes focus from the control that had it;
        // it is given back after the click, to the WebView itself when
        // the drawing had it.
        foreach (var bar in new ToolStrip[] { _toolbar, _statusBar })
        {
            // Nothing is recorded when the strip already had focus, since there is nothing to give
            // back.
            bar.MouseDown += (_, _) =>
                _focusBeforeBarClick = bar.ContainsFocus
                    ? null
                    : FocusedControl();
            bar.MouseUp += (_, _) =>
            {
                var before = _focusBeforeBarClick;
                // Cleared first, so a later MouseUp without its own MouseDown does nothing.
                _focusBeforeBarClick = null;
                if (before == null)
                {
                    return;
                }
                // Deferred so the strip's own focus grab on the click has already happened before
                // focus is handed back.
                BeginInvoke(new Action(() =>
                {
                    // Focus goes back only while the strip still holds it; if the click moved
                    // focus elsewhere, that move stands.
                    if (IsDisposed || !bar.ContainsFocus ||
                        before.IsDisposed || !before.CanFocus)
                    {
                        return;
                    }
                    // Focus inside the WebView lands on a child control; focusing the WebView
                    // itself is what gives the page the keyboard back.
                    if (before == _webView || _webView.Contains(before))
                    {
                        _webView.Focus();
                        return;
                    }
                    before.Focus();
                }));
            };
        }
        // The focus rings follow focus in every pane, not only the
        // panes Ctrl+Tab visits.
        foreach (Control c in new Control[] {
            _sidebar, _filmstrip, _webView, _inspector, _listPanel,
            _toolbar, _statusBar })
        {
            // Both Enter and Leave queue, and the queue folds them into one update.
            c.Enter += (_, _) => QueueFocusRings();
            c.Leave += (_, _) => QueueFocusRings();
        }
        // The inspector title's focus ring, around its text.
        _inspectorTitle.Paint += (_, e) =>
        {
            if (_inspectorRing)
            {
                Chrome.DrawFocusRing(e.Graphics, TextBounds(_inspectorTitle),
                    DeviceDpi, null, 3);
            }
        };
        HandleCreated += (_, _) =>
        {
            // One filter is enough; recreating the handle must not stack
            // another over it.
            if (_clickFilter != null)
            {
                return;
            }
            _clickFilter = new ClickFilter(this);
            Application.AddMessageFilter(_clickFilter);
        };
        FormClosed += (_, _) =>
        {
            // The filter is application-wide and holds the form, so it must come off when the form
            // closes.
            if (_clickFilter != null)
            {
                Application.RemoveMessageFilter(_clickFilter);
            }
            _drawingRingTimer?.Dispose();
        };
        // The drawing takes the keyboard when the window first shows.
        Shown += (_, _) => _webView.Focus();
        NameChrome();
        A11y.LabelTree(this);
        A11y.Watch(this);
        if (Program.AxDump)
        {
            Load += (_, _) => BeginAxDump();
        }
    }

    /// <summary>
    /// Sends keyboard focus to the drawing itself - the stage, or the
    /// second drawing when that was focused last.
    /// </summary>
    internal void FocusDrawing()
    {
        if (IsDisposed)
        {
            return;
        }
        // The second drawing only when the split is open, it was focused last, and it exists.
        if (_split.IsOpen && _split.FocusedSecond && _web2 != null)
        {
            _web2.Focus();
            return;
        }
        _webView.Focus();
    }

    /// <summary>
    /// Names the chrome for UIA: the drawing, the toolbar buttons with
    /// their shortcuts, the sidebar lists, the filmstrip, the markup
    /// list and its fields, and the status bar.
    /// </summary>
    private void NameChrome()
    {
        A11y.Apply(this);
        // The drawing is the page's own element: the page says what is
        // in it.
        A11y.Name(_webView, "Drawing",
            "The drawing: the document layer's own elements are inside",
            AccessibleRole.Client);
        // The toolbar buttons carry their shortcuts in their names.
        A11y.Name(_zoomOutButton, AccessibleText.Button("Zoom Out", "Ctrl+-"), _zoomOutButton.ToolTipText);
        A11y.Name(_zoomInButton, AccessibleText.Button("Zoom In", "Ctrl++"), _zoomInButton.ToolTipText);
        A11y.Name(_undoButton, AccessibleText.Button("Undo", "Ctrl+Z"), _undoButton.ToolTipText);
        A11y.Name(_redoButton, AccessibleText.Button("Redo", "Ctrl+Y"), _redoButton.ToolTipText);
        A11y.Name(_fitBandButton, AccessibleText.Button("Fit Page", "Ctrl+0"), _fitBandButton.ToolTipText);
        _zoomDropDown.AccessibleDescription = "Zoom presets";
        _zoomDropDown.AccessibleRole = AccessibleRole.ButtonDropDown;
        A11y.Name(_sheetsButton, AccessibleText.Button("Sheets", "Ctrl+Alt+S"),
            _sheetsButton.ToolTipText);
        A11y.Name(_listButton, AccessibleText.Button("Markups List", "Ctrl+Alt+M"),
            _listButton.ToolTipText);
        A11y.Name(_propsButton, AccessibleText.Button("Properties", "Ctrl+Alt+P"),
            _propsButton.ToolTipText);
        A11y.Name(_popOutButton, AccessibleText.Button("Tool Palette", "Ctrl+Shift+T"),
            _popOutButton.ToolTipText);
        A11y.Name(_moreButton, "More tools", _moreButton.ToolTipText,
            AccessibleRole.ButtonDropDown);
        A11y.Name(_chestButton, "Tool Chest", _chestButton.ToolTipText,
            AccessibleRole.ButtonDropDown);
        A11y.Name(_sheetList, "Sheets",
            "Return renames the sheet; the arrows change the sheet");
        A11y.Name(_setList, "Set", "The set's files");
        A11y.Name(_searchBox, "Search", _searchBox.PlaceholderText);
        A11y.Name(_searchResults, "Search results");
        A11y.Name(_bookmarkList, "Bookmarks");
        A11y.Name(_bookmarkFilter, "Filter bookmarks");
        _trialButton.AccessibleDescription = _trialButton.ToolTipText;
        // The dock pins get a name where they have none yet.
        foreach (GlyphButton pin in new[] { _leftPin, _rightPin })
        {
            // A pin that already has a name keeps it.
            if (string.IsNullOrEmpty(pin.AccessibleName))
            {
                pin.AccessibleName = PanelLayout.PinName(false);
            }
        }
        A11y.Name(_filmstrip, "Sheets strip",
            "Left and right arrows change the sheet; Home and End go to " +
            "the first and last",
            AccessibleRole.List);
        A11y.Name(_filterBox, "Filter markups");
        A11y.Name(_markupList, "Markups",
            "Return shows the markup, Delete deletes, F2 edits, Ctrl+Up " +
            "and Ctrl+Down go between groups");
        A11y.Name(_colourButton, "Stroke colour");
        A11y.Name(_fillColourButton, "Fill colour");
        A11y.Name(_depthBox, "Depth");
        A11y.Name(_depthUnitBox, "Depth unit");
        A11y.Name(_replyBox, "Reply", "Write a reply");
        A11y.Name(_statusBar, "Status bar", null, AccessibleRole.Grouping);
        _scaleStatus.AccessibleDescription = "The sheet's scale: Calibrate or Set Scale";
        _scaleStatus.AccessibleRole = AccessibleRole.ButtonDropDown;
    }

    /// <summary>
    /// ProcessCmdKey's part: the rails' thumbnail-size chords, Ctrl+Tab
    /// panes, Tab marking keyboard navigation, and Ctrl+Up/Down between
    /// the markup list's groups.
    /// </summary>
    private bool ProcessKeyboardKey(Keys keyData)
    {
        // Modifier bits only; for Ctrl+Shift+D this is Control|Shift.
        var mods = keyData & ~Keys.KeyCode;
        // Only plain Ctrl or Ctrl+Shift, and only when the strip or sheet list itself is focused,
        // not a control inside it.
        if ((mods == Keys.Control || mods == (Keys.Control | Keys.Shift)) &&
            FocusedControl() is { } media &&
            (ReferenceEquals(media, _filmstrip) || ReferenceEquals(media, _sheetList)))
        {
            // Resize whichever rail has focus.
            var step = ThumbnailStep.KeyStep(
                (keyData & Keys.KeyCode).ToString(),
                true, false);
            // A zero step means the key is no size chord, so it falls through to the switch below
            // and Ctrl+Tab still works.
            if (step != 0)
            {
                StepThumbnailSize(step);
                return true;
            }
        }
        switch (keyData)
        {
            case Keys.Control | Keys.Tab:
                CyclePane(forward: true);
                return true;
            case Keys.Control | Keys.Shift | Keys.Tab:
                CyclePane(forward: false);
                return true;
            // Tab is only noted as keyboard navigation; returning false lets it still move focus
            // as usual.
            case Keys.Tab:
            case Keys.Shift | Keys.Tab:
                _keyboardNav = true;
                QueueFocusRings();
                return false;
            case Keys.Control | Keys.Up:
                // Only when the list itself has focus; elsewhere Ctrl+Up goes on to normal key
                // handling.
                if (FocusedControl() == _markupList)
                {
                    StepListGroup(-1);
                    return true;
                }
                break;
            case Keys.Control | Keys.Down:
                if (FocusedControl() == _markupList)
                {
                    StepListGroup(1);
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>
    /// The drawing-focused key filter's part: Ctrl+Tab panes. Those keys
    /// live in the WebView2 control and never reach ProcessCmdKey, so
    /// without this they change nothing when the document page has
    /// keyboard focus.
    /// </summary>
    private bool WebViewKeyboardKey(KeyEventArgs e)
    {
        if (e.KeyData != (Keys.Control | Keys.Tab) &&
            e.KeyData != (Keys.Control | Keys.Shift | Keys.Tab))
        {
            return false;
        }
        // Marked handled so the page never sees the chord; the pane change is posted so it runs
        // after this key event returns.
        e.Handled = true;
        // No Shift means forward: Ctrl+Tab forward, Ctrl+Shift+Tab back.
        var forward = (e.KeyData & Keys.Shift) == 0;
        BeginInvoke(new Action(() => CyclePane(forward)));
        return true;
    }

    /// <summary>
    /// True while a pane is laid out showing: a collapsed splitter panel
    /// keeps Visible true with near-zero size.
    /// </summary>
    private static bool Showing(Control c) => c.Visible && c.Width > 20 && c.Height > 20;

    /// <summary>
    /// The panes Ctrl+Tab moves between, in document flow: sidebar,
    /// strip, the stage, the second drawing when open, the inspector
    /// when it has a field, the list panel.
    /// </summary>
    private List<(FocusPane Pane, Control Target)> FocusPanes()
    {
        var panes = new List<(FocusPane, Control)>();
        if (Showing(_sidebar))
        {
            panes.Add((FocusPane.Sidebar, SidebarTarget()));
        }
        if (Showing(_filmstrip))
        {
            panes.Add((FocusPane.Strip, _filmstrip));
        }
        // The drawing is always listed, so the list never comes back empty.
        panes.Add((FocusPane.Drawing, _webView));
        // The second drawing counts only while the split is open and it
        // shows.
        if (_split.IsOpen && _web2 is { } second && Showing(second))
        {
            panes.Add((FocusPane.SecondDrawing, second));
        }
        // The inspector through its first editable field.
        if (Showing(_inspector) &&
            FirstField(_inspectorGrid) is { } propertiesTarget)
        {
            panes.Add((FocusPane.Properties, propertiesTarget));
        }
        if (Showing(_listPanel))
        {
            panes.Add((FocusPane.List, _markupList));
        }
        return panes;
    }

    /// <summary>
    /// The sidebar pane's focus target: the shown tab's own list or box.
    /// </summary>
    private Control SidebarTarget() => _shownTab switch
    {
        1 => _searchBox,
        2 => _setList,
        3 => _bookmarkList,
        _ => _sheetList
    };

    /// <summary>The first editable field in a container.</summary>
    private static Control? FirstField(Control root)
    {
        Control? c = null;
        // A null start begins at the first control; GetNextControl walks tab order, nested
        // controls included.
        while ((c = root.GetNextControl(c, forward: true)) != null)
        {
            // Hidden, disabled and read-only boxes are passed over, so the target can always take
            // typing.
            if (c.Visible && c.Enabled && c.CanSelect &&
                (c is TextBoxBase { ReadOnly: false } ||
                 c is UpDownBase or ComboBox))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>The pane that holds the keyboard, if any.</summary>
    private FocusPane? CurrentPane()
    {
        if (_sidebar.ContainsFocus)
        {
            return FocusPane.Sidebar;
        }
        if (_filmstrip.ContainsFocus)
        {
            return FocusPane.Strip;
        }
        if (_webView.ContainsFocus)
        {
            return FocusPane.Drawing;
        }
        if (_web2?.ContainsFocus == true)
        {
            return FocusPane.SecondDrawing;
        }
        if (_inspector.ContainsFocus)
        {
            return FocusPane.Properties;
        }
        if (_listPanel.ContainsFocus)
        {
            return FocusPane.List;
        }
        return null;
    }

    /// <summary>
    /// Moves keyboard to the next (or previous) pane that is showing.
    /// </summary>
    private void CyclePane(bool forward)
    {
        // No pane cycling while the shortcuts overlay is up.
        if (ShortcutsOverlay.For(this) != null)
        {
            return;
        }
        var panes = FocusPanes();
        var now = CurrentPane();
        // -1 when focus sits outside every listed pane, or its pane is no longer listed, such as
        // an inspector with no editable field.
        var index = now == null ? -1 : panes.FindIndex(p => p.Pane == now);
        var next = PaneCycle.Next(panes.Count, index, forward);
        // A negative index means there is no pane to move to.
        if (next < 0)
        {
            return;
        }
        var (pane, target) = panes[next];
        _keyboardNav = true;
        // Activate the target's form first when another has the
        // keyboard; the WebView takes Focus, the rest Select.
        var form = target.FindForm();
        // The target may sit in a form that is not active; without activating it, focus would not
        // reach it.
        if (form != null && Form.ActiveForm != form)
        {
            form.Activate();
        }
        // The WebView takes Focus; the other targets take Select.
        if (target is WebView2)
        {
            target.Focus();
        }
        else
        {
            target.Select();
        }
        // Called directly rather than queued, since focus has already moved by this point.
        UpdateFocusRings();
        if (pane == FocusPane.Drawing)
        {
            FlashDrawingRing();
        }
    }

    /// <summary>
    /// Queues one focus-ring update for after the focus change.
    /// </summary>
    private void QueueFocusRings()
    {
        // Coalesces bursts of Enter and Leave into one update; BeginInvoke needs a created handle.
        if (_ringsQueued || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        _ringsQueued = true;
        BeginInvoke(new Action(() =>
        {
            // Cleared before the update, so a focus change during it queues a fresh one.
            _ringsQueued = false;
            if (!IsDisposed)
            {
                UpdateFocusRings();
            }
        }));
    }

    /// <summary>
    /// Repaints the pane captions that may show a ring.
    /// </summary>
    private void UpdateFocusRings()
    {
        // Rings are a keyboard cue and stay dark for a mouse user.
        var pane = _keyboardNav ? CurrentPane() : null;
        // The sidebar caption may not be a CaptionLabel; then it shows no ring.
        if (_sidebarCaption is CaptionLabel sidebarCaption)
        {
            sidebarCaption.FocusRing = pane == FocusPane.Sidebar;
        }
        _listCaption.FocusRing = pane == FocusPane.List;
        // The inspector title's ring, drawn where its text sits.
        if (_inspectorRing != (pane == FocusPane.Properties))
        {
            // Invalidated only when the flag changes, to avoid repainting the title on every focus
            // move.
            _inspectorRing = pane == FocusPane.Properties;
            _inspectorTitle.Invalidate();
        }
        // The drawing's ring goes once the drawing loses the keyboard.
        if (pane != FocusPane.Drawing)
        {
            ClearDrawingRing();
        }
    }

    /// <summary>
    /// The painted extent of a label's text at its own font, within its
    /// client width - so the ring follows the words, not the label.
    /// </summary>
    private static Rectangle TextBounds(Label label)
    {
        var size = TextRenderer.MeasureText(label.Text, label.Font);
        // Width is clamped to the client area less padding: text 180 px wide in a 150 px label
        // with 4 px padding each side gives 142.
        return new Rectangle(label.Padding.Left, label.Padding.Top,
            Math.Min(size.Width, label.ClientSize.Width - label.Padding.Horizontal), size.Height);
    }
}
