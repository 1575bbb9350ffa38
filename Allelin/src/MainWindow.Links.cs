using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gio;
using Gtk;
using Task = System.Threading.Tasks.Task;

namespace Allelin;

internal sealed partial class MainWindow
{
    private bool _hasSpaces;
    // The links the page offers, the link picked on the sheet, and a draft waiting for a pick.
    private bool _hasLinks;
    private JsonObject? _selectedLink;
    private LinkDraft? _linkDraft;
    private FormGroup _legendGroup, _linkGroup;
    private FormAction _inspLegendColumnsRow;
    private bool _hasInsertLegend, _hasRefreshLegend;

    // The checks in a fixed grid, filled row by row, `columns` to a row.
    internal static Grid CheckColumns(IReadOnlyList<CheckButton> boxes, int columns, FormStyle? style = null)
    {
        var formStyle = style ?? FormStyle.Sheet;
        var grid = Grid.New();
        grid.SetColumnSpacing((uint)formStyle.PairGap);
        grid.SetRowSpacing((uint)formStyle.RowSpacing);
        grid.SetHalign(Align.Start);
        grid.SetValign(Align.Start);
        for (var i = 0; i < boxes.Count; i++)
        {
            boxes[i].SetHalign(Align.Start);
            boxes[i].SetValign(Align.Center);
            // Filled row by row: with 5 checks and 2 columns, check 4 lands at column 0, row 2.
            // Columns must be at least 1.
            grid.Attach(boxes[i], i % columns, i / columns, 1, 1);
        }
        return grid;
    }

    // The checks as a flow of rows, at most `columns` to a row; the width decides how many fit.
    internal static FlowBox CheckFlow(IReadOnlyList<CheckButton> boxes, int columns, FormStyle style)
    {
        var flow = FlowBox.New();
        flow.AddCssClass("rs-check-columns");
        flow.SetSelectionMode(SelectionMode.None);
        flow.SetHomogeneous(false);
        flow.SetColumnSpacing((uint)style.PairGap);
        flow.SetRowSpacing((uint)style.RowSpacing);
        flow.SetMinChildrenPerLine(1);
        // The width can give fewer than `columns` to a row, but never more.
        flow.SetMaxChildrenPerLine((uint)columns);
        flow.SetHalign(Align.Start);
        flow.SetValign(Align.Start);
        foreach (var check in boxes)
        {
            check.SetHalign(Align.Start);
            check.SetValign(Align.Center);
            flow.Append(check);
            // The child wrapper would take a focus stop of its own; leave the focus to the check.
            if (check.GetParent() is FlowBoxChild wrapper) wrapper.SetCanFocus(false);
        }
        return flow;
    }

    // Pins a row's label to the top of a row taller than one line, at the height of one field.
    private static void LabelOnFirstLine(Label label, FormStyle style)
    {
        label.SetValign(Align.Start);
        label.SetMarginTop(0);
        label.SetSizeRequest(style.LabelWidth, style.FieldHeight);
    }

    // The same for a row built as one unit (FormAction): its label is the first child, the suffix last.
    private static void LabelOnFirstLine(FormAction row, FormStyle style)
    {
        if (row.Root.GetFirstChild() is Label label) LabelOnFirstLine(label, style);
        row.Root.GetLastChild()?.SetValign(Align.Start);
    }

    // A sheet dialog: a head, the form, and a Cancel | confirm row; `confirm` is the suggested action and
    // the default. The task is true when confirmed, false on cancel or close.
    internal static (Adw.Dialog Dialog, Task<bool> Reply) FormSheetDialog(
        string title,
        string? lead,
        Widget form,
        Button confirm)
    {
        var style = FormStyle.Sheet;
        var dialog = Adw.Dialog.New();
        var reply = new TaskCompletionSource<bool>();
        // The first TrySetResult wins. A button sets its reply before ForceClose, so this false
        // only lands on swipe or escape.
        dialog.OnClosed += delegate { reply.TrySetResult(false); };  // swipe/escape = cancel; a no-op after ForceClose
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += delegate { reply.TrySetResult(false); dialog.ForceClose(); };
        confirm.AddCssClass("suggested-action");
        confirm.OnClicked += delegate { reply.TrySetResult(true); dialog.ForceClose(); };
        dialog.SetTitle(title);
        dialog.AddCssClass(style.CssClass);
        dialog.SetChild(FormGrid.SheetContent(
            FormGrid.Head(title, lead),
            form,
            FormGrid.ButtonRow(style, [], [cancel, confirm])));
        // The sheet sizes to its content.
        dialog.SetFollowsContentSize(true);
        // Enter activates the confirm button.
        dialog.SetDefaultWidget(confirm);
        return (dialog, reply.Task);
    }

