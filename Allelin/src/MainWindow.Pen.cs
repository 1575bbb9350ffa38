/*
 * Connects the pen settings, Ortho mode, perspective guides, PDF and drawing placement, and the
 * panel pop-out buttons to the web page and to the app-wide settings. Changes made in settings or
 * panels arrive through AppSettings events and option callbacks, and are sent to the page as
 * scripts, mostly only once _pageReady is set. The page's own reports come back through the OnPage
 * handlers, which update fields such as _orthoAngle and then refresh the status bar and action
 * states. _orthoFromPage stops a setting the page itself changed from being sent back to it. The
 * pop-out buttons are kept in fields so every window can refresh them after any panel detaches or
 * re-attaches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Gdk;
using Gtk;

namespace Allelin;

sealed partial class MainWindow
{
    /// <summary>
    /// These stay null until BuildPopOutButton builds them, and UpdatePopOut skips any that are
    /// null.
    /// </summary>
    private Button? _listPopOut, _propertiesPopOut;
    /// <summary>
    /// Static, so it is shared by every window; TogglePopOut sets it on the first pop-out and
    /// nothing here clears it.
    /// </summary>
    private static bool s_popOutHintEnded;
    // Ortho's base angle as the page reports it, and whether the page itself set Ortho.
    private double _orthoAngle;
    private bool _orthoFromPage;
    /// <summary>
    /// BuildPopOutButton also puts the button for any section other than Properties or List here.
    /// </summary>
    private Button? _layersPopOut;

    /// <summary>
    /// The Closed handler removes the same three handlers, so the static settings events stop
    /// reaching a window once it is closed.
    /// </summary>
    void HookPen()
    {
        _options.FavouriteApply = ApplyPenFavourite;
        // The task is discarded, so the callback returns at once while the dialog runs on its own.
        _options.FavouriteAdd = () => _ = AddPenFavouriteAsync();
        _options.OrthoAngleChanged = SetOrthoAngle;
        _options.OrthoPickClicked = PickOrthoAngle;
        _options.FavouriteRename = (index, entry) => _ = RenamePenFavouriteAsync(index, entry);
        // Deleting needs no window state, so the settings call is used directly.
        _options.FavouriteDelete = AppSettings.RemoveToolChestEntry;
        AppSettings.PenChanged += OnPenChanged;
        AppSettings.OrthoChanged += OnOrthoChanged;
        AppSettings.Changed += OnPenFavouritesMaybeChanged;
        Closed += () =>
        {
            AppSettings.PenChanged -= OnPenChanged;
            AppSettings.OrthoChanged -= OnOrthoChanged;
            AppSettings.Changed -= OnPenFavouritesMaybeChanged;
        };
    }

    void BuildPenActions()
    {
        // A boolean action that starts false and is bound to F8; activating it only flips the
        // setting, and OnOrthoChanged does the rest.
        var ortho = Gio.SimpleAction.NewStateful("ortho", null, GLib.Variant.NewBoolean(false));
        ortho.OnActivate += (_, _) => ToggleOrtho();
        Register(ortho, true, ["F8"]);
        // The Pro check sits inside each handler, so on other editions the actions are registered
        // but do nothing.
        DocAction("ortho-angle", () => { if (Edition.IsPro) _ = AskOrthoAngleAsync(); });
        DocAction("ortho-pick", () => { if (Edition.IsPro) PickOrthoAngle(); });
        DocAction("ortho-reset", () => { if (Edition.IsPro) ResetOrthoAngle(); });
        // The parameter is a string holding whole degrees, starting at "45". For example, "15"
        // sets OrthoStep to 15, while text that is not an invariant integer is ignored.
        var step = Gio.SimpleAction.NewStateful("ortho-step", GLib.VariantType.New("s"),
            GLib.Variant.NewString(45.ToString(CultureInfo.InvariantCulture)));
        step.OnActivate += (_, e) =>
        {
            if (!Edition.IsPro) return;
            string text = e.Parameter?.GetString(out var _);
            if (text is not null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int degrees))
                AppSettings.OrthoStep = degrees;
        };
        Register(step, true, []);
    }

    /// <summary>
    /// The dialog opens with the current angle filled in. Cancelling or unparseable text changes
    /// nothing, and a valid angle is only sent to the page, which reports it back through
    /// OnPageOrthoAngle.
    /// </summary>
    async Task AskOrthoAngleAsync()
    {
        string text = await Dialogs.AskTextAsync(Window, "Set Ortho Angle",
            "The angle, in degrees as the sheet reads on screen, that Ortho measures its steps from.",
            PenRules.FormatDegrees(_orthoAngle), "Set", null);
        if (text is not null && PenRules.ParseDegrees(text) is { } deg) SetOrthoAngle(deg);
    }

    /// <summary>
    /// The angle is not stored here; _orthoAngle changes only when the page replies. If the page is
    /// not ready, the request is dropped.
    /// </summary>
    internal void SetOrthoAngle(double deg)
    {
        if (_pageReady) _ = RunScriptAsync(PenRules.OrthoAngleScript(deg));
    }

    /// <summary>
    /// The page runs the pick and reports its progress through OnPageOrthoPick.
    /// </summary>
    internal void PickOrthoAngle()
    {
        if (_pageReady) _ = RunScriptAsync(PenRules.OrthoPickScript());
    }

    void ResetOrthoAngle()
    {
        if (_pageReady) _ = RunScriptAsync(PenRules.OrthoResetScript());
    }

    /// <summary>
    /// The page's report is authoritative: it updates the stored angle, the options panel and the
    /// status bar. A message that does not parse is ignored.
    /// </summary>
    void OnPageOrthoAngle(JsonElement m)
    {
        if (PenRules.OrthoAngleFrom(m) is not { } angle) return;
        _orthoAngle = angle.Item1;
        _options.SetOrthoAngle(angle.Item1);
        UpdateStatusBar();
    }

    void OnPageOrthoPick(JsonElement m)
    {
        if (PenRules.OrthoPickFrom(m) is not { } pick) return;
        // The note is kept only while the page says a pick is active, and a null note becomes
        // empty. When the pick is no longer active the note is cleared.
        _orthoPickNote = pick.Item1 ? pick.Item2 ?? "" : "";
        UpdateStatusBar();
    }

    /// <summary>
    /// Switching to any tool other than "orthopick" drops a pending pick note. The early return
    /// skips a status refresh when there is nothing to clear.
    /// </summary>
    void OnOrthoPickTool(string name)
    {
        if (_orthoPickNote.Length == 0 || name == "orthopick") return;
        _orthoPickNote = "";
        UpdateStatusBar();
    }

    void ToggleOrtho()
    {
        if (Edition.IsPro) AppSettings.Ortho = !AppSettings.Ortho;
    }

    void OnPenChanged()
    {
        // The settings event can still fire during shutdown, so a closed window ignores it.
        if (_closed) return;
        _options.SyncPen();
        if (_pageReady) _ = RunScriptAsync(AppSettings.PenOptionsScript());
        if (_pageReady) _ = RunScriptAsync(AppSettings.InkScript());
    }

    /// <summary>
    /// Ortho on or off is sent only when the change did not come from the page, but the step is
    /// always sent. For example, if the page turns Ortho off, OnPageOrtho sets the flag, this skips
    /// OrthoScript and still sends OrthoStepScript.
    /// </summary>
    void OnOrthoChanged()
    {
        if (_closed) return;
        _options.SyncPen();
        if (_pageReady && !_orthoFromPage) _ = RunScriptAsync(PenRules.OrthoScript(AppSettings.Ortho));
        if (_pageReady) _ = RunScriptAsync(PenRules.OrthoStepScript(AppSettings.OrthoStep));
        SyncActionStates();
        UpdateStatusBar();
    }

    void OnPenFavouritesMaybeChanged()
    {
        if (!_closed) _options.SyncFavourites();
    }

    /// <summary>
    /// Pushes the whole pen state at once. The panels sync even while the page is not ready. Ortho
    /// is sent only when it is on; when it is off, nothing about it is sent.
    /// </summary>
    void ApplyPen()
    {
        _options.SyncPen();
        _options.SyncFavourites();
        if (!_pageReady) return;
        _ = RunScriptAsync(AppSettings.PenOptionsScript());
        _ = RunScriptAsync(AppSettings.InkScript());
        if (AppSettings.Ortho) _ = RunScriptAsync(PenRules.OrthoScript(true));
        _ = RunScriptAsync(PenRules.OrthoStepScript(AppSettings.OrthoStep));
        UpdateStatusBar();
    }

    /// <summary>The page switched Ortho itself; the setting follows without echoing it back.</summary>
    void OnPageOrtho(JsonElement m)
    {
        if (PenRules.OrthoFrom(m) is not { } on) return;
        _orthoFromPage = true;
        // The finally clears the flag even if a settings handler throws. A flag left set would
        // keep every later Ortho change from reaching the page.
        try { AppSettings.Ortho = on; }
        finally { _orthoFromPage = false; }
    }

    string OrthoStatus
    {
        get
        {
            string status = PenRules.StatusText(AppSettings.Ortho, _orthoAngle, AppSettings.OrthoStep);
            if (_orthoPickNote.Length == 0) return status;
            return status.Length == 0 ? _orthoPickNote : status + "\u2003\u2009" + _orthoPickNote;
        }
    }

    internal void ApplyPenFavourite(JsonObject entry)
    {
        // Needs a loaded document, a ready page and the pen allowed on this edition. The entry's
        // style, pressure and curve are then written to settings, the pen becomes the sticky tool
        // with no preset, and the entry is sent to the page.
        if (!_loaded || !_pageReady || !EditionRules.ToolAllowed("pen", Edition.IsPro)) return;
        var (style, pressure, curve) = PenRules.Applied(entry);
        AppSettings.MergeToolStyle("pen", style);
        AppSettings.PenPressure = pressure;
        AppSettings.PenPressureCurve = curve;
        _tool = "pen";
        _sticky = true;
        _preset = null;
        _ = RunScriptAsync(PenRules.ApplyScript(entry));
        SyncToolButtons();
        UpdateStyleStrip();
        UpdateInspector();
        SyncActionStates();
    }

    /// <summary>Keys 1-9 choose a pen favourite while the pen is the tool.</summary>
    bool TryPenDigit(char ch, ModifierType state)
    {
        // Takes only the digits 1 to 9, only with the pen as the tool, and only without Shift or
        // Alt; Ctrl is not excluded. For example, '3' becomes 3 for ForDigit.
        if (ch < '1' || ch > '9' || _tool != "pen" || (state & (ModifierType.ShiftMask | ModifierType.AltMask)) != 0) return false;
        var entry = PenRules.ForDigit(AppSettings.ToolChestEntries, ch - '0');
        // Returning false leaves the key for other handling when no favourite has that number.
        if (entry is null) return false;
        ApplyPenFavourite(entry);
        return true;
    }

    internal async Task AddPenFavouriteAsync()
    {
        // The limit of nine matches the digit keys 1 to 9.
        if (PenRules.Favourites(AppSettings.ToolChestEntries).Count >= 9)
        {
            await Dialogs.InfoAsync(Window, "Nine favourites already", "Delete one first (right-click a swatch). Keys 1-9 choose the favourites.");
            return;
        }
        // Merged in this order: the tool's base style, the saved pen style, then the current
        // preset, but the preset only when the pen is the tool.
        var style = Styles.Merge(new[] { Styles.ToolBase("pen"), AppSettings.ToolStyle("pen"), _tool == "pen" ? PresetStyle : null });
        AppSettings.AddToolChestEntry(PenRules.NewFavourite(style, AppSettings.PenPressure, AppSettings.PenPressureCurve, null).ToJsonString());
    }

    internal async Task RenamePenFavouriteAsync(int index, JsonObject entry)
    {
        string name = await Dialogs.AskTextAsync(Window, "Rename Favourite", "A name for this pen.",
            entry["name"]?.GetValue<string>() ?? "", "Rename", null);
        if (name is null || _closed) return;
        // The list is read again after the dialog, because it may have changed while the dialog
        // was open. The range and favourite checks then stop a stale index from overwriting
        // another entry.
        var entries = AppSettings.ToolChestEntries.ToList();
        if (index < 0 || index >= entries.Count) return;
        if (JsonNode.Parse(entries[index]) is not JsonObject stored || !PenRules.IsFavourite(stored)) return;
        entries[index] = PenRules.Renamed(stored, name).ToJsonString();
        AppSettings.SetToolChestEntries(entries);
    }

    /// <summary>
    /// For example, kind "x" gives the action name "guides-x".
    /// </summary>
    static string GuideAction(string kind) => "guides-" + kind;

    void BuildGuidesActions()
    {
        foreach (var k in PerspectiveGuides.Kinds)
        {
            string kind = k.Page;
            // Each guide kind gets a toggle that sends that kind's script. The keep, reset and add
            // scripts below check that window.allelin.guides exists before calling it.
            Toggle(GuideAction(kind), () => RunGuides(PerspectiveGuides.SetScript(kind)));
        }
        Toggle("guides-keep", () => RunGuides("window.allelin.guides && window.allelin.guides.hold()"));
        Action("guides-reset", () => RunGuides("window.allelin.guides && window.allelin.guides.reset()"));
        Action("guides-add-markups", () => RunGuides("window.allelin.guides && window.allelin.guides.addAsMarkups()"));
    }

    Gio.Menu GuidesMenu()
    {
        var menu = Gio.Menu.New();
        var kinds = Gio.Menu.New();
        foreach (var k in PerspectiveGuides.Kinds) kinds.AppendItem(Item(k.Title, GuideAction(k.Page), null));
        menu.AppendSection(null, kinds);
        menu.AppendSection(null, Section(new (string, string, string)[]
        {
            ("Keep to Guides", "guides-keep", null),
            ("Reset Guides", "guides-reset", null),
            ("Add Guides as Markups", "guides-add-markups", null),
        }));
        return menu;
    }

    void RunGuides(string script)
    {
        // Guide scripts are gated on _loaded, not on _pageReady as the pen scripts are.
        if (!_loaded) return;
        _ = RunScriptAsync(script);
    }

    void OnGuidesMessage(JsonElement m)
    {
        // Each message replaces the whole guides state, then the action states are updated to
        // match.
        _guides = PerspectiveGuides.Parse(m);
        SyncActionStates();
    }

    void ResetPerspectiveGuides()
    {
        // Only the local state is reset; no script is sent to the page.
        _guides = PerspectiveGuides.Off;
        SyncActionStates();
    }

    void SyncGuidesActions(Action<string, bool> enable, Action<string, bool> check)
    {
        // The kind actions are enabled whenever a document is loaded, and only the kind that is
        // shown is checked. The keep, reset and add actions also need a guide to be shown, and
        // keep is checked only while holding.
        bool shown = _guides.Shown != null;
        foreach (var k in PerspectiveGuides.Kinds)
        {
            enable(GuideAction(k.Page), _loaded);
            check(GuideAction(k.Page), _guides.Shown == k.Page);
        }
        enable("guides-keep", _loaded && shown);
        check("guides-keep", shown && _guides.Hold);
        enable("guides-reset", _loaded && shown);
        enable("guides-add-markups", _loaded && shown);
    }

    /// <summary>Where this document is found in the session; nothing when it failed to open.</summary>
    public string SessionPath => _openError ? null : _picturePath ?? _path;

    /// <summary>The picture's url and the options the page opens it with, at the stored DPI.</summary>
    static (string Url, JsonObject Options)? PreparePicture(string picture)
    {
        // Returns null when PrepareImage fails. The DPI comes from the stored image pages options.
        if (PrepareImage(picture) is not (var url, var natural)) return null;
        int dpi = ImagePagesOptions.FromStored(PageToolsSettings.Shared.Get("imagePagesOptions")).Dpi;
        return (url, PictureDocs.OpenOptions(picture, natural, dpi));
    }

    void BuildPlacePdfActions()
    {
        DocAction("place-pdf", () => _ = PlacePdfAsync(null));
        // Places the PDF at the point recorded for the context menu, rather than at the default
        // position.
        DocAction("place-pdf-here", () => _ = PlacePdfAsync(_contextPagePoint));
        DocAction("place-drawing", () => _ = PlaceDrawingAsync());
    }

    /// <summary>A picked .dxf or .svg drawing is placed on the sheet.</summary>
    async Task PlaceDrawingAsync()
    {
        // Steps in order: edition gate, file dialog, serve the file, probe it on the page, ask for
        // a width if needed, place it, and report the result.
        if (!_loaded) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        string file = await Dialogs.OpenFileAsync(Window, "Place Drawing", _path is { } bp ? Path.GetDirectoryName(bp) : null,
            [Dialogs.Filter("DXF and SVG drawings", "*.dxf", "*.DXF", "*.svg", "*.SVG")]);
        // Checked again after the await, because the window may close or unload while the dialog
        // is open.
        if (file is null || _closed || !_loaded) return;
        string url = ServeSource(file);
        string name = Path.GetFileName(file);
        var probeR = await PageAsync("return await window.allelin.placed.probeDrawing(url, name)", PlaceDrawing.ProbeArgs(url, name));
        var probe = probeR.Ok ? PlaceDrawing.ParseProbe(probeR.Value) : null;
        // A failed page call and a probe that parses to null both end here; the message says which
        // happened.
        if (probe is null) { await Dialogs.InfoAsync(Window, PlaceDrawing.FailedTitle(name),
            probeR.Ok ? "The file has no pages that can be read." : probeR.Error); return; }
        string width = null;
        // The width is asked only when the probe requests it, and the text is passed to the page
        // unchanged. Cancelling stops the placement.
        if (probe.AskWidth)
        {
            var note = SheetRows.Note("Real width: 12 m or 40'-0\"", 0);
            note.SetWrap(false);
            var extra = Box.New(Orientation.Vertical, 0);
            extra.AddCssClass(FormStyle.Sheet.CssClass);
            extra.Append(note);
            width = await Dialogs.AskTextAsync(Window, "Place Drawing", PlaceDrawing.WidthPrompt(name, probe.SizeText), "", "Place", extra);
            if (width is null || _closed || !_loaded) return;
        }
        var r = await PageAsync("return await window.allelin.placed.placeDrawing(url, options)",
            PlaceDrawing.PlaceArgs(url, name, width, null, null));
        if (_closed) return;
        if (!r.Ok) await Dialogs.InfoAsync(Window, PlaceDrawing.FailedTitle(name), r.Error);
        else if (PlaceDrawing.PlacedNote(r.Value) is { } note) await Dialogs.InfoAsync(Window, "Drawing placed", note);
    }

    async Task PlacePdfAsync((double X, double Y)? at)
    {
        if (!_loaded) return;
        if (!Edition.IsPro) { await UpgradePrompt.ShowAsync(Window, "gated_command"); return; }
        string file = await Dialogs.OpenFileAsync(Window, "Place PDF", _path is { } p ? Path.GetDirectoryName(p) : null, [Dialogs.PdfFilter()]);
        if (file is null || _closed || !_loaded) return;
        string url = ServeSource(file);
        string name = Path.GetFileName(file);
        var probeR = await PageAsync("return await window.allelin.placed.probe(url)", PlacePdf.ProbeArgs(url));
        var probe = probeR.Ok ? PlacePdf.ParseProbe(probeR.Value) : null;
        if (probe is null) { await Dialogs.InfoAsync(Window, PlacePdf.FailedTitle(name),
            probeR.Ok ? "The file has no pages that can be read." : probeR.Error); return; }
        // When no choice is needed, the first page is placed without scale matching.
        int page = 0;
        bool match = false;
        if (probe.NeedsChoice)
        {
            bool metric = System.Globalization.RegionInfo.CurrentRegion.IsMetric;
            var picker = DropDown.NewFromStrings(probe.Pages.Select((p, i) => PlacePdf.PageTitle(i, p, metric)).ToArray());
            A11y.Label(picker, "Page to place");
            var toggle = CheckButton.NewWithLabel("Match the sheet's scale");
            var note = SheetRows.Note(PlacePdf.ScaleNote(probe, 0), 48);
            note.SetMarginTop(2);
            // Matching is offered only when the selected page can
            // match.
            void refreshNote(int i) { note.SetText(PlacePdf.ScaleNote(probe, i)); toggle.SetSensitive(probe.CanMatch(i)); }
            // Re-runs refreshNote whenever the drop-down's "selected" property changes, so the
            // note and the toggle follow the chosen page.
            picker.OnNotify += (_, a) => { if (a.Pspec.GetName() == "selected") refreshNote((int)picker.GetSelected()); };
            refreshNote(0);
            var extra = Box.New(Orientation.Vertical, 0);
            extra.AddCssClass(FormStyle.Sheet.CssClass);
            picker.SetHalign(Align.Start);
            // The picker is shown only when there are two or more pages. The toggle gets a top
            // margin only when the picker sits above it.
            if (probe.Pages.Count > 1) { extra.Append(picker); toggle.SetMarginTop(FormStyle.Sheet.RowSpacing); }
            extra.Append(toggle);
            extra.Append(note);
            string choice = await Dialogs.ChooseAsync(Window, "Place PDF", $"Place a page of \"{name}\" on this sheet.",
                [("cancel", "Cancel"), ("place", "Place")], "place", extra: extra);
            if (choice != "place" || _closed || !_loaded) return;
            page = (int)picker.GetSelected();
            // CanMatch is checked again for the chosen page, so a toggle left on from another page
            // is not used.
            match = toggle.GetActive() && probe.CanMatch(page);
        }
        var r = await PageAsync("return await window.allelin.placed.place(url, options)",
            PlacePdf.PlaceArgs(url, page, match, name, at?.X, at?.Y));
        if (!r.Ok && !_closed) await Dialogs.InfoAsync(Window, PlacePdf.FailedTitle(name), r.Error);
    }

    static ColumnSection Column(DetachedPanels.Section s) => DetachedPanels.Column(s);

    internal double OrthoAngleShown => _orthoAngle;

    /// <summary>
    /// Parses the section's default key into a GTK accelerator string, giving empty text when
    /// parsing fails.
    /// </summary>
    static string PopOutAccel(DetachedPanels.Section s) => KeySpec.Parse(PopOutRules.DefaultKey(Column(s)))?.GtkAccel ?? "";

    static string PopOutKeys(DetachedPanels.Section s)
    {
        var catalog = KeyCatalog.Shared;
        var cmd = catalog.Command(PopOutRules.CatalogId(Column(s)));
        // Null when the command is not in the catalog; otherwise the display text of the binding
        // in effect.
        return cmd is null ? null : catalog.Effective(cmd, ShortcutBindings.Map)?.Display;
    }

    /// <summary>A pop-out button for a panel.</summary>
    Button BuildPopOutButton(DetachedPanels.Section s)
    {
        var button = Button.New();
        button.SetChild(PopOutGlyphArea.New(false, 14));
        button.AddCssClass("flat");
        button.AddCssClass("rs-pin");
        button.AddCssClass("rs-popout");
        button.SetFocusOnClick(false);
        button.OnClicked += (_, _) => TogglePopOut(s);
        switch (s)
        {
            case DetachedPanels.Section.Properties: _propertiesPopOut = button; break;
            case DetachedPanels.Section.List: _listPopOut = button; break;
            default: _layersPopOut = button; break;
        }
        return button;
    }

    void AddListPopOut(Box header)
    {
        var popOut = BuildPopOutButton(DetachedPanels.Section.List);
        popOut.SetValign(Align.Center);
        header.Append(popOut);
        header.Append(PinSlot(_listPinSlot));
        AddTearOff(header, DetachedPanels.Section.List);
    }

    static Box PinSlot(Box slot)
    {
        // A fixed 22 by 22 placeholder that is hidden and takes no pointer input;
        // PlacePopOutButtons decides when it shows.
        slot.SetSizeRequest(22, 22);
        slot.SetValign(Align.Center);
        slot.SetCanTarget(false);
        slot.SetVisible(false);
        return slot;
    }

    void AddLayersPopOut(Box header)
    {
        var popOut = BuildPopOutButton(DetachedPanels.Section.Layers);
        popOut.SetValign(Align.Center);
        header.Append(popOut);
        AddTearOff(header, DetachedPanels.Section.Layers);
    }

    /// <summary>The inspector header: the pop-out in the head, held level with the title's cap line.</summary>
    void AddInspectorPopOut(Box head)
    {
        var popOut = BuildPopOutButton(DetachedPanels.Section.Properties);
        popOut.SetValign(Align.Center);
        head.Append(popOut);
        head.Append(PinSlot(_inspPinSlot));
        _inspTitle.SetMarginTop(5);
        CapLine.Hold(_inspTitle, () =>
        {
            // Uses the button's centre within the head, or else 5 + (height - 5) / 2 of a mapped
            // head, so a height of 35 gives 20. The result is that centre minus the title's cap
            // centre, or null if either is unknown.
            var centre = CapLine.BoxCentre(popOut, head) ?? (head.GetMapped() && head.GetHeight() > 0 ? 5 + (head.GetHeight() - 5) / 2d : (double?)null);
            return centre is { } c && CapLine.CapCentre(_inspTitle, head) is { } cc ? c - cc : null;
        }, popOut);
        AddTearOff(head, DetachedPanels.Section.Properties);
    }

    /// <summary>Pop-out, or back in. The first pop-out ends the pop-out hints.</summary>
    void TogglePopOut(DetachedPanels.Section s)
    {
        // The hint ends only on a pop-out, not on a re-attach. Every window is refreshed, because
        // DetachedPanels holds the detached state for all of them.
        if (!DetachedPanels.IsDetached(s)) s_popOutHintEnded = true;
        DetachedPanels.Toggle(s, this);
        foreach (MainWindow window in App.Current.Windows) window.UpdatePopOut();
    }

    /// <summary>Tooltips, names and visibility of the pop-out buttons after a detach or re-attach.</summary>
    internal void UpdatePopOut()
    {
        if (_closed) return;
        foreach (var (s, button) in new[] { (DetachedPanels.Section.Properties, _propertiesPopOut), (DetachedPanels.Section.List, _listPopOut), (DetachedPanels.Section.Layers, _layersPopOut) })
        {
            if (button is null) continue;
            bool detached = DetachedPanels.IsDetached(s);
            string tip = PopOutRules.Tooltip(Column(s), detached, PopOutKeys(s));
            button.SetTooltipText(tip);
            A11y.Label(button!, PopOutRules.ButtonName(Column(s), detached), tip);
            // A detached panel's button is hidden, since the panel no longer sits in this window.
            button.SetVisible(!detached);
        }
        UpdatePopOutHint();
    }

    /// <summary>Shows the empty slots that keep the pop-out buttons in place; <see cref="UpdatePopOutHint"/>.</summary>
    void PlacePopOutButtons(bool listCaptionOnTop)
    {
        // The inspector slot shows when the column has the inspector, and the inspector comes
        // first or the column has no list. The layers button gets an end margin of 26 only when
        // layers are alone in the column.
        bool inspTopRight = ColumnHasInspector && (InspectorFirst || !ColumnHasList);
        _inspPinSlot.SetVisible(inspTopRight);
        _listPinSlot.SetVisible(listCaptionOnTop);
        bool trayPop = ColumnHasLayers && !ColumnHasInspector && !ColumnHasList;
        _layersPopOut?.SetMarginEnd(trayPop ? 26 : 0);
        UpdatePopOutHint();
    }

    /// <summary>
    /// True when any of the three program flags is set.
    /// </summary>
    static bool PopOutDevRun => Program.AxDump || Program.ShortcutsMarkdown || Program.WelcomeAtLaunch;

    /// <summary>A caption dragged past the window's edge pops its panel out. GTK4 grabs a drag
    /// on the initiating widget, so the position maps into window space.</summary>
    void AddTearOff(Widget caption, DetachedPanels.Section s)
    {
        var drag = GestureDrag.New();
        drag.SetButton(1);
        bool done = false;
        drag.OnDragBegin += (_, _) => done = false; // a fresh click starts over
        drag.OnDragUpdate += (g, e) =>
        {
            // done stops a second toggle within the same drag. The root check skips captions whose
            // panel is not in this main window.
            if (done || DetachedPanels.IsDetached(s) || !SameWidget(caption.GetRoot() as Widget, Window)) return;
            g.GetStartPoint(out double sx, out double sy);
            // Start point plus offset is the pointer in caption space, mapped into window space.
            // The panel pops out only outside the window grown by TearOffDistance on each side;
            // with a distance of d on an 800-wide window, x must go past 800 + d.
            if (!caption.TranslateCoordinates(Window, sx + e.OffsetX, sy + e.OffsetY, out double x, out double y)) return;
            int w = Window.GetWidth();
            int h = Window.GetHeight();
            if (x >= -TearOffDistance && y >= -TearOffDistance && x <= w + TearOffDistance && y <= h + TearOffDistance) return;
            done = true;
            // Claiming the sequence keeps other gestures on the caption from also acting on this
            // drag.
            g.SetState(EventSequenceState.Claimed);
            TogglePopOut(s);
        };
        caption.AddController(drag);
    }

    /// <summary>
    /// True only when the variable is exactly "1".
    /// </summary>
    static bool PopOutHintForced => Environment.GetEnvironmentVariable("ALLELIN_SCREENSHOT_POPOUTHINT") == "1";
}
