using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Gtk;
using WebKit;

namespace Allelin;

/// <summary>The app window: header bar, toolbar, WebView and status bar.</summary>
internal sealed partial class MainWindow
{
    // Stamp features of the page, the stamp picked, and the More menu's stamps popover.
    private bool _hasStampLibrary, _hasRestamp;
    private string? _stampKey;
    private PopoverMenu? _moreStampsMenu;

    // ---------- split view ---------------------------------------------------

    /// <summary>
    /// Accepts an edit from the editor. With two panes open an edit is one only while
    /// its origin still holds that pane's sheets: a pane being loaded sends
    /// <c>splitBegin</c> and its edits out of order, and those edits are dropped.
    /// </summary>
    void RelayMirror(JsonElement m, bool fromSecond)
    {
        // Edits are relayed only while the second view exists and OtherFile is unset. In every
        // other case the message is ignored before its sequence number is booked.
        if ((_split.OtherFile != null || _web2 is null))
            return;
        // This check comes before Book.Accept, so a dropped batch never uses up its from/seq pair.
        if (_split.DropsSecondBatch(fromSecond))
        {
            if (Program.Debug) Console.Error.WriteLine("[split] pane 2 edit dropped: its sheets are being reloaded");
            return;
        }
        int from = PageMessage.Int(m, "from");
        long seq = PageMessage.Int(m, "seq");
        // Book decides per origin and sequence whether this edit is taken. A pair it refuses is
        // neither relayed nor queued.
        if (!_split.Book.Accept(from, seq)) return;
        // A missing or non-array "ops" becomes "[]". Such an edit still goes through, carrying
        // only its meta and layout.
        string ops = m.TryGetProperty("ops", out var o) && o.ValueKind == JsonValueKind.Array ? o.GetRawText() : "[]";
        string? meta = m.TryGetProperty("meta", out var me) && me.ValueKind == JsonValueKind.Object ? me.GetRawText() : null;
        // o is read only when ops came from it, so it is an array here. A literal empty array adds
        // nothing to the count.
        if (ops is not "[]") _split.Mirrored += o.GetArrayLength();
        // "layout" is kept only when it is a number that fits a long. A fraction or a string gives
        // null, not an error.
        long? opsLayout = m.TryGetProperty("layout", out var il) && il.ValueKind == JsonValueKind.Number && il.TryGetInt64(out var i) ? i : null;
        // An edit from the second pane is sent under the id RelayFrom gives its origin. One from
        // the primary keeps its own id.
        string s = SplitScripts.Receive(ops, fromSecond ? _split.Book.RelayFrom(from) : from, seq, meta, opsLayout);
        // The primary pane always takes the second pane's edits at once. Edits bound for the
        // second pane are queued by origin and sequence until it is seeded.
        if (fromSecond) ExecOn(_web, s);
        else if (_split.Seeded) ExecOn(_web2, s);
        else _split.Book.Enqueue(from, seq, s);
    }

    /// <summary>Relays the other pane's view, through the mirror, when sync is on.</summary>
    void RelayView(JsonElement m, bool fromSecond)
    {
        // A view is followed only while sync is on and the second pane is seeded. Before seeding
        // the two pages need not share a layout.
        if (!_split.Sync || !_split.Seeded || _web2 is null) return;
        // A message that does not parse to a JSON object is ignored.
        System.Text.Json.Nodes.JsonObject? o = System.Text.Json.Nodes.JsonNode.Parse(m.GetRawText())
            as System.Text.Json.Nodes.JsonObject;
        if (o is null) return;
        // The split offsets go into the follow script, and fromSecond picks their direction, so
        // the follower keeps its nudged distance.
        string follow = SplitScripts.Follow(SplitScripts.ViewOf(o), _split.OffsetX, _split.OffsetY, fromSecond);
        ExecOn(fromSecond ? _web : _web2, follow);
    }

    // Screen x/y to mirror x/y. While the second pane has the focus, a screen point comes
    // from its own page, and moving the mirror needs it in the primary pane's page instead.
    (double x, double y) SplitPoint(double x, double y)
    {
        // A point is left unchanged unless the split is open and the second pane has focus.
        if (!_split.IsOpen || !_split.FocusedSecond || _web2 is null)
            return (x, y);
        // If ComputePoint fails, the point is used as it is. Otherwise it is shifted by the pane's
        // origin in _webHost: with the pane at (400, 0), a point at (10, 20) becomes (410, 20).
        if (!_web2.ComputePoint(_webHost, new Graphene.Point() { X = 0, Y = 0 }, out Graphene.Point origin))
            return (x, y);
        return (x + origin.X, y + origin.Y);
    }

    /// <summary>
    /// Reports the ring to the page that lost it, so a tool's aim follows the keyboard
    /// rather than staying with the mouse, hands the panel to the focused page, and puts
    /// the cached tool down once in it. <c>true</c> for the second pane.
    /// </summary>
    void SplitFocusChanged(bool second)
    {
        if (!_split.IsOpen || _closed) return;
        // FocusChanged returns false when the focused pane has not changed. Ring, refresh and tool
        // are then left alone.
        if (!_split.FocusChanged(second, out bool claimed)) return;
        SetSplitRing(second);
        if (_split.OtherFile != null) _host.Refresh();
        // The tool is put down only when FocusChanged reports the focus as claimed, so refocusing
        // a pane does not reapply it.
        if (claimed) ExecOn(second ? _web2 : _web, SplitScripts.TakeTool(_tool));
    }