    // The legend section of the inspector: hidden until a legend is selected, each edit written back
    // through EditLegend.
    private FormGroup BuildLegendGroup()
    {
        // Title / Group by / Scope / Columns / Font size / Live rows, and Refresh for a legend that can
        // be recomputed.
        _inspLegendFont.SetTitle("Font size");
        _inspLegendFont.SetSubtitle("pt");
        _inspLegendLive.SetTooltipText("Keeps the table current as markups are drawn, moved and deleted; untick to freeze it for an issued set");
        // The Live label wraps over several lines beside its check.
        var liveLabel = Label.New("Live (follows the markups)");
        liveLabel.SetWrap(true);
        liveLabel.SetWrapMode(Pango.WrapMode.Word);
        liveLabel.SetLines(-1);
        liveLabel.SetEllipsize(Pango.EllipsizeMode.None);
        liveLabel.SetXalign(0);
        _inspLegendLive.Check.SetChild(liveLabel);
        var liveContent = _inspLegendLive.Check.GetFirstChild();
        if (liveContent is not null && liveContent != liveLabel) CapLine.Glyph(liveContent, liveLabel, _inspLegendLive.Check);
        _inspLegendRefresh.SetTooltipText("Recompute the rows from the markups now");
        var refreshButton = Button.NewWithLabel("Refresh");
        refreshButton.SetValign(Align.Center);
        refreshButton.AddCssClass("flat");
        refreshButton.OnClicked += delegate
        {
            // These checks run again at click time, because the edition, refresh support or
            // selection may have changed since the row was shown.
            if (EditionRules.Allowed(Command.EditProperties, Edition.IsPro)
                && _hasRefreshLegend && _selection.Length == 1)
                Call($"refreshLegend({Js(_selection[0])})");
        };
        _inspLegendRefresh.AddSuffix(refreshButton);
        foreach (var choice in Legends.Columns)
        {
            var check = CheckButton.NewWithLabel(choice.Title);
            // Toggles made while the inspector is loading values are not written back.
            check.OnToggled += delegate { if (!_inspLoading) CommitLegendColumns(); };
            _inspLegendColumns.Add(check);
        }
        var columns = new FormAction("Columns");
        columns.AddSuffix(CheckFlow(_inspLegendColumns, 2, FormStyle.Pane));
        LabelOnFirstLine(columns, FormStyle.Pane);
        _inspLegendColumnsRow = columns;
        _legendGroup = Group(
            "Legend",
            [
                _inspLegendTitle,
                _inspLegendGroupBy,
                _inspLegendScope,
                columns,
                _inspLegendFont,
                _inspLegendLive,
                _inspLegendRefresh,
            ]);
        // ShowLegendRows makes the section visible once a legend is selected.
        _legendGroup.SetVisible(false);
        // The title is written back on apply, not on every keystroke.
        _inspLegendTitle.OnApply += delegate { if (!_inspLoading) EditLegend(Legends.TitlePatch(_inspLegendTitle.GetText())); };
        OnInspector(_inspLegendGroupBy, "selected", () => EditLegend(Legends.GroupPatch((int)_inspLegendGroupBy.GetSelected())));
        OnInspector(_inspLegendScope, "selected", () => EditLegend(Legends.ScopePatch((int)_inspLegendScope.GetSelected())));
        OnInspector(_inspLegendFont, "value", () => EditLegend(new JsonObject { ["fontSize"] = _inspLegendFont.GetValue() }));
        OnInspector(_inspLegendLive, "active", () => EditLegend(Legends.LivePatch(_inspLegendLive.GetActive())));
        return _legendGroup;
    }

