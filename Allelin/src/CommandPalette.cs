using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GLib;
using Gdk;
using Gtk;
using Pango;

namespace Allelin;

/// <summary>
/// Help ▸ Command Palette…: the commands, the sheets by name and the tools, as the one field finds them, in a card over the
/// viewer. Built by hand: the field, a scope chip, a rule, the results list with section captions, and a hint strip with the
/// result count.
///
/// Keys: ↑↓ step; Page Up/Page Down jump by 8; ↵ runs; Esc, Ctrl+K and Ctrl+Tab close it. A click outside the card closes it.
/// </summary>
internal sealed class CommandPalette
{
    private readonly Overlay _host;
    private readonly Action _focusDrawing;
    private readonly Func<int, Texture> _thumbnail;
    private readonly Overlay _layer = Overlay.New();
    private readonly Box _card = Box.New(Orientation.Vertical, 0);
    private readonly Text _field = Text.New();
    private readonly Label _scope = Label.New("");
    private readonly ListBox _list = ListBox.New();
    private readonly ScrolledWindow _scroll = ScrolledWindow.New();
    private readonly Label _empty = Label.New("No matches");
    private readonly Label _count = Label.New("");
    private IReadOnlyList<PaletteEntry> _catalog = [];
    /// <summary>
    /// An empty result, so Selected and Step have something to read before the first Show.
    /// </summary>
    private PaletteResult _result = new([], 0, null);
    /// <summary>
    /// One widget per entry in _result.Rows, at the same index. Refilter rebuilds both together,
    /// and Selected, Select and RunSelected depend on the two lining up.
    /// </summary>
    private readonly List<ListBoxRow> _rows = [];
    /// <summary>
    /// 0 means no hide timer is pending.
    /// </summary>
    private uint _hideSource;

    public bool IsShown { get; private set; }

    public CommandPalette(Overlay host, Action focusDrawing, Func<int, Texture> thumbnail)
    {
        // The layer starts hidden and stays in the host overlay for the palette's lifetime. Show
        // and Close only toggle it.
        _host = host; _focusDrawing = focusDrawing; _thumbnail = thumbnail;
        Build();
        _layer.SetVisible(false);
        _host.AddOverlay(_layer);
    }