    /// <summary>
    /// The ring shows which page will take a tab or an arrow key, so it answers to the
    /// keyboard rather than the mouse. <c>true</c> for the second pane. Flipping the
    /// class, not <see cref="Widget.GrabFocus"/>, keeps focus with its owner.
    /// </summary>
    void SetSplitRing(bool second)
    {
        // With the split closed, only the primary view loses the ring, since _web2 may already be
        // gone.
        if (!_split.IsOpen)
        {
            _web.RemoveCssClass("rs-split-ring");
            return;
        }
        if (second)
        {
            _web.RemoveCssClass("rs-split-ring");
            _web2?.AddCssClass("rs-split-ring");
        }
        else
        {
            _web2?.RemoveCssClass("rs-split-ring");
            _web.AddCssClass("rs-split-ring");
        }
    }

    /// <summary>
    /// Hands the editing to the pane being viewed, as clicking into one would, so Tab
    /// and the arrows act in it. Restoring whatever tool it was last using is left to
    /// its own <c>focusin</c>, which a forced focus change raises in either direction.
    /// </summary>
    void FocusSecondPane()
    {
        if (_web2 is null) return;
        _web2.GrabFocus();                  // fires the pane's focusin, which claims the ring
        SplitFocusChanged(true);            // and this, when the pane was already focused
    }

    /// <summary>Gives the editing back to the existing sheet.</summary>
    void FocusPrimaryPane()
    {
        _web.GrabFocus();                   // fires its focusin, which claims the ring
        SplitFocusChanged(false);           // and this, when the pane was already focused
    }

    /// <summary>
    /// Applies the working state to both views, lines their zooms and scrolls and leaves
    /// viewsync mirroring a page. Only once both documents carry the same edits.
    /// </summary>
    void ApplySplitSync()
    {
        // The action states are synced even when nothing is applied, so the menu checkboxes still
        // match _split.
        if (!_split.IsOpen || _web2 is null || !_split.Seeded)
        {
            SyncActionStates();
            return;
        }
        // Both views get the same script so their sync settings cannot differ.
        string apply = SplitScripts.SetViewSync(_split.Sync, _split.SyncSheets);
        ExecOn(_web, apply);
        ExecOn(_web2, apply);
        // The focused pane leads the alignment. The task is not awaited.
        if (_split.Sync) _ = AlignSplitAsync(_split.FocusedSecond);
        SyncActionStates();
    }

    /// <summary>Lines the other view up with <paramref name="leaderSecond"/>'s already.</summary>
    async Task AlignSplitAsync(bool leaderSecond)
    {
        if (!_split.IsOpen || _web2 is null) return;
        WebView leader = leaderSecond ? _web2 : _web;
        WebView follower = leaderSecond ? _web : _web2;
        string view = await ExecOn(leader, "JSON.stringify(window.allelin.viewsync.current())");
        // An empty result or "null" means the leader has no view to give. IsOpen is checked again
        // because the split can close during the await.
        if (view.Length == 0 || view == "null" || !_split.IsOpen) return;
        ExecOn(follower, SplitScripts.Follow(view, _split.OffsetX, _split.OffsetY, leaderSecond));
    }

    /// <summary>Turns view syncing on or off from the menu.</summary>
    void SetSplitSync(bool on)
    {
        if (!_split.IsOpen) return;
        _split.Sync = on;
        ApplySplitSync();
    }

    /// <summary>Turns keeping the sheets in step with the view on or off.</summary>
    void SetSplitSyncSheets(bool on)
    {
        if (!_split.IsOpen) return;
        _split.SetSyncSheets(on);
        ApplySplitSync();
    }

    /// <summary>Moves the other view an arrow-key nudge across, in screen pixels.</summary>
    void NudgeSplit(double dx, double dy)
    {
        if (!_split.IsOpen) return;
        // When a nudge turns sync on, the full apply runs, which aligns from the focused pane.
        // Otherwise the primary pane leads.
        if (_split.Nudge(dx, dy, _zoom) == SplitNudgeResult.SyncTurnedOn)
            ApplySplitSync();
        else
            _ = AlignSplitAsync(leaderSecond: false);
        SyncActionStates();
    }

    // ---------- stamps ---------------------------------------------------------

    /// <summary>
    /// The current stamps the picker and menu show: every library and My Stamps entry,
    /// whether or not the menu is enabled, so the picker still works while it is off
    /// and unitemised packs and PDF stamps stay reachable.
    /// </summary>
    static List<ToolPreset> MyStampEntries() => StampPicker.Mine(AppSettings.ToolChestEntries);

    /// <summary>The target of the stamp the picker is set to, or null when it is empty.</summary>
    internal string? StampPickerKey
        => _stampKey ?? (StampPicker.LastUsed(Stamps.Library, MyStampEntries(), AppSettings.RecentStamps) is { } last
            ? StampPicker.Key(last) : null);

    /// <summary>The picker's rows, for whoever lays out its menu.</summary>
    internal IReadOnlyList<StampRow> StampPickerRows()
        => OptionsBarRules.StampRows(StampPicker.Choices(
            Stamps.Library, MyStampEntries(), AppSettings.RecentStamps));

