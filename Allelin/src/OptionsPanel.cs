/*
 * Builds the tool options bar as either a horizontal row or a vertical column of option groups,
 * shows a tool's or selection's style in those widgets, and turns user edits back into small JSON
 * patches. The constructor creates every group once through AddGroup and hides them all. Show then
 * picks the visible groups from the state's option list and writes the style into the widgets
 * through SetStyle. The panel sets _updating while it writes into its own widgets, so their change
 * handlers stay quiet; every style edit goes through Change to the callback given at construction.
 * Several pen, ortho, eraser and highlighter controls write AppSettings directly instead and are
 * read back by SyncPen, while leaders, favourites, stamps and stencils reach the host through the
 * public Action properties. In the row, MeasureTitleColumn, SetReveal and Fit size the caption and
 * hide groups until the row fits.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The option bar's building and updating, as a row under the toolbar or as a column in a pane.</summary>
internal sealed class OptionsPanel
{
    /// <summary>
    /// Width of the right-aligned label slot that each column line gets in AddGroup, so every
    /// control in the column starts at the same x.
    /// </summary>
    public const int ColumnLabel = 46;
    /// <summary>
    /// Fixed width of most pop-ups in the column layout. In the row they pass -1 to Popup and keep
    /// their natural width.
    /// </summary>
    public const int ColumnPopup = 84;
    /// <summary>
    /// Column width of the line start and line end pop-ups, which is wider than ColumnPopup.
    /// </summary>
    public const int ColumnEnds = 124;
    /// <summary>
    /// Fixed width of the font button in both layouts; longer font names ellipsize inside it.
    /// </summary>
    public const int FontWidth = 150;
    public const int SizeWidth = 56;
    private const int LabelGap = 4;
    /// <summary>
    /// Target space between two label-and-control pairs in one row group. AddGroup adds a start
    /// margin of PairGap minus the group's spacing, so with spacing 4 the next pair starts 4 + 6 =
    /// 10 px after the previous one.
    /// </summary>
    private const int PairGap = 10;

    /// <summary>Where the panel is laid out.</summary>
    public enum Mode
    {
        /// <summary>
        /// Row lays the groups in a horizontal strip inside a clipping scroller; Column stacks one
        /// line per label-and-control pair under a title.
        /// </summary>
        Row = 0,
        Column = 1,
    }

    /// <summary>The option bar's and its pop-up lists' style rules.</summary>
    public const string Css = """
        .rs-options-bar { background-color: @rs_surface; border-bottom: 1px solid @rs_border; }
        .rs-options { padding: 0 8px 0 12px; min-height: 31px; } /* 12 in (RowRules.TitleX), 8 at the end (RowInset); 31 + the hairline = 32 */
        .rs-options .rs-well { background-color: @rs_sunken; border: 1px solid @rs_border_subtle; border-radius: $LG; padding: 0 4px; min-height: 24px; }
        .rs-options-caption { font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; color: @rs_text_faint; }
        .rs-options-title { font-size: 11px; color: @rs_text_muted; }
        .rs-options-title.rs-options-none { color: @rs_text_faint; }
        .rs-options-label { font-size: 11px; color: @rs_text_muted; }
        .rs-options-column { }
        .rs-options dropdown.rs-options-popup > button, .rs-options-column dropdown.rs-options-popup > button,
        .rs-options menubutton.rs-options-popup > button, .rs-options-column menubutton.rs-options-popup > button,
        .rs-options button.rs-options-popup, .rs-options-column button.rs-options-popup {
            min-height: 22px; padding: 0 8px; font-size: 11px; border-radius: 9999px;
            background-color: @rs_surface; background-image: none; border: none; box-shadow: inset 0 0 0 1px @rs_border_strong; }
        .rs-options dropdown.rs-options-popup, .rs-options-column dropdown.rs-options-popup { font-size: 11px; }
        .rs-options entry.rs-options-size, .rs-options-column entry.rs-options-size { min-height: 22px; padding: 0 6px; font-size: 11px; font-feature-settings: "tnum"; }
        /* The entry's text node and the list button (below) keep Adwaita's own minimums otherwise, which held the pill and its field
           24 high, not 22. */
        .rs-options entry.rs-options-size > text, .rs-options-column entry.rs-options-size > text { min-height: 0; }
        .rs-options .linked menubutton > button, .rs-options-column .linked menubutton > button { min-height: 22px; min-width: 18px; padding: 0 2px; }
        /* The font Size box, a pill 56 wide (Mac PillComboBox, 2026-10-17): the capsule on the surface with a border_strong ring (the accent
           while the entry has the keyboard), the value 8 in, a small down chevron where the pop-ups' is. Still an editable entry + list. */
        .rs-options box.rs-size-pill, .rs-options-column box.rs-size-pill { min-height: 22px; border-radius: 9999px; background-color: @rs_surface;
            box-shadow: inset 0 0 0 1px @rs_border_strong; transition: box-shadow $FAST $EASE; }
        .rs-options box.rs-size-pill:focus-within, .rs-options-column box.rs-size-pill:focus-within { box-shadow: inset 0 0 0 1px @rs_accent; }
        .rs-options box.rs-size-pill entry.rs-options-size, .rs-options-column box.rs-size-pill entry.rs-options-size {
            padding: 0 0 0 8px; background: none; border: none; box-shadow: none; outline: none; border-radius: 9999px 0 0 9999px; }
        .rs-options box.rs-size-pill menubutton > button, .rs-options-column box.rs-size-pill menubutton > button {
            min-width: 10px; min-height: 22px; padding: 0 8px 0 2px; background: none; border: none; box-shadow: none; border-radius: 0 9999px 9999px 0; }
        .rs-options colorbutton.rs-options-well, .rs-options-column colorbutton.rs-options-well, .rs-options .rs-options-well, .rs-options-column .rs-options-well {
            min-width: 36px; min-height: 22px; }
        /* The well's button and swatch: the pill's 22 with no padding (GtkColorDialogButton's node is `colorbutton`, its button
           `button.color`, which Adwaita pads 5 px round a 24 px minimum: 34). The capsule's look is Chrome.cs's rs-options-well rule. */
        .rs-options colorbutton.rs-options-well > button, .rs-options-column colorbutton.rs-options-well > button {
            min-height: 22px; min-width: 0; padding: 0; }
        .rs-options colorbutton.rs-options-well > button > colorswatch, .rs-options-column colorbutton.rs-options-well > button > colorswatch {
            min-height: 22px; min-width: 36px; }
        /* A check box in the row or the column (SHELL-UI ▸ Windows and Linux: alignment and type ▸ Form rows, a pane's): the line's
           22, its glyph 14 centred on it, its words 4 after the glyph on the line's baseline; Adwaita's padding and indicator went. */
        .rs-options checkbutton, .rs-options-column checkbutton { font-size: 11px; min-height: 22px; padding: 0; border-spacing: 0; }
        .rs-options checkbutton > check, .rs-options-column checkbutton > check { min-width: 14px; min-height: 14px; padding: 0; margin: 0 4px 0 0; }
        .rs-options checkbutton > check:only-child, .rs-options-column checkbutton > check:only-child { margin: 0; }
        .rs-options button.rs-options-glyph, .rs-options-column button.rs-options-glyph { min-width: 24px; min-height: 24px; padding: 0; border-radius: $MD;
            background: none; box-shadow: none; color: @rs_text; transition: background-color $FAST $EASE, color $FAST $EASE; }
        .rs-options button.rs-options-glyph:hover, .rs-options-column button.rs-options-glyph:hover { background-color: alpha(@rs_border, 0.75); }
        .rs-options button.rs-options-glyph:checked, .rs-options-column button.rs-options-glyph:checked { background-color: @rs_accent_tint; color: @rs_accent; }
        .rs-options button:focus-visible, .rs-options-column button:focus-visible { outline: 2px solid @rs_accent; outline-offset: -2px; }
        /* Push buttons in the row (Ortho, Pick, Add Leader): a pane's, 20 tall, the words 8 in from each side (Adwaita's were 34). */
        .rs-options button.rs-ortho, .rs-options-column button.rs-ortho { min-height: 20px; padding: 0 8px; min-width: 0; font-size: 11px; }
        .rs-options button.rs-fav, .rs-options-column button.rs-fav { min-width: 20px; min-height: 20px; padding: 0; border-radius: 9999px; }
        .rs-font-heading { font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; color: @rs_text_faint; padding: 6px 8px 2px 8px; }
        .rs-font-item { font-size: 12px; padding: 3px 8px 3px 16px; }
        list.rs-font-list { background: transparent; }
        /* Figures that change in place (the slider values beside the row's and Create Stamp…'s sliders) keep one width. */
        .rs-tabular { font-feature-settings: "tnum"; }
        """;

    /// <summary>
    /// The align keys in button order. Button i in _align sends AlignValues[i], and SetStyle maps a
    /// missing or unknown align back to index 0.
    /// </summary>
    private static readonly string[] AlignValues = ["left", "center", "right"];

    private readonly Mode _mode;
    /// <summary>
    /// Receives every style patch that Change lets through. Settings written straight to
    /// AppSettings or raised through the Action properties do not pass through it.
    /// </summary>
    private readonly Action<JsonObject> _change;
    private readonly Gtk.Box _root;
    /// <summary>
    /// Width last computed by MeasureTitleColumn; Fit passes it to RowRules.GroupsWidth to find the
    /// room left for the groups.
    /// </summary>
    private int _titleColumn;

    /// <summary>The hot colour swatches beside the stroke well.</summary>
    private readonly Gtk.Box _swatchRow;
    /// <summary>
    /// Stroke hex last written by SetStyle. It is passed to the border patch and used to re-mark
    /// the swatches after a theme change rebuilds them.
    /// </summary>
    private string? _strokeShown;
    private readonly Gtk.ColorDialogButton _stroke;
    private readonly Gtk.ColorDialogButton _fillWell;
    private readonly Gtk.CheckButton _fillCheck;
    private readonly Gtk.CheckButton _cloudCheck;
    private readonly Gtk.CheckButton _borderCheck;
    private readonly Gtk.DropDown _width;
    private readonly Gtk.DropDown _opacity;
    private readonly Gtk.DropDown _start;
    private readonly Gtk.DropDown _end;
    private readonly Gtk.DropDown _hatch;
    /// <summary>
    /// True while the panel writes into its own widgets. Every handler checks it, so programmatic
    /// updates send no patches or settings back to the host.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Whether the last SetLocked disabled the wells for locked hot colours, so the next unlocked
    /// call knows to restore them.
    /// </summary>
    private bool _wellsLocked;

    /// <summary>
    /// The pen-related fields are assigned in BuildPenGroups, which the constructor calls, hence
    /// the null! initialisers.
    /// </summary>
    private Gtk.CheckButton _pressure = null!;
    private Gtk.CheckButton _straighten = null!;
    private Gtk.CheckButton _shapes = null!;
    private Gtk.CheckButton _nudge = null!;
    private Gtk.DropDown _nudgeRadius = null!;
    private Gtk.DropDown _curve = null!;
    private Gtk.DropDown _steadying = null!;
    private Gtk.DropDown _penType = null!;
    /// <summary>
    /// Style last passed to ShowSteadying. The pen type handler compares against its type and
    /// builds its patch from it.
    /// </summary>
    private JsonObject? _penStyle;
    private Gtk.ToggleButton _ortho = null!;
    private Gtk.Button _orthoPick = null!;
    private Gtk.DropDown _orthoStep = null!;
    private Gtk.DropDown _eraserMode = null!;
    private Gtk.DropDown _eraserSize = null!;
    private Gtk.DropDown _highlighterMode = null!;
    private Gtk.DropDown _highlighterSize = null!;
    /// <summary>
    /// Ortho angle the entry last showed; CommitOrthoAngle puts it back when the typed text is
    /// invalid or unchanged.
    /// </summary>
    private double _orthoAngleShown;
    private Gtk.Box _favRow = null!;
    /// <summary>
    /// PNG array last given to SetStencil. It is compared by reference, so passing the same array
    /// again skips decoding it.
    /// </summary>
    private byte[]? _stencilPng;

    /// <summary>
    /// Fill gap slider in whole steps from 0 to 24; DynamicFillRules converts between steps and gap
    /// values in both directions.
    /// </summary>
    private readonly Gtk.Scale _gap = Gtk.Scale.NewWithRange(Gtk.Orientation.Horizontal, 0d, 24d, 1d);
    private readonly Gtk.Label _gapValue = Gtk.Label.New("");
    private readonly Gtk.Label _caption = Gtk.Label.New("");
    private readonly Gtk.Box _groupsBox = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
    /// <summary>
    /// Row-only scroller that clips the groups box; SetReveal sets its width, and Fit measures the
    /// box inside it.
    /// </summary>
    private readonly Gtk.ScrolledWindow _groupsClip = Gtk.ScrolledWindow.New();
    /// <summary>
    /// Each option's group widget, keyed by option, for showing, hiding, locking and fitting the
    /// groups.
    /// </summary>
    private readonly Dictionary<Opt, Gtk.Widget> _groups = new();
    private Gtk.Button[] _swatches = [];
    /// <summary>
    /// Signature of the theme hot colours the swatches were built from (see HotKey), compared to
    /// detect a theme change.
    /// </summary>
    private string _hotShown = "";
    /// <summary>
    /// Number of entries now in the hatch model. While a non-preset pattern is listed it is one
    /// more than the preset count.
    /// </summary>
    private int _hatchCount = Hatches.Titles.Count;
    /// <summary>
    /// Values matching the width pop-up's entries, in order. ShowChoice may append one non-preset
    /// value, and the handler indexes this array rather than the presets.
    /// </summary>
    private double[] _widthValues = OptionsModel.Widths;
    private double[] _opacityValues = OptionsModel.Opacities;
    private readonly Gtk.MenuButton _fontButton = Gtk.MenuButton.New();
    private readonly Gtk.Label _fontLabel = Gtk.Label.New("Helvetica");
    private readonly Gtk.Popover _fontPopover = Gtk.Popover.New();
    private readonly Gtk.Entry _size = Gtk.Entry.New();
    private readonly Gtk.ToggleButton _bold = Gtk.ToggleButton.New();
    private readonly Gtk.ToggleButton _italic = Gtk.ToggleButton.New();
    private readonly Gtk.ToggleButton _underline = Gtk.ToggleButton.New();
    private readonly Gtk.ToggleButton _strike = Gtk.ToggleButton.New();
    private readonly Gtk.ToggleButton[] _align = new Gtk.ToggleButton[3];
    /// <summary>
    /// Signature of the option list, title and stamp flag that Show last laid out; an equal
    /// signature skips relabelling and regrouping.
    /// </summary>
    private string _shownKey = "";
    private string _fontShown = "";
    private string _sizeShown = "";
    private readonly Gtk.Entry _orthoAngle = Gtk.Entry.New();
    /// <summary>
    /// Starts as a value that no joined favourite list can equal (an empty list joins to an empty
    /// string, others begin with an index), so the first SyncFavourites always builds the row.
    /// </summary>
    private string _favShown = "\0";
    private readonly Gtk.MenuButton _stampButton = Gtk.MenuButton.New();
    private readonly Gtk.Label _stampLabel = Gtk.Label.New("APPROVED");
    private readonly Gtk.Image _stampPreview = Gtk.Image.New();
    private readonly Gtk.Popover _stampPopover = Gtk.Popover.New();
    /// <summary>
    /// Signature of the stamp rows and the chosen key behind the current stamp list; SetStamps
    /// rebuilds the list only when it changes.
    /// </summary>
    private string _stampRowsShown = "";
    private readonly Gtk.Button _stencilButton = Gtk.Button.New();
    private readonly Gtk.Label _stencilLabel = Gtk.Label.New("Choose a stencil");
    private readonly Gtk.Image _stencilPreview = Gtk.Image.New();

    public Action<double>? GapChanged { get; set; }
    public Action? LeaderClicked { get; set; }
    public Action<JsonObject>? FavouriteApply { get; set; }
    public Action? FavouriteAdd { get; set; }
    public Action<double>? OrthoAngleChanged { get; set; }
    public Action? OrthoPickClicked { get; set; }
    public Action<int, JsonObject>? FavouriteRename { get; set; }
    public Action<int>? FavouriteDelete { get; set; }
    public Action<ToolPreset>? StampChosen { get; set; }
    public Action<Gtk.Widget>? MoreStampsRequested { get; set; }
    public Func<ToolPreset, Gdk.Texture?>? StampTexture { get; set; }
    public Action? StencilPickerRequested { get; set; }

    /// <summary>
    /// Creates each group once, in this order: stamp, stencil, colour, fill, width, border,
    /// opacity, line ends, cloud, font, size, emphasis, align, fill gap, the pen groups, then
    /// leader. AddGroup appends each group as it is built, so this order is the on-screen order.
    /// Each widget's handler turns its value into a patch for Change, an AppSettings write or a
    /// host callback, and every group starts hidden until Show picks the ones to reveal.
    /// </summary>
    public OptionsPanel(Mode mode, Action<JsonObject> change)
    {
        _mode = mode;
        _change = change;
        bool column = mode == Mode.Column;
        // The row puts the caption beside the groups, while the column stacks the title above one
        // block per group.
        _root = Gtk.Box.New(column ? Gtk.Orientation.Vertical : Gtk.Orientation.Horizontal, 6);
        _root.AddCssClass(column ? "rs-options-column" : "rs-options");
        A11y.Role(_root, Gtk.AccessibleRole.Group);
        A11y.Label(_root, "Tool options");
        _caption.SetXalign(0f);
        _caption.SetEllipsize(Pango.EllipsizeMode.End);
        if (column)
        {
            _caption.AddCssClass("rs-options-title");
            _root.Append(_caption);
        }
        else
        {
            _caption.AddCssClass("rs-options-caption");
            _caption.SetValign(Gtk.Align.Center);
            _root.Append(_caption);
            _groupsBox.SetValign(Gtk.Align.Center);
            // External lets the groups box be wider than the scroller without showing a scrollbar,
            // so overflow is clipped; vertical scrolling is off and the height follows the
            // content.
            _groupsClip.SetPolicy(Gtk.PolicyType.External, Gtk.PolicyType.Never);
            _groupsClip.SetPropagateNaturalHeight(true);
            _groupsClip.SetHexpand(true);
            _groupsClip.SetValign(Gtk.Align.Center);
            _groupsClip.SetChild(_groupsBox);
            _root.Append(_groupsClip);
        }

        // Stamp and stencil are built before every other group, so their groups come first in the
        // layout.
        BuildStampButton(column);
        BuildStencilButton(column);

        _swatchRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 1);
        _swatchRow.AddCssClass("rs-swatches");
        _swatchRow.SetValign(Gtk.Align.Center);
        // This runs after _swatchRow exists because BuildSwatches fills it, and before the colour
        // group is added so the row already holds its buttons.
        BuildSwatches();
        _stroke = ColourWell("Colour… (stroke and text)", "Stroke colour");
        // Only the rgba property counts. One colour is sent under both the stroke key and the text
        // colour key, so stroke and text colour change together.
        _stroke.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "rgba" || _updating)
            {
                return;
            }
            string hex = MainWindow.Hex(_stroke.GetRgba());
            Change(new JsonObject { ["stroke"] = hex, ["color"] = hex });
        };
        // In the column the swatches and the well take separate lines. noSlot drops the label slot
        // in both layouts.
        if (column)
        {
            AddGroup(Opt.Colour, 6, true, (null, new Gtk.Widget[] { _swatchRow }), (null, new Gtk.Widget[] { _stroke }));
        }
        else
        {
            AddGroup(Opt.Colour, 6, true, (null, new Gtk.Widget[] { _swatchRow, _stroke }));
        }

        // In the column the line's own label slot names the check, so the check carries no text
        // there.
        _fillCheck = Gtk.CheckButton.NewWithLabel(column ? "" : "Fill");
        _fillCheck.SetTooltipText("Fill on / off");
        A11y.Label(_fillCheck, "Fill on");
        _fillWell = ColourWell("Fill colour", "Fill colour");
        // Ticking fill sends the well's current colour as hex; unticking sends a JSON null under
        // fill.
        _fillCheck.OnToggled += (_, _) =>
        {
            if (_updating)
            {
                return;
            }
            Change(new JsonObject { ["fill"] = _fillCheck.GetActive() ? MainWindow.Hex(_fillWell.GetRgba()) : null });
        };
        _fillWell.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "rgba" || _updating)
            {
                return;
            }
            // Ticking the check under _updating keeps its toggled handler from sending a second,
            // separate fill patch before the single one below.
            _updating = true;
            try
            {
                _fillCheck.SetActive(true);
            }
            finally
            {
                _updating = false;
            }
            Change(new JsonObject { ["fill"] = MainWindow.Hex(_fillWell.GetRgba()) });
        };
        // The hatch list starts with the preset titles only; ShowHatch may later swap in a model
        // with one extra custom entry.
        _hatch = Popup(Hatches.Titles.ToArray(), "Hatch", column ? 164 : 112);
        _hatch.SetTooltipText("Hatch over the fill");
        _hatch.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _hatch.GetSelected();
                // Only preset indexes send a patch. The custom entry that ShowHatch may append
                // sits at Titles.Count and is ignored here.
                if (at < Hatches.Titles.Count)
                {
                    Change(Hatches.PatternPatch((int)at));
                }
            }
        };
        AddGroup(Opt.Fill, 4, false,
            (column ? "Fill" : null, new Gtk.Widget[] { _fillCheck, _fillWell }), ("Hatch", new Gtk.Widget[] { _hatch }));

        _width = Popup(OptionsModel.Widths.Select(OptionsModel.WidthTitle).ToArray(), "Line width", column ? ColumnPopup : -1);
        _width.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _width.GetSelected();
                // Indexes _widthValues rather than the presets, so a non-preset width appended by
                // ShowChoice maps back to its own value.
                if (at < _widthValues.Length)
                {
                    Change(new JsonObject { ["width"] = _widthValues[at] });
                }
            }
        };
        AddGroup(Opt.Width, 4, false, ("Width", new Gtk.Widget[] { _width }));

        _borderCheck = Gtk.CheckButton.NewWithLabel(column ? "" : "Border");
        _borderCheck.SetTooltipText("Border on / off");
        A11y.Label(_borderCheck, "Border on");
        _borderCheck.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                // The border patch is built by OptionsBarRules from the new state and the stroke
                // shown last.
                Change(OptionsBarRules.BorderPatch(_borderCheck.GetActive(), _strokeShown));
            }
        };
        AddGroup(Opt.Border, 4, false, (column ? "Border" : null, new Gtk.Widget[] { _borderCheck }));

        _opacity = Popup(OptionsModel.Opacities.Select(OptionsModel.OpacityTitle).ToArray(), "Opacity", column ? ColumnPopup : -1);
        _opacity.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _opacity.GetSelected();
                if (at < _opacityValues.Length)
                {
                    // Opacity entries are whole percents while the style stores a fraction:
                    // selecting 50 sends 0.5.
                    Change(new JsonObject { ["opacity"] = _opacityValues[at] / 100d });
                }
            }
        };
        AddGroup(Opt.Opacity, 4, false, ("Opacity", new Gtk.Widget[] { _opacity }));

        _start = Popup(OptionsModel.LineEndNames, "Line start", column ? ColumnEnds : -1);
        _end = Popup(OptionsModel.LineEndNames, "Line end", column ? ColumnEnds : -1);
        _start.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                // The selected index is capped at the last line end value before lookup.
                Change(new JsonObject { ["lineStart"] = OptionsModel.LineEndValues[Math.Min((int)_start.GetSelected(), OptionsModel.LineEndValues.Length - 1)] });
            }
        };
        _end.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                Change(new JsonObject { ["lineEnd"] = OptionsModel.LineEndValues[Math.Min((int)_end.GetSelected(), OptionsModel.LineEndValues.Length - 1)] });
            }
        };
        AddGroup(Opt.Ends, 4, false,
            ("Start", new Gtk.Widget[] { _start }), ("End", new Gtk.Widget[] { _end }));

        _cloudCheck = Gtk.CheckButton.NewWithLabel(column ? "" : "Cloud");
        _cloudCheck.SetTooltipText("Cloudy border");
        A11y.Label(_cloudCheck, "Cloud border");
        _cloudCheck.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                Change(new JsonObject { ["cloud"] = _cloudCheck.GetActive() });
            }
        };
        AddGroup(Opt.Cloud, 4, false, (column ? "Border" : null, new Gtk.Widget[] { _cloudCheck }));

        BuildFontButton();
        AddGroup(Opt.Font, 4, false, ("Font", new Gtk.Widget[] { _fontButton }));

        Gtk.Widget size = BuildSizeBox();
        AddGroup(Opt.Size, 4, false, ("Size", new[] { size }));

        Glyph(_bold, "format-text-bold-symbolic", "Bold");
        Glyph(_italic, "format-text-italic-symbolic", "Italic");
        // Bold and italic send plain boolean keys, while underline and strike below take their
        // patches and tips from TextStyles.
        _bold.OnToggled += (_, _) => { if (!_updating) { Change(new JsonObject { ["bold"] = _bold.GetActive() }); } };
        _italic.OnToggled += (_, _) => { if (!_updating) { Change(new JsonObject { ["italic"] = _italic.GetActive() }); } };
        Glyph(_underline, "format-text-underline-symbolic", TextStyles.Tip("underline"));
        Glyph(_strike, "format-text-strikethrough-symbolic", TextStyles.Tip("strike"));
        A11y.Label(_underline, "Underline");
        A11y.Label(_strike, "Strikethrough");
        _underline.OnToggled += (_, _) => { if (!_updating) { Change(TextStyles.Patch("underline", _underline.GetActive())); } };
        _strike.OnToggled += (_, _) => { if (!_updating) { Change(TextStyles.Patch("strike", _strike.GetActive())); } };
        AddGroup(Opt.Emphasis, 1, false,
            (column ? "Text" : null, new Gtk.Widget[] { _bold, _italic, _underline, _strike }));

        string[] alignGlyphs = ["format-justify-left-symbolic", "format-justify-center-symbolic", "format-justify-right-symbolic"];
        string[] alignNames = ["Align Left", "Align Center", "Align Right"];
        var alignButtons = new List<Gtk.Widget>();
        // The three align toggles are linked into one radio group through the first button, so
        // exactly one stays active.
        for (int i = 0; i < 3; i++)
        {
            int at = i;
            Gtk.ToggleButton b = Gtk.ToggleButton.New();
            Glyph(b, alignGlyphs[i], alignNames[i]);
            A11y.Role(b, Gtk.AccessibleRole.Radio);
            if (i > 0)
            {
                b.SetGroup(_align[0]);
            }
            // Moving the radio choice also toggles the button being released; the GetActive check
            // means only the newly chosen button sends an align patch.
            b.OnToggled += (_, _) => { if (!_updating && b.GetActive()) { Change(new JsonObject { ["align"] = AlignValues[at] }); } };
            _align[i] = b;
            alignButtons.Add(b);
        }
        AddGroup(Opt.Align, 1, false, (column ? "Align" : null, alignButtons.ToArray()));

        _gap.SetDrawValue(false);
        _gap.SetSizeRequest(92, -1);
        _gap.SetValign(Gtk.Align.Center);
        _gap.SetTooltipText("Fill gap: door openings narrower than this count as closed");
        A11y.Label(_gap, "Fill gap", "Fill gap: door openings narrower than this count as closed");
        _gapValue.AddCssClass("rs-options-label");
        _gapValue.AddCssClass("rs-tabular");
        _gapValue.SetXalign(0f);
        _gapValue.SetSizeRequest(38, -1);
        _gap.OnValueChanged += (_, _) =>
        {
            if (_updating)
            {
                return;
            }
            // The slider is read as a whole step and converted to a gap value, the label is
            // updated, and GapChanged is raised. The gap goes to the host callback, not through
            // Change, so it is not part of the style patch.
            double value = DynamicFillRules.FromStep((int)Math.Round(_gap.GetValue()));
            _gapValue.SetLabel(DynamicFillRules.Title(value));
            GapChanged?.Invoke(value);
        };
        AddGroup(Opt.Gap, 4, false, ("Fill gap", new Gtk.Widget[] { _gap, _gapValue }));
        // Starts from the stored fill gap; SetGap raises _updating, so this does not fire
        // GapChanged.
        SetGap(AppSettings.FillGap);

        BuildPenGroups(column);

        Gtk.Button leader = Gtk.Button.NewWithLabel("Add Leader");
        leader.AddCssClass("rs-ortho");
        leader.SetValign(Gtk.Align.Center);
        leader.SetTooltipText("Add another leader to the selected callout: its tip follows the pointer, click what it points at (Esc cancels)");
        A11y.Label(leader, "Add Leader", "Add another leader to the selected callout: its tip follows the pointer, click what it points at (Esc cancels)");
        leader.OnClicked += (_, _) => LeaderClicked?.Invoke();
        AddGroup(Opt.Leader, 4, false, (column ? "Leaders" : null, new Gtk.Widget[] { leader }));

        // Every group starts hidden. Show reveals the ones the current state lists, and Fit may
        // hide some again in the row.
        foreach (Gtk.Widget g in _groups.Values)
        {
            g.SetVisible(false);
        }
        A11y.LabelTree(_root);
    }

    /// <summary>Shows the gap (an Edit-menu change too).</summary>
    public void SetGap(double gap)
    {
        // Saves and restores the previous flag instead of clearing it, so a call made during
        // another update does not end that update's suppression early.
        bool was = _updating;
        _updating = true;
        try
        {
            _gap.SetValue(DynamicFillRules.ToStep(gap));
            _gapValue.SetLabel(DynamicFillRules.Title(gap));
        }
        finally
        {
            _updating = was;
        }
    }

    /// <summary>The root widget, for the window to host.</summary>
    public Gtk.Widget Widget => _root;

    /// <summary>The theme's hot colour swatches: a click sets the stroke (or the fill), the arrow keys move between them and
    /// Alt+Space sets the fill.</summary>
    private void BuildSwatches()
    {
        // Builds one button per theme hot colour. A click sets the stroke, or the fill through the
        // callback's fill flag; swatch spacing and size come from OptionsBarRules for the layout
        // and the number of colours.
        bool column = _mode == Mode.Column;
        _swatchRow.SetSpacing((int)OptionsBarRules.SwatchGap(column));
        _swatches = Chrome.HotSwatches(
            (hex, fill) =>
            {
                if (fill)
                {
                    Change(new JsonObject { ["fill"] = hex });
                }
                else
                {
                    Change(new JsonObject { ["stroke"] = hex, ["color"] = hex });
                }
            },
            (int)OptionsBarRules.SwatchSize(column, Theme.Hot.Count));
        // Index of the only swatch that can take keyboard focus. It is shared by every key and
        // focus handler made in this call, so Tab lands on one swatch and the arrow keys move
        // within the row.
        int stop = 0;
        // Makes only the swatch at index focusable and records it. This keeps the row a single tab
        // stop.
        void Retab(int index)
        {
            stop = index;
            for (int i = 0; i < _swatches.Length; i++)
            {
                _swatches[i].SetCanFocus(i == stop);
            }
        }
        Retab(0);
        for (int i = 0; i < _swatches.Length; i++)
        {
            int at = i;
            string hex = Theme.Hot[i].Item2;
            var key = Gtk.EventControllerKey.New();
            // The capture phase lets the swatch see the keys before the button's own handling, so
            // the arrow keys and Alt+Space are taken here first.
            key.SetPropagationPhase(Gtk.PropagationPhase.Capture);
            key.OnKeyPressed += (_, e) =>
            {
                // Only Shift, Control and Alt are compared, so other modifier bits such as lock
                // keys do not block the arrows or Alt+Space.
                Gdk.ModifierType mods = e.State & (Gdk.ModifierType.ShiftMask | Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask);
                bool arrow = mods == Gdk.ModifierType.NoModifierMask
                    && e.Keyval is Gdk.Constants.KEY_Right or Gdk.Constants.KEY_Left;
                if (arrow)
                {
                    // Clamped at both ends: Left on the first swatch stays at 0, and Right on the
                    // last stays at the last index, with no wrap.
                    int to = Math.Clamp(at + (e.Keyval == Gdk.Constants.KEY_Right ? 1 : -1), 0, _swatches.Length - 1);
                    Retab(to);
                    _swatches[to].GrabFocus();
                    return true;
                }
                // Alt+Space on a swatch sends its colour as the fill without touching the stroke.
                if (e.Keyval == Gdk.Constants.KEY_space && mods == Gdk.ModifierType.AltMask)
                {
                    Change(new JsonObject { ["fill"] = hex });
                    return true;
                }
                return false;
            };
            _swatches[i].AddController(key);
            var focus = Gtk.EventControllerFocus.New();
            // Focus that reaches a swatch by a click or by Tab moves the tab stop there, so Tab
            // later returns to the swatch used last.
            focus.OnEnter += (_, _) =>
            {
                if (stop != at)
                {
                    Retab(at);
                }
            };
            _swatches[i].AddController(focus);
        }
        // A rebuild after a theme change removes the old buttons before appending the new ones, so
        // the row never holds both sets.
        while (_swatchRow.GetFirstChild() is Gtk.Widget child)
        {
            _swatchRow.Remove(child);
        }
        foreach (Gtk.Button swatch in _swatches)
        {
            _swatchRow.Append(swatch);
        }
        // Records which theme colours these buttons show, so ReloadHot can skip rebuilding while
        // the theme's hot colours stay the same.
        _hotShown = HotKey();
    }

    /// <summary>
    /// Joins each hot colour's name and hex, in theme order, into one comparable string.
    /// </summary>
    private static string HotKey() => string.Join("|", Theme.Hot.Select(h => h.Item1 + "=" + h.Item2));

    /// <summary>The swatches read the theme's colours when built, so a changed theme rebuilds them.</summary>
    private void ReloadHot()
    {
        // An unchanged theme keeps the current buttons. Otherwise the buttons are rebuilt and the
        // stroke shown is marked on the new set.
        if (_hotShown == HotKey())
        {
            return;
        }
        BuildSwatches();
        Chrome.MarkSwatches(_swatches, _strokeShown);
    }

    /// <summary>Locks the named groups with the lock tip and unlocks the rest; locked hot colours lock both colour wells.</summary>
    public void SetLocked(IReadOnlySet<Opt> locked, string tip)
    {
        // Refreshes the swatches first, so a theme change is picked up before the locks are
        // applied.
        ReloadHot();
        // A locked group is desensitised and shows the lock tip; an unlocked group gets its own
        // tooltip cleared.
        foreach ((Opt opt, Gtk.Widget group) in _groups)
        {
            bool on = locked.Contains(opt);
            group.SetSensitive(!on);
            group.SetTooltipText(on ? tip : null);
        }
        // While hot colours are locked the wells are too; once unlocked they follow their group's lock again.
        bool hotLocked = Standards.IsLocked(StandardItem.HotColours);
        foreach ((Gtk.ColorDialogButton well, string off, Opt opt) in new (Gtk.ColorDialogButton, string, Opt)[]
        {
            (_stroke, "Colour… (stroke and text)", Opt.Colour),
            (_fillWell, "Fill colour", Opt.Fill),
        })
        {
            // Locked hot colours override the group locks for both wells.
            if (hotLocked)
            {
                well.SetSensitive(false);
                well.SetTooltipText(tip);
            }
            else if (_wellsLocked)
            {
                well.SetSensitive(!locked.Contains(opt));
                well.SetTooltipText(off);
            }
        }
        _wellsLocked = hotLocked;
    }

    /// <summary>Whether the state shown last had any options.</summary>
    public bool HasOptions { get; private set; }

    /// <summary>
    /// Makes a colour well that opens a colour dialog, at the pane's field height, and does not
    /// take focus when clicked.
    /// </summary>
    private Gtk.ColorDialogButton ColourWell(string tip, string name)
    {
        Gtk.ColorDialogButton well = Gtk.ColorDialogButton.New(Gtk.ColorDialog.New());
        well.SetTooltipText(tip);
        well.SetSizeRequest(36, FormStyle.Pane.FieldHeight);
        well.SetValign(Gtk.Align.Center);
        well.SetFocusOnClick(false);
        well.AddCssClass("rs-options-well");
        A11y.Label(well, name, null);
        return well;
    }

    /// <summary>
    /// Makes a string drop-down. A width of zero or less keeps its natural width, which is what the
    /// row layout passes.
    /// </summary>
    private Gtk.DropDown Popup(string[] items, string name, int width)
    {
        Gtk.DropDown popup = Gtk.DropDown.NewFromStrings(items);
        popup.SetTooltipText(name);
        popup.SetValign(Gtk.Align.Center);
        popup.SetFocusOnClick(false);
        popup.AddCssClass("rs-options-popup");
        if (width > 0)
        {
            popup.SetSizeRequest(width, -1);
        }
        A11y.Label(popup, name, null);
        return popup;
    }

    /// <summary>
    /// Turns a toggle button into a flat icon button whose tip also serves as its accessible name.
    /// </summary>
    private void Glyph(Gtk.ToggleButton b, string icon, string tip)
    {
        b.SetIconName(icon);
        b.SetTooltipText(tip);
        b.AddCssClass("flat");
        b.AddCssClass("rs-options-glyph");
        b.SetFocusOnClick(false);
        b.SetValign(Gtk.Align.Center);
        A11y.Label(b, tip, null);
    }

    /// <summary>Adds an option group: in the row one well with each pair's label before its controls; in the column one line per
    /// pair, its label in a right-aligned slot unless the group has none.</summary>
    private void AddGroup(Opt opt, int spacing, bool noSlot, params (string? Label, Gtk.Widget[] Controls)[] pairs)
    {
        // Row: one horizontal well per group, with each pair's label (if any) before its controls.
        // Column: a vertical block with one line per pair.
        Gtk.Widget group;
        if (_mode == Mode.Row)
        {
            Gtk.Box box = Gtk.Box.New(Gtk.Orientation.Horizontal, spacing);
            box.AddCssClass("rs-well");
            box.SetValign(Gtk.Align.Center);
            bool first = true;
            foreach ((string? label, Gtk.Widget[] controls) in pairs)
            {
                if (label != null)
                {
                    Gtk.Label text = OptionLabel(label);
                    if (!first)
                    {
                        // Pairs after the first get a start margin that brings the gap up to
                        // PairGap. With spacing 1, as the emphasis and align groups use, the
                        // margin is 9; spacing of 10 or more adds none.
                        text.SetMarginStart(Math.Max(0, PairGap - spacing));
                    }
                    box.Append(text);
                }
                else if (!first && controls.Length != 0)
                {
                    // An unlabelled pair puts the same margin on its first control, so unlabelled
                    // pairs keep the same gap between them.
                    controls[0].SetMarginStart(Math.Max(0, PairGap - spacing));
                }
                foreach (Gtk.Widget control in controls)
                {
                    box.Append(control);
                }
                first = false;
            }
            group = box;
        }
        else
        {
            Gtk.Box lines = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
            foreach ((string? label, Gtk.Widget[] controls) in pairs)
            {
                // Controls on a column line stay at least 4 apart, even for groups built with
                // spacing 1 or 2.
                Gtk.Box line = Gtk.Box.New(Gtk.Orientation.Horizontal, Math.Max(spacing, 4));
                if (!noSlot)
                {
                    // A pair without a label still gets an empty slot of ColumnLabel width, so its
                    // controls line up with the labelled lines.
                    Gtk.Label text = OptionLabel(label ?? "");
                    text.SetSizeRequest(ColumnLabel, -1);
                    text.SetXalign(1f);
                    line.Append(text);
                }
                foreach (Gtk.Widget control in controls)
                {
                    line.Append(control);
                }
                lines.Append(line);
            }
            group = lines;
        }
        _groups[opt] = group;
        (_mode == Mode.Row ? _groupsBox : _root).Append(group);
    }

    /// <summary>
    /// Makes a muted, vertically centred label. The presentation role keeps it out of the
    /// accessibility tree, since each control carries its own accessible name.
    /// </summary>
    private static Gtk.Label OptionLabel(string text)
    {
        Gtk.Label label = Gtk.Label.New(text);
        label.AddCssClass("rs-options-label");
        label.SetValign(Gtk.Align.Center);
        A11y.Role(label, Gtk.AccessibleRole.Presentation);
        return label;
    }

    /// <summary>The font pop-up button; its list is built the first time it opens.</summary>
    private void BuildFontButton()
    {
        _fontLabel.SetEllipsize(Pango.EllipsizeMode.End);
        _fontLabel.SetXalign(0f);
        _fontLabel.SetHexpand(true);
        _fontLabel.SetMaxWidthChars(16);
        Gtk.Box content = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        content.Append(_fontLabel);
        content.Append(Gtk.Image.NewFromIconName("pan-down-symbolic"));
        _fontButton.SetChild(content);
        _fontButton.SetTooltipText("Font");
        _fontButton.SetValign(Gtk.Align.Center);
        _fontButton.SetFocusOnClick(false);
        _fontButton.SetSizeRequest(FontWidth, -1);
        _fontButton.AddCssClass("rs-options-popup");
        A11y.Label(_fontButton, "Font", null);
        // Shared by the show handler. The list is built on the first popover show and reused
        // afterwards.
        bool built = false;
        _fontPopover.OnShow += (_, _) =>
        {
            if (built)
            {
                return;
            }
            built = true;
            _fontPopover.SetChild(BuildFontList());
        };
        _fontButton.SetPopover(_fontPopover);
    }

    private Gtk.Widget BuildFontList()
    {
        // Builds the font list: a heading and rows for the standard fonts, then a heading and rows
        // for the installed fonts.
        Gtk.ListBox list = A11y.Named(Gtk.ListBox.New(), "Fonts", null);
        list.SetSelectionMode(Gtk.SelectionMode.None);
        list.AddCssClass("rs-font-list");
        // Parallel to the list rows: null for a heading, the font value for an item. Activation
        // reads the value back by the row's index.
        var values = new List<string?>();

        void Heading(string text)
        {
            Gtk.Label label = Gtk.Label.New(text.ToUpperInvariant());
            label.AddCssClass("rs-font-heading");
            label.SetXalign(0f);
            Gtk.ListBoxRow row = Gtk.ListBoxRow.New();
            row.SetChild(label);
            row.SetSelectable(false);
            row.SetActivatable(false);
            list.Append(row);
            values.Add(null);
        }

        void Item(string title, string value)
        {
            Gtk.Label label = Gtk.Label.New(title);
            label.SetXalign(0f);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.AddCssClass("rs-font-item");
            Gtk.ListBoxRow row = Gtk.ListBoxRow.New();
            row.SetChild(label);
            list.Append(row);
            values.Add(value);
        }

        Heading("PDF Standard");
        foreach ((string value, string title) in OptionsModel.StandardFonts)
        {
            Item(title, value);
        }
        Heading("Installed Fonts (Helvetica in the PDF)");
        foreach (string font in OptionsFonts.Installed())
        {
            Item(font, font);
        }
        list.OnRowActivated += (_, e) =>
        {
            int at = e.Row.GetIndex();
            // Headings, or indexes outside the list, do nothing.
            if (at < 0 || at >= values.Count || values[at] is not string font)
            {
                return;
            }
            _fontPopover.Popdown();
            // Change already checks _updating; the font label below is updated either way.
            if (!_updating)
            {
                Change(new JsonObject { ["font"] = font });
            }
            ShowFont(font);
        };
        Gtk.ScrolledWindow scroller = Gtk.ScrolledWindow.New();
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        // The popover is at least 220 wide and grows with its content up to 340 tall, after which
        // it scrolls.
        scroller.SetMinContentWidth(220);
        scroller.SetMaxContentHeight(340);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        return scroller;
    }

    private void ShowFont(string font)
    {
        _fontShown = font;
        // For a font that is not a standard one, FirstOrDefault returns the default tuple, whose
        // null title makes the label fall back to the raw font name.
        var standard = OptionsModel.StandardFonts.FirstOrDefault(f => f.Item1 == font);
        _fontLabel.SetLabel(standard.Item2 ?? font);
    }

    /// <summary>The font size pill: an editable entry and a list of the preset sizes.</summary>
    private Gtk.Widget BuildSizeBox()
    {
        // The pill is one box: the editable entry on the left and a menu button with the preset
        // sizes on the right.
        Gtk.Box pill = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        pill.AddCssClass("rs-size-pill");
        pill.SetValign(Gtk.Align.Center);
        _size.SetWidthChars(4);
        _size.SetMaxWidthChars(4);
        // The input purpose is a hint to input methods only; typed text is still checked in
        // CommitSize.
        _size.SetInputPurpose(Gtk.InputPurpose.Digits);
        _size.SetTooltipText("Font size (pt)");
        _size.SetSizeRequest(36, -1);
        _size.AddCssClass("rs-options-size");
        A11y.Label(_size, "Font size", null);
        // Enter commits the typed size.
        _size.OnActivate += (_, _) => CommitSize();
        Gtk.EventControllerFocus focus = Gtk.EventControllerFocus.New();
        focus.OnLeave += (_, _) =>
        {
            // Leaving focus commits only when the text differs from the size shown, so just
            // tabbing through causes no beep and no patch.
            if (!_updating && _size.GetText() != _sizeShown)
            {
                CommitSize();
            }
        };
        _size.AddController(focus);
        Gtk.ListBox list = A11y.Named(Gtk.ListBox.New(), "Font sizes", null);
        list.SetSelectionMode(Gtk.SelectionMode.None);
        foreach (double value in OptionsModel.Sizes)
        {
            Gtk.Label label = Gtk.Label.New(OptionsModel.SizeTitle(value));
            label.SetXalign(0f);
            list.Append(label);
        }
        Gtk.Popover popover = Gtk.Popover.New();
        Gtk.ScrolledWindow scroller = Gtk.ScrolledWindow.New();
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroller.SetMinContentWidth(64);
        scroller.SetMaxContentHeight(260);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        popover.SetChild(scroller);
        list.OnRowActivated += (_, e) =>
        {
            int at = e.Row.GetIndex();
            // Only rows within the preset sizes are taken.
            if (at < 0 || at >= OptionsModel.Sizes.Length)
            {
                return;
            }
            popover.Popdown();
            // A chosen preset is written as text and committed through the same check as typed
            // input.
            _size.SetText(OptionsModel.SizeTitle(OptionsModel.Sizes[at]));
            CommitSize();
        };
        Gtk.MenuButton sizes = Gtk.MenuButton.New();
        sizes.SetIconName("pan-down-symbolic");
        sizes.SetPopover(popover);
        sizes.SetFocusOnClick(false);
        sizes.SetTooltipText("Font sizes");
        A11y.Label(sizes, "Font sizes", null);
        pill.Append(_size);
        pill.Append(sizes);
        return pill;
    }

    /// <summary>Takes the typed size if it reads as 1 to 400 points; otherwise beeps and puts the shown size back.</summary>
    private void CommitSize()
    {
        // Parses with the invariant culture first, then with the current culture. For example,
        // "10.5" passes the first try, and "12,5" under a decimal-comma culture fails it and
        // passes the second as 12.5. The range test is written as negations so NaN is rejected
        // too; "0" or "500" beep and bring back the shown size.
        string text = _size.GetText().Trim();
        if ((!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double size)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out size))
            || !(size >= 1d) || !(size <= 400d))
        {
            Gdk.Display.GetDefault()?.Beep();
            _size.SetText(_sizeShown);
            return;
        }
        // A valid size is written back in its formatted title, so the entry shows the same form as
        // the preset list.
        _sizeShown = OptionsModel.SizeTitle(size);
        _size.SetText(_sizeShown);
        Change(new JsonObject { ["fontSize"] = size });
    }

    /// <summary>
    /// Every style edit goes through here, and nothing is sent while the panel is updating its own
    /// widgets.
    /// </summary>
    private void Change(JsonObject patch)
    {
        if (!_updating)
        {
            _change(patch);
        }
    }

    /// <summary>Shows a state; true when the title or the set of groups changed.</summary>
    public bool Show(OptionsView state)
    {
        // The caption and the group visibility change only when the option list, title or stamp
        // flag changed, while the style is written on every call.
        bool changed = false;
        IReadOnlyList<Opt> opts = state.Opts;
        HasOptions = opts.Count > 0;
        // Joining the options, title and stamp flag gives one string per layout, so a new style
        // with the same layout leaves the groups alone.
        string key = string.Join(",", opts) + "|" + state.Title + (state.Stamp ? "|stamp" : "");
        if (key != _shownKey)
        {
            _shownKey = key;
            changed = true;
            if (_mode == Mode.Column)
            {
                // In the column, a state with no options shows the title followed by a no-options
                // note in the faint style.
                _caption.SetLabel(opts.Count == 0 ? state.Title + ": no options" : state.Title);
                if (opts.Count == 0)
                {
                    _caption.AddCssClass("rs-options-none");
                }
                else
                {
                    _caption.RemoveCssClass("rs-options-none");
                }
            }
            else
            {
                // The row asks RowRules for the caption text and shows it in upper case; it gets a
                // tooltip only when there are options.
                _caption.SetLabel(RowRules.ShownTitle(state.Title, opts.Count > 0).ToUpperInvariant());
                _caption.SetTooltipText(opts.Count > 0 ? OptionsBarRules.CaptionTip(state.ForSelection, state.Title) : null);
            }
            // Visibility follows the option list here; in the row, Fit may hide some of these
            // groups again.
            foreach ((Opt opt, Gtk.Widget group) in _groups)
            {
                group.SetVisible(opts.Contains(opt));
            }
        }
        // The stamp flag also goes to SetStyle, because bold, underline and strike are shown
        // differently for stamps.
        SetStyle(state.Style, state.Stamp);
        return changed;
    }

    /// <summary>Sizes the row's title column to the widest title it may show.</summary>
    public int MeasureTitleColumn()
    {
        // Returns 0 and measures nothing in the column, which has no title column.
        if (_mode != Mode.Row)
        {
            return 0;
        }
        // Measuring changes the caption's label, so the label shown now is saved and put back
        // afterwards.
        string shown = _caption.GetLabel();
        // Clears the old width request first, so the natural widths measured are not raised to the
        // previous column width.
        _caption.SetSizeRequest(-1, -1);
        // RowRules decides which titles to try, measuring each through MeasureCaption.
        double width = RowRules.TitleColumnWidth(MeasureCaption);
        _caption.SetLabel(shown);
        // Rounds up, so a fractional width still fits the widest title; the caption is then held
        // at that width.
        _titleColumn = (int)Math.Ceiling(width);
        _caption.SetSizeRequest(_titleColumn, -1);
        return _titleColumn;
    }

    public int TitleColumn => _titleColumn;

    /// <summary>Gives the row's groups a fixed width, or lets them take what is left when the width is null.</summary>
    public void SetReveal(int? width)
    {
        // Column mode ignores this.
        if (_mode != Mode.Row)
        {
            return;
        }
        // A fixed width stops the scroller from expanding; negative widths are clamped to 0.
        if (width is int shown)
        {
            _groupsClip.SetHexpand(false);
            _groupsClip.SetSizeRequest(Math.Max(0, shown), -1);
            return;
        }
        _groupsClip.SetSizeRequest(-1, -1);
        _groupsClip.SetHexpand(true);
    }

    /// <summary>Shows the options, then hides them in give-way order until the row fits the width available.</summary>
    public void Fit(int available, IReadOnlyList<Opt> opts)
    {
        // Column mode ignores this, since its groups stack vertically.
        if (_mode != Mode.Row)
        {
            return;
        }
        // Every listed group is shown before measuring, so groups hidden by an earlier, narrower
        // fit come back when there is more room.
        foreach (Opt opt in opts)
        {
            _groups[opt].SetVisible(true);
        }
        // With no width known yet, all listed groups stay visible.
        if (available <= 0)
        {
            return;
        }
        // The room for the groups is whatever RowRules leaves after the title column.
        double room = RowRules.GroupsWidth(available, _titleColumn);
        foreach (Opt opt in OptionsModel.GiveWayOrder)
        {
            // The box's minimum width is measured before each possible hide. Once it fits, the
            // loop stops and later groups in the give-way order stay visible.
            _groupsBox.Measure(Gtk.Orientation.Horizontal, -1, out int minimum, out _, out _, out _);
            if (minimum <= room)
            {
                break;
            }
            // Options in the give-way order that this state does not list are skipped without
            // hiding anything.
            if (opts.Contains(opt))
            {
                _groups[opt].SetVisible(false);
            }
        }
    }

    /// <summary>
    /// Writes every style key into its widget under _updating, using defaults for missing keys. It
    /// clears the flag afterwards rather than restoring it.
    /// </summary>
    private void SetStyle(JsonObject s, bool stamp)
    {
        _updating = true;
        try
        {
            // A missing stroke falls back to the fixed default colour here, and the swatch that
            // matches the stroke is marked.
            string stroke = Text(s, "stroke") ?? "#E00000";
            _stroke.SetRgba(MainWindow.Rgba(stroke));
            _strokeShown = stroke;
            Chrome.MarkSwatches(_swatches, stroke);
            // A missing fill unticks the check and leaves the well at its previous colour, so
            // ticking fill again reuses that colour.
            string? fill = Text(s, "fill");
            _fillCheck.SetActive(fill != null);
            if (fill != null)
            {
                _fillWell.SetRgba(MainWindow.Rgba(fill));
            }
            // The hatch id is read through Hatches, and a pattern outside the presets gets its own
            // entry.
            ShowHatch(Hatches.Id(s));
            double width = Number(s, "width") ?? 1d;
            // Matches presets within 0.01. A width no preset matches is appended and selected, and
            // the returned list replaces _widthValues for the handler.
            _widthValues = ShowChoice(_width, _widthValues, OptionsModel.Widths, width, 0.01, OptionsModel.WidthTitle);
            // Opacity becomes a whole percent before matching, with a tolerance of 2. For example,
            // 0.555 becomes 56, and a preset from 54 to 58 would be selected; otherwise 56 is
            // appended.
            double opacity = Math.Round((Number(s, "opacity") ?? 1d) * 100d);
            _opacityValues = ShowChoice(_opacity, _opacityValues, OptionsModel.Opacities, opacity, 2d, OptionsModel.OpacityTitle);
            // Unknown or missing line ends select the first entry, because IndexOf's -1 is raised
            // to 0.
            _start.SetSelected((uint)Math.Max(0, Array.IndexOf(OptionsModel.LineEndValues, Text(s, "lineStart") ?? "none")));
            _end.SetSelected((uint)Math.Max(0, Array.IndexOf(OptionsModel.LineEndValues, Text(s, "lineEnd") ?? "none")));
            // Cloud is ticked only by an explicit true value.
            _cloudCheck.SetActive(s["cloud"] is JsonValue cloud && cloud.TryGetValue(out bool cloudOn) && cloudOn);
            // Border is ticked unless the style holds an explicit false. A missing key or a
            // non-boolean value counts as on.
            _borderCheck.SetActive(s["border"] is not JsonValue border || !border.TryGetValue(out bool borderOn) || borderOn);
            ShowFont(Text(s, "font") ?? "Helvetica");
            // Font size defaults to 12 and is kept in its formatted title, which CommitSize
            // compares and restores.
            _sizeShown = OptionsModel.SizeTitle(Number(s, "fontSize") ?? 12d);
            // The entry is rewritten only when its text differs, so an unchanged entry is left
            // untouched.
            if (_size.GetText() != _sizeShown)
            {
                _size.SetText(_sizeShown);
            }
            // Bold's shown state depends on whether the key is present, its value and the stamp
            // flag, as decided by OptionsBarRules.
            _bold.SetActive(OptionsBarRules.BoldShown(
                s["bold"] is JsonValue,
                s["bold"] is JsonValue bold && bold.TryGetValue(out bool boldOn) && boldOn,
                stamp));
            _italic.SetActive(s["italic"] is JsonValue italic && italic.TryGetValue(out bool italicOn) && italicOn);
            _underline.SetActive(s["underline"] is JsonValue underline && underline.TryGetValue(out bool underlineOn) && underlineOn);
            _strike.SetActive(s["strike"] is JsonValue strike && strike.TryGetValue(out bool strikeOn) && strikeOn);
            // Underline and strike are hidden for stamps and shown again for other states.
            _underline.SetVisible(!stamp);
            _strike.SetVisible(!stamp);
            // A missing or unknown align selects the first button.
            int align = Math.Max(0, Array.IndexOf(AlignValues, Text(s, "align") ?? "left"));
            for (int i = 0; i < 3; i++)
            {
                _align[i].SetActive(i == align);
            }
            // Pen steadying and pen type come from the same style and are also written under the
            // flag.
            ShowSteadying(s);
        }
        finally
        {
            _updating = false;
        }
    }

    /// <summary>Selects the hatch; a pattern not among the presets gets its own entry at the end.</summary>
    private void ShowHatch(string id)
    {
        // Example: with 5 presets, an unknown id gives index -1 and count 6; the model becomes the
        // 5 titles plus the pattern's own title, and entry 5 is selected. A known id afterwards
        // gives count 5, which differs, so the plain presets come back.
        int index = Hatches.Index(id);
        int count = index < 0 ? Hatches.Titles.Count + 1 : Hatches.Titles.Count;
        // The model is also rebuilt for every unknown id, even at the same count, so a different
        // custom pattern shows its own title.
        if (count != _hatchCount || index < 0)
        {
            string[] titles = index < 0
                ? Hatches.Titles.Append(Hatches.PatternTitle(id)).ToArray()
                : Hatches.Titles.ToArray();
            _hatch.SetModel(Gtk.StringList.New(titles));
            _hatchCount = count;
        }
        _hatch.SetSelected((uint)(index < 0 ? count - 1 : index));
    }

    /// <summary>
    /// Returns a string value, or null for a missing key, a non-string value or an empty string, so
    /// callers can use ?? for defaults.
    /// </summary>
    private static string? Text(JsonObject o, string name)
    {
        if (o[name] is not JsonValue value || !value.TryGetValue(out string? text) || text.Length <= 0)
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Returns a finite number. A missing key, a non-number, NaN or an infinity gives null, and the
    /// caller's default applies.
    /// </summary>
    private static double? Number(JsonObject o, string name)
    {
        if (o[name] is not JsonValue value || !value.TryGetValue(out double number) || !double.IsFinite(number))
        {
            return null;
        }
        return number;
    }

    /// <summary>Selects the preset within the tolerance, or adds the value as a last entry; returns the values now listed.</summary>
    private static double[] ShowChoice(Gtk.DropDown dropdown, double[] shown, double[] presets, double value, double tolerance, Func<double, string> title)
    {
        // Takes the first preset within the tolerance, so presets closer together than twice the
        // tolerance resolve to the earlier one.
        int index = Array.FindIndex(presets, p => Math.Abs(p - value) <= tolerance);
        double[] values = index >= 0 ? presets : presets.Append(value).ToArray();
        // The model is replaced only when the listed values change, such as when a custom value is
        // added or dropped, to avoid rebuilding the list on every style.
        if (!values.SequenceEqual(shown))
        {
            dropdown.SetModel(Gtk.StringList.New(values.Select(title).ToArray()));
        }
        // Selects the matched preset, or the appended value, which is always last.
        dropdown.SetSelected((uint)(index >= 0 ? index : values.Length - 1));
        return values;
    }

    /// <summary>The visible groups, in order.</summary>
    public string Shown => string.Join(",", _groups.Where(g => g.Value.GetVisible()).Select(g => g.Key));

    /// <summary>The pen's favourites, pen, ortho, eraser and highlighter groups.</summary>
    private void BuildPenGroups(bool column)
    {
        // The favourites group has no label slot; its buttons are filled in by SyncFavourites.
        _favRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 2);
        _favRow.SetValign(Gtk.Align.Center);
        AddGroup(Opt.Favourites, 2, true, (null, new Gtk.Widget[] { _favRow }));

        _pressure = Gtk.CheckButton.NewWithLabel("Pressure");
        _pressure.SetTooltipText("Pressure: the line follows how hard the pen presses (a mouse draws an even line)");
        A11y.Label(_pressure, "Pressure", "Pressure: the line follows how hard the pen presses (a mouse draws an even line)");
        _pressure.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                AppSettings.PenPressure = _pressure.GetActive();
            }
        };
        // Curve titles come from PenRules; the selection stores the matching curve id in
        // AppSettings.
        _curve = Popup(PenRules.Curves.Select(c => c.Item2).ToArray(), "Pressure curve", column ? ColumnPopup : -1);
        _curve.SetTooltipText("Pressure curve: Light widens the line with a light hand, Firm needs a firmer press");
        _curve.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _curve.GetSelected();
                if (at < PenRules.Curves.Count)
                {
                    AppSettings.PenPressureCurve = PenRules.Curves[(int)at].Item1;
                }
            }
        };
        _steadying = Popup(PenRules.Steadying.Select(s => s.Item2).ToArray(), "Steadying", column ? ColumnPopup : -1);
        _steadying.SetTooltipText("Steadying: smooths the pen's line against a shaky hand");
        _steadying.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                // Steadying is part of the style, so it goes through Change as a patch rather than
                // to AppSettings.
                Change(PenRules.SteadyingPatch((int)_steadying.GetSelected()));
            }
        };
        _penType = Popup(PenRules.Types.Select(t => t.Item2).ToArray(), "Pen type", column ? ColumnPopup : -1);
        _penType.SetTooltipText("Pen type: a technical pen, fineliner, pencil, marker, charcoal or brush pen. Each type keeps its own width, colour and opacity");
        _penType.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected" || _updating)
            {
                return;
            }
            uint at = _penType.GetSelected();
            if (at >= PenRules.Types.Count)
            {
                return;
            }
            string type = PenRules.Types[(int)_penType.GetSelected()].Item1;
            // Sends a patch only when the chosen type differs from the type of the style shown, so
            // selecting the current type again changes nothing.
            if (type != PenRules.TypeId(_penStyle))
            {
                Change(AppSettings.PenTypePatch(type, _penStyle));
            }
        };
        _straighten = Gtk.CheckButton.NewWithLabel("Straighten");
        _straighten.SetTooltipText("Pause to straighten: hold the pen still at the end of a stroke to make it a straight line");
        A11y.Label(_straighten, "Pause to straighten", "Pause to straighten: hold the pen still at the end of a stroke to make it a straight line");
        _straighten.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                AppSettings.PenStraighten = _straighten.GetActive();
            }
        };
        _shapes = Gtk.CheckButton.NewWithLabel("Shapes");
        _shapes.SetTooltipText("Shapes: hold the pen still at the end of a stroke to make a rough line, circle, ellipse, rectangle, triangle or arc a clean one (Undo brings back the stroke as drawn)");
        A11y.Label(_shapes, "Shape recognition", "Shapes: hold the pen still at the end of a stroke to make a rough line, circle, ellipse, rectangle, triangle or arc a clean one (Undo brings back the stroke as drawn)");
        _shapes.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                AppSettings.PenShapes = _shapes.GetActive();
            }
        };
        _nudge = Gtk.CheckButton.NewWithLabel("Nudge");
        _nudge.SetTooltipText("Nudge: drag a pen stroke to bend it, smoothly over the radius either side; the Pen draws again when Nudge is off");
        A11y.Label(_nudge, "Nudge", "Nudge: drag a pen stroke to bend it, smoothly over the radius either side; the Pen draws again when Nudge is off");
        _nudge.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                AppSettings.PenNudge = _nudge.GetActive();
            }
        };
        _nudgeRadius = Popup(PenRules.NudgeRadii.Select(PenRules.NudgeRadiusTitle).ToArray(), "Nudge radius", column ? ColumnPopup : -1);
        _nudgeRadius.SetTooltipText("Nudge radius: how far along the stroke a nudge reaches either side");
        _nudgeRadius.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _nudgeRadius.GetSelected();
                if (at < PenRules.NudgeRadii.Count)
                {
                    AppSettings.PenNudgeRadius = PenRules.NudgeRadii[(int)at];
                }
            }
        };
        // The column labels the steadying line with a shorter word, keeping it within the
        // ColumnLabel slot.
        AddGroup(Opt.Pen, 4, false,
            ("Type", new Gtk.Widget[] { _penType }),
            (null, new Gtk.Widget[] { _pressure }),
            ("Curve", new Gtk.Widget[] { _curve }),
            (column ? "Steady" : "Steadying", new Gtk.Widget[] { _steadying }),
            (null, new Gtk.Widget[] { _straighten }),
            (null, new Gtk.Widget[] { _shapes }),
            (null, new Gtk.Widget[] { _nudge }),
            ("Radius", new Gtk.Widget[] { _nudgeRadius }));

        _ortho = Gtk.ToggleButton.NewWithLabel("Ortho");
        _ortho.SetTooltipText("Ortho (F8): lines snap in steps from the sheet's Ortho angle");
        _ortho.AddCssClass("rs-ortho");
        _ortho.SetFocusOnClick(false);
        _ortho.SetValign(Gtk.Align.Center);
        A11y.Label(_ortho, "Ortho", "Ortho (F8): lines snap in steps from the sheet's Ortho angle");
        _ortho.OnToggled += (_, _) =>
        {
            if (!_updating)
            {
                AppSettings.Ortho = _ortho.GetActive();
            }
        };
        _orthoAngle.SetWidthChars(6);
        _orthoAngle.SetMaxWidthChars(6);
        _orthoAngle.SetAlignment(0.5f);
        _orthoAngle.SetValign(Gtk.Align.Center);
        _orthoAngle.SetTooltipText("Ortho angle: the sheet's base angle for Ortho");
        _orthoAngle.AddCssClass("rs-options-size");
        A11y.Label(_orthoAngle, "Ortho angle", "Ortho angle: the sheet's base angle for Ortho");
        _orthoAngle.OnActivate += (_, _) => CommitOrthoAngle();
        Gtk.EventControllerFocus focus = Gtk.EventControllerFocus.New();
        // Leaving the angle entry always commits; CommitOrthoAngle itself ignores text that is
        // unchanged or unreadable.
        focus.OnLeave += (_, _) =>
        {
            if (!_updating)
            {
                CommitOrthoAngle();
            }
        };
        _orthoAngle.AddController(focus);
        _orthoPick = Gtk.Button.NewWithLabel("Pick");
        _orthoPick.SetTooltipText("Pick Ortho Angle from Drawing");
        _orthoPick.AddCssClass("rs-ortho");
        _orthoPick.SetFocusOnClick(false);
        _orthoPick.SetValign(Gtk.Align.Center);
        A11y.Label(_orthoPick, "Pick Ortho Angle from Drawing", "Pick Ortho Angle from Drawing");
        _orthoPick.OnClicked += (_, _) => OrthoPickClicked?.Invoke();
        _orthoStep = Popup(PenRules.OrthoSteps.Select(PenRules.StepTitle).ToArray(), "Ortho step", column ? ColumnPopup : -1);
        _orthoStep.SetTooltipText("Ortho step");
        _orthoStep.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _orthoStep.GetSelected();
                if (at < PenRules.OrthoSteps.Count)
                {
                    AppSettings.OrthoStep = PenRules.OrthoSteps[(int)at];
                }
            }
        };
        // Shows a starting angle of 0 until the host sets the sheet's angle.
        SetOrthoAngle(0d);
        AddGroup(Opt.Ortho, 4, false,
            (null, new Gtk.Widget[] { _ortho }),
            (null, new Gtk.Widget[] { _orthoAngle, _orthoPick }),
            (null, new Gtk.Widget[] { _orthoStep }));

        _eraserMode = Popup(PenRules.EraserModes.Select(m => m.Item2).ToArray(), "Eraser mode", column ? ColumnPopup : -1);
        _eraserMode.SetTooltipText("Whole Markup erases every markup the eraser touches; Part of Stroke erases only the part of pen and highlighter strokes under it; Slice cuts pen strokes where a line you draw crosses them, and a click deletes a piece");
        _eraserMode.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _eraserMode.GetSelected();
                if (at < PenRules.EraserModes.Count)
                {
                    AppSettings.EraserMode = PenRules.EraserModes[(int)at].Item1;
                }
            }
        };
        _eraserSize = Popup(PenRules.EraserSizes.Select(PenRules.EraserSizeTitle).ToArray(), "Eraser size", column ? ColumnPopup : -1);
        _eraserSize.SetTooltipText("Eraser size: how wide the eraser is on screen");
        _eraserSize.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _eraserSize.GetSelected();
                if (at < PenRules.EraserSizes.Count)
                {
                    AppSettings.EraserSize = PenRules.EraserSizes[(int)at];
                }
            }
        };
        AddGroup(Opt.Eraser, 4, false, ("Mode", new Gtk.Widget[] { _eraserMode }), ("Size", new Gtk.Widget[] { _eraserSize }));

        _highlighterMode = Popup(PenRules.HighlighterModes.Select(m => m.Item2).ToArray(), "Highlighter mode", column ? ColumnPopup : -1);
        _highlighterMode.SetTooltipText("Auto highlights the text under a drag that starts on text and draws freehand anywhere else; Freehand always draws; Area drags a box");
        _highlighterMode.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _highlighterMode.GetSelected();
                if (at < PenRules.HighlighterModes.Count)
                {
                    AppSettings.HighlighterMode = PenRules.HighlighterModes[(int)at].Item1;
                }
            }
        };
        _highlighterSize = Popup(PenRules.HighlighterSizes.Select(PenRules.HighlighterSizeTitle).ToArray(), "Highlighter width", column ? ColumnPopup : -1);
        _highlighterSize.SetTooltipText("Highlighter width for freehand strokes");
        _highlighterSize.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "selected" && !_updating)
            {
                uint at = _highlighterSize.GetSelected();
                if (at < PenRules.HighlighterSizes.Count)
                {
                    AppSettings.HighlighterSize = PenRules.HighlighterSizes[(int)at];
                }
            }
        };
        AddGroup(Opt.Highlighter, 4, false, ("Mode", new Gtk.Widget[] { _highlighterMode }), ("Width", new Gtk.Widget[] { _highlighterSize }));

        // Loads the stored pen settings and saved favourites into the new widgets, once every pen
        // widget exists.
        SyncPen();
        SyncFavourites();
    }

    /// <summary>Shows the pen, ortho, eraser and highlighter settings.</summary>
    public void SyncPen()
    {
        // Reads AppSettings back into the pen, ortho, eraser and highlighter widgets. The previous
        // flag is restored afterwards, so this can run inside another update.
        bool was = _updating;
        _updating = true;
        try
        {
            _pressure.SetActive(AppSettings.PenPressure);
            _curve.SetSelected((uint)PenRules.CurveIndex(AppSettings.PenPressureCurve));
            _straighten.SetActive(AppSettings.PenStraighten);
            _shapes.SetActive(AppSettings.PenShapes);
            _nudge.SetActive(AppSettings.PenNudge);
            _nudgeRadius.SetSelected((uint)PenRules.NudgeRadiusIndex(AppSettings.PenNudgeRadius));
            // The nudge radius is only editable while nudge is on.
            _nudgeRadius.SetSensitive(AppSettings.PenNudge);
            _ortho.SetActive(AppSettings.Ortho);
            _orthoStep.SetSelected((uint)PenRules.StepIndex(AppSettings.OrthoStep));
            _eraserMode.SetSelected((uint)PenRules.EraserModeIndex(AppSettings.EraserMode));
            _eraserSize.SetSelected((uint)PenRules.EraserSizeIndex(AppSettings.EraserSize));
            _highlighterMode.SetSelected((uint)PenRules.HighlighterModeIndex(AppSettings.HighlighterMode));
            _highlighterSize.SetSelected((uint)PenRules.HighlighterSizeIndex(AppSettings.HighlighterSize));
            // Highlighter width has no use in area mode and eraser size none in slice mode, so
            // both are greyed out there.
            _highlighterSize.SetSensitive(AppSettings.HighlighterMode != "area");
            _eraserSize.SetSensitive(AppSettings.EraserMode != "slice");
        }
        finally
        {
            _updating = was;
        }
    }

    /// <summary>
    /// Shows an angle as formatted degrees with a degree sign and remembers it as the value to
    /// restore.
    /// </summary>
    public void SetOrthoAngle(double angle)
    {
        _orthoAngleShown = angle;
        bool was = _updating;
        _updating = true;
        try
        {
            _orthoAngle.SetText(PenRules.FormatDegrees(angle) + "°");
        }
        finally
        {
            _updating = was;
        }
    }

    private void CommitOrthoAngle()
    {
        // A readable angle that differs by more than 1e-9 is sent to the host and the text is left
        // as typed. Otherwise, for unreadable text or the same angle, the shown angle is written
        // back.
        if (PenRules.ParseDegrees(_orthoAngle.GetText()) is double angle && Math.Abs(angle - _orthoAngleShown) > 1e-9)
        {
            OrthoAngleChanged?.Invoke(angle);
            return;
        }
        SetOrthoAngle(_orthoAngleShown);
    }

    private void ShowSteadying(JsonObject s)
    {
        // A streamline value that is not a number counts as missing before the steadying index is
        // looked up.
        double? streamline = s["streamline"] is JsonValue value && value.TryGetValue(out double amount) ? amount : null;
        _steadying.SetSelected((uint)PenRules.SteadyingIndex(streamline));
        _penStyle = s;
        _penType.SetSelected((uint)PenRules.TypeIndex(s));
    }

    /// <summary>Rebuilds the favourite buttons when the saved favourites changed; a plus button while fewer than nine are saved.</summary>
    public void SyncFavourites()
    {
        // Each favourite pairs its index in the tool chest with its entry. The index is used for
        // rename and delete, while the button's tip number is its position in the row.
        List<(int, JsonObject)> favourites = PenRules.Favourites(AppSettings.ToolChestEntries);
        // Joins the indexes and full JSON, so any edit to a saved favourite rebuilds the row, and
        // nothing else does.
        string shown = string.Join("\n", favourites.Select(f => f.Item1.ToString() + ":" + f.Item2.ToJsonString()));
        if (shown == _favShown)
        {
            return;
        }
        _favShown = shown;
        while (_favRow.GetFirstChild() is Gtk.Widget child)
        {
            _favRow.Remove(child);
        }
        for (int i = 0; i < favourites.Count; i++)
        {
            (int index, JsonObject entry) = favourites[i];
            Gtk.Button b = Gtk.Button.New();
            b.SetChild(FavouriteLook(entry));
            b.AddCssClass("flat");
            b.AddCssClass("rs-fav");
            b.SetFocusOnClick(false);
            b.SetValign(Gtk.Align.Center);
            // Tips number the buttons from 1 by their position, matching the 1 to 9 shortcuts
            // named in the add button's tip.
            string tip = PenRules.Tip(entry, i + 1);
            b.SetTooltipText(tip);
            A11y.Label(b, tip, null);
            b.OnClicked += (_, _) => FavouriteApply?.Invoke(entry);
            Gtk.GestureClick menu = Gtk.GestureClick.New();
            // A secondary-button click (button 3) opens the Rename and Delete menu; a primary
            // click applies the favourite.
            menu.SetButton(3);
            menu.OnPressed += (_, _) => FavouriteMenu(b, index, entry);
            b.AddController(menu);
            _favRow.Append(b);
        }
        // The add button appears only while fewer than nine favourites exist.
        if (favourites.Count < 9)
        {
            Gtk.Button add = Gtk.Button.NewWithLabel("+");
            add.AddCssClass("flat");
            add.AddCssClass("rs-fav");
            add.SetFocusOnClick(false);
            add.SetValign(Gtk.Align.Center);
            if (add.GetChild() is Gtk.Label glyph)
            {
                OpticalCentre.Glyphs(glyph);
            }
            add.SetTooltipText("Save this pen as a favourite (1-9 choose them while the Pen is out)");
            A11y.Label(add, "Save this pen as a favourite", "Save this pen as a favourite (1-9 choose them while the Pen is out)");
            add.OnClicked += (_, _) => FavouriteAdd?.Invoke();
            _favRow.Append(add);
        }
    }

    /// <summary>A favourite's Rename and Delete menu; the choice runs once the popover has closed.</summary>
    private void FavouriteMenu(Gtk.Widget anchor, int index, JsonObject entry)
    {
        // The menu item only records its action and closes the popover; the action runs after
        // closing.
        Action? chosen = null;
        Gtk.Popover popover = Gtk.Popover.New();

        Gtk.Button Item(string text, Action run)
        {
            Gtk.Button item = Gtk.Button.NewWithLabel(text);
            item.AddCssClass("flat");
            item.OnClicked += (_, _) =>
            {
                chosen = run;
                popover.Popdown();
            };
            return item;
        }

        Gtk.Box box = Gtk.Box.New(Gtk.Orientation.Vertical, 2);
        box.SetMarginTop(4);
        box.SetMarginBottom(4);
        box.SetMarginStart(4);
        box.SetMarginEnd(4);
        box.Append(Item("Rename…", () => FavouriteRename?.Invoke(index, entry)));
        box.Append(Item("Delete", () => FavouriteDelete?.Invoke(index)));
        popover.SetChild(box);
        // The popover is parented to the favourite button by hand, so it must also be unparented
        // by hand when it closes.
        popover.SetParent(anchor);
        // On close, an idle callback at priority 200 unparents the popover and then runs the
        // chosen action, so rename or delete happen with the menu gone. It returns false so it
        // runs once.
        popover.OnClosed += (_, _) => GLib.Functions.IdleAdd(200, () =>
        {
            if (popover.GetParent() != null)
            {
                popover.Unparent();
            }
            chosen?.Invoke();
            return false;
        });
        popover.Popup();
    }

    /// <summary>A favourite's 16 px look: a dot in its colour, sized by its width and faded by its opacity, inside a faint ring.</summary>
    private static Gtk.Widget FavouriteLook(JsonObject entry)
    {
        // Draws a 16 × 16 RGBA icon pixel by pixel from the favourite's colour, width and opacity.
        var look = PenRules.Look(entry);
        Gdk.RGBA colour = MainWindow.Rgba(look.Item1);
        // Dot radius grows with width, clamped to 1.5 to 6. For example, width 2 gives 1 + 2.2 =
        // 3.2, width 10 is capped at 6, and width 0 is raised to 1.5.
        double radius = Math.Clamp(1d + look.Item2 * 1.1, 1.5, 6d);
        // Opacity is raised to at least 0.35, so faint favourites still show a visible dot.
        double alpha = Math.Clamp(look.Item3, 0.35, 1d);
        // The ring grey is light on a dark theme and dark on a light one.
        double ring = Chrome.IsDark ? 230 : 36;
        byte[] pixels = new byte[16 * 16 * 4];
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                double dx = x + 0.5 - 8d;
                double dy = y + 0.5 - 8d;
                double distance = Math.Sqrt(dx * dx + dy * dy);
                // The dot is fully on inside the radius and falls off over one pixel at its edge,
                // scaled by alpha. With radius 3.2, the pixel at (7,7) is 0.707 from the centre,
                // giving 3.7 − 0.707 > 1, so full coverage times alpha.
                double dot = Math.Clamp(radius + 0.5 - distance, 0d, 1d) * alpha;
                // The ring peaks at 7.2 px from the centre with at most 0.35 coverage and is
                // reduced where the dot covers. The pixel at (0,7) is about 7.52 out: 1 − 0.32 =
                // 0.68, times 0.35 ≈ 0.24, about 61 in alpha.
                double edge = Math.Clamp(1d - Math.Abs(distance - 7.2), 0d, 1d) * 0.35 * (1d - dot);
                double cover = dot + edge;
                int at = (y * 16 + x) * 4;
                if (cover > 0d)
                {
                    // Each channel is the coverage-weighted mix of dot colour and ring grey, and
                    // alpha is their total coverage. Pixels with no coverage stay fully
                    // transparent zeros.
                    pixels[at] = (byte)Math.Round((colour.Red * 255f * dot + ring * edge) / cover);
                    pixels[at + 1] = (byte)Math.Round((colour.Green * 255f * dot + ring * edge) / cover);
                    pixels[at + 2] = (byte)Math.Round((colour.Blue * 255f * dot + ring * edge) / cover);
                    pixels[at + 3] = (byte)Math.Round(cover * 255d);
                }
            }
        }
        // The stride is 64 bytes: 16 pixels of 4 bytes per row.
        Gtk.Image image = Gtk.Image.NewFromPaintable(Gdk.MemoryTexture.New(16, 16, Gdk.MemoryFormat.R8g8b8a8, GLib.Bytes.New(pixels), 64));
        image.SetPixelSize(16);
        return image;
    }

    /// <summary>
    /// The stamp button shows a small preview, the stamp's title and a chevron, and opens the stamp
    /// list popover that SetStamps fills.
    /// </summary>
    private void BuildStampButton(bool column)
    {
        _stampLabel.SetEllipsize(Pango.EllipsizeMode.End);
        _stampLabel.SetXalign(0f);
        _stampLabel.SetHexpand(true);
        _stampLabel.SetMaxWidthChars(18);
        _stampPreview.SetPixelSize(14);
        Gtk.Box content = Gtk.Box.New(Gtk.Orientation.Horizontal, 5);
        content.Append(_stampPreview);
        content.Append(_stampLabel);
        content.Append(Gtk.Image.NewFromIconName("pan-down-symbolic"));
        _stampButton.SetChild(content);
        _stampButton.SetTooltipText("Stamp to place: [ and ] step through the stamps");
        _stampButton.SetValign(Gtk.Align.Center);
        _stampButton.SetFocusOnClick(false);
        // 164 wide in the column and 176 in the row, the same widths as the stencil button.
        _stampButton.SetSizeRequest(column ? 164 : 176, -1);
        _stampButton.AddCssClass("rs-options-popup");
        A11y.Label(_stampButton, "Stamp", "Stamp to place: [ and ] step through the stamps");
        _stampButton.SetPopover(_stampPopover);
        AddGroup(Opt.Stamp, 4, false, (column ? "Stamp" : null, new Gtk.Widget[] { _stampButton }));
    }

    /// <summary>Shows the chosen stamp and rebuilds the stamp list when its rows changed.</summary>
    public void SetStamps(IReadOnlyList<StampRow> rows, string key)
    {
        // The label, preview and tooltip follow the chosen key on every call, with a fixed
        // fallback title when no row matches.
        int index = OptionsBarRules.StampIndex(rows, key);
        StampRow? row = index >= 0 ? rows[index] : null;
        _stampLabel.SetLabel(row?.Title ?? "APPROVED");
        ToolPreset? preset = row?.Entry;
        _stampPreview.SetFromPaintable(preset != null ? StampTexture?.Invoke(preset) : null);
        _stampButton.SetTooltipText("Stamp to place: [ and ] step through the stamps (" + (row?.Title ?? "APPROVED") + ")");
        // Row kinds, keys and titles plus the chosen key, joined with control characters, decide
        // whether the list is rebuilt. The key is included because the check mark depends on it.
        string shown = string.Join("\u0001", rows.Select(r => $"{(int)r.Kind}{r.Key}|{r.Title}")) + "\u0002" + key;
        if (shown == _stampRowsShown)
        {
            return;
        }
        _stampRowsShown = shown;
        _stampPopover.SetChild(BuildStampList(rows, key));
    }

    /// <summary>
    /// Builds one list row per stamp row: headings are inert, and other rows show a check for the
    /// chosen stamp, a preview when the row has a preset, and a title.
    /// </summary>
    private Gtk.Widget BuildStampList(IReadOnlyList<StampRow> rows, string key)
    {
        Gtk.ListBox list = A11y.Named(Gtk.ListBox.New(), "Stamps", null);
        list.SetSelectionMode(Gtk.SelectionMode.None);
        list.AddCssClass("rs-font-list");
        foreach (StampRow row in rows)
        {
            Gtk.ListBoxRow line = Gtk.ListBoxRow.New();
            if (row.Kind == StampRowKind.Header)
            {
                Gtk.Label heading = Gtk.Label.New(row.Title.ToUpperInvariant());
                heading.AddCssClass("rs-font-heading");
                heading.SetXalign(0f);
                line.SetChild(heading);
                line.SetSelectable(false);
                line.SetActivatable(false);
            }
            else
            {
                Gtk.Box box = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
                Gtk.Image check = Gtk.Image.New();
                // Only a Stamp row whose key equals the chosen key gets the check; other rows keep
                // an empty 12 px image so titles stay aligned.
                if (row.Kind == StampRowKind.Stamp && row.Key == key)
                {
                    check.SetFromIconName("object-select-symbolic");
                }
                check.SetPixelSize(12);
                box.Append(check);
                if (row.Entry is ToolPreset preset)
                {
                    Gtk.Image preview = Gtk.Image.New();
                    preview.SetFromPaintable(StampTexture?.Invoke(preset));
                    preview.SetPixelSize(16);
                    box.Append(preview);
                }
                Gtk.Label title = Gtk.Label.New(row.Title);
                title.SetXalign(0f);
                title.SetEllipsize(Pango.EllipsizeMode.End);
                title.AddCssClass("rs-font-item");
                box.Append(title);
                line.SetChild(box);
            }
            list.Append(line);
        }
        // A Stamp row with a preset is passed to StampChosen. A More row asks the host for more
        // stamps, anchored on the stamp button. Any other row only closes the popover.
        list.OnRowActivated += (_, e) =>
        {
            int at = e.Row.GetIndex();
            if (at < 0 || at >= rows.Count)
            {
                return;
            }
            StampRow row = rows[at];
            _stampPopover.Popdown();
            if (row.Kind == StampRowKind.Stamp && row.Entry is ToolPreset preset)
            {
                StampChosen?.Invoke(preset);
                return;
            }
            if (row.Kind == StampRowKind.More)
            {
                MoreStampsRequested?.Invoke(_stampButton);
            }
        };
        Gtk.ScrolledWindow scroller = Gtk.ScrolledWindow.New();
        scroller.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroller.SetMinContentWidth(240);
        scroller.SetMaxContentHeight(380);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(list);
        return scroller;
    }

    /// <summary>
    /// The stencil button shows a preview and a name but opens no popover of its own; a click asks
    /// the host to show its picker.
    /// </summary>
    private void BuildStencilButton(bool column)
    {
        _stencilLabel.SetEllipsize(Pango.EllipsizeMode.End);
        _stencilLabel.SetXalign(0f);
        _stencilLabel.SetHexpand(true);
        _stencilLabel.SetMaxWidthChars(18);
        _stencilPreview.SetPixelSize(16);
        Gtk.Box content = Gtk.Box.New(Gtk.Orientation.Horizontal, 5);
        content.Append(_stencilPreview);
        content.Append(_stencilLabel);
        content.Append(Gtk.Image.NewFromIconName("pan-down-symbolic"));
        _stencilButton.SetChild(content);
        _stencilButton.SetTooltipText(Stencils.Tip(null));
        _stencilButton.SetValign(Gtk.Align.Center);
        _stencilButton.SetFocusOnClick(false);
        _stencilButton.SetSizeRequest(column ? 164 : 176, -1);
        _stencilButton.AddCssClass("rs-options-popup");
        A11y.Label(_stencilButton, "Stencil", Stencils.Tip(null));
        _stencilButton.OnClicked += (_, _) => StencilPickerRequested?.Invoke();
        AddGroup(Opt.Stencil, 4, false, (column ? "Stencil" : null, new Gtk.Widget[] { _stencilButton }));
    }

    /// <summary>Shows the chosen stencil's name and preview; a preview that will not decode shows none.</summary>
    public void SetStencil(string? name, byte[]? png)
    {
        // A null, empty or whitespace-only name shows the prompt text instead.
        _stencilLabel.SetLabel(string.IsNullOrWhiteSpace(name) ? "Choose a stencil" : name);
        _stencilButton.SetTooltipText(Stencils.Tip(name));
        // The same array as last time, including null after null, skips decoding, while the label
        // and tip above still update.
        if (png == _stencilPng)
        {
            return;
        }
        _stencilPng = png;
        Gdk.Texture? texture = null;
        if (png != null)
        {
            try
            {
                // A PNG that fails to decode with a GLib or argument error leaves the preview
                // empty instead of throwing.
                texture = Gdk.Texture.NewForPixbuf(ThumbnailTextures.Decode(png));
            }
            catch (Exception e) when (e is GLib.GException or ArgumentException)
            {
                texture = null;
            }
        }
        _stencilPreview.SetFromPaintable(texture);
    }

    /// <summary>
    /// Used by MeasureTitleColumn through RowRules: it sets the caption to the upper-case title,
    /// just as Show would display it, and returns its natural width. The caller restores the real
    /// label afterwards.
    /// </summary>
    private double MeasureCaption(string name)
    {
        _caption.SetLabel(name.ToUpperInvariant());
        _caption.Measure(Gtk.Orientation.Horizontal, -1, out _, out int natural, out _, out _);
        return natural;
    }
}