    private void Build()
    {
        _layer.AddCssClass("rs-palette-layer");
        A11y.Role(_layer, AccessibleRole.Dialog);   // [Screen reader] it is a dialog
        A11y.Label(_layer, "Command Palette", "Command Palette. Type to search; greater-than for sheets, at for tools, number sign for markups.");
        // A click outside the card closes it.
        var backdrop = Box.New(Orientation.Vertical, 0);
        backdrop.SetHexpand(true); backdrop.SetVexpand(true);
        var dismiss = GestureClick.New();
        // The press is claimed so other gestures on this sequence don't act on it as well.
        dismiss.OnPressed += (g, _) => { g.SetState(EventSequenceState.Claimed); Close(); };
        backdrop.AddController(dismiss);
        _layer.SetChild(backdrop);
        _card.AddCssClass("rs-palette-card");
        _card.SetHalign(Align.Center);
        _card.SetValign(Align.Start);

        var head = Box.New(Orientation.Horizontal, 10);
        head.AddCssClass("rs-palette-head");
        var glass = Image.NewFromIconName("system-search-symbolic");
        glass.AddCssClass("rs-palette-glass");
        glass.SetPixelSize(15);
        glass.SetValign(Align.Center);
        head.Append(glass);
        // The glass on the field's centred line in the 54 px head.
        glass.OnRealize += (_, _) => RowLine.CentreOnCentredLine(glass, _field, 54);
        _field.SetPlaceholderText("Search commands, sheets, tools…");
        _field.SetHexpand(true);
        _field.AddCssClass("rs-palette-field");
        A11y.Label(_field, "Search commands", null);
        // Every text change refilters, including the one SetText makes in Show. Show still
        // refilters itself because the catalog can change while the text stays the same.
        _field.OnNotify += (_, e) => { if (e.Pspec.GetName() == "text") Refilter(); };
        _field.OnActivate += (_, _) => RunSelected();
        head.Append(_field);
        _scope.AddCssClass("rs-palette-scope");
        _scope.SetValign(Align.Center);
        _scope.SetVisible(false);
        head.Append(_scope);
        _card.Append(head);
        var rule = Box.New(Orientation.Horizontal, 0);
        rule.AddCssClass("rs-palette-rule");
        _card.Append(rule);

        _list.AddCssClass("rs-palette-list");
        _list.SetSelectionMode(SelectionMode.Single);
        _list.SetCanFocus(false);   // the field keeps the keys; the list only shows the selection and takes clicks
        A11y.Label(_list, "Results", null);
        _list.OnRowActivated += (_, e) =>
        {
            // −1 for a row not in _rows. Captions are not activatable, and the guard covers them
            // too.
            int i = _rows.IndexOf(e.Row);
            if (i < 0 || _result.Rows[i].IsHeader) return;
            Select(i);
            RunSelected();
        };
        _empty.AddCssClass("rs-dim");
        _empty.SetVisible(false);
        _empty.SetMarginTop(14);
        _empty.SetMarginBottom(14);
        // Only one of _empty and _list is visible, and Refilter sets both from the row count.
        var listBox = Box.New(Orientation.Vertical, 0);   // the empty hint above the results list, one of them visible
        listBox.Append(_empty);
        listBox.Append(_list);
        _scroll.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        // The scroller takes the list's natural height, so the card shrinks to few results and
        // grows until the maximum height.
        _scroll.SetPropagateNaturalHeight(true);
        _scroll.SetMaxContentHeight(380);
        _scroll.SetChild(listBox);
        _card.Append(_scroll);

        var foot = Box.New(Orientation.Horizontal, 8);
        foot.AddCssClass("rs-palette-foot");
        var hint = Label.New("");
        hint.SetMarkup(HintMarkup());
        hint.SetXalign(0);
        hint.SetHexpand(true);
        hint.SetEllipsize(EllipsizeMode.End);
        foot.Append(hint);
        _count.AddCssClass("rs-palette-count");
        // The hints at 11 px, the count at 10: both on one baseline.
        foot.SetBaselinePosition(BaselinePosition.Center);
        hint.SetValign(Align.Baseline);
        _count.SetValign(Align.Baseline);
        foot.Append(_count);
        _card.Append(foot);
        _layer.AddOverlay(_card);

        // The palette's keys wherever focus is: a controller on the layer, Capture phase.
        var keys = EventControllerKey.New();
        // Capture phase lets the layer act on the arrows, page keys and Esc before the focused
        // field handles them.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            bool mod = e.State.HasFlag(ModifierType.ControlMask);
            switch (e.Keyval)
            {
                case 0xff1b: Close(); return true;                               // Esc: closes
                case 0xff52: Select(_result.Step(Selected, -1)); return true;   // ↑
                case 0xff54: Select(_result.Step(Selected, 1)); return true;     // ↓
                case 0xff55: Select(_result.Step(Selected, -8)); return true;    // Page Up
                case 0xff56: Select(_result.Step(Selected, 8)); return true;     // Page Down
                // Ctrl+K a second time closes it.
                case 0x004b or 0x006b when mod: Close(); return true;
                // Ctrl+Tab and Ctrl+Shift+Tab close it too.
                case 0xfe20 or 0xff09 when mod: Close(); return true;
            }
            // Any other key goes on to the field, so typing still reaches the search text.
            return false;
        };
        _layer.AddController(keys);
    }

    /// The hint strip: each key in semibold followed by its explanation, the hints three spaces apart, six before the fourth.
    private static string HintMarkup()
    {
        var s = new StringBuilder();
        for (int i = 0; i < PaletteText.Hints.Count; i++)
        {
            (string key, string explanation) = PaletteText.Hints[i];
            s.Append(i == 3 ? "      " : i == 0 ? "" : "   ");
            s.Append("<span weight=\"600\" alpha=\"85%\">").Append(Escape(key)).Append("</span> ")
             .Append("<span alpha=\"60%\">").Append(Escape(explanation)).Append("</span>");
        }
        return s.ToString();
    }

    /// <summary>
    /// "&amp;" must be replaced first. Otherwise the "&amp;" inside the entities added for &lt;
    /// &gt; " would be escaped a second time.
    /// </summary>
    private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// Opens the palette over the window, sized to it, optionally preloaded with a search text.
    public void Show(IReadOnlyList<PaletteEntry> catalog, int width, int height, string? query = null)
    {
        _catalog = catalog;
        // Cancels a hide still pending from an earlier Close. Without this, a Close, Show and
        // Close inside the fade would leave two timers running, and the older one would hide the
        // layer before the newer fade ends. Only one hide timer is ever pending.
        if (_hideSource != 0) { GLib.Functions.SourceRemove(_hideSource); _hideSource = 0; }
        // −1 leaves the height to the content.
        _card.SetSizeRequest(PaletteText.CardWidth(width), -1);
        _card.SetMarginTop(PaletteText.Top(height));
        // The list gets the window height less the card's top margin and the fixed parts: 24, the
        // 54 px head, the 30 px foot and 2. The result is kept between 44 and 380. For example, if
        // Top gives 100 for a height of 600: 600 − 100 − 24 − 54 − 30 − 2 = 390, capped to 380. At
        // a height of 300 with the same top it is 90.
        _scroll.SetMaxContentHeight(Math.Max(44, Math.Min(380, height - PaletteText.Top(height) - 24 - 54 - 30 - 2)));
        _field.SetText(query ?? "");
        Refilter();
        IsShown = true;
        _layer.SetVisible(true);
        _field.GrabFocus();
        // The caret goes to the end of a preloaded query.
        _field.SetPosition(-1);
        // The fade-in on a later pass, so the first paint is already at rest.
        GLib.Functions.IdleAdd(200, () => { if (IsShown) _layer.AddCssClass("rs-shown"); return false; });
        // As in Select, on a GTK without Announce the call is skipped.
        try { _layer.Announce("Command Palette. Type to search; greater-than for sheets, at for tools, number sign for markups.", AccessibleAnnouncementPriority.Medium); }
        catch (EntryPointNotFoundException) { }
    }

    public void Close()
    {
        // A second Close does nothing. It won't take focus back again or start another hide timer.
        if (!IsShown) return;
        IsShown = false;
        _layer.RemoveCssClass("rs-shown");
        // Focus goes to the drawing at once, before the layer is hidden at the end of the fade.
        _focusDrawing();   // the document takes the keyboard back
        uint ms = (uint)(Chrome.AnimationsEnabled ? 90 : 1);   // 90 ms fade, next to none when animations are off
        // The callback resets _hideSource before anything else, so a later Show never removes a
        // source that has already run. It hides the layer only if no Show came in between.
        _hideSource = GLib.Functions.TimeoutAdd(0, ms, () => { _hideSource = 0; if (!IsShown) _layer.SetVisible(false); return false; });
    }

    /// The row under the selection (the index in <see cref="PaletteResult.Rows"/>), −1 with nothing.
    private int Selected
    {
        get
        {
            ListBoxRow? run = _list.GetSelectedRow();
            return run is null ? -1 : _rows.IndexOf(run);
        }
    }

    private void Refilter()
    {
        _result = PaletteSearch.Run(_catalog, _field.GetText(), AppSettings.CommandPaletteRecent);
        _scope.SetText(_result.Scope ?? "");
        _scope.SetVisible(_result.Scope is not null);
        _count.SetText(_result.CountText);
        Widget? run;
        while ((run = _list.GetFirstChild()) is not null) _list.Remove(run);
        _rows.Clear();
        foreach (PaletteRow row in _result.Rows)
        {
            var made = row.IsHeader ? HeaderRow(row) : EntryRow(row);
            _list.Append(made);
            _rows.Add(made);
        }
        _empty.SetVisible(_rows.Count == 0);
        _list.SetVisible(_rows.Count > 0);
        // First may be −1 or a caption. Select then clears the selection.
        Select(_result.First);
        // This runs after Select, so it overrides any scrolling Select has just done.
        _scroll.GetVadjustment()?.SetValue(0);   // each refilter opens at the top
    }

    private void Select(int i)
    {
        // An index out of range, −1 or a section caption leaves nothing selected. Selected then
        // reads −1 and Enter rings the bell.
        if (i < 0 || i >= _rows.Count || _result.Rows[i].IsHeader) { _list.UnselectAll(); return; }
        _list.SelectRow(_rows[i]);
        // Scroll the selected row into view, together with the section caption right above it where there is one.
        ScrollTo(_rows[i - 1 >= 0 && _result.Rows[i - 1].IsHeader ? i - 1 : i], _rows[i]);
        // Only header rows lack an Entry, and they were turned away above.
        try { _rows[i].Announce(_result.Rows[i].Entry!.Spoken, AccessibleAnnouncementPriority.Medium); }   // [Screen reader] announce the selected row's spoken text
        catch (EntryPointNotFoundException) { /* Announce needs GTK 4.14; the row's accessible label carries it regardless */ }
    }

    /// Scrolls the list so everything from <paramref name="top"/> to <paramref name="bottom"/> is in view.
    /// ListBox has no own such method.
    private void ScrollTo(Widget top, Widget bottom)
    {
        Adjustment? adj = _scroll.GetVadjustment();
        if (adj is null) return;
        // If either row cannot be placed relative to the list, nothing scrolls.
        if (!top.TranslateCoordinates(_list, 0, 0, out _, out double topY)
         || !bottom.TranslateCoordinates(_list, 0, 0, out _, out double bottomY)) return;
        double bottomEdge = bottomY + bottom.GetHeight();
        double page = adj.GetPageSize(), value = adj.GetValue();
        // If the range is above the view, its top is aligned. If it is below, its bottom is
        // aligned. When the range is taller than the page, the top wins. Example: page 380, value
        // 100, bottom edge at 520 gives a value of 140.
        if (topY < value) adj.SetValue(topY);
        else if (bottomEdge > value + page) adj.SetValue(bottomEdge - page);
    }

    /// Enter: the selected entry runs after the palette closes; with nothing runnable selected the field rings the bell.
    private void RunSelected()
    {
        // Runs only a selected row that has an entry with a Run action and is enabled. A greyed
        // entry rings the bell like an empty selection.
        if (Selected is int i && i >= 0 && _result.Rows[i].Entry is { Run: { } run } entry && entry.Enabled)
        {
            // Noted before Close, so the next search already lists it among the recent entries.
            if (entry.Remembered) AppSettings.NoteCommandPaletteRecent(entry.Id);
            Close();
            // After the palette is gone, so a dialog the command opens has the window to itself.
            GLib.Functions.IdleAdd(200, () => { run(); return false; });
        }
        else _field.ErrorBell();
    }

    private static ListBoxRow HeaderRow(PaletteRow row)
    {
        // The caption reads "title · count", except for Recently Run. The count uses invariant
        // digits.
        var label = Chrome.Caption(PaletteText.KindTitle(row.Kind) + (row.Kind == PaletteKind.Recent ? "" : "  ·  " + row.Count.ToString(CultureInfo.InvariantCulture)));
        label.AddCssClass("rs-palette-caption");
        var made = ListBoxRow.New();
        made.SetChild(label);
        made.SetSelectable(false);
        made.SetActivatable(false);
        made.SetCanFocus(false);
        made.AddCssClass("rs-palette-header");   // an unselectable row that ↑↓ skip; named for the reader
        // The reader gets the caption's title without the count.
        A11y.Label(made, PaletteText.KindTitle(row.Kind), null);
        return made;
    }

    private ListBoxRow EntryRow(PaletteRow row)
    {
        PaletteEntry e = row.Entry!;
        var content = Box.New(Orientation.Horizontal, 0);
        content.AddCssClass("rs-palette-row");
        // Unavailable entries stay listed and greyed, with a tooltip added below. RunSelected
        // rings the bell for them.
        if (!e.Enabled) content.AddCssClass("rs-palette-unavailable");   // an unavailable command is drawn greyed
        Widget tile = Tile(e);
        content.Append(tile);
        // The title and the path share one line; the tile, check mark and keycap are centred on it.
        var title = Label.New("");
        title.SetMarkup(TitleMarkup(e.Title, row.Hits));
        title.SetXalign(0);
        title.SetEllipsize(EllipsizeMode.End);
        title.SetMarginStart(10);
        title.AddCssClass("rs-palette-title");
        content.Append(title);
        var path = Label.New(e.Path);
        path.SetXalign(0);
        path.SetHexpand(true);
        path.SetEllipsize(EllipsizeMode.End);
        path.SetMarginStart(8);
        path.AddCssClass("rs-palette-path");
        content.Append(path);
        Image? check = null;
        if (e.Checked)
        {
            check = Image.NewFromIconName("object-select-symbolic");
            check.AddCssClass("rs-palette-check");
            check.SetValign(Align.Center);
            check.SetMarginStart(10);
            content.Append(check);
        }
        Label? keys = null;
        if (e.Keys.Length > 0)
        {
            keys = Label.New(e.Keys);
            keys.AddCssClass("rs-keycap");
            keys.SetMarginStart(10);
            content.Append(keys);
        }
        // 46 on a sheet row with its thumbnail; 34 otherwise.
        int rowHeight = e.Sheet >= 0 ? 46 : 34;
        var line = new RowLine(content, rowHeight, title, null, 0);
        line.Add(path);
        if (keys is not null) line.AddBox(keys);   // the keycap centred on the row
        line.Centre(tile, title);   // the tile on the title's line
        if (check is not null) line.Centre(check, path);
        var made = ListBoxRow.New();
        made.SetChild(content);
        made.SetCanFocus(false);  // the field keeps the keys
        // Uses the same Sheet >= 0 test as the row height above, so the CSS min-height and the
        // RowLine height agree.
        made.AddCssClass(e.Sheet >= 0 ? "rs-palette-sheet" : "rs-palette-entry");
        if (!e.Enabled) made.SetTooltipText("Not available right now");
        A11y.Label(made, e.Spoken, null);   // [Screen reader] the entry's spoken text
        return made;
    }

    /// The title as markup, the matched letters in the accent and semibold.
    private static string TitleMarkup(string title, int[] hits)
    {
        string accent = Theme.For(Chrome.IsDark).Accent;
        // Hits are indexes into the title's UTF-16 chars. Duplicates collapse, and indexes past
        // the end light nothing.
        var lit = new HashSet<int>(hits);
        var s = new StringBuilder();
        for (int i = 0; i < title.Length; i++)
        {
            string ch = Escape(title[i].ToString());
            if (lit.Contains(i)) s.Append("<span foreground=\"").Append(accent).Append("\" weight=\"600\">").Append(ch).Append("</span>");
            else s.Append(ch);
        }
        return s.ToString();
    }

    /// The entry's tile: a sheet's thumbnail, a colour swatch, a tool's icon or glyph, or a themed icon in a sunken bed.
    private Widget Tile(PaletteEntry e)
    {
        // A sheet without a thumbnail falls through to the glyph tile below.
        if (e.Sheet >= 0 && _thumbnail(e.Sheet) is Texture pic)
        {
            var image = Picture.NewForPaintable(pic);
            image.SetContentFit(ContentFit.Contain);
            image.SetSizeRequest(50, 36);
            image.AddCssClass("rs-palette-thumb");
            image.SetHexpand(false);
            image.SetHalign(Align.Start);
            image.SetValign(Align.Center);
            return image;
        }
        var tile = Box.New(Orientation.Horizontal, 0);
        tile.AddCssClass("rs-palette-tile");
        tile.SetHexpand(false);
        tile.SetHalign(Align.Start);
        tile.SetValign(Align.Center);
        if (e.Glyph == "swatch")
        {
            var swatch = DrawingArea.New();
            swatch.SetContentWidth(22);
            swatch.SetContentHeight(22);
            swatch.SetHexpand(true);
            string? stroke = e.Stroke, fill = e.Fill;
            swatch.SetDrawFunc((_, cr, w, h) =>
            {
                // On a 22 × 22 area the square is 12 × 12, drawn at (5, 5).
                double x = 5, y = 5, sw = w - 10, sh = h - 10;   // inset 5 px: the fill at 60 %, then a 2 px outline in the stroke colour
                // A fill that does not parse is left out. The outline is still drawn.
                if (fill is not null && Theme.Rgb(fill) is { } rgb) { cr.Rectangle(x, y, sw, sh); cr.SetSourceRgba(rgb.r / 255.0, rgb.g / 255.0, rgb.b / 255.0, 0.6); cr.Fill(); }
                // The stroke colour is used if it parses. Otherwise the muted text colour, and
                // failing that mid grey.
                var edge = (stroke is null ? null : Theme.Rgb(stroke)) ?? Theme.Rgb(Theme.For(Chrome.IsDark).TextMuted) ?? (128, 128, 128);
                cr.Rectangle(x, y, sw, sh);
                cr.SetSourceRgb(edge.r / 255.0, edge.g / 255.0, edge.b / 255.0);
                cr.LineWidth = 2;
                cr.Stroke();
            });
            tile.Append(swatch);
            return tile;
        }
        // "tool:" is five characters, so the rest of the glyph is the tool name. An unknown tool
        // falls through to the themed icon.
        if (e.Glyph.StartsWith("tool:", StringComparison.Ordinal)
         && Tools.Find(e.Glyph[5..]) is { } tool)
        {
            if (ToolIcons.Find(tool.Name) is not null)
            {
                var drawn = DrawingArea.New();
                drawn.SetContentWidth(18);
                drawn.SetContentHeight(18);
                drawn.SetHexpand(true); drawn.SetHalign(Align.Center); drawn.SetValign(Align.Center);
                string name = tool.Name;
                drawn.SetDrawFunc((_, cr, w, h) =>
                {
                    var grey = Theme.Rgb(Theme.For(Chrome.IsDark).TextMuted) ?? (0, 0, 0);
                    // The icon is drawn in the largest centred square. For example, 30 × 18 gives
                    // an 18 px square at x = 6.
                    double side = Math.Min(w, h);
                    ToolIconDraw.Draw(cr, name, (w - side) / 2, (h - side) / 2, side, grey);
                });
                tile.Append(drawn);
                return tile;
            }
            var mark = Label.New(tool.Glyph);   // the tool's own glyph where it has no drawn icon
            mark.SetHexpand(true);
            mark.AddCssClass("rs-palette-glyph");
            tile.Append(mark);
            return tile;
        }
        var icon = Image.NewFromIconName(IconName(e.Glyph));
        icon.SetPixelSize(14);
        icon.SetHexpand(true);
        icon.SetValign(Align.Center);
        icon.AddCssClass("rs-palette-glyph");
        tile.Append(icon);
        return tile;
    }

    /// <summary>
    /// Any glyph not named here gets the terminal icon.
    /// </summary>
    private static string IconName(string glyph) => glyph switch
    {
        "doc" => "x-office-document-symbolic",
        "pencil" => "document-edit-symbolic",
        "eye" => "view-reveal-symbolic",
        "stack" => "view-paged-symbolic",
        "wrench" => "emblem-system-symbolic",
        "scribble" => "applications-graphics-symbolic",
        "list" => "view-list-symbolic",
        "sync" => "emblem-synchronizing-symbolic",
        "window" => "window-new-symbolic",
        "help" => "help-browser-symbolic",
        "gear" => "preferences-system-symbolic",
        "docgear" => "document-properties-symbolic",
        "sheet" => "image-x-generic-symbolic",
        _ => "utilities-terminal-symbolic",
    };

    /// The palette's and the tab strip's CSS, with the radii and durations filled in.
    public static string Css(int radiusSm, int radiusMd, int radiusLg, int fastMs, int baseMs) => """
        /* Help ▸ Command Palette…: the overlay token at 97 % over the window, radius lg + 2, a hairline, a soft shadow. */
        .rs-palette-layer { opacity: 0; transition: opacity $BASE cubic-bezier(0.2, 0, 0, 1); }
        .rs-palette-layer.rs-shown { opacity: 1; }
        .rs-palette-card { background-color: alpha(@rs_overlay, 0.97); border: 1px solid @rs_border; border-radius: $CARD;
            box-shadow: 0 10px 28px rgba(0,0,0,0.30); margin-left: 16px; margin-right: 16px; }
        .rs-palette-layer .rs-palette-card { transition: margin-top $BASE cubic-bezier(0.2, 0, 0, 1); }
        .rs-palette-head { min-height: 54px; padding: 0 16px 0 18px; }
        .rs-palette-glass { color: @rs_accent; }
        .rs-palette-field { font-size: 17px; background: none; border: none; box-shadow: none; outline: none; color: @rs_text; }
        .rs-palette-scope { font-size: 10px; font-weight: 600; color: @rs_accent; background-color: @rs_accent_tint;
            border: 1px solid alpha(@rs_accent, 0.35); border-radius: 9999px; padding: 1px 8px; min-height: 18px; }
        .rs-palette-rule { min-height: 1px; background-color: @rs_border_subtle;
            background-image: linear-gradient(to right, alpha(@rs_accent, 0) 8%, alpha(@rs_accent, 0.75) 50%, alpha(@rs_accent, 0) 92%); }
        list.rs-palette-list { background: transparent; padding: 4px 0 6px 0; }
        list.rs-palette-list > row { padding: 0; margin: 0 6px; border-radius: 6px; background: none; }
        list.rs-palette-list > row.rs-palette-entry { min-height: 34px; }
        list.rs-palette-list > row.rs-palette-sheet { min-height: 46px; }
        list.rs-palette-list > row.rs-palette-header { min-height: 26px; }
        list.rs-palette-list > row:hover { background-color: alpha(@rs_sunken, 0.7); }
        list.rs-palette-list > row:selected { background-color: @rs_accent_tint; box-shadow: inset 2px 0 0 @rs_accent; color: @rs_text; }
        .rs-palette-caption { margin: 8px 12px 2px 12px; }
        .rs-palette-row { padding: 0 10px 0 8px; }
        .rs-palette-unavailable { opacity: 0.42; }
        .rs-palette-title { font-size: 13px; }
        .rs-palette-path { font-size: 11px; color: @rs_text_faint; }
        .rs-palette-check { color: @rs_accent; }
        /* The Mac's keycap (CommandPalette.swift Keycap): 20 tall with its hairline, the keys' advance + 7 a side, the keys on the
           row's baseline (RowLine places the keycap from the row's top so they are): the 11 px line's 14 with 2 + 1 above and
           below, the keys centred in the keycap by their line. */
        .rs-keycap { font-size: 11px; font-weight: 500; font-feature-settings: "tnum"; color: @rs_text_muted; background-color: @rs_sunken;
            border: 1px solid @rs_border; border-radius: 5px; padding: 2px 6px; }
        /* 24 × 24: 22 inside a 1 px hairline. */
        .rs-palette-tile { background-color: @rs_sunken; border: 1px solid @rs_border_subtle; border-radius: $MD; min-width: 22px; min-height: 22px; }
        .rs-palette-glyph { color: @rs_text_muted; font-size: 12px; }
        .rs-palette-thumb { background-color: white; border: 1px solid @rs_border_strong; border-radius: 3px; }
        .rs-palette-foot { min-height: 30px; padding: 0 16px; border-top: 1px solid @rs_border_subtle; font-size: 11px; color: @rs_text_muted; }   /* help text: 11 px (SHELL-UI ▸ Type) */
        /* A setting the palette opened Settings at: its row tinted for a moment (SettingsWindow.Reveal). */
        .rs-setting-found { background-color: @rs_accent_tint; box-shadow: inset 2px 0 0 @rs_accent; }
        .rs-palette-count { font-size: 10px; font-weight: 600; font-feature-settings: "tnum"; color: @rs_text_faint; }   /* a small figure: 10 px, as Windows draws it */

        /* The tab strip under the toolbar: 28 px tabs on the canvas, the current one on the surface with an accent
           underline, the × on hover (a dot for unsaved changes otherwise), the + at the end. */
        /* 28 with its hairline, as Windows' strip (TabStripLayout: the titles in the 27 above the line); it was 28 + 1. */
        .rs-tabstrip { background-color: @rs_canvas; border-bottom: 1px solid @rs_border; min-height: 27px; }
        .rs-tab { min-height: 27px; padding: 0 6px 0 12px; color: @rs_text_muted; transition: background-color $FAST ease-out; }
        .rs-tab:hover { background-color: alpha(@rs_sunken, 0.8); }
        .rs-tab.rs-tab-current { background-color: @rs_surface; color: @rs_text; box-shadow: inset 0 -2px 0 @rs_accent; }
        .rs-tab.rs-tab-current .rs-tab-title { font-weight: 600; }
        .rs-tab-title { font-size: 11px; }
        .rs-tab button.rs-tab-close { min-width: 16px; min-height: 16px; padding: 0; border-radius: $SM; opacity: 0; transition: opacity $FAST ease-out; }
        .rs-tab:hover button.rs-tab-close { opacity: 1; }
        .rs-tab-dot { font-size: 8px; color: @rs_text_muted; opacity: 0; }
        .rs-tab.rs-tab-dirty:not(:hover) .rs-tab-dot { opacity: 1; }
        .rs-tab.rs-tab-dirty:not(:hover) button.rs-tab-close { opacity: 0; }
        button.rs-tab-plus { min-width: 24px; min-height: 22px; padding: 0; margin: 3px 2px; border-radius: $MD; color: @rs_text_muted; }
        .rs-tab.rs-tab-other { box-shadow: inset 0 -2px 0 @rs_border_strong; }
        label.rs-pane-badge { background-color: @rs_surface; color: @rs_text_muted; border: 1px solid @rs_border; padding: 2px 8px; font-size: 11px; }
        .rs-statusbar button.rs-band-moon { min-width: 22px; min-height: 20px; padding: 0; }

        """
        .Replace("$SM", radiusSm.ToString(CultureInfo.InvariantCulture) + "px", StringComparison.Ordinal)
        .Replace("$MD", radiusMd.ToString(CultureInfo.InvariantCulture) + "px", StringComparison.Ordinal)
        .Replace("$CARD", (radiusLg + 2).ToString(CultureInfo.InvariantCulture) + "px", StringComparison.Ordinal)
        .Replace("$FAST", fastMs.ToString(CultureInfo.InvariantCulture) + "ms", StringComparison.Ordinal)
        .Replace("$BASE", baseMs.ToString(CultureInfo.InvariantCulture) + "ms", StringComparison.Ordinal);
}