    internal static Gdk.Texture StampPickerTexture(ToolPreset preset)
    {
        // The key carries the theme letter, so a stamp's light and dark swatches are cached apart.
        string key = StampPicker.Key(preset) + "|" + (Chrome.IsDark ? "d" : "l");
        if (PickerTextures.TryGetValue(key, out var texture)) return texture;
        // Pictures and PDFs use their own rendering. If that yields null, they fall back to the
        // swatch below.
        if (Stamps.IsPicture(preset) || Stamps.IsPdf(preset)) texture = SignatureTexture(preset);
        // The swatch is 16 by 16 RGBA at 16 * 4 = 64 bytes a row. It is drawn light grey on a dark
        // theme and dark grey on a light one.
        texture ??= Gdk.MemoryTexture.New(16, 16, Gdk.MemoryFormat.R8g8b8a8,
            GLib.Bytes.New(preset.SwatchRgba(16,
                Chrome.IsDark ? (r: 230, g: 230, b: 230) : (r: 36, g: 36, b: 36))), 16 * 4);
        // The cache is emptied wholesale rather than trimmed. It can briefly hold 201 textures,
        // since the check runs before the insert.
        if (PickerTextures.Count > 200) PickerTextures.Clear();
        return PickerTextures[key] = texture;
    }

    internal void PickStamp(ToolPreset preset)
    {
        if (!Allowed(Command.Stamps)) return;
        _ = UsePresetAsync(preset, sticky: true);
    }

    /// <summary>Remembers <paramref name="preset"/> as the picker's current stamp.</summary>
    void NoteStampChosen(ToolPreset preset)
    {
        // _stampKey takes precedence over the recent list in StampPickerKey.
        _stampKey = StampPicker.Key(preset);
        AppSettings.RememberStamp(_stampKey);
    }

    /// <summary>
    /// <c>[</c> and <c>]</c>: the stamp after or before the picked one in the list,
    /// wrapping at the ends, placed sticky so the next drag repeats it. Beeps from
    /// another tool or without a stamp.
    /// </summary>
    void StepStamp(int dir)
    {
        // Stepping needs the stamp tool, the Stamps command and a next stamp from Step. Missing
        // any of these gives a beep.
        if (_tool == "stamp" && Allowed(Command.Stamps) &&
            StampPicker.Step(Stamps.Library, MyStampEntries(), StampPickerKey, dir) is { } next)
            _ = UsePresetAsync(next, sticky: true);
        else
            Window.GetDisplay().Beep();
    }

    /// <summary>
    /// Makes the stamp last placed the tool's active stamp, as <c>[</c> and <c>]</c>
    /// do, so they step from it with both Tab and the mouse. False when there is none.
    /// </summary>
    async Task<bool> SelectLastStampAsync(bool sticky)
    {
        if (StampPicker.LastUsed(Stamps.Library, MyStampEntries(), AppSettings.RecentStamps)
                is not { } last)
            return false;
        await UsePresetAsync(last, sticky);
        return true;
    }

    /// <summary>
    /// Shows the full Stamps menu from <paramref name="anchor"/>, the picker's "More
    /// Stamps…" item and its gear button. The menu gets its actions: on the headerbar
    /// they resolve from the window, but an unparented menu has nowhere to look, so
    /// avoiding this once greyed every item and left the Create Stamp… sheet inert.
    /// </summary>
    internal void ShowMoreStamps(Widget anchor)
    {
        // The previous popover is unparented before a new one is made, so only one is ever
        // attached to an anchor.
        _moreStampsMenu?.Unparent();
        _moreStampsMenu = PopoverMenu.NewFromModel(_stampsMenu);
        _moreStampsMenu.SetParent(anchor);
        _moreStampsMenu.SetHasArrow(false);
        _moreStampsMenu.Popup();
    }

    /// <summary>
    /// <c>[</c> and <c>]</c>: the stamp before and after the picked one in the list,
    /// also offered on the Inspector picker and the Stamps menu.
    /// </summary>
    void BuildStampStepActions()
    {
        DocAction("previous-stamp", Gated(Command.Stamps, () => StepStamp(-1)));
        DocAction("next-stamp", Gated(Command.Stamps, () => StepStamp(1)));
        DocAction("more-stamps", Gated(Command.Stamps, () => ShowMoreStamps(_inspStampPickButton)));
    }

    Gio.Menu StampStepSection() => Section(
        ("Previous Stamp", "previous-stamp", "bracketleft"),
        ("Next Stamp", "next-stamp", "bracketright"));

    void SyncStampStepActions(Action<string, bool> enable)
    {
        // Stepping is enabled only with the stamp tool active. More Stamps… needs only a loaded
        // document.
        bool ready = _loaded && _tool == "stamp";
        enable("previous-stamp", ready);
        enable("next-stamp", ready);
        enable("more-stamps", _loaded);
    }

    /// <summary>
    /// The Inspector's Stamp row once the tool is a stamp: the picker button and its
    /// menu of the library, My Stamps and More Stamps…, the same list as the options
    /// bar's. Starts hidden, like the other tools' rows, and is shown and populated by
    /// <see cref="ShowStampPickRow"/>.
    /// </summary>
    void BuildStampPickRow()
    {
        _inspStampPickButton.SetValign(Align.Center);
        _inspStampPickButton.SetTooltipText("Stamp to place: [ and ] step through the stamps");
        A11y.Label(_inspStampPickButton, "Stamp", "Stamp to place: [ and ] step through the stamps");
        _inspStampPick.AddSuffix(_inspStampPickButton);
        _inspStampPick.SetVisible(false);
    }