    // Shows the selected legend's values, or hides the section when none is selected. A revision
    // schedule has no Group by / Scope / Columns rows.
    private void ShowLegendRows(JsonObject? legend)
    {
        _legendGroup.SetVisible(legend != null);
        if (legend == null) return;
        var showsAll = !Legends.IsRevisionSchedule(legend);
        foreach (var row in new FormRowBase[] { _inspLegendGroupBy, _inspLegendScope, _inspLegendColumnsRow })
            row.SetVisible(showsAll);
        _inspLegendTitle.SetText(Legends.TitleOf(legend));
        _inspLegendGroupBy.SetSelected((uint)Legends.GroupOf(legend));
        _inspLegendScope.SetSelected((uint)Legends.ScopeOf(legend));
        var columns = Legends.ColumnsOf(legend);
        for (var i = 0; i < _inspLegendColumns.Count; i++)
            _inspLegendColumns[i].SetActive(columns.Contains(Legends.Columns[i].Key));
        _inspLegendFont.SetValue(Legends.FontSizeOf(legend));
        _inspLegendLive.SetActive(Legends.IsLive(legend));
        // Refresh shows only when the legend allows it and the page offers refreshLegend.
        _inspLegendRefresh.SetVisible(Legends.CanRefresh(legend, EditionRules.InspectorEditable(Edition.IsPro))
            && _hasRefreshLegend);
    }

    // The checks are committed as one set.
    private void CommitLegendColumns()
    {
        // The index ties each check to Legends.Columns. With checks 0 and 2 ticked, the patch
        // holds those two keys. With none ticked, the set is empty.
        EditLegend(Legends
            .ColumnsPatch(_inspLegendColumns.Select((b, i) => (b, i)).Where(x => x.b.GetActive()).Select(x => Legends.Columns[x.i].Key)));
    }

    // Writes a change to the selected legend back, unless it changes nothing.
    private void EditLegend(JsonObject patch)
    {
        // Only a single selected legend is edited.
        if (_inspLoading || _selected.Count != 1) return;
        var definition = Legends.Definition(_selected[0]);
        // A patch equal to the current definition is dropped, so reloading or picking the same
        // value writes nothing.
        if (definition == null || Legends.Unchanged(definition, patch)) return;
        PatchSelection(patch, "legend");
    }

    // The licence actions named by the licence menu section.
    private void BuildLicenseActions()
    {
        Action("buy", () => UpgradePrompt.OpenBuy("menu"));
        Action("enter-license", () => LicenseWindow.ShowShared(Window));
        Action("deactivate", () => UpgradePrompt.DeactivateAsync(Window));
        Action("learn-more", UpgradePrompt.OpenLearnMore);
    }

    // The licence section of the Allelin PDF menu: Buy, Enter or Deactivate by licence state (none in a
    // developer build), and always the licence dialog.
    private static Menu LicenseSection()
    {
        var dev = Edition.DeveloperBuild;
        var licensed = Edition.License != null;
        var m = Menu.New()!;
        // Buy needs a non-developer build that is not licensed and has checkout open.
        if (!dev && !Edition.IsLicensed && LicenseConfig.CheckoutOpen) m.AppendItem(Item("Buy Allelin PDF…", "buy"));
        // Enter and Deactivate exclude each other, both keyed on whether a licence is held.
        if (!dev && !licensed) m.AppendItem(Item("Enter License Key…", "enter-license"));
        if (!dev && licensed) m.AppendItem(Item("Deactivate This Device…", "deactivate"));
        m.AppendItem(Item("Allelin PDF License…", "license"));
        return m;
    }

    // Clears the link state and detects whether the open page supports links and spaces.
    private async Task DetectLinkFeaturesAsync()
    {
        // Link state from the previous page is cleared before the await, so nothing stale stays in
        // use while detection runs.
        _selectedLink = null; _linkHover = ""; _linkDraft = null;
        ResetSpaces();
        // The page answers a JSON array of two booleans: links first, then spaces. The !! gives
        // false when an object is missing.
        var detect = Links.ParseDetect(await ScriptStringAsync(
            "JSON.stringify([!!(window.allelin && window.allelin.links && typeof window.allelin.links.add === 'function'), !!(window.allelin && window.allelin.spaces && typeof window.allelin.spaces.add === 'function')])"));
        _hasLinks = detect.Links;
        _hasSpaces = detect.Spaces;
        ApplyLinkVisibility();
        SyncActionStates();
    }

    // Tells the page whether to show link and space frames, as remembered in the settings.
    private void ApplyLinkVisibility()
    {
        // Before the page is ready nothing is sent.
        if (!_pageReady) return;
        if (_hasLinks) RunScriptAsync(Links.SetVisibleScript(AppSettings.ShowLinks));
        if (_hasSpaces) RunScriptAsync(Spaces.SetVisibleScript(AppSettings.ShowSpaces));
    }

