/*
 * Manages several parts of the main window: the tinted material and in-page edge shade of floating
 * side panes, the legend menu entry and inspector rows, the Help menu's licence entries, and the
 * link and space tools. Legend and link edits start from inspector controls or menu items, go
 * through permission and page-function checks, and reach the page as scripts or markup edits.
 * State is shared through `_selection`, `_syncingInspector`, `_pageFunctions` and `_linkDraft`.
 * `DetectLinkFeaturesAsync` records which link and space functions the page offers, and
 * `ApplyLinkVisibility`, `UpdateLinkCommands` and `LinksAvailable` read that record.
 * `BuildLegendRows` and `BuildLinkRows` must run before their rows are shown, because they create
 * the column and button row containers.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Allelin;

internal sealed partial class MainForm : Form
{
    // The View's container menu: how the working area is arranged.
    private void UpdateLayoutMenu()
    {
        // The two sheet-position items are exclusive, both driven by the one `SheetsAtBottom`
        // flag.
        _sheetsLeftItem.Checked = !SheetsAtBottom;
        _sheetsBottomItem.Checked = SheetsAtBottom;
        string overlay = AppSettings.OverlayPanels;
        // Only the overlay item whose value equals the saved setting is ticked; if no value
        // matches, none is.
        foreach (var (item, value) in _overlayItems)
            item.Checked = value == overlay;
        UpdateDetachMenu();
        UpdateSheetsSizeMenu();
    }

    private Control PaneContent(PanelSide side) => side == PanelSide.Left ? _sidebar : _rightSplit;

    /// <summary>
    /// Falls back to the canvas for a side that has no recorded tint yet.
    /// </summary>
    private Color PaneBack(PanelSide side) => _paneTint.TryGetValue(side, out Color tint) ? tint : Chrome.Canvas;

    // A pane's material. Only a pane that is switched on with `fade` fades in;
    // every other change is instant, as is any change while motion is reduced
    // or the window is not yet shown.
    private void SetMaterial(PanelSide side, bool on, bool fade)
    {
        // Removing the pending tween before anything else means a fade never keeps running against
        // a newer choice.
        if (_materialFades.Remove(side, out Tween? pending))
            pending.Dispose();                                      // A change of mind mid-fade snaps
        Control root = PaneContent(side);
        Control pin = side == PanelSide.Left ? _leftPin : _rightPin;
        Color target = on ? Chrome.Material : Chrome.Canvas;
        // Switching off, a non-animated call, reduced motion, no window handle yet, or a hidden
        // window all take the instant path.
        if (!on || !fade || Chrome.ReduceMotion || !IsHandleCreated || !Visible)
        {
            ApplyMaterial(target);
            return;
        }
        // Starting from the canvas gives the fade a known first frame, whatever colour the pane
        // showed before.
        ApplyMaterial(Chrome.Canvas);
        // Each step passes the progress to `Chrome.Blend` toward the target, and the completion
        // callback lands exactly on the target colour.
        Tween tween = new(220, p => ApplyMaterial(Chrome.Blend(target, p)), () => ApplyMaterial(target));
        // Stored per side so a later call, or `ApplyMaterials`, can find and dispose it.
        _materialFades[side] = tween;
        tween.Start();
        return;

        void ApplyMaterial(Color material)
        {
            // The recorded tint is what `PaneBack` reports, so it must change together with the
            // controls.
            _paneTint[side] = material;
            root.BackColor = material;
            // Both the content and its parent are coloured, and likewise the pin and its parent,
            // so no edge of the host shows a different colour.
            root.Parent!.BackColor = material;
            pin.BackColor = material;
            pin.Parent!.BackColor = material;
        }
    }

    // Cancels any fade in progress, resets every side to the canvas and gives
    // the floating panes their material at once.
    private void ApplyMaterials()
    {
        // Every side is first put back to the canvas record; only floating sides then get their
        // material, without a fade.
        foreach (PanelSide side in Sides)
        {
            if (_materialFades.Remove(side, out Tween? pending))
                pending.Dispose();
            _paneTint[side] = Chrome.Canvas;
            if (_floating.Contains(side))
                SetMaterial(side, true, false);
        }
    }

    // Every surface the layout keeps, re-coloured for the current theme.
    private void ApplyLayoutChrome()
    {
        _stage.BackColor = Chrome.Canvas;
        _middle.BackColor = Chrome.Canvas;
        _webStage.BackColor = Chrome.Canvas;
        // A floating pane's host takes the border colour.
        _leftHost.BackColor   = _floating.Contains(PanelSide.Left)  ? Chrome.Border : Chrome.Canvas;
        _rightHost.BackColor  = _floating.Contains(PanelSide.Right) ? Chrome.Border : Chrome.Canvas;
        _filmstripHost.BackColor = Chrome.Canvas;
        _filmstrip.Invalidate();
        // These glyph buttons paint themselves from the theme, so they are invalidated rather than
        // re-coloured.
        foreach (GlyphButton pin in new[] { _leftPin, _rightPin, _closeSearch })
            pin.Invalidate();
        ApplyShades();
    }

    // A side is shaded while its pane floats, is shown and is not sliding.
    private void ApplyShades()
    {
        foreach (PanelSide side in Sides)
        {
            // A side that is still sliding has an entry in `_floatSlides`, so its shade stays
            // hidden until the slide ends.
            bool show = _floating.Contains(side)
                && (side == PanelSide.Left ? _leftHost.Visible : _rightHost.Visible)
                && !_floatSlides.ContainsKey(side);
            ApplyShade(side, show);
        }
    }

    private void ApplyShade(PanelSide side, bool show)
    {
        // Without a live WebView core there is no page to draw in, so the call does nothing.
        if (_webView.CoreWebView2 == null || IsDisposed)
            return;
        // A hidden shade is sent a width of 0, since only its opacity matters then.
        string script = ShadeScript(side, show, show ? FloatWidth(side) : 0, IsDarkTheme);
        // While the split view is open the script goes to `ApplySplitShade` instead of straight to
        // the main page.
        if (_split.IsOpen)
        {
            ApplySplitShade(side, show, script);
            return;
        }
        ExecAsync(script);
    }

    // The gradient shade drawn in the page along a floating pane's inner edge.
    // Takes `dark` so the caller decides which theme it is drawn for.
    private static string ShadeScript(PanelSide side, bool show, int px, bool dark)
    {
        // The edge names the CSS property set on the element; the gradient runs away from that
        // edge, toward the page.
        string edge = side == PanelSide.Left ? "left" : "right";
        string shade = Look.ShadeCss(dark);
        string on = show ? "true" : "false";
        // The shade strip is 8 CSS pixels wide and its opacity transition lasts 90 ms; invariant
        // culture keeps the digits plain in the script.
        string width = 8.ToString(CultureInfo.InvariantCulture);
        string ms = 90.ToString(CultureInfo.InvariantCulture);
        // In this `$$` raw string, double braces interpolate C# values and single braces stay as
        // JavaScript. A hidden shade that was never created is not created just to be hidden. The
        // script divides px by the page's devicePixelRatio, so a 300-pixel pane at a ratio of 1.5
        // is placed at 200 CSS pixels. The highest 32-bit z-index keeps the strip above page
        // content, pointer-events none lets clicks pass through, and the trailing 0 makes the
        // script end with a plain number.
        return $$"""
(function () {
  var id = 'allelin-shell-shade-{{edge}}', e = document.getElementById(id);
  if (!e) {
    if (!{{on}}) return;
    e = document.createElement('div');
    e.id = id;
    e.setAttribute('aria-hidden', 'true');
    var s = e.style;
    s.position = 'fixed'; s.top = '0'; s.bottom = '0'; s.width = '{{width}}px'; s.pointerEvents = 'none';
    s.zIndex = '2147483647'; s.opacity = '0'; s.transition = 'opacity {{ms}}ms cubic-bezier(0.2, 0, 0, 1)';
    document.documentElement.appendChild(e);
  }
  e.style.{{edge}} = ({{px}} / (window.devicePixelRatio || 1)) + 'px';
  e.style.backgroundImage = 'linear-gradient(to {{(side == PanelSide.Left ? "right" : "left")}}, {{shade}})';
  e.style.opacity = {{on}} ? '1' : '0';
})(); 0
""";
    }

    // -- Legends -------------------------------------------------------------
    //
    // The wording lives in `Legends`; what follows is its tray control and its
    // one menu entry.

    private void AddLegendItems(ToolStripMenuItem markups)
    {
        // The feature name "insertLegend" is the same page function that `InsertLegend` checks for
        // before it runs.
        _insertLegendMenuItem = Gate(Doc(Feature(Item("Insert &Legend…", Keys.None, (_, _) => InsertLegend()), "insertLegend")), Command.InsertLegend);
        markups.DropDownItems.Add(_insertLegendMenuItem);
        markups.DropDownItems.Add(new ToolStripSeparator());
    }

    // The dialog's saved answers are the default for the next legend.
    private void InsertLegend()
    {
        // Needs an open document, the page's `insertLegend` function and a passing `RequirePro`
        // check; otherwise nothing happens.
        if (_docId == null || !HasPageFunction("insertLegend") || !RequirePro())
            return;
        LegendSettings? settings = LegendDialog.Ask(this, AppSettings.LegendOptions);
        // A null result is taken as a cancelled dialog, and the saved defaults stay untouched.
        if (settings is null)
            return;
        AppSettings.LegendOptions = settings;
        Call("insertLegend", settings.ToOptions());
    }

    // One row per choice, in `Legends`'s order -- the index the control's
    // selection reports is the same index the patch functions expect.
    private void BuildLegendRows()
    {
        // Items are added in `Legends` order, so a box's SelectedIndex can be passed straight to
        // `GroupPatch` or `ScopePatch`.
        _legendGroupBox.Items.AddRange(Legends.Groups.Select(g => (object)g.Title).ToArray());
        _legendScopeBox.Items.AddRange(Legends.Scopes.Select(s => (object)s.Title).ToArray());
        FlowLayoutPanel columns = new() { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Two rows of three take the columns in order, indexes 0–2 then 3–5; only the first six
        // columns in `Legends.Columns` get a box.
        for (int half = 0; half < 2; half++)
        {
            FlowLayoutPanel row = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            foreach (var choice in Legends.Columns.Skip(half * 3).Take(3))
            {
                // The Tag holds the column key that `CommitLegendColumns` and `ShowLegendRows`
                // match against.
                CheckBox box = new() { Text = choice.Title, Tag = choice.Key, AutoSize = true };
                // A tick IS the edit.
                box.CheckedChanged += (_, _) => { if (!_syncingInspector) CommitLegendColumns(); };
                _legendColumnBoxes.Add(box);
                row.Controls.Add(box);
            }
            columns.Controls.Add(row);
        }
        _legendColumnsRow = columns;
        // Each control gets its own ToolTip instance for its hover text.
        new ToolTip().SetToolTip(_legendLiveBox, "Keeps the table current as markups are drawn, moved and deleted; untick to freeze it for an issued set");
        new ToolTip().SetToolTip(_legendRefreshButton, "Recompute the rows from the markups now");
        AddSection("Legend");
        AddRow("Title:", _legendTitleBox);
        AddRow("Group by:", _legendGroupBox);
        AddRow("Scope:", _legendScopeBox);
        AddRow("Columns:", columns);
        AddRow("Font size:", new PillHost(_legendFontUpDown, 64));
        AddRow("", _legendLiveBox);
        AddRow("", _legendRefreshButton);
        // Enter commits; leaving the field is the fallback.
        _legendTitleBox.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitLegendTitle(); } };
        _legendTitleBox.Leave += (_, _) => CommitLegendTitle();
        // An index of -1, meaning no selection, is ignored rather than turned into a patch.
        _legendGroupBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _legendGroupBox.SelectedIndex >= 0) EditLegend(Legends.GroupPatch(_legendGroupBox.SelectedIndex)); };
        _legendScopeBox.SelectedIndexChanged += (_, _) => { if (!_syncingInspector && _legendScopeBox.SelectedIndex >= 0) EditLegend(Legends.ScopePatch(_legendScopeBox.SelectedIndex)); };
        // The up-down gives a decimal, and it is stored in the patch as a double.
        _legendFontUpDown.ValueChanged += (_, _) => { if (!_syncingInspector) EditLegend(new JsonObject { ["fontSize"] = (double)_legendFontUpDown.Value }); };
        _legendLiveBox.CheckedChanged += (_, _) => { if (!_syncingInspector) EditLegend(Legends.LivePatch(_legendLiveBox.Checked)); };
        _legendRefreshButton.Click += (_, _) =>
        {
            // Refresh needs edit permission, exactly one selected markup and the page's
            // `refreshLegend` function.
            if (Allowed(Command.EditProperties) && _selection.Count == 1 && HasPageFunction("refreshLegend"))
                Call("refreshLegend", _selection[0]);
        };
    }

    private void ShowLegendRows(JsonObject? legend, bool editable, bool locked)
    {
        // Every legend row is shown only when a legend is selected; a null legend hides them all
        // and returns before any value is set.
        foreach (Control control in new Control[] { _legendTitleBox, _legendGroupBox, _legendScopeBox, _legendColumnsRow, _legendFontUpDown, _legendLiveBox })
            ShowRow(control, legend != null);
        ShowRow(_legendRefreshButton, legend != null && Legends.CanRefresh(legend, editable) && HasPageFunction("refreshLegend"));
        if (legend == null)
            return;
        // A revision schedule shows no grouping, scope or column rows.
        if (Legends.IsRevisionSchedule(legend))
            foreach (Control control in new Control[] { _legendGroupBox, _legendScopeBox, _legendColumnsRow })
                ShowRow(control, false);
        // Values are written first and the enabled states afterward.
        _legendTitleBox.Text = Legends.TitleOf(legend);
        _legendGroupBox.SelectedIndex = Legends.GroupOf(legend);
        _legendScopeBox.SelectedIndex = Legends.ScopeOf(legend);
        var ticked = Legends.ColumnsOf(legend);
        foreach (CheckBox box in _legendColumnBoxes)
            box.Checked = ticked.Contains((string)box.Tag!);
        _legendFontUpDown.Value = (decimal)Legends.FontSizeOf(legend);
        _legendLiveBox.Checked = Legends.IsLive(legend);
        _legendTitleBox.ReadOnly = !editable;
        // With both flags set the title box is disabled; a non-editable legend stays enabled but
        // read-only, so its text can still be selected and copied.
        _legendTitleBox.Enabled = !locked || !editable;
        // The other controls follow the single rule editable and not locked.
        bool canEdit = editable && !locked;
        foreach (Control control in new Control[] { _legendGroupBox, _legendScopeBox, _legendFontUpDown, _legendLiveBox, _legendRefreshButton })
            control.Enabled = canEdit;
        foreach (CheckBox box in _legendColumnBoxes)
            box.Enabled = canEdit;
    }

    /// <summary>
    /// Needs exactly one selected id that resolves to exactly one JSON markup; `Legends.Definition`
    /// then decides whether it holds a legend.
    /// </summary>
    private JsonObject? SelectedLegend() => _selection.Count == 1 && SelectedMarkups() is [JsonObject m] ? Legends.Definition(m) : null;

    // The title commits on Enter and on leaving the field, not on every
    // keystroke.
    private void CommitLegendTitle()
    {
        if (_syncingInspector)
            return;
        // The whole current text is sent as the patch, and `EditLegend` drops it if nothing
        // changed.
        EditLegend(Legends.TitlePatch(_legendTitleBox.Text));
    }

    // The order is the table's, whatever order the boxes were ticked in.
    private void CommitLegendColumns() => EditLegend(Legends.ColumnsPatch(_legendColumnBoxes.Where(b => b.Checked).Select(b => (string)b.Tag!)));

    private void EditLegend(JsonObject patch)
    {
        // An edit is dropped while syncing, without edit permission, with no single selected
        // legend, or when `Legends.Unchanged` finds the patch already holds.
        if (_syncingInspector || !Allowed(Command.EditProperties) || SelectedLegend() is not { } legend || Legends.Unchanged(legend, patch))
            return;
        // The patch goes to every id in `_selection`, which the check above limits to one legend.
        EditMarkupsAsync(_selection, m => Legends.Edit(m, patch));
    }

    // The Help menu's licence entries: buy, enter a key, deactivate this
    // device, and the licence text.
    private ToolStripItem[] BuildLicenseItems(ToolStripMenuItem help)
    {
        ToolStripMenuItem buy = new("&Buy Allelin PDF…", null, (_, _) => UpgradePrompt.OpenBuy());
        // The licence window holds both the key entry and Deactivate.
        ToolStripMenuItem enterKey = new("&Enter License Key…", null, (_, _) => LicenseForm.ShowShared(this));
        // Both entries open the same shared licence window.
        ToolStripMenuItem deactivate = new("&Deactivate This Device…", null, (_, _) => LicenseForm.ShowShared(this));
        ToolStripMenuItem license = new("Allelin PDF &License…", null, (_, _) => UpgradePrompt.OpenPdfLicense(this));
        // Runs once now and again each time Help opens, so visibility follows the licence state at
        // the moment the menu is shown.
        LicenseMenuItemsChanged();
        help.DropDownOpening += (_, _) => LicenseMenuItemsChanged();
        return new ToolStripItem[] { buy, enterKey, deactivate, license };

        // Buy, Enter and Deactivate by licence state (none in a developer build); Enter and
        // Deactivate exclude each other, both keyed on whether a licence is held.
        void LicenseMenuItemsChanged()
        {
            var dev = Edition.DeveloperBuild;
            var licensed = Edition.License != null;
            // Buy also needs `LicenseConfig.CheckoutOpen` and reads `Edition.IsLicensed`, while
            // Enter and Deactivate read whether `Edition.License` is set.
            buy.Visible = !dev && !Edition.IsLicensed && LicenseConfig.CheckoutOpen;
            enterKey.Visible = !dev && !licensed;
            deactivate.Visible = !dev && licensed;
        }
    }

    // -- Link & Navigation ---------------------------------------------------
    //
    // Links and spaces on the sheet, available from our own menus and
    // drawable by hand.

    // Resets the link state and asks the page which link and space functions
    // it has.
    private async Task DetectLinkFeaturesAsync()
    {
        // Clears the selected link, hover text and any waiting draft, so nothing from the previous
        // page survives.
        _selectedLink = null;
        _linkHover = "";
        _linkDraft = null;
        ResetSpaces();
        (bool links, bool spaces) = Links.ParseDetect(Js.DecodeString(await ExecAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.links && typeof window.allelin.links.add === 'function'), !!(window.allelin && window.allelin.spaces && typeof window.allelin.spaces.add === 'function')])")));
        // The answer comes back as JSON text, which `Js.DecodeString` unwraps before
        // `Links.ParseDetect` reads the pair of booleans. Functions found are only added to
        // `_pageFunctions` here; these keys are the ones `HasPageFunction` is asked about
        // elsewhere.
        if (links)
            _pageFunctions.Add("links.add");
        if (spaces)
            _pageFunctions.Add("spaces.add");
        ApplyLinkVisibility();
    }

    private void ApplyLinkVisibility()
    {
        // Menu checks are updated even before the page is ready; the page scripts are sent only
        // once `_ready` is set.
        if (_showLinksMenuItem != null)
            _showLinksMenuItem.Checked = AppSettings.ShowLinks;
        if (_showSpacesMenuItem != null)
            _showSpacesMenuItem.Checked = AppSettings.ShowSpaces;
        if (!_ready)
            return;
        // Each script is sent only when the page has the matching function.
        if (HasPageFunction("links.add"))
            ExecAsync(Links.SetVisibleScript(AppSettings.ShowLinks));
        if (HasPageFunction("spaces.add"))
            ExecAsync(Spaces.SetVisibleScript(AppSettings.ShowSpaces));
    }

    private bool LinksAvailable => _docId is not null && HasPageFunction("links.add");

    private void AddLinkToolItems(ToolStripMenuItem tools)
    {
        tools.DropDownItems.Add(new ToolStripSeparator());
        // The tool name from `Tools.Find` is captured in the loop, so each click selects its own
        // tool, and it is stored in `_toolMenuItems` for `UpdateLinkCommands`.
        foreach (string name in new[] { "link", "space" })
        {
            ToolInfo info = Tools.Find(name);
            string tool = info.Name;
            ToolStripMenuItem item = Doc(Item(info.MenuText, Keys.None, (_, _) => SelectTool(tool)));
            item.ShortcutKeyDisplayString = info.Key;
            _toolMenuItems[tool] = item;
            tools.DropDownItems.Add(item);
        }
    }

    // Placed right after the markup toggle, so the show/hide items sit
    // together. No shortcut on either.
    private void AddLinkViewItems(ToolStripMenuItem view)
    {
        _showLinksMenuItem = Doc(Item("Show Lin&ks", Keys.None, (_, _) =>
        {
            // The handler only flips the saved setting; the menu tick is refreshed by
            // `ApplyLinkVisibility`.
            AppSettings.ShowLinks = !AppSettings.ShowLinks;
        }));
        _showSpacesMenuItem = Doc(Item("Show Spa&ces", Keys.None, (_, _) =>
        {
            AppSettings.ShowSpaces = !AppSettings.ShowSpaces;
        }));
        _showLinksMenuItem.Checked = AppSettings.ShowLinks;
        _showSpacesMenuItem.Checked = AppSettings.ShowSpaces;
        // If the markup toggle is not in the menu, IndexOf gives -1 and both items go to the top.
        int after = view.DropDownItems.IndexOf(_showMarkupsMenuItem) + 1;
        view.DropDownItems.Insert(after, _showLinksMenuItem);
        view.DropDownItems.Insert(after + 1, _showSpacesMenuItem);
    }

    private void AddLinkMarkupItem(ToolStripMenuItem markups)
    {
        _addLinkMenuItem = Gate(Item("Add L&ink to Markup…", Keys.None, (_, _) => AddLinkToSelectedMarkup()), Command.AddLink);
        // Placed just after the cut-out item; as above, a missing item puts it first.
        markups.DropDownItems.Insert(markups.DropDownItems.IndexOf(_cutOutMenuItem) + 1, _addLinkMenuItem);
    }

    private void UpdateLinkCommands()
    {
        bool available = LinksAvailable;
        bool pro = Edition.IsPro;
        foreach (string name in new[] { "link", "space" })
        {
            if (!_toolMenuItems.TryGetValue(name, out ToolStripMenuItem? item))
                continue;
            bool function = HasPageFunction(name == "link" ? "links.add" : "spaces.add");
            // A tool is disabled here only when the edition is Pro and the page lacks the
            // function; in other cases its state is left as it is.
            if (pro && !function)
            {
                // A Pro tool the page cannot run is disabled.
                item.Enabled = false;
                item.ToolTipText = "Needs the drawing view's links, which this version doesn't have yet.";
            }
        }
        if (_showLinksMenuItem is not null)
            _showLinksMenuItem.Enabled = available;
        if (_showSpacesMenuItem is not null)
            _showSpacesMenuItem.Enabled = _docId is not null && HasPageFunction("spaces.add");
        // The item is changed only when the command is allowed, so other code controls it
        // otherwise.
        if (_addLinkMenuItem is not null && Allowed(Command.AddLink))
        {
            _addLinkMenuItem.Enabled = available && _selection.Count == 1;
            _addLinkMenuItem.ToolTipText = available ? "" : "Needs the drawing view's links, which this version doesn't have yet.";
        }
        // With a link selected, every Delete button is enabled whenever a document is open, even
        // with no markup selected.
        if (_selectedLink is not null && Allowed(Command.Delete))
            foreach ((ToolStripItem button, Command feature) in _editionItems)
                if (feature == Command.Delete)
                    button.Enabled = _docId != null;
        UpdateSpacesCommands();
    }

    private void AddLinkToSelectedMarkup()
    {
        // Needs exactly one selected markup, link support and permission; the page then starts
        // drawing a link for that markup.
        if (_selection.Count != 1 || !LinksAvailable || !Allowed(Command.AddLink))
            return;
        ExecAsync(Links.DrawForScript(_selection[0]));
    }

    // -- Bridge messages -----------------------------------------------------

    private void OnLinkMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "links":
                if (PageMessage.Bool(m, "dirty"))
                    SetDirty(true);
                break;
            case "linkSelection":
                // A message with no link gives null, which clears the link selection.
                _selectedLink = Links.SelectionOf(m);
                // Selecting a link clears the markup selection, so only one
                // kind of thing is selected at a time.
                if (_selectedLink != null && _selection.Count > 0)
                {
                    // The list selection is synced to the now empty markup selection before the
                    // inspector and commands refresh.
                    _selection = Array.Empty<string>();
                    SyncListSelection();
                }
                UpdateInspector();
                UpdateStatusBar();
                UpdateCommands();
                break;
            case "linkHover":
                _linkHover = Links.HoverText(PageMessage.Str(m, "text"));
                UpdateStatusBar();
                break;
            case "linkDrawn":
                LinkDrawnMessage? drawn = LinkDrawnMessage.Parse(m);
                if (drawn != null)
                {
                    LinkDraft draft = LinkDraft.FromDrawn(drawn, _pageIndex, SheetCount, AppSettings.LinkBorder, AppSettings.LinkColour);
                    // The dialog opens through BeginInvoke, so it runs after this message handler
                    // returns rather than inside it.
                    BeginInvoke(() => ShowLinkDialog(draft));
                }
                break;
            case "linkEdit":
                JsonObject? editing = Links.EditOf(m);
                if (editing != null)
                {
                    // An edited link keeps its own look; only the saved colour is passed as a
                    // default.
                    LinkDraft draft = LinkDraft.FromLink(editing, AppSettings.LinkColour);
                    BeginInvoke(() => ShowLinkDialog(draft));
                }
                break;
            case "linkTarget":
                LinkTargetMessage target = LinkTargetMessage.Parse(m);
                BeginInvoke(() => OnLinkTarget(target));
                break;
            case "spaces":
                // Space messages are parsed and handed to the spaces code.
                OnSpacesMessage(SpacesMessage.Parse(m));
                break;
            case "spaceAdded":
                SpaceAddedMessage? added = SpaceAddedMessage.Parse(m);
                if (added != null)
                    BeginInvoke(() => AskSpaceName(added));
                break;
        }
    }

    // A picked target arrives asynchronously from the page. If no draft is
    // waiting for it, it is discarded; otherwise the dialog re-opens with it.
    private void OnLinkTarget(LinkTargetMessage target)
    {
        // The draft is read and cleared before the dialog reopens, so a second target for the same
        // draft is discarded.
        LinkDraft? draft = _linkDraft;
        if (draft is null || IsDisposed)
            return;
        _linkDraft = null;
        draft.Apply(target);
        ShowLinkDialog(draft);
    }

    // One dialog for every way a link gets made or changed: drawn by hand,
    // drawn for a selected markup, or re-opened over an existing one.
    private void ShowLinkDialog(LinkDraft draft)
    {
        // Nothing opens if the form is gone, links are not allowed or the page cannot draw them.
        if (IsDisposed || !Allowed(Command.Links) || !LinksAvailable)
            return;
        IReadOnlyList<string> labels = Links.Labels(SheetCount, i => _model.LabelFor(i));
        // Any result not handled below, such as a cancel, drops the draft.
        switch (LinkForm.Ask(this, draft, labels, SheetCount, _path))
        {
            case LinkDialogResult.PickRegion:
                // The draft waits in `_linkDraft` until the page sends its `linkTarget` message
                // back to `OnLinkTarget`.
                _linkDraft = draft;
                ExecAsync(Links.PickScript("region", draft.Sheet));
                break;
            case LinkDialogResult.PickView:
                _linkDraft = draft;
                ExecAsync(Links.PickScript("view", draft.Sheet));
                break;
            case LinkDialogResult.Save:
                // The chosen look becomes the default for the next drawn link.
                AppSettings.LinkBorder = draft.Border;
                AppSettings.LinkColour = draft.Colour;
                if (draft.NeedsView)
                {
                    // A view link still needs its view picked; the result
                    // arrives via `OnLinkTarget` and re-opens this dialog.
                    _linkDraft = draft;
                    ExecAsync(Links.PickScript("view", draft.Sheet));
                    break;
                }
                // A null spec means the draft cannot be saved yet; the beep and a reopened dialog
                // let the user correct it.
                JsonObject? spec = draft.Spec();
                if (spec is null)
                {
                    System.Media.SystemSounds.Beep.Play();
                    BeginInvoke(() => ShowLinkDialog(draft));
                    break;
                }
                string? id = draft.Id;
                // A draft with an id updates that link; one without an id adds a new link.
                ExecAsync(id != null ? Links.UpdateScript(id, spec) : Links.AddScript(spec));
                break;
        }
    }

    // The link's own section of the tray.
    private void BuildLinkRows()
    {
        // A height of 0 in MaximumSize leaves the height free, so long targets and notes wrap at
        // 200 logical units wide.
        _linkTargetLabel.MaximumSize = _linkNoteLabel.MaximumSize = new Size(LogicalToDeviceUnits(200), 0);
        _linkTargetLabel.Font = new Font(Font, FontStyle.Bold);
        _linkNoteLabel.Tag = Chrome.MutedTag;
        _linkBorderBox.Items.AddRange(Links.Borders.Select(b => (object)b.Label).ToArray());
        new ToolTip().SetToolTip(_linkBorderBox, "How the link is drawn on the sheet");
        FlowLayoutPanel rows = new()
        {
            AutoSize = true,
            WrapContents = true,
            Margin = Padding.Empty,
            MaximumSize = new Size(LogicalToDeviceUnits(220), 0),
        };
        // The buttons wrap onto more lines once the row reaches 220 logical units.
        rows.Controls.AddRange([_linkEditButton, _linkFollowButton, _linkRemoveButton]);
        _linkButtonsRow = rows;
        AddSection("Link");
        AddRow("Goes to:", _linkTargetLabel);
        AddRow("", _linkNoteLabel);
        AddRow("Border:", _linkBorderBox);
        AddRow("Colour:", _linkColourButton);
        AddRow("", rows);
        _linkBorderBox.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingInspector || _selectedLink is null || _linkBorderBox.SelectedIndex < 0)
                return;
            // A border change keeps the colour now shown, since the patch carries both values.
            UpdateSelectedLink(Links.BorderPatch(Links.Borders[_linkBorderBox.SelectedIndex].Border, _linkColourShown));
        };
        _linkColourButton.Click += (_, _) =>
        {
            // A null from `ChooseColour` is a cancelled picker and makes no edit.
            if (_selectedLink is null || ChooseColour(_linkColourShown) is not { } chosen)
                return;
            // A colour change keeps the selected link's current border.
            UpdateSelectedLink(Links.ColourPatch(chosen, Links.BorderOf(_selectedLink)));
        };
        _linkEditButton.Click += (_, _) => EditSelectedLink();
        _linkFollowButton.Click += (_, _) => FollowSelectedLink();
        _linkRemoveButton.Click += (_, _) => RemoveSelectedLink();
    }

    /// <summary>
    /// The link section's controls together, so they can be shown or hidden as a group.
    /// </summary>
    private Control[] LinkRowControls => [_linkTargetLabel, _linkNoteLabel, _linkBorderBox, _linkColourButton, _linkButtonsRow];
}