    /// <summary>Shows or hides the Inspector's Stamp picker row, repopulating it when shown.</summary>
    void ShowStampPickRow(bool show)
    {
        _inspStampPick.SetVisible(show);
        if (!show) return;
        IReadOnlyList<StampRow> rows = StampPickerRows();
        int picked = OptionsBarRules.StampIndex(rows, StampPickerKey);
        // When the picked key matches no row, the button reads "APPROVED".
        _inspStampPickButton.SetLabel(picked >= 0 ? rows[picked].Title : "APPROVED");
        Gio.Menu menu = Gio.Menu.New();
        Gio.Menu? section = null;
        // Stamp rows before any header go into a section with a null title. AppendSection then
        // gives them no heading.
        string sectionTitle = null!;
        IReadOnlyList<ToolPreset> library = Stamps.Library;
        List<(int, ToolPreset)> chest = ToolChest.Entries(AppSettings.ToolChestEntries);
        foreach (var r in rows)
        {
            switch (r.Kind)
            {
                case StampRowKind.Header:
                    if (section != null) menu.AppendSection(sectionTitle, section);
                    section = Gio.Menu.New();
                    sectionTitle = r.Title;
                    break;
                case StampRowKind.Stamp:
                    // The menu target is an index, not the row's key, because UseStampAsync
                    // resolves "lib:N" and "chest:N" by number.
                    int libraryAt = r.Key.StartsWith("lib:", StringComparison.Ordinal)
                        ? library.ToList().FindIndex(p => StampPicker.Key(p) == r.Key) : -1;
                    // Only stamp-tool chest entries are matched. The target carries the chest's
                    // own index (Item1), not the entry's position in this list.
                    int chestAt = libraryAt >= 0 ? -1 : chest.FindIndex(c =>
                        c.Item2.ToolName == "stamp" && StampPicker.Key(c.Item2) == r.Key);
                    string? target = libraryAt >= 0
                        ? $"lib:{libraryAt}"
                        : chestAt >= 0 ? $"chest:{chest[chestAt].Item1}" : null;
                    // A row that matches neither the library nor the chest is left out of the
                    // menu.
                    if (target != null)
                        (section ??= Gio.Menu.New()).AppendItem(Item(
                            r.Title.Replace("_", "__"), $"use-stamp::{target}"));
                    break;
                case StampRowKind.More:
                    // More Stamps… closes the open section and gets a section of its own. Stamps
                    // after it start a new untitled one.
                    if (section != null) menu.AppendSection(sectionTitle, section);
                    section = null;
                    menu.AppendSection(null, Section(("More Stamps…", "more-stamps", null)));
                    break;
            }
        }
        // The last open section is only added here.
        if (section != null) menu.AppendSection(sectionTitle, section);
        _inspStampPickButton.SetMenuModel(menu);
    }

    void DetectStampFeatures(HashSet<string> names)
    {
        _hasStampLibrary = names.Contains("stampLibrary");
        _hasRestamp = names.Contains("restamp");
        _hasInsertLegend = names.Contains("insertLegend");
        _hasRefreshLegend = names.Contains("refreshLegend");
        // The load is tried on every detection. LoadStampLibraryAsync returns at once when the
        // library is loaded or the page lacks stampLibrary.
        _ = LoadStampLibraryAsync();
    }

    void BuildStampActions()
    {
        StringAction("use-stamp", tip =>
        {
            _ = UseStampAsync(tip);
        });
        DocAction("create-stamp", Gated(Command.Stamps, () => _ = CreateStampAsync()));
        BuildStampStepActions();
    }

    void SyncStampActions(Action<string, bool> enable)
    {
        SyncStampStepActions(enable);
        enable("use-stamp", _loaded);
        enable("create-stamp", _loaded);
        enable("insert-legend", _loaded && _hasInsertLegend);
    }

    /// <summary>Regenerates the Tools ▸ Stamps & Symbols ▸ Stamps list from the current library.</summary>
    void RebuildStampsMenu()
    {
        _stampsMenu.RemoveAll();
        Gio.Menu library = Gio.Menu.New();
        // With an empty library, one placeholder item bound to win.none stands in for the list.
        if (Stamps.Library.Count == 0)
            library.AppendItem(Gio.MenuItem.New("Open a document to list the stamps", "win.none"));
        for (int i = 0; i < Stamps.Library.Count; i++)
            library.AppendItem(StampItem(Stamps.Library[i], "lib:" + i));
        _stampsMenu.AppendSection(null, library);
        var custom = Stamps.Custom(AppSettings.ToolChestEntries);
        if (custom.Count > 0)
        {
            Gio.Menu mine = Gio.Menu.New();
            foreach (var (index, preset) in custom) mine.AppendItem(StampItem(preset, "chest:" + index));
            _stampsMenu.AppendSection("My Stamps", mine);
        }
        _stampsMenu.AppendSection(null, Section(("Create Stamp…", "create-stamp", null)));
        _stampsMenu.AppendSection(null, StampStepSection());
        RebuildSignaturesMenu();
    }

    static Gio.MenuItem StampItem(ToolPreset preset, string target)
        => Item(preset.Name.Replace("_", "__"), $"use-stamp::{target}");

