/*
 * Builds and drives the tool options bar above the drawing. OptionsStateNow decides which
 * controls, title and style the row should show for the current tool or the current selection;
 * UpdateOptions hands that state to the OptionsPanel, fills the stamp and stencil pickers and sets
 * the row's visibility. A coalesced idle fit then sizes the controls to the row width and, when a
 * reveal is pending, starts a short width animation. OptionsRowMoved keeps the floating panels,
 * their shades and the page views pushed down by the row's height, and tells the pages only when
 * that height changes.
 */
using Gdk;
using Gio;
using Gtk;
using GObject;
using GtkWindow = Gtk.Window;
using System.Text.Json;
using System.Text.Json.Nodes;
using AW = Adw.Window;

namespace Allelin;

// The contextual options bar and everything that moves it.
internal sealed partial class MainWindow
{
    private OptionsPanel _options;
    // The tool options bar's scroller and its reveal.
    private ScrolledWindow _optionsScroller;
    /// <summary>
    /// _optionsFitQueued folds repeated fit requests into one idle callback; _optionsRevealPending
    /// tells that callback to start the reveal animation after fitting.
    /// </summary>
    private bool _optionsFitQueued, _optionsRevealPending;
    /// <summary>
    /// GLib source id of the running reveal timer, 0 when no reveal is running.
    /// </summary>
    private uint _optionsRevealSource;

    private Widget BuildOptionsRow()
    {
        _options = new OptionsPanel(OptionsPanel.Mode.Row, ApplyAndReflectStyle);
        _options.StampChosen = PickStamp;
        _options.MoreStampsRequested = p => ShowMoreStamps(p);
        _options.StampTexture = StampPickerTexture;
        _options.StencilPickerRequested = ShowStencilPicker;
        HookFillGap();
        HookPen();
        _optionsScroller = ScrolledWindow.New();
        _optionsScroller.AddCssClass("rs-options-bar");
        // External still lets the row scroll sideways without showing a scrollbar, and Never stops
        // vertical scrolling, so the row stays a single line at the 32-pixel height requested
        // next.
        _optionsScroller.SetPolicy(PolicyType.External, PolicyType.Never);
        _optionsScroller.SetSizeRequest(-1, 32);
        _optionsScroller.SetVexpand(false);
        _optionsScroller.SetChild(_options.Widget);

        // The adjustment's "upper" is the width of the scrollable content, so a change there means
        // the controls were rebuilt or resized and the title column has to be measured again.
        Gtk.Adjustment adj = _optionsScroller.GetHadjustment();
        adj.OnNotify += (_, args) =>
        {
            if (args.Pspec.GetName() != "upper") return;
            RemeasureOptionsTitle();
        };

        // Measured at map and again on any font change.
        _optionsScroller.OnMap += (_, _) => RemeasureOptionsTitle();
        Gtk.Settings? settings = Gtk.Settings.GetDefault();
        if (settings != null)
        {
            void OnFontName(GObject.Object _, GObject.Object.NotifySignalArgs args)
            {
                if (args.Pspec.GetName() == "gtk-font-name") RemeasureOptionsTitle();
            }
            // The default Gtk.Settings outlives this window, so the handler is removed on close or
            // it would keep calling into a closed window.
            void UnhookSettings() => settings.OnNotify -= OnFontName;
            settings.OnNotify += OnFontName;
            Closed += UnhookSettings;
        }
        // A reveal timer still running at close is removed so it stops ticking.
        Closed += StopOptionsReveal;

        return _optionsScroller;
    }

    // Remeasures the title column from the current option texts and refits.
    private void RemeasureOptionsTitle()
    {
        if (_closed) return;
        _options.MeasureTitleColumn();
        QueueFitOptions();
        if (Program.Debug) Console.Error.WriteLine(OptionsRowLine);
    }