    /// <summary>
    /// Only the "link" and "space" tools can be missing; any other name returns false.
    /// </summary>
    private bool LinkToolMissing(string name) => (name == "link" && !_hasLinks) || (name == "space" && !_hasSpaces);

    private void BuildLinkActions()
    {
        DocAction("add-link", Gated(Command.AddLink, AddLinkToSelectedMarkup));
        // Shows or hides the link frames.
        Toggle("show-links", () => AppSettings.ShowLinks = !AppSettings.ShowLinks);
        DocAction("follow-link", FollowSelectedLink);
        DocAction("edit-link", Gated(Command.EditLink, EditSelectedLink));
        DocAction("remove-link", Gated(Command.RemoveLink, RemoveSelectedLink));
    }

    private void SyncLinkActions(Action<string, bool> enable, Action<string, bool> check)
    {
        var loaded = _loaded;
        // A link is added to exactly one selected markup.
        enable("add-link", loaded && _hasLinks && _selection.Length == 1);
        enable("show-links", loaded && _hasLinks);
        check("show-links", AppSettings.ShowLinks);
        // A link of the other kind can be removed, but it cannot be followed or edited.
        enable("follow-link", _selectedLink != null && !Links.IsOther(_selectedLink));
        enable("edit-link", _selectedLink != null && !Links.IsOther(_selectedLink));
        enable("remove-link", _selectedLink != null);
        // Delete also applies to a selected link.
        if (_selectedLink != null) enable("delete", true);
        // Edition rules run last, so they override the enables above.
        if (!Allowed(Command.AddLink)) enable("add-link", false);
        if (!Allowed(Command.EditLink)) enable("edit-link", false);
        if (!Allowed(Command.RemoveLink)) enable("remove-link", false);
        SyncSpaceActions(enable, check);
    }

    private Menu? LinkContextModel(bool overMarkup, string text)
    {
        // The context menu for a selected link, when the click is not over a markup or text.
        if (overMarkup || text.Length > 0 || _selectedLink == null) return null;
        var menu = Menu.New()!;
        var section = Menu.New()!;
        foreach (var command in EditionRules.LinkContextMenu(Edition.IsPro))
        {
            // A null entry ends the current section; a new section is then started.
            if (command is not { } item) { menu.AppendSection(null, section); section = Menu.New()!; continue; }
            section.AppendItem(
                item == Command.FollowLink ? Item("Follow Link", "follow-link")
                : item == Command.EditLink ? Item("Edit Link…", "edit-link")
                : item == Command.RemoveLink ? Item("Remove Link", "remove-link")
                : Item("Fit Page", "fit-page", "<Control>0"));
        }
        // An empty trailing section is not appended.
        if (section.GetNItems() > 0) menu.AppendSection(null, section);
        return menu;
    }

    private void AddLinkToSelectedMarkup()
    {
        // The same conditions as the action's enable state are checked again before drawing.
        if (_selection.Length != 1 || !_hasLinks || !Allowed(Command.AddLink)) return;
        RunScriptAsync(Links.DrawForScript(_selection[0]));
    }