    /// <summary>Applies a stamp from the menu by index into the library or the Tool Chest.</summary>
    async Task UseStampAsync(string target)
    {
        if (!Allowed(Command.Stamps)) return;
        const NumberStyles digits = NumberStyles.Integer;
        ToolPreset? preset = null;
        int colon = target.IndexOf(':');
        // Text before the colon is required. "chest:7" gives prefix "chest" and index 7. A target
        // without a number selects nothing.
        if (colon > 0 && int.TryParse(target.AsSpan(colon + 1), digits, null, out int index))
        {
            // Library indexes are range-checked. A chest index is matched against Item1, and when
            // none matches, FirstOrDefault's default tuple leaves preset null.
            if (target[..colon] == "lib" && index >= 0 && index < Stamps.Library.Count)
                preset = Stamps.Library[index];
            else if (target[..colon] == "chest")
                preset = ToolChest.Entries(AppSettings.ToolChestEntries)
                    .FirstOrDefault(e => e.Item1 == index).Item2;
        }
        if (preset != null) await UsePresetAsync(preset, sticky: true);
    }

    /// <summary>Loads stamps.json once a document is open, or after an upgrade in place.</summary>
    async Task LoadStampLibraryAsync()
    {
        // Loading happens once: a non-empty library skips the page call.
        if (Stamps.Library.Count > 0 || !_hasStampLibrary) return;
        string json = await ScriptStringAsync("window.allelin.stampLibrary()");
        // The window may close while the page answers.
        if (_closed) return;
        Stamps.SetLibrary(json);
        RebuildStampsMenu();
    }

    /// <summary>
    /// Lets the user make their own stamp: a title, an optional subtitle and any mix of fields
    /// you type in when placing it. It joins the Tool Chest under Stamps and shows in the
    /// Tools ▸ Stamps & Symbols menu.
    /// </summary>
    async Task CreateStampAsync()
    {
        // The order is: no document, then the edition prompt, then the standards lock. Each stops
        // before the form is built.
        if (!_loaded) return;
        if (!Edition.IsPro)
        {
            await UpgradePrompt.ShowAsync(Window, "gated_command");
            return;
        }
        if (await StandardsStampsLockedAsync()) return;
        Gtk.Entry title = Gtk.Entry.New();
        title.SetPlaceholderText("CHECKED");
        title.SetActivatesDefault(true);
        Gtk.Entry subtitle = Gtk.Entry.New();
        subtitle.SetPlaceholderText("Optional, e.g. by {author} on {date}");
        subtitle.SetActivatesDefault(true);
        List<Gtk.CheckButton> fieldBoxes = Stamps.Fields.Select(f => Gtk.CheckButton.NewWithLabel(f.Title)).ToList();
        Gtk.Grid fields = MainWindow.CheckColumns(fieldBoxes, 3);
        Gtk.DropDown shape = Gtk.DropDown.NewFromStrings(Stamps.Shapes.Select(s => s.Title).ToArray());
        shape.SetSelected((uint)Stamps.DefaultShapeIndex);
        Gtk.DropDown colour = Gtk.DropDown.NewFromStrings(Stamps.Colours.Select(c => c.Item1).ToArray());
        colour.SetSelected((uint)Stamps.DefaultColourIndex);

        // A title comes up with its shape and its colour. A picture or a PDF only
        // with its name, its image and the settings of a picture; the shape and the
        // text do not apply to it. Making a PDF stamp renders a page native, the
        // slowest step here, so it waits behind a Making… label.
        Gtk.DropDown kind = Gtk.DropDown.NewFromStrings(["Text", "Picture or PDF"]);
        Gtk.Entry name = Gtk.Entry.New();
        name.SetPlaceholderText("e.g. Firm Approval");
        name.SetActivatesDefault(true);
        Gtk.Button choose = Gtk.Button.NewWithLabel("Choose File…");
        choose.SetHalign(Align.Start);
        Gtk.Picture preview = Gtk.Picture.New();
        preview.SetSizeRequest(300, 150);
        preview.SetHalign(Align.Start);
        preview.SetContentFit(Gtk.ContentFit.ScaleDown);
        preview.SetCanShrink(true);
        preview.AddCssClass("rs-paper");
        A11y.Label(preview, "Preview of the stamp");
        Gtk.Box file = Gtk.Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        file.Append(choose);
        file.Append(preview);
        Gtk.CheckButton transparent = Gtk.CheckButton.NewWithLabel("Make white paper transparent");
        transparent.SetActive(true);
        // The slider runs from 150 to 254 in steps of 1 and starts at 230.
        Gtk.Scale threshold = Gtk.Scale.NewWithRange(Orientation.Horizontal, 150, 254, 1);
        threshold.SetValue(230);
        threshold.SetDrawValue(false);
        threshold.SetSizeRequest(160, -1);
        A11y.Label(threshold, "Lighter than");
        Gtk.Label thresholdValue = FormGrid.NoteBeside("");
        thresholdValue.SetValign(Align.Center);
        thresholdValue.SetWidthChars(3);
        thresholdValue.AddCssClass("rs-tabular");
        Gtk.Box cutout = FormGrid.Line(FormStyle.Sheet.SubGap,
        [
            FormGrid.SubLabel("Lighter than"),
            threshold,
            thresholdValue
        ]);
        Gtk.Box paper = Gtk.Box.New(Orientation.Vertical, FormStyle.Sheet.RowSpacing);
        paper.Append(transparent);
        paper.Append(cutout);
        string? source = null;
        int sourceWidth = 0, sourceHeight = 0;

        // A PDF can be several pages, and any but the first wanted?one where a
        // page is a certificate with the creator's mark on the next. The caption
        // names a file, not the stamp: the name should stay the stamp's own.
        Gtk.DropDown pageList = Gtk.DropDown.NewFromStrings([]);
        A11y.Label(pageList, "Page of the PDF");
        Gtk.Label pdfNote = FormGrid.Note(
            "A PDF stamp stays sharp at any size and keeps its own transparency.");
        pdfNote.SetWrap(true);
        pdfNote.SetMaxWidthChars(44);
        string? pdfPath = null;
        Stamps.PdfStamp? pdf = null;
        bool fillingPages = false, makingPdf = false;

        var grid = new FormGrid(FormStyle.Sheet);
        Gtk.Grid form = grid.Grid;
        grid.Row("Stamp:", kind, FormWidth.Natural);
        List<Gtk.Widget> textRows =
        [
            grid.Row("Title:", title, FormWidth.Full), title,
            grid.Row("Subtitle:", subtitle, FormWidth.Full), subtitle,
            grid.Row("Fields:", fields, FormWidth.Natural, null, true), fields,
            grid.Row("Shape:", shape, FormWidth.Natural), shape,
            grid.Row("Colour:", colour, FormWidth.Natural), colour
        ];
        List<Gtk.Widget> pictureRows =
        [
            grid.Row("Name:", name, FormWidth.Full), name,
            grid.Row("File:", file, FormWidth.Natural, null, true), file
        ];
        List<Gtk.Widget> pageRow = [grid.Row("Page:", pageList, FormWidth.Natural), pageList];
        List<Gtk.Widget> paperRow = [grid.Row("Paper:", paper, FormWidth.Natural, null, true), paper];
        List<Gtk.Widget> noteRow = [grid.Row("", pdfNote, FormWidth.Full), pdfNote];

        Gtk.Button create = Gtk.Button.NewWithLabel("Create");
        var (dialog, created) = FormSheetDialog(
            "Create Stamp",
            "The stamp joins Tools ▸ Stamps & Symbols ▸ Stamps and the Tool Chest. A text stamp's fields are filled in each time it is placed; a picture keeps its colours, and a PDF stays sharp at any size.",
            form,
            create);

        // The caption names the PDF's file so two picked by the same path still tell
        // apart in the dropdown. Rebuilt rather than set: a StringList has no mutable
        // strings to edit in place.
        void RefillPages(Stamps.PdfStamp stamp)
        {
            // fillingPages stops the dropdown's notify handler from treating a new model as a page
            // the user picked.
            fillingPages = true;
            // The caption gains " of name.pdf" only when the path has a file name. "Page 2 of
            // cert.pdf" is an example.
            string file = Path.GetFileName(pdfPath) is { Length: > 0 } f ? $" of {f}" : "";
            pageList.SetModel(Gtk.StringList.New(stamp.Pages.Select(p => $"Page {p.Page}{file}").ToArray()));
            fillingPages = false;
        }

        // The picture made from the chosen file, with white paper cut away when asked.
        SignaturePicture? FillPictureStamp() =>
            source is not null && LoadStampPicture(source) is { } raw
                ? Stamps.Picture(raw.Rgba, raw.Width, raw.Height, transparent.GetActive(), (int)threshold.GetValue())
                : null;

        // Takes a made PDF stamp as the one to create, showing its page; another page of the PDF
        // is made first.
        async void PdfStampAccepted(Stamps.PdfStamp stamp, int page)
        {
            if (page != stamp.Page && pdfPath is { } path)
            {
                makingPdf = true;
                (Stamps.PdfStamp? other, string error) = await MakePdfStampAsync(path, page);
                makingPdf = false;
                if (pdfPath != path) return;
                if (other is null) { choose.SetLabel(error); return; }
                stamp = other;
            }
            pdf = stamp;
            fillingPages = true;
            if (Stamps.IndexOfPdfPage(stamp, stamp.Page) is var at and >= 0) pageList.SetSelected((uint)at);
            fillingPages = false;
            preview.SetPaintable(stamp.Picture is { } png ? Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(png)) : null);
            ShowStampKind();
            create.SetSensitive(name.GetText().Length > 0);
        }