    // What the row should show now: the current tool's options with nothing selected, the
    // selection's otherwise.
    internal OptionsView OptionsStateNow()
    {
        bool visible = EditionRules.ShowStyleStrip(Edition.IsPro) && _loaded;

        // With nothing selected the row describes what the current tool will draw next.
        if (_selection.Length == 0)
        {
            var info = Tools.Find(_tool);
            var tools = AppSettings.ToolStyle(_tool);
            var pres = PresetStyle;
            var toolStyle = Styles.Merge(Styles.ToolBase(_tool), tools, pres);
            // When the row is hidden by the edition rule or because nothing is loaded, the list is
            // empty, which later hides the row.
            var shown = visible
                ? OptionsModel.For(_tool, placed: false)
                    .Concat(OptionsBarRules.ToolGroups(_tool).Select(g => (Opt)g)).ToList()
                : new List<Opt>();

            // A stamp toolbar starts with its picker at the left.
            if (visible && _tool == "stamp" && Allowed(Command.Stamps)) shown.Insert(0, Opt.Stamp);

            if (visible && _tool == "stencil") shown.Insert(0, Opt.Stencil);

            return new OptionsView(info?.Title ?? _tool, shown, toolStyle, false, _tool == "stamp");
        }

        // The selected markup objects are used only when they match the selection exactly, one for
        // one by id; otherwise type, subject and style come from the page's summary.
        bool activated = _selected.Count == _selection.Length
        && _selected.Count > 0 && _selected.All(m => _selection.Contains(S(m, "id")));
        string type = activated ? S(_selected[0], "type") : SummaryText("type");
        // One markup shows its own type; several matched markups show OptionsModel.SharedType of
        // their types; several unmatched ones show "multiple".
        string shared = _selection.Length == 1 ? type
        : activated ? OptionsModel.SharedType(_selected.Select(m => S(m, "type")))
        : "multiple";
        // Three selected markups give the title "3 markups"; a single one shows its subject, or
        // when that is empty the title of the tool for its type, or the type string itself.
        string title = _selection.Length != 1 ? $"{_selection.Length} markups"
        : (activated ? S(_selected[0], "subject") : SummaryText("subject")) is { Length: > 0 } subject ? subject
        : Tools.Find(shared)?.Title ?? shared;
        JsonObject? style = activated
        ? _selected[0]["style"] as JsonObject
        : SummaryStyle();
        return new OptionsView(title,
                        visible ? OptionsModel.For(shared, placed: true) : Array.Empty<Opt>(),
                        style ?? new JsonObject(), true,
                        shared == "stamp");
    }

    /// <summary>
    /// Gives "" when there is no summary or the property is missing or not a string.
    /// </summary>
    private string SummaryText(string name) =>
        _summary is JsonElement s && s.TryGetProperty(name, out var v) &&
        v.ValueKind == JsonValueKind.String
        ? v.GetString()! : "";

    /// <summary>
    /// Parses the summary's style into a new JsonObject, or null when it is missing or not an
    /// object.
    /// </summary>
    private JsonObject? SummaryStyle() =>
        _summary is JsonElement s && s.TryGetProperty("style", out var v) &&
        v.ValueKind == JsonValueKind.Object
        ? JsonNode.Parse(v.GetRawText()) as JsonObject : null;

    private void UpdateStyleStrip() => UpdateOptions();

    // Recomputes the content, then relays: the fitting only makes sense for the
    // options this state describes, and reading the container width is safe from a
    // signal (unlike measuring text). A fit run ahead of Recompute would work from
    // the previous state's controls and leave the new ones unsized.
    private void UpdateOptions()
    {
        // Null until BuildOptionsRow has run, so early calls do nothing.
        if (_optionsScroller == null) return;
        var state = OptionsStateNow();
        // The row gives way while the palette is out or the properties take the selection over.
        var rowContent = PaletteOut || DockLayout.SelectionYieldsToProperties(_selection.Length != 0, PropertiesShowing)
            ? state with { Opts = Array.Empty<Opt>() }
            : state;
        // Show builds the controls and reports whether this change should begin a reveal.
        bool revealing = _options.Show(rowContent);

        // Must run after Show, which builds the controls these fill.
        if (rowContent.Opts.Contains(Opt.Stamp))
            _options.SetStamps(StampPickerRows(), StampPickerKey);

        if (rowContent.Opts.Contains(Opt.Stencil))
            _options.SetStencil(StencilName, StencilThumb);
        _options.SetLocked(StandardsLockedOpts(), Standards.LockTip);

        _optionsOpts = rowContent.Opts;
        ApplyOptionsRowShown();
        // Any earlier animation is stopped; the row collapses to width 0 when it will animate, or
        // stays full width (null) when not, and the animation itself waits for the queued fit so
        // it grows from fitted controls.
        if (revealing)
        {
            StopOptionsReveal();
            double full = RowRules.GroupsWidth(OptionsRowWidth, _options.TitleColumn);
            bool reveals = RowRules.Reveals(rowContent.Opts.Count > 0, true, !Chrome.AnimationsEnabled, Mapped, full);
            _options.SetReveal(reveals ? 0 : null);
            _optionsRevealPending = reveals;
        }
        QueueFitOptions();

        ToolPalette.Mirror(this);
    }

    private bool PropertiesShowing => _inspectorOn;