    private void OnLinkMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "links":
                // A links message can set the document dirty but never clears it.
                if (PageMessage.Bool(m, "dirty") && !_dirty) { _dirty = true; UpdateTitle(); }
                break;
            case "linkSelection":
                _selectedLink = Links.SelectionOf(m);
                // A selected link clears the markup selection.
                if (_selectedLink != null && _selection.Length != 0) { _selection = []; SyncListSelection(); }
                UpdateInspector();
                UpdateStatusBar();
                SyncActionStates();
                break;
            case "linkHover":
                _linkHover = Links.HoverText(PageMessage.Str(m, "text"));
                UpdateStatusBar();
                break;
            case "linkDrawn":
                if (LinkDrawnMessage.Parse(m) is { } drawn)
                    ShowLinkDialogAsync(LinkDraft.FromDrawn(drawn, _pageIndex, _pageCount,
                        AppSettings.LinkBorder, AppSettings.LinkColour));
                break;
            case "linkEdit":
                if (Links.EditOf(m) is { } link)
                    ShowLinkDialogAsync(LinkDraft.FromLink(link, AppSettings.LinkColour));
                break;
            case "linkTarget":
                // The reply to a pick: apply it to the waiting draft and show the dialog again.
                var target = LinkTargetMessage.Parse(m);
                // A reply with no waiting draft is ignored. The draft is released before it is
                // reused, so a second reply cannot apply to it again.
                if (_linkDraft is { } draft)
                {
                    _linkDraft = null;
                    draft.Apply(target);
                    ShowLinkDialogAsync(draft);
                }
                break;
            case "spaces":
                OnSpacesMessage(SpacesMessage.Parse(m));
                break;
            case "spaceAdded":
                if (SpaceAddedMessage.Parse(m) is { } added) AskSpaceNameAsync(added);
                break;
        }
    }

    // The fit chosen for a page link; the page shows the sheet that way.
    private void ApplyFit(LinkDraft draft, int index)
    {
        draft.Fit = Links.Fits[Math.Clamp(index, 0, Links.Fits.Count - 1)].Fit;
        RunScriptAsync(Links.GoToScript(draft.Sheet));
    }

    private Task<string?> ChoosePdfAsync(Gtk.Window owner) =>
        Dialogs.OpenFileAsync(owner, LinkText.ChooseFileTitle, _path != null ? System.IO.Path.GetDirectoryName(_path) : null, Dialogs.PdfFilter());

    // Asks for the link's target and border; a pick hands the draft to the page until its reply comes
    // back, a save writes the link.
    private async Task ShowLinkDialogAsync(LinkDraft draft)
    {
        // Nothing is shown once the window is closed, or when links are not allowed or not
        // supported.
        if (_closed || !Allowed(Command.Links) || !_hasLinks) return;
        var labels = Links.Labels(_pageCount, i => _model.LabelFor(i));
        switch (await AskLinkAsync(draft, labels, _pageCount))
        {
            case LinkDialogResult.PickRegion:
                // The draft waits in _linkDraft until the page's linkTarget reply resumes it.
                _linkDraft = draft;
                await RunScriptAsync(Links.PickScript("region", draft.Sheet));
                break;
            case LinkDialogResult.PickView:
                _linkDraft = draft;
                await RunScriptAsync(Links.PickScript("view", draft.Sheet));
                break;
            case LinkDialogResult.Save:
                // The border and colour are remembered as defaults before validation, even when
                // the spec then fails.
                AppSettings.LinkBorder = draft.Border;
                AppSettings.LinkColour = draft.Colour;
                // A link that still needs a view picks it first, then comes back here.
                if (draft.NeedsView)
                {
                    _linkDraft = draft;
                    await RunScriptAsync(Links.PickScript("view", draft.Sheet));
                    break;
                }
                // An invalid draft beeps, shows its problem, then reopens the dialog with the same
                // draft so the entries are kept.
                if (draft.Spec() is not { } spec)
                {
                    Window.GetDisplay().Beep();
                    await Dialogs.InfoAsync(Window, draft.Title, draft.Problem!);
                    await ShowLinkDialogAsync(draft);
                    break;
                }
                // A draft with an id updates its link; one without an id adds a new link.
                await RunScriptAsync(draft.Id is { } id ? Links.UpdateScript(id, spec) : Links.AddScript(spec));
                break;
        }
    }

    // The add/edit link dialog: one radio per target kind with its rows beside it, and the border below.
    private Task<LinkDialogResult> AskLinkAsync(LinkDraft draft, IReadOnlyList<string> labels, int sheetCount)
    {
        var style = FormStyle.Sheet;
        var kind = new CheckButton[Links.Kinds.Count];
        for (var i = 0; i < kind.Length; i++)
        {
            kind[i] = CheckButton.NewWithLabel(Links.Kinds[i].Label);
            // Joining every check to the first one turns them into one radio group.
            if (i > 0) kind[i].SetGroup(kind[0]);
        }
        kind[Links.KindIndex(draft.Kind)].SetActive(true);
        var sheet = DropDown.NewFromStrings([.. Links.SheetChoices(labels, sheetCount)]);
        // The sheet is clamped to the list: with 10 sheets, 12 becomes 9; with 0 sheets it becomes
        // 0.
        sheet.SetSelected((uint)Math.Clamp(draft.Sheet, 0, Math.Max(0, sheetCount - 1)));
        var fit = DropDown.NewFromStrings([.. Links.Fits.Select(f => f.Label)]);
        fit.SetSelected((uint)Links.FitIndex(draft.Fit));
        var region = FormGrid.Note(Links.RegionNote(draft, labels));
        var view = FormGrid.NoteBeside(Links.ViewNote(draft, labels));
        var pickRegion = Button.NewWithLabel("Choose Region…");
        var pickView = Button.NewWithLabel("Choose View…");
        pickView.SetValign(Align.Baseline);
        var url = Entry.New();
        url.SetText(draft.Url);
        url.SetPlaceholderText("https://");
        FormGrid.FixWidth(url, style.Wide);
        var file = Entry.New();
        file.SetText(draft.File);
        file.SetPlaceholderText("A-201.pdf (next to this document) or a full path");
        FormGrid.FixWidth(file, style.Wide);
        var browse = Button.NewWithLabel("Choose…");
        var filePage = Entry.New();
        // Page 1 or less is shown empty, with 1 as the placeholder.
        filePage.SetText(draft.FilePage <= 1 ? "" : draft.FilePage.ToString(CultureInfo.InvariantCulture));
        filePage.SetPlaceholderText("1");
        FormGrid.FixWidth(filePage, style.Number);
        var border = DropDown.NewFromStrings([.. Links.Borders.Select(b => b.Label)]);
        border.SetSelected((uint)Links.BorderIndex(draft.Border));
        var colour = ColorDialogButton.New(ColorDialog.New());
        colour.SetRgba(Rgba(draft.Colour));
        // The colour button gets a fixed width of 44 and the height of one field.
        colour.SetSizeRequest(44, style.FieldHeight);
        // Names for the controls that have no label of their own.
        A11y.Label(sheet, "Sheet", null);
        A11y.Label(fit, "How to show the sheet", null);
        A11y.Label(url, "Web address", null);
        A11y.Label(file, "File", null);
        A11y.Label(filePage, "Page of the file", null);
        A11y.Label(border, "Border", null);
        A11y.Label(colour, "Colour", null);
        sheet.OnNotify += (_, _) =>
        {
            if (FormGrid.RadioBeside(kind, Links.KindIndex(Links.Kind.Page), sheet)) return;
            // The draft's sheet changes, and the page moves to it, only while the page is ready.
            // Otherwise draft.Sheet keeps its value.
            if (_pageReady) { draft.Sheet = (int)sheet.GetSelected(); RunScriptAsync(Links.GoToScript(draft.Sheet)); }
        };
        fit.OnNotify += (_, _) =>
        {
            if (FormGrid.RadioBeside(kind, Links.KindIndex(Links.Kind.Page), fit)) return;
            if (_pageReady) ApplyFit(draft, (int)fit.GetSelected());
        };
        url.OnChanged += (_, _) =>
        {
            if (FormGrid.RadioBeside(kind, Links.KindIndex(Links.Kind.Url), url)) return;
            // Typing an address selects the web kind; clearing it does not switch the kind back.
            if (url.GetText().Length > 0) draft.Kind = Links.Kind.Url;
        };
        file.OnChanged += (_, _) =>
        {
            if (FormGrid.RadioBeside(kind, Links.KindIndex(Links.Kind.File), file)) return;
            if (file.GetText().Length > 0) draft.Kind = Links.Kind.File;
        };

        var dialog = Adw.Dialog.New();
        var reply = new TaskCompletionSource<LinkDialogResult>();
        // Closing without a button gives Cancelled; a button's earlier result wins.
        dialog.OnClosed += delegate { reply.TrySetResult(LinkDialogResult.Cancel); };  // swipe/escape
        // What was typed and chosen goes into the draft whenever the dialog hands it on.
        void Keep()
        {
            if (Array.FindIndex(kind, k => k.GetActive()) is var active and >= 0) draft.Kind = Links.Kinds[active].Kind;
            draft.Sheet = (int)sheet.GetSelected();
            draft.Fit = Links.Fits[Math.Min((int)fit.GetSelected(), Links.Fits.Count - 1)].Fit;
            draft.Url = url.GetText();
            draft.File = file.GetText();
            draft.FilePage = int.TryParse(filePage.GetText().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p) ? p : 1;
            draft.Border = Links.Borders[Math.Min((int)border.GetSelected(), Links.Borders.Count - 1)].Border;
            draft.Colour = Hex(colour.GetRgba());
        }
        pickRegion.OnClicked += delegate { Keep(); reply.TrySetResult(LinkDialogResult.PickRegion); dialog.ForceClose(); };
        pickView.OnClicked += delegate { Keep(); reply.TrySetResult(LinkDialogResult.PickView); dialog.ForceClose(); };
        browse.OnClicked += async delegate
        {
            // A cancelled file chooser leaves the file entry and the kind as they were.
            if (await ChoosePdfAsync(Window) is not { } path) return;
            // A picked file is the target: the file radio follows it.
            file.SetText(path);
            draft.Kind = Links.Kind.File;
            // Only the file radio stays active.
            foreach (var radio in kind) radio.SetActive(ReferenceEquals(radio, kind[Links.KindIndex(Links.Kind.File)]));
        };

        // One grid: the radios in the first column, each kind's rows in the second.
        var grid = Grid.New();
        grid.SetColumnSpacing((uint)Look.ToggleGap(true));
        grid.SetRowSpacing((uint)style.RowSpacing);
        foreach (var radio in kind) { radio.SetHalign(Align.Start); radio.SetValign(Align.Start); }
        // The sheet and border lists share one width.
        var targets = SizeGroup.New(SizeGroupMode.Horizontal);
        targets.AddWidget(sheet);
        targets.AddWidget(border);
        var body = Box.New(Orientation.Vertical, 0);
        body.Append(FormGrid.Line(style.PairGap, sheet, fit, pickRegion));
        body.Append(region);
        body.SetHalign(Align.Start);
        // Rows 0 to 3 assume Links.Kinds lists the page, view, web and file kinds in that order.
        grid.Attach(kind[0], 0, 0, 1, 1); grid.Attach(body, 1, 0, 1, 1);
        var viewFit = FormGrid.Line(6, pickView, view);
        viewFit.SetHalign(Align.Start);
        grid.Attach(kind[1], 0, 1, 1, 1); grid.Attach(viewFit, 1, 1, 1, 1);
        var webBox = Box.New(Orientation.Vertical, 0);
        webBox.Append(url);
        webBox.SetHalign(Align.Start);
        grid.Attach(kind[2], 0, 2, 1, 1); grid.Attach(webBox, 1, 2, 1, 1);
        var fileRow = FormGrid.Line(style.PairGap, file, browse,
            FormGrid.Line(style.SubGap, FormGrid.SubLabel("Page"), filePage));
        fileRow.SetHalign(Align.Start);
        grid.Attach(kind[3], 0, 3, 1, 1); grid.Attach(fileRow, 1, 3, 1, 1);
        // The border row sits a section apart from the targets.
        var borderLabel = Label.New("Border:");
        borderLabel.AddCssClass("rs-form-label");
        borderLabel.SetXalign(1);
        borderLabel.SetHalign(Align.Fill);
        borderLabel.SetValign(Align.Center);
        // Row spacing already adds RowSpacing above this row; the margin tops the gap up to
        // SectionSpacing.
        borderLabel.SetMarginTop(style.SectionSpacing - style.RowSpacing);
        var borderGroup = FormGrid.Line(style.PairGap, border,
            FormGrid.Line(style.SubGap, FormGrid.SubLabel("Colour"), colour));
        borderGroup.SetHalign(Align.Start);
        // The same top-up as the label, so the label and the controls stay aligned.
        borderGroup.SetMarginTop(style.SectionSpacing - style.RowSpacing);
        grid.Attach(borderLabel, 0, 4, 1, 1);
        grid.Attach(borderGroup, 1, 4, 1, 1);
        var save = Button.NewWithLabel(draft.ConfirmButton);
        save.AddCssClass("suggested-action");
        var cancel = Button.NewWithLabel("Cancel");
        cancel.OnClicked += delegate { reply.TrySetResult(LinkDialogResult.Cancel); dialog.ForceClose(); };
        save.OnClicked += delegate { Keep(); reply.TrySetResult(LinkDialogResult.Save); dialog.ForceClose(); };
        dialog.SetTitle(draft.Title);
        dialog.AddCssClass(style.CssClass);
        dialog.SetChild(FormGrid.SheetContent(
            FormGrid.Head(draft.Title, "What happens when someone clicks the link."),
            grid,
            FormGrid.ButtonRow(style, [], [cancel, save])));
        dialog.SetFollowsContentSize(true);
        dialog.SetDefaultWidget(save);
        // The dialog is presented and the task returned at once. It completes when a button is
        // pressed or the dialog closes.
        A11y.Present(dialog, Window);
        return reply.Task;
    }
}