        async Task RebuildPdf()
        {
            if (pdfPath is not { } path || kind.GetSelected() != PictureStampKind) return;
            // A rebuild keeps the page already chosen, or the default page when no PDF is made
            // yet.
            int page = pdf?.Page ?? Stamps.DefaultPdfPage;
            (Stamps.PdfStamp? made, string error) = await MakePdfStampAsync(path, page);
            // If the path or the kind changed during the render, its result is dropped.
            if (pdfPath != path || kind.GetSelected() != PictureStampKind) return; // superseded
            if (made is not { } stamp) { choose.SetLabel(error); return; }
            bool chosen = page == Stamps.DefaultPdfPage || Stamps.IndexOfPdfPage(stamp, page) >= 0;
            // The pages are listed again when there is more than one, or when the requested page
            // is missing from the result.
            if (stamp.PageCount > 1 || !chosen) RefillPages(stamp);
            PdfStampAccepted(stamp, page);
        }

        // One picture serves every mode; so does one PDF render, which the aspect and
        // the page count both belong to. A different mode is re-applied rather than
        // re-read, and a picture dragged taller or wider than three to two is fit to
        // the box rather than stretched about the middle, so the file is not read twice.
        void SourceAccepted(string path)
        {
            source = path;
            // The size is reset first, so a file that fails to decode leaves 0 by 0 rather than
            // the last file's size.
            sourceWidth = sourceHeight = 0;
            if (LoadStampPicture(path) is { } pic) (sourceWidth, sourceHeight) = (pic.Width, pic.Height);
            FillFitted();
        }