    private void ApplyOptionsRowShown()
    {
        if (_optionsScroller == null || _presenting) return;
        bool shown = DockLayout.OptionsRowShown(AppSettings.ToolbarPosition, _optionsOpts.Count > 0);
        if (_optionsScroller.GetVisible() != shown) _optionsScroller.SetVisible(shown);
        OptionsRowMoved(force: false);
    }

    /// <summary>
    /// When the scroller sits directly on _stage, the stage's width is used as the row's width;
    /// with no scroller the width is 0.
    /// </summary>
    private int OptionsRowWidth =>
        _optionsScroller is not null && SameWidget(_optionsScroller.GetParent(), _stage)
            ? _stage.GetWidth() : _optionsScroller?.GetWidth() ?? 0;

    /// <summary>
    /// Passes 32, the row height requested in BuildOptionsRow, and counts the row only while it is
    /// visible and not presenting.
    /// </summary>
    private int OptionsCover =>
        (int)DockLayout.TopCover(
            _optionsScroller is not null && SameWidget(_optionsScroller.GetParent(), _stage),
            (_optionsScroller?.GetVisible() ?? false) && !_presenting, 32, false, false);

    private void OptionsRowMoved(bool force = false)
    {
        int cover = OptionsCover;
        // The floats and shades are moved even before the page is ready, and only when their
        // margin differs.
        foreach (Widget w in new Widget[] { _leftFloat, _rightFloat, _leftShade, _rightShade })
            if (w.GetMarginTop() != cover) w.SetMarginTop(cover);
        if (!_pageReady) return;

        // The second view gets its own cover only while the split is open and its page is ready;
        // otherwise it is 0.
        int second = !_split.IsOpen || !_split.SecondReady ? 0 :
            (int)DockLayout.TopCover(true, cover > 0, cover, true,
                _split.Orientation == SplitOrientation.Vertical);
        // The pages are told only when a cover changes.
        if (!force && _topCoverSent.Item1 == cover && _topCoverSent.Item2 == second) return;
        _topCoverSent = (cover, second);

        RunScriptAsync(DockLayout.TopCoverPixelsScript(cover) + "; 0");
        if (_split.IsOpen && _split.SecondReady)
            ExecOn(_web2!, DockLayout.TopCoverPixelsScript(second));
    }

    private void QueueFitOptions()
    {
        // While a fit is already queued, later requests join it instead of queueing another.
        if (_optionsFitQueued || _closed) return;
        _optionsFitQueued = true;
        // Priority 100 is GLib's high idle priority; the callback returns false, so it runs once
        // per queue.
        GLib.Functions.IdleAdd(100, () =>
        {
            _optionsFitQueued = false;
            if (_closed) return false;
            _options.Fit(OptionsRowWidth, _optionsOpts);
            if (_optionsRevealPending) StartOptionsReveal();
            return false;
        });
    }

    // Grows the row to its full width over 140 ms, one step per frame.
    private void StartOptionsReveal()
    {
        _optionsRevealPending = false;
        StopOptionsReveal();
        double full = RowRules.GroupsWidth(OptionsRowWidth, _options.TitleColumn);
        // With nothing to grow or animations off, the row goes straight to full width.
        if (full <= 0 || !Chrome.AnimationsEnabled) { _options.SetReveal(null); return; }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        _options.SetReveal(0);
        // Ticks every 16 ms at default priority, about one per frame; t runs from 0 to 1 over 140
        // ms, so at 70 ms t is 0.5 and the width is RowRules.RevealWidth(full, 0.5), rounded.
        _optionsRevealSource = GLib.Functions.TimeoutAdd(0, 16, () =>
        {
            if (_closed) return false;
            double t = clock.Elapsed.TotalMilliseconds / 140;
            if (t >= 1) { _optionsRevealSource = 0; _options.SetReveal(null); return false; }
            _options.SetReveal((int)Math.Round(RowRules.RevealWidth(full, t)));
            return true;
        });
    }

    private void StopOptionsReveal()
    {
        if (_optionsRevealSource == 0) return;
        GLib.Functions.SourceRemove(_optionsRevealSource);
        _optionsRevealSource = 0;
        // Restores full width so a stopped animation never leaves the row partly shown.
        if (!_closed) _options.SetReveal(null);
    }

    /// <summary>
    /// "hidden" when the row has no options, whatever the panel last showed.
    /// </summary>
    internal string OptionsShown => _optionsOpts.Count > 0 ? _options.Shown : "hidden";

    internal string OptionsRowLine => FormattableString.Invariant(
        $"[options] row height {_optionsScroller.GetHeight()} title column {12}+{_options.TitleColumn} first control x {RowRules.AnchorX(_options.TitleColumn)} shown {OptionsShown}");
}
