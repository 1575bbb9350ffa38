/*
 * Drives several parts of the main window: the prompt shown before saving a signed document,
 * snapping controls on the status bar and in the Snap To menu, sheet spaces, and the split-view
 * menu and status-bar band. Snap state lives in AppSettings.Snap and AppSettings.SnapSources.
 * ApplySnapMode sends that state to the page, and UpdateSnapUi shows it, along with the Pro
 * edition, on the band button and the menu item. Each sheet's spaces arrive through
 * OnSpacesMessage into _sheetSpaces, which the inspector rows, the Space box and the copy command
 * all read; renames, removals and copies go to the page as scripts. The split-view builders keep
 * their items and buttons in fields so later update methods can refresh them.
 */
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Picks what a signed save does and returns whether to go on, the path to write to, and a
    /// third flag that is true only for Save a Copy. An answer read from the ALLELIN_SIGNED_ANSWER
    /// environment variable replaces the dialog. A certified refusal takes Save Anyway away in both
    /// the canned answer and the dialog.
    /// </summary>
    private async Task<(bool Proceed, string? Target, bool Expected)> AskSignedAsync(SavePlan plan, string? target)
    {
        var reasons = plan.Reasons;
        var certified = plan.CertifiedRefusal;
        string? copyPath = null;
        SignedChoice choice;
        // When SignedSave.Answer reads an answer from the variable, that answer supplies both the
        // choice and an optional copy path, so no dialog opens.
        if (SignedSave.Answer(Environment.GetEnvironmentVariable("ALLELIN_SIGNED_ANSWER")) is var canned
            && canned != null)
        {
            (choice, copyPath) = canned.Value;
            if (certified && choice == SignedChoice.SaveAnyway) choice = SignedChoice.Cancel; // Save Anyway is not available
        }
        else
        {
            // Yielding lets the caller's await begin before the modal dialog blocks. Under the
            // WinForms synchronization context, the rest of the method still runs on the UI
            // thread.
            await Task.Yield();
            var copy = new TaskDialogButton("Save a Copy…");
            var anyway = new TaskDialogButton("Save Anyway");
            var cancel = new TaskDialogButton("Cancel");
            // Heading and body: from the signed save wording
            var page = new TaskDialogPage
            {
                Caption = Edition.DisplayName,
                Heading = certified ? SignedSave.CertifiedTitle(DisplayName) : SignedSave.Title(DisplayName),
                Text = certified ? SignedSave.CertifiedBody(plan.CertifiedMessage) : SignedSave.Body(reasons),
                Icon = TaskDialogIcon.Warning,
                Buttons = certified
                    ? [copy, cancel]
                    : [anyway, copy, cancel],
                DefaultButton = copy,
                AllowCancel = true
            };

            // Owns the dialog by whichever form is active, if it is still alive, so the dialog
            // centres over that form rather than always over this one.
            var active = Form.ActiveForm;
            var clicked = TaskDialog.ShowDialog(
                active is { IsDisposed: false } ? active : this,
                page,
                TaskDialogStartupLocation.CenterOwner);

            // Buttons are compared by reference. Closing with Escape or the caption button
            // (AllowCancel) returns none of the three custom buttons, so it counts as Cancel.
            choice = clicked == anyway ? SignedChoice.SaveAnyway
                   : clicked == copy ? SignedChoice.SaveCopy
                   : SignedChoice.Cancel;
        }

        switch (choice)
        {
            case SignedChoice.SaveAnyway:
                return (true, target, false);
            case SignedChoice.SaveCopy:
                // The copy path is chosen in order: the canned path, then the given target, then a
                // Save As picker. For example, with no canned path and target "a.pdf", the copy
                // goes to "a.pdf". A picker that returns null stops the save.
                var copyTo = copyPath ?? target ?? PickSaveAsPath();
                return copyTo == null ? (false, null, false) : (true, copyTo, true);
            default:
                return (false, null, false);
        }
    }

    /// <summary>
    /// Places the snap button just before the fit button, or last when the fit button is not on the
    /// bar. It also follows edition changes, and unhooks on close so the Edition event stops
    /// calling into a closed form.
    /// </summary>
    private void BuildSnapBandButton()
    {
        _snapBandButton = new SnapBandButton { Visible = SnapModel.BandVisible(Edition.IsPro) };
        _snapBandButton.Click += (_, _) => ShowSnapMenu();
        var fitIndex = _statusBar.Items.IndexOf(_fitBandButton);
        _statusBar.Items.Insert(fitIndex < 0 ? _statusBar.Items.Count : fitIndex, _snapBandButton);
        Edition.Changed += UpdateSnapUi;
        FormClosed += (_, _) => Edition.Changed -= UpdateSnapUi;
        UpdateSnapUi();
    }

    /// <summary>
    /// Its dropdown is rebuilt by FillSnapMenu (non-master) every time it opens. The disabled
    /// placeholder gives the item children before the first fill, so it shows as a submenu.
    /// </summary>
    private ToolStripMenuItem BuildSnapToItem()
    {
        _snapToItem = new ToolStripMenuItem("Snap To");
        _snapToItem.DropDown.ShowItemToolTips = true; // The Pro teaser and the disabled hint read on hover
        _snapToItem.DropDownOpening += (_, _) => FillSnapMenu(_snapToItem.DropDownItems, false);
        _snapToItem.DropDownItems.Add(new ToolStripMenuItem("Hold Ctrl to Draw Free") { Enabled = false });
        return _snapToItem;
    }

    /// <summary>
    /// The script goes only to a page that defines setSnap, but the band and menu are refreshed
    /// either way.
    /// </summary>
    private void ApplySnapMode()
    {
        if (HasPageFunction("setSnap")) ExecAsync(SnapModel.Script(AppSettings.Snap, AppSettings.SnapSources));
        UpdateSnapUi();
    }

    /// <summary>
    /// Returns early when the band button has not been built yet or the form is gone, since
    /// Edition.Changed can fire at either time. Without Pro, the Snap To item is disabled and its
    /// tooltip says why.
    /// </summary>
    private void UpdateSnapUi()
    {
        if (_snapBandButton == null || IsDisposed) return;
        var pro = Edition.IsPro;
        var snap = AppSettings.Snap;
        _snapBandButton.Visible = SnapModel.BandVisible(pro);
        _snapBandButton.Set(snap, SnapModel.Value(snap, AppSettings.SnapSources));
        if (_snapToItem is { } item)
        {
            item.Enabled = pro;
            item.ToolTipText = pro ? "" : "Buy Allelin PDF to use this";
        }
    }

    /// <summary>
    /// Builds a fresh menu on each click and opens it upward, anchored 2 logical pixels above the
    /// band button's top edge.
    /// </summary>
    private void ShowSnapMenu()
    {
        if (!Edition.IsPro) return;
        var menu = new ContextMenuStrip { ShowItemToolTips = true };
        FillSnapMenu(menu.Items, true);
        menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose)); // After the click handler: not in its stack
        var at = _snapBandButton.Bounds;
        menu.Show(_statusBar, new Point(at.Left, at.Top - LogicalToDeviceUnits(2)), ToolStripDropDownDirection.AboveRight);
    }

    /// <summary>
    /// Refills the given collection from SnapModel.Items, so the status-bar menu (master) and the
    /// Snap To submenu share one list. Separators and hints get no click. For every other item, an
    /// empty Key toggles snapping as a whole, and any other Key toggles that one snap source.
    /// </summary>
    private void FillSnapMenu(ToolStripItemCollection items, bool master)
    {
        items.Clear();
        foreach (var item in SnapModel.Items(master, AppSettings.Snap, AppSettings.SnapSources, Edition.IsPro))
        {
            if (item.Kind == SnapItemKind.Separator) { items.Add(new ToolStripSeparator()); continue; }
            var entry = new ToolStripMenuItem(item.Title) { Enabled = item.Enabled, ToolTipText = item.Tip };
            if (item.Kind != SnapItemKind.Hint)
            {
                entry.Checked = item.Checked;
                entry.CheckOnClick = false; // The toggle rereads the store to flip it
                if (item.Keys.Length > 0) entry.ShortcutKeyDisplayString = item.Keys;
                var key = item.Key;
                entry.Click += (_, _) => { if (key.Length == 0) ToggleSnap(); else ToggleSnapSource(key); };
            }
            items.Add(entry);
        }
    }

    /// <summary>
    /// Only the store is written here. Both menus are rebuilt from AppSettings each time they open,
    /// so they show the new state on their next fill.
    /// </summary>
    private void ToggleSnapSource(string key)
    {
        if (!Allowed(Command.Snap)) return;
        AppSettings.SnapSources = SnapModel.Toggled(AppSettings.SnapSources, key);
    }

    /// <summary>
    /// Clearing the shown key makes the next ShowSpacesList rebuild its rows. A computed key always
    /// ends in "\te" or "\tr", so it can never equal "".
    /// </summary>
    private void ResetSpaces()
    {
        _sheetSpaces = [];
        _spacesShownKey = "";
    }

    /// <summary>
    /// Replaces the sheet's list wholesale; an empty list means the sheet now has none.
    /// </summary>
    private void OnSpacesMessage(SpacesMessage message)
    {
        _sheetSpaces = message.Spaces;
        UpdateInspector(); // The spaces block in the inspector lists what this sheet now has
        UpdateCommands();  // The copy choice greys if this sheet's are gone
    }

    /// <summary>
    /// The click discards the copy task, so the menu handler returns without awaiting it.
    /// </summary>
    private void AddCopySpacesItem(ToolStripMenuItem tools)
    {
        _copySpacesMenuItem = Gate(Doc(Feature(Item("Cop&y Spaces to All Sheets", Keys.None, (_, _) => _ = CopySpacesToAllSheetsAsync()),
            "spaces.add")), Command.Spaces);
        tools.DropDownItems.Add(_copySpacesMenuItem);
        tools.DropDownItems.Add(SpacesFromRoomsItem());
    }

    /// <summary>
    /// The &amp;= can only turn the item off. Whatever enabling ran before it stands unless
    /// Spaces.CanCopy fails; for example, an item already disabled stays disabled even when CanCopy
    /// is true.
    /// </summary>
    private void UpdateSpacesCommands()
    {
        if (_copySpacesMenuItem != null)
            _copySpacesMenuItem.Enabled &= Spaces.CanCopy(_sheetSpaces.Count, SheetCount);
    }

    /// <summary>
    /// Confirms with the user, then asks the page to copy this sheet's spaces. If 0 were copied,
    /// the user is told so; a page error is shown as a warning; a copy that placed spaces shows
    /// nothing.
    /// </summary>
    private async Task CopySpacesToAllSheetsAsync()
    {
        if (!Allowed(Command.Spaces) || !HasPageFunction("spaces.add")
            || !Spaces.CanCopy(_sheetSpaces.Count, SheetCount)) return;
        var sheet = _model.LabelFor(_pageIndex);
        if (MessageBox.Show(this,
                Spaces.CopyTitle(_sheetSpaces.Count, sheet) +
                "\n\nEach lands in the same place on every sheet that doesn't already have a space with its name. Markups inside them get the space's name. Undo takes them back off.",
                Edition.DisplayName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        var result = await PageAsync("return window.allelin.spaces.copyToAll(page);", Spaces.CopyArgs(_pageIndex));
        // The form can close while the page call is awaited, and a message box must not be owned
        // by a disposed form.
        if (IsDisposed) return;
        if (result.Ok && Spaces.CopiedCount(result.Value) == 0)
            MessageBox.Show(this, "Every other sheet already has these spaces", Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (!result.Ok)
            MessageBox.Show(this, result.Error, Edition.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// The prompt is prefilled with the name the page gave the new space. Cancelling removes the
    /// space; any other answer goes through RenameSpace.
    /// </summary>
    private void AskSpaceName(SpaceAddedMessage added)
    {
        if (IsDisposed || !Allowed(Command.Spaces)) return;
        var name = InputDialog.Ask(this, "Name This Space",
            "Markups inside it get this name in their Space column (Markups List ⋯ ▸ By Space groups them).", added.Name);
        if (name == null) ExecAsync(Spaces.RemoveScript(added.Id)); // Escape: an unnamed space is not kept
        else RenameSpace(added.Id, name);
    }

    /// <summary>
    /// A name that Spaces.CleanName rejects (null) sends nothing. Unlike CommitSpaceName, this
    /// sends the rename even when the name is unchanged.
    /// </summary>
    private void RenameSpace(string id, string name)
    {
        var cleaned = Spaces.CleanName(name);
        if (cleaned != null) ExecAsync(Spaces.RenameScript(id, cleaned));
    }

    // The space rows: the inspector's Spaces block
    private void BuildSpacesRows()
    {
        // Caps the label at 210 logical pixels wide so the empty-state text wraps; a height of 0
        // leaves its height unlimited.
        _spacesEmptyLabel.MaximumSize = new Size(LogicalToDeviceUnits(210), 0);
        new ToolTip().SetToolTip(_spacesCopyButton, "Put this sheet's spaces on every other sheet, in the same place");
        AddSection("Spaces");
        AddRow("", _spacesPanel);
        AddRow("", _spacesEmptyLabel);
        AddRow("", _spacesCopyButton);
        _spacesCopyButton.Click += (_, _) => _ = CopySpacesToAllSheetsAsync();
    }

    private Control[] SpaceListRowControls => [_spacesPanel, _spacesEmptyLabel, _spacesCopyButton];

    /// <summary>
    /// Lists this sheet's spaces in the inspector. Rows are rebuilt only when the key changes, so
    /// refreshes that change nothing keep the text boxes, along with any focus and half-typed name
    /// in them. For example, one editable space with id s1 named Lobby gives the key
    /// "s1\tLobby\t&lt;colour&gt;\te".
    /// </summary>
    private void ShowSpacesList(bool editable)
    {
        _inspectorTitle.Text = Spaces.ListHeading(_sheetSpaces.Count);
        _inspectorHint.Text = ""; // Said in the heading
        _inspectorHint.Visible = false;
        var key = string.Join("\n", _sheetSpaces.Select(s => $"{s.Id}\t{s.Name}\t{s.Colour}")) + (editable ? "\te" : "\tr");
        if (key != _spacesShownKey)
        {
            _spacesShownKey = key;
            // The child list is copied first because the collection shrinks inside the loop. Each
            // removed row is disposed, since removing a control does not free its handle.
            foreach (var child in _spacesPanel.Controls.Cast<Control>().ToList())
            {
                _spacesPanel.Controls.Remove(child);
                child.Dispose();
            }
            foreach (var space in _sheetSpaces) _spacesPanel.Controls.Add(SpaceRow(space, editable));
        }
        _spacesCopyButton.Enabled = editable && Allowed(Command.Spaces);
        ShowRow(_spacesPanel, _sheetSpaces.Count > 0);
        ShowRow(_spacesEmptyLabel, _sheetSpaces.Count == 0);
        ShowRow(_spacesCopyButton, _sheetSpaces.Count > 0); // With no space to copy, the button waits
        UpdateInspectorSections();
    }

    // A swatch, the name (typed in place), a delete
    private Control SpaceRow(SpaceInfo space, bool editable)
    {
        // A colour that Styles.Rgb cannot read falls back to (37, 99, 201).
        var (r, g, b) = Styles.Rgb(space.Colour) ?? (37, 99, 201);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        var swatch = new Panel
        {
            Width = LogicalToDeviceUnits(10), Height = LogicalToDeviceUnits(10),
            BackColor = Color.FromArgb(r, g, b),
            Margin = new Padding(0, LogicalToDeviceUnits(8), LogicalToDeviceUnits(6), 0)
        };
        var name = new TextBox { Text = space.Name, Width = LogicalToDeviceUnits(140), ReadOnly = !editable, AccessibleName = "Space name" };
        new ToolTip().SetToolTip(name, "Type over the name to rename the space");
        // A new name saves on Enter and on Tab out
        name.KeyDown += (_, e) =>
        {
            // Suppressing Enter stops the TextBox's beep. Escape restores the old name and clears
            // ActiveControl, which raises Leave. CommitSpaceName then sees the unchanged name and
            // sends nothing.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSpaceName(space, name); }
            else if (e.KeyCode == Keys.Escape) { name.Text = space.Name; e.SuppressKeyPress = true; ActiveControl = null; }
        };
        // Tabbing out or clicking elsewhere commits too, so a typed name is not lost.
        name.Leave += (_, _) => CommitSpaceName(space, name);
        var remove = new Button { Text = "✕", AutoSize = true, Enabled = editable && Allowed(Command.Spaces), AccessibleName = "Delete space" };
        new ToolTip().SetToolTip(remove, "Delete this space (markups in it lose its name)");
        remove.Click += (_, _) => RemoveSpace(space);
        row.Controls.AddRange(new Control[] { swatch, name, remove });
        return row;
    }

    // A name typed empty, or as it was, changes nothing; an empty one puts the old name back.
    private void CommitSpaceName(SpaceInfo space, TextBox name)
    {
        var clean = Spaces.CleanName(name.Text);
        if (clean == null) { name.Text = space.Name; return; }
        // Compares against the name the row was built with, so retyping the same name sends no
        // script.
        if (clean != space.Name) _ = ExecAsync(Spaces.RenameScript(space.Id, clean));
    }

    private void RemoveSpace(SpaceInfo space) => _ = ExecAsync(Spaces.RemoveScript(space.Id));

    // The markup's Space value, set with this editor; its dropdown lists this sheet's spaces
    private void AddSpaceRow()
    {
        new ToolTip().SetToolTip(_spaceBox, "The space this markup is in: filled in from the sheet's spaces as it is drawn and moved, unless you choose or type one here (clear it to go back to automatic)");
        AddRow("Space:", _spaceBox);
        // 0x1703: CB_SETCUEBANNER, the grey hint shown while the box is empty
        _spaceBox.HandleCreated += (_, _) => SendMessage(_spaceBox.Handle, 0x1703, IntPtr.Zero, "From where it is");
        // During SelectionChangeCommitted, the ComboBox's Text can still hold the old value.
        // Deferring CommitSpace through BeginInvoke lets it read the chosen item.
        _spaceBox.SelectionChangeCommitted += (_, _) => BeginInvoke(new Action(CommitSpace));
        _spaceBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitSpace(); }
        };
        _spaceBox.Leave += (_, _) => CommitSpace();
    }

    /// <summary>
    /// Refills the choices from the current sheet's spaces every time the row is shown. When the
    /// selected markups disagree on Space, Common yields null and the box is left empty, which
    /// shows the cue banner.
    /// </summary>
    private void ShowSpaceRow(IReadOnlyList<JsonObject> selected, bool shown, bool editable, bool locked)
    {
        ShowRow(_spaceBox, shown);
        if (!shown) return;
        _spaceBox.Items.Clear();
        _spaceBox.Items.AddRange(Spaces.Choices(_sheetSpaces).Select(n => (object)n).ToArray());
        _spaceBox.Text = Common(selected, Markup.Space) ?? "";
        _spaceBox.Enabled = editable && !locked;
    }

    /// <summary>
    /// _syncingInspector stops the Text that ShowSpaceRow sets from being written back as an edit.
    /// Nothing is sent when every selected markup already matches the text.
    /// </summary>
    private void CommitSpace()
    {
        if (_syncingInspector || _selection.Count == 0 || !Allowed(Command.EditProperties)) return;
        var text = _spaceBox.Text;
        if (SelectedMarkups().All(m => Spaces.Unchanged(m, text))) return;
        var patch = Spaces.EditPatch(text);
        EditMarkupsAsync(_selection, m =>
        {
            // Markups of type unknown, legend or revtag keep their Space. The patch goes to each
            // other markup as a deep clone, because a System.Text.Json node can belong to only one
            // parent.
            if (Markup.Type(m) is "unknown" or "legend" or "revtag") return;
            foreach (var (key, value) in patch) m[key] = value?.DeepClone();
        });
    }

    private CoreWebView2 FirstCore => _webView.CoreWebView2;
    /// <summary>
    /// Null when no second view exists, unlike FirstCore, which reads the first view directly.
    /// </summary>
    private CoreWebView2? SecondCore => _web2?.CoreWebView2;

    /// <summary>
    /// Only a finished drag writes the ratio, so moving the splitter does not write settings on
    /// every step. Both Enter and GotFocus mark the first pane as the focused one. Closing the form
    /// tears the split down.
    /// </summary>
    private Control BuildSplitHost()
    {
        _splitHost.Attach(_webView);
        _splitHost.RatioChanged += (ratio, finished) =>
        {
            if (finished) AppSettings.SplitRatio = ratio; // The position is remembered once the drag lets go
        };
        // Focus in the first pane: the menus must know which half they mean
        _webView.Enter += (_, _) => SplitFocusChanged(false);
        _webView.GotFocus += (_, _) => SplitFocusChanged(false);
        FormClosed += (_, _) => TearDownSplit();
        return _splitHost;
    }

    /// <summary>
    /// Builds the Split View submenu: orientation, toggle, sync options, one nudge item per
    /// SplitNudges entry, reset, and second-pane commands. Reset Offset is a nudge to (0, 0). Item
    /// states are refreshed each time the submenu opens.
    /// </summary>
    private void AddSplitViewMenu(ToolStripMenuItem view)
    {
        var split = new ToolStripMenuItem("Sp&lit View");
        _splitVerticalItem = Item("&Vertical", Keys.None, (_, _) => OpenSplit(SplitOrientation.Vertical));
        _splitHorizontalItem = Item("&Horizontal", Keys.None, (_, _) => OpenSplit(SplitOrientation.Horizontal));
        _splitOffItem = Item("&Off", Keys.None, (_, _) => CloseSplit());
        _splitToggleItem = Item(SplitText.ToggleTitle(false, SplitOrientation.Vertical), Keys.Control | Keys.Oem5, (_, _) => ToggleSplit(), "Ctrl+\\");
        _splitSyncItem = Item("S&ync Pan and Zoom", Keys.None, (_, _) => SetSplitSync(!_split.Sync));
        _splitSheetsItem = Item("Sync S&heets", Keys.None, (_, _) => SetSplitSyncSheets(!_split.SyncSheets));
        _splitResetItem = Item("&Reset Offset", Keys.None, (_, _) => NudgeSplit(0, 0));
        _splitOpenOtherItem = Item("Open &Another File in Second Pane…", Keys.None, (_, _) => ChooseFileForSecondPane());
        _splitShowSameItem = Item("Show This &Document in Second Pane", Keys.None, (_, _) => ShowInSecondPane(null));
        split.DropDownItems.AddRange([_splitVerticalItem, _splitHorizontalItem, _splitOffItem,
            new ToolStripSeparator(), _splitToggleItem,
            new ToolStripSeparator(), _splitSyncItem, _splitSheetsItem]);
        foreach (var nudge in SplitNudges.All)
        {
            // Each nudge item's click passes that entry's own offsets to NudgeSplit.
            var (dx, dy) = (nudge.Dx, nudge.Dy);
            var item = Item(nudge.Title, Keys.None, (_, _) => NudgeSplit(dx, dy));
            _splitNudgeItems.Add(item);
            split.DropDownItems.Add(item);
        }
        split.DropDownItems.AddRange([_splitResetItem, new ToolStripSeparator(),
            _splitOpenOtherItem, _splitShowSameItem]);
        split.DropDown.ShowItemToolTips = true;
        split.DropDownOpening += (_, _) => UpdateSplitCommands();
        view.DropDownItems.Add(split);
    }

    /// <summary>
    /// Each insert goes before the item placed just before it, so the bar reads sync, sheets,
    /// offset, then the shortcuts button, or ends with offset when there is no shortcuts button.
    /// All three start hidden, and UpdateSplitBand decides what to show.
    /// </summary>
    private void BuildSplitBand()
    {
        _splitSyncButton = new SplitBandButton(SplitBandButton.Glyph.Link, "Sync Pan and Zoom", "Sync pan and zoom between the panes");
        _splitSheetsButton = new SplitBandButton(SplitBandButton.Glyph.TwoPanes, "Sync Sheets", "Sync sheets: the other pane shows the same sheet");
        _splitSyncButton.Click += (_, _) => SetSplitSync(!_split.Sync);
        _splitSheetsButton.Click += (_, _) => SetSplitSyncSheets(!_split.SyncSheets);
        _splitOffsetButton = new ToolStripButton
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            AutoToolTip = false,
            ToolTipText = "The second pane's offset from the first (View ▸ Split View ▸ Nudge). Click to reset.",
            Visible = false,
            AccessibleName = "Second pane offset",
            AccessibleDescription = "The second pane's offset from the first (View ▸ Split View ▸ Nudge). Click to reset.",
            Margin = new Padding(2, 0, 0, 0)
        };
        _splitOffsetButton.Click += (_, _) => NudgeSplit(0, 0);
        var shortcutsIndex = _statusBar.Items.IndexOf(_shortcutsBandButton);
        _statusBar.Items.Insert(shortcutsIndex < 0 ? _statusBar.Items.Count : shortcutsIndex, _splitOffsetButton);
        _statusBar.Items.Insert(_statusBar.Items.IndexOf(_splitOffsetButton), _splitSheetsButton);
        _statusBar.Items.Insert(_statusBar.Items.IndexOf(_splitSheetsButton), _splitSyncButton);
        _splitSyncButton.Visible = _splitSheetsButton.Visible = false;
        UpdateSplitBand();
    }

    private void ApplySplitChrome()
    {
        _splitHost.BackColor = Chrome.Canvas;
        // Invalidate(true) repaints the host's child controls too, so both panes' surroundings
        // take the new canvas colour.
        _splitHost.Invalidate(true);
        if (_splitOffsetButton != null) _splitOffsetButton.ForeColor = Chrome.BarForeground;
        _splitSyncButton?.Invalidate();
        _splitSheetsButton?.Invalidate();
    }
}