        // Fits the per-mode picture into the stamp's box, and shows what it will look
        // like on the paper at that size, so the two are compared before the stamp
        // is placed.
        void FillFitted()
        {
            SignaturePicture? filled = FillPictureStamp();
            if (filled == null)
            {
                preview.SetPaintable(null);
                return;
            }
            using Gdk.Texture texture = SignatureDialog.Texture(filled, false);
            preview.SetPaintable(texture);
        }

        // Shows the form that matches the stamp being made: a title takes a shape and
        // a colour, a picture and a PDF their page and the settings of a picture.
        // Called once at opening, as SetVisible's way of hiding a row could otherwise
        // see it first on in a build where HeaderBar carries the sheet's buttons.
        void ShowStampKind()
        {
            bool picture = kind.GetSelected() == PictureStampKind;
            foreach (Gtk.Widget row in textRows) row.SetVisible(!picture);
            foreach (Gtk.Widget row in pictureRows) row.SetVisible(picture);
            // The page row shows only for a PDF of two or more pages, and never while its list is
            // being refilled.
            foreach (Gtk.Widget row in pageRow) row.SetVisible(picture && pdf is { PageCount: > 1 } && !fillingPages);
            foreach (Gtk.Widget row in paperRow) row.SetVisible(picture);
            foreach (Gtk.Widget row in noteRow) row.SetVisible(picture && pdf != null);
        }

        // A title names its own stamp; a PDF offers the file's name. Fields left unanalysed:
        // a scan behind the result has tone and lines, so the dialog would need a render.
        name.OnChanged += (_, _) => create.SetSensitive(
            kind.GetSelected() switch
            {
                _ when kind.GetSelected() == PictureStampKind => (pdfPath != null && pdf != null || source != null) && name.GetText().Length > 0,
                _ => title.GetText().Length > 0
            });
        // This is the same rule again, so editing either field re-evaluates it.
        title.OnChanged += (_, _) => create.SetSensitive(
            kind.GetSelected() switch
            {
                _ when kind.GetSelected() == PictureStampKind => (pdfPath != null && pdf != null || source != null) && name.GetText().Length > 0,
                _ => title.GetText().Length > 0
            });
        pageList.OnNotify += (_, e) =>
        {
            // Notify fires for every property, so only "selected" is handled, and only once the
            // stamp has pages.
            if (!fillingPages && e.Pspec.GetName() == "selected" && pdf is { Pages.Count: > 0 } stamp)
                PdfStampAccepted(stamp, Stamps.PdfPageAt(pdf, pageList.GetSelected()));
        };
        transparent.OnToggled += (_, _) => FillFitted();
        threshold.OnValueChanged += (_, _) =>
        {
            // Below the floor white is never cut away whatever the toggle says, so
            // dragging it at a fixed paper would tell the user nothing changed.
            thresholdValue.SetText($"{Math.Clamp((int)threshold.GetValue(), (int)Stamps.CutoutFloor, 255)}");
            FillFitted();
        };
        kind.OnNotify += async (_, e) =>
        {
            if (e.Pspec.GetName() != "selected") return;
            ShowStampKind();
            // A PDF chosen earlier but not yet rendered is made now. makingPdf stops a second
            // render from starting while one is running.
            if (kind.GetSelected() == PictureStampKind && pdfPath != null && pdf == null && !makingPdf)
            {
                // The checkbox still reads as chosen, so the picker is shown at once and the
                // render that was left out when the checkbox was clicked begins now: the
                // whole file was being read and carried along even while Text was picked.
                makingPdf = true;
                choose.SetLabel("Making…");
                try
                {
                    await RebuildPdf();
                }
                finally
                {
                    makingPdf = false;
                    // The button is re-enabled in finally, so a failed rebuild does not leave it
                    // greyed.
                    choose.SetSensitive(true);
                }
            }
        };
        choose.OnClicked += async (_, _) =>
        {
            // The button stays insensitive while a picker is open, so a second click cannot open
            // another.
            choose.SetSensitive(false);
            string chosen = null!;
            if (kind.GetSelected() == PictureStampKind)
            {
                (string? path, string? error, bool isPdf) = await PickStampFileAsync("Choose the image or PDF");
                // A cancelled pick re-enables the button. Any error is shown as its label.
                if (path is null) {
                    choose.SetSensitive(true);
                    if (error != null) choose.SetLabel(error);
                    return;
                }
                choose.SetLabel(isPdf ? "Making…" : Path.GetFileName(path));
                chosen = path;
                if (!isPdf) { pdfPath = null; pdf = null; ShowStampKind(); }
                if (isPdf)
                {
                    (Stamps.PdfStamp? made, string? no) = await MakePdfStampAsync(path, Stamps.DefaultPdfPage);
                    if (made == null)
                    {
                        choose.SetLabel(no);
                        pdfPath = null;
                        pdf = null;
                        file.SetVisible(true);
                        choose.SetSensitive(true);
                        return;
                    }
                    pdfPath = path;
                    pdf = made;
                    file.SetVisible(true);
                    choose.SetSensitive(true);
                    foreach (Gtk.Widget row in pageRow) row.SetVisible(made.PageCount > 1);
                    RefillPages(made);
                    // The file name fills the stamp's name only when the user has not typed one.
                    if (name.GetText().Length == 0) name.SetText(StampNameText(Path.GetFileNameWithoutExtension(path)));
                    PdfStampAccepted(made, Stamps.DefaultPdfPage);
                    return;
                }
            }
            // chosen is already set for a picture picked under Picture or PDF. The image picker
            // opens only for the other kind.
            chosen ??= await PickStampImageAsync("Choose the stamp image");
            choose.SetSensitive(true);
            if (chosen == null) return;
            choose.SetLabel(Path.GetFileName(chosen));
            SourceAccepted(chosen);
            create.SetSensitive(name.GetText().Length > 0);
        };
        // Text is the kind at opening, so all picture, page, paper and note rows are hidden after
        // ShowStampKind.
        ShowStampKind();
        foreach (Gtk.Widget row in pictureRows.Concat(pageRow).Concat(paperRow).Concat(noteRow))
            row.SetVisible(false);
        A11y.Present(dialog, Window);
        title.GrabFocus();
        // The window may have closed while the dialog was open.
        if (!await created || _closed) return;
        // A made PDF takes precedence over a picture source when the picture kind is chosen.
        if (MainWindow.PictureStamping(kind.GetSelected()) && pdf is { } madePdf)
        {
            if (Stamps.Renamed(madePdf.Entry, name.GetText()) is not { } pr) return;
            AppSettings.AddToolChestEntry(pr.Json);
            await UsePresetAsync(pr, sticky: true);
        }
        else if (MainWindow.PictureStamping(kind.GetSelected()))
        {
            if (FillPictureStamp() is not { } picture ||
                Stamps.PictureEntry(name.GetText(), picture.ToPng(), picture.Aspect) is not { } pic)
                return;
            AppSettings.AddToolChestEntry(pic.Json);
            await UsePresetAsync(pic, sticky: true);
        }
        else
        {
            // Checkbox positions map to Stamps.Fields, because the boxes were built in that order.
            List<string> chosen = fieldBoxes
                .Select((b, i) => (b, i)).Where(x => x.b.GetActive())
                .Select(x => Stamps.Fields[x.i].Id).ToList();
            // A dropdown with nothing selected returns uint.MaxValue, which the int cast turns
            // into -1. The clamp then takes the first colour.
            string color = Stamps.Colours[Math.Clamp((int)colour.GetSelected(), 0, Stamps.Colours.Count - 1)].Item2;
            string shapeId = Stamps.Shapes[Math.Clamp((int)shape.GetSelected(), 0, Stamps.Shapes.Count - 1)].Id;
            ToolPreset? preset = Stamps.NewEntry(title.GetText(), subtitle.GetText(), chosen, shapeId, color);
            if (preset is null) return;
            AppSettings.AddToolChestEntry(preset.Json);
            await UsePresetAsync(preset, sticky: true);
        }
    }

    /// <summary>The Stamp kind list's entry for a picture or PDF stamp.</summary>
    const uint PictureStampKind = 1;

    static bool PictureStamping(uint kind) => kind == PictureStampKind;

    /// <summary>A file's name as a stamp's: its words without separators.</summary>
    static string StampNameText(string stem) => stem.Replace('_', ' ').Replace('-', ' ').Trim();

    /// <summary>A picture or PDF for a stamp: its path (null when backed out), why it can't be used, and whether it is a PDF.</summary>
    async Task<(string?, string?, bool)> PickStampFileAsync(string title)
    {
        string? path = await Dialogs.OpenFileAsync(Window, title, Stamps.PictureFolder(AppSettings.StampPictureFolder),
            Dialogs.Filter("PDFs and pictures", "*.pdf", "*.PDF", "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG", "*.JPEG"));
        if (path is null) return (null, null, false);
        AppSettings.StampPictureFolder = Path.GetDirectoryName(path) ?? "";
        bool isPdf = Stamps.IsPdfPath(path);
        return !isPdf && LoadStampPicture(path) is null ? (null, "That picture couldn't be opened.", false) : (path, null, isPdf);
    }

    Task<string?> PickStampImageAsync(string title) =>
        Dialogs.OpenFileAsync(Window, title, Stamps.PictureFolder(AppSettings.StampPictureFolder),
            Dialogs.Filter("Pictures", "*.png", "*.PNG", "*.jpg", "*.jpeg", "*.JPG", "*.JPEG"));

    /// <summary>
    /// Makes a PDF's chosen page into a placeable stamp.
    /// </summary>
    async Task<(Stamps.PdfStamp?, string)> MakePdfStampAsync(string path, int page)
    {
        // With no document, or a closed window, the page is not asked and the generic message is
        // returned.
        if (!_loaded || _closed) return (null, "That PDF couldn't be made into a stamp.");
        PageCallResult done = await PageAsync(
            "return await window.allelin.pdfStampEntry(url, options)",
            Stamps.PdfArgs(ServeSource(path), page, Path.GetFileNameWithoutExtension(path)));
        // A blank error from the page is replaced by the generic message.
        if (!done.Ok) return (null, string.IsNullOrWhiteSpace(done.Error)
            ? "That PDF couldn't be made into a stamp." : done.Error);
        var stamp = Stamps.ParsePdfStamp(done.Value);
        // A result that does not parse as a PDF stamp also gets the generic message.
        return stamp != null ? (stamp, null!) : (null, "That PDF couldn't be made into a stamp.");
    }
}
