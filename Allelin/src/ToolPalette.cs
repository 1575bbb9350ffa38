using System.Text.Json.Nodes;
using Gdk;
using Gtk;

namespace Allelin;

/// <summary>
/// The detachable tool tray: the tools in grids of four columns above the
/// options panel, for whichever document window is active. Pinned above its
/// window; it follows the user as they switch documents and closes with the
/// last one. One shared instance serves every window.
/// </summary>
internal sealed class ToolPalette
{
    /// <summary>
    /// Created on the first Show and never released, so its setting subscriptions are made once and
    /// stay live.
    /// </summary>
    private static ToolPalette? _shared;
    private readonly Window _window;
    private readonly OptionsPanel _options;
    private readonly Dictionary<string, ToggleButton> _tools = new();
    private MainWindow? _target;
    /// <summary>
    /// _syncing mutes the toggle handler while mirroring; _stickyPress carries the capture-phase
    /// press verdict over to the toggle that follows.
    /// </summary>
    private bool _syncing, _stickyPress;

    /// <summary>
    /// GridWidth is four cells plus three gaps: 52 × 4 + 2 × 3 = 214 px.
    /// </summary>
    private const int Cell = 52, CellHeight = 30, Gap = 2, GridWidth = Cell * 4 + Gap * 3,
        BarHeight = 24;

    /// <summary>Whether the palette is currently showing.</summary>
    public static bool IsOut =>
        Edition.IsPro && _shared is { } shared && shared._window.GetVisible();

    /// <summary>Re-tips every open palette's controls after a shortcut change.</summary>
    public static void Retip(IReadOnlyDictionary<string, string> names)
    {
        if (_shared is { } shared) MainWindow.RetipTree(shared._window, names);
    }

    /// <summary>Docks the palette when it is showing, otherwise opens it on <paramref name="from"/>.</summary>
    public static void Toggle(MainWindow from)
    {
        if (IsOut) Dock(); else Show(from, true);
    }

    /// <summary>
    /// Opens the one palette window on <paramref name="from"/> when the edition
    /// has it; <paramref name="remember"/> saves it as shown in the settings.
    /// </summary>
    public static void Show(MainWindow from, bool remember)
    {
        if (!Edition.IsPro) return;
        _shared ??= new ToolPalette();
        // Restore passes false, because the saved setting already says shown.
        if (remember) AppSettings.ToolPaletteVisible = true;
        // The target is set before mirroring and broadcasting, so both read the new window.
        _shared._target = from;
        _shared._window.SetTransientFor(from.Window);
        _shared._window.SetVisible(true);
        _shared.MirrorFrom(from);
        // Runs after the window is visible, so each window sees IsOut as true.
        Broadcast();
    }

    /// <summary>Closes the palette and saves it as docked.</summary>
    public static void Dock()
    {
        // The setting is saved even when the palette is already hidden; Stow then returns without
        // broadcasting.
        AppSettings.ToolPaletteVisible = false;
        Stow();
    }

    private static void Stow()
    {
        // Stow leaves the saved setting alone, so a palette hidden by an edition change or the
        // last window closing comes back through Restore.
        if (_shared?._window is not { } window || !window.GetVisible()) return;
        window.SetVisible(false);
        Broadcast();
    }

    /// <summary>Puts the palette back on a window coming up while it was saved out.</summary>
    public static void Restore(MainWindow window)
    {
        // The window must still be open; a palette already out is left where it is.
        if (!Edition.IsPro || !AppSettings.ToolPaletteVisible || IsOut || !App.Current.Windows.Contains(window)) return;
        Show(window, remember: false);
    }

    /// <summary>Hides the palette when the edition loses it, otherwise restores it on the active window.</summary>
    public static void EditionChanged()
    {
        if (!Edition.IsPro) { Stow(); return; }
        if ((App.Current.ActiveWindow ?? App.Current.Windows.LastOrDefault()) is { } window)
            Restore(window);
    }

    /// <summary>Called as window focus changes, so the palette targets the active document.</summary>
    public static void Follow(MainWindow window)
    {
        // The target moves even while hidden, so Mirror and WindowClosed compare against the
        // window the user is on.
        if (_shared?._window is not { } palette || _shared._target == window) return;
        _shared._target = window;
        if (!palette.GetVisible()) return;
        palette.SetTransientFor(window.Window);
        _shared.MirrorFrom(window);
    }

    /// <summary>Re-targets the palette off a closing document; it closes with the last one.</summary>
    public static void WindowClosed(MainWindow window)
    {
        if (_shared?._window is not { } palette || _shared._target != window) return;
        var next = App.Current.Windows.LastOrDefault(w => w != window);
        _shared._target = next;
        // The last window closing only stows, so the saved shown state survives for the next
        // window.
        if (next == null) { Stow(); return; }
        if (palette.GetVisible())
        {
            palette.SetTransientFor(next.Window);
            _shared.MirrorFrom(next);
        }
    }

    /// <summary>Re-reads the followed window after it changed the active tool or a colour.</summary>
    public static void Mirror(MainWindow window)
    {
        if (_shared is { } shared && shared._target == window && shared._window.GetVisible())
            shared.MirrorFrom(window);
    }

    private static void Broadcast()
    {
        foreach (var window in App.Current.Windows) window.PaletteChanged();
    }

    private ToolPalette()
    {
        _window = Window.New();
        _window.SetTitle("Tools");
        _window.SetIconName("com.eldenor.Allelin");
        _window.SetResizable(false);
        _window.AddCssClass("rs-palette");

        // Returning true stops the default close, so the shared window is hidden rather than
        // destroyed and can be shown again.
        _window.OnCloseRequest += (_, _) => { Dock(); return true; };

        _window.SetTitlebar(SlimBar("Tools", dock: Dock, dockTip: PopOutRules.PaletteDockTooltip()));

        var column = Box.New(Orientation.Vertical, 8);
        column.AddCssClass("rs-palette-column");
        column.SetMarginTop(4);
        column.SetMarginBottom(8);
        column.SetMarginStart(8);
        column.SetMarginEnd(8);

        // The tools other than the measuring ones, a rule, then the measuring
        // tools under their caption.
        column.Append(ToolGrid(Tools.All.Where(t => t.Group != ToolGroup.Measure)));
        column.Append(Hairline());
        column.Append(Chrome.Caption("Measure"));
        column.Append(ToolGrid(Tools.All.Where(t => t.Group == ToolGroup.Measure)));
        column.Append(Hairline());
        column.Append(Chrome.Caption("Style"));

        // Every callback goes through the current target, so edits land in the followed window and
        // do nothing while there is none.
        _options = new OptionsPanel(OptionsPanel.Mode.Column, style => _target?.PaletteApplyStyle(style));
        _options.GapChanged = gap => AppSettings.FillGap = gap;
        _options.LeaderClicked = () => _target?.PaletteAddLeader();
        _options.StampChosen = p => _target?.PickStamp(p);
        _options.MoreStampsRequested = anchor => _target?.ShowMoreStamps(anchor);
        _options.StampTexture = MainWindow.StampPickerTexture;
        _options.StencilPickerRequested = () => _target?.ShowStencilPicker();
        AppSettings.FillGapChanged += () => _options.SetGap(AppSettings.FillGap);
        _options.FavouriteApply = entry => _target?.ApplyPenFavourite(entry);
        _options.FavouriteAdd = () => _target?.AddPenFavouriteAsync();
        _options.FavouriteRename = (i, entry) => _target?.RenamePenFavouriteAsync(i, entry);
        // Deleting a favourite touches only the settings, with no window involved.
        _options.FavouriteDelete = AppSettings.RemoveToolChestEntry;
        _options.OrthoAngleChanged = deg => _target?.SetOrthoAngle(deg);
        _options.OrthoPickClicked = () => _target?.PickOrthoAngle();
        AppSettings.PenChanged += () => _options.SyncPen();
        AppSettings.OrthoChanged += () => _options.SyncPen();
        AppSettings.Changed += () => _options.SyncFavourites();
        // Matches the tool grid width so the column keeps one width.
        _options.Widget.SetSizeRequest(GridWidth, -1);
        _options.Widget.SetHalign(Align.Start);
        column.Append(_options.Widget);

        _window.SetChild(column);
        A11y.LabelTree(column);
    }

    /// <summary>
    /// The pinned docks' shared flat title strip: the window's close control at
    /// the leading edge, a <paramref name="caption"/> beside it, an empty title
    /// cell, and, when <paramref name="dock"/> is given, a dock button at the
    /// trailing edge.
    /// </summary>
    /// <remarks>
    /// The caption is tied to the strip's close glyph through
    /// <see cref="CapLine"/>.
    /// </remarks>
    internal static HeaderBar SlimBar(string caption, Action? dock = null, string dockTip = "")
    {
        var bar = HeaderBar.New();
        bar.AddCssClass("flat");
        bar.AddCssClass("rs-palette-bar");
        bar.SetShowTitleButtons(true);
        // Only a close control, on the leading edge.
        bar.SetDecorationLayout("close:");
        if (caption.Length > 0)
        {
            var label = Chrome.Caption(caption);
            label.SetMarginStart(10);
            label.SetValign(Align.Center);
            // The close glyph may not exist until the bar is mapped, so it is looked up lazily.
            CapLine.Caption(label, bar, () => CloseGlyph(bar));
            bar.PackStart(label);
        }
        // An empty title widget keeps the window title out of the strip.
        bar.SetTitleWidget(Box.New(Orientation.Horizontal, 0));
        if (dock is not null) bar.PackEnd(DockButton(dock, dockTip));
        return bar;
    }

    /// <summary>
    /// The strip's mapped close glyph inside its window controls; null when
    /// there is none yet.
    /// </summary>
    private static Widget? CloseGlyph(Widget bar)
    {
        var controls = Find(bar, w => w is WindowControls);
        if (controls == null) return null;
        return Find(controls, w => w is Image && w.GetMapped());
    }

    /// <summary>
    /// The strip's dock action: a button carrying the shared pop-out glyph
    /// (<see cref="PopOutGlyphArea"/>) and a "Dock" label.
    /// </summary>
    private static Button DockButton(Action dock, string dockTip)
    {
        var button = Button.New();
        var content = Box.New(Orientation.Horizontal, 4);
        content.Append(PopOutGlyphArea.New(true, 14));
        content.Append(Label.New("Dock"));
        button.SetChild(content);
        button.AddCssClass("rs-dock-button");
        button.SetValign(Align.Center);
        // Clicking keeps keyboard focus where it was.
        button.SetFocusOnClick(false);
        if (dockTip.Length > 0)
            button.SetTooltipText(dockTip);
        A11y.Label(button, dockTip.Length > 0 ? dockTip : "Dock");
        button.OnClicked += (_, _) => dock();
        return button;
    }

    /// <summary>
    /// A slim dock strip — title buttons on the leading edge, then
    /// <paramref name="slot"/> beside a dock action — for panels that
    /// keep their whole area for content.
    /// </summary>
    internal static Widget SlimLine(Box slot, Action dock, string dockTip)
    {
        var line = Box.New(Orientation.Horizontal, 0);
        line.AddCssClass("rs-panel-line");
        var controls = WindowControls.New(PackType.Start);
        controls.SetDecorationLayout("close:");
        controls.SetValign(Align.Center);
        line.Append(controls);
        slot.SetHexpand(true);
        slot.SetValign(Align.Center);
        line.Append(slot);
        line.Append(DockButton(dock, dockTip));
        // Wrapped in a WindowHandle so the strip drags the window like a title bar.
        var line_ = WindowHandle.New();
        line_.AddCssClass("rs-palette-bar");
        line_.SetChild(line);
        return line_;
    }

    /// <summary>
    /// A hairline rule the width of the palette grid, for separating the tool
    /// groups inside each column.
    /// </summary>
    private static Widget Hairline()
    {
        var rule = Separator.New(Orientation.Horizontal);
        rule.AddCssClass("rs-tool-rule");
        rule.SetSizeRequest(GridWidth, 1);
        rule.SetHalign(Align.Start);
        rule.SetMarginTop(2);
        rule.SetMarginBottom(2);
        return rule;
    }

    private Grid ToolGrid(IEnumerable<ToolInfo> tools)
    {
        var grid = Grid.New();
        grid.SetRowSpacing(2);
        grid.SetColumnSpacing(2);
        grid.SetHalign(Align.Start);
        var i = 0;
        foreach (var tool in tools)
        {
            // The text glyph stays as the label when the tool has no vector icon.
            var button = ToggleButton.NewWithLabel(tool.Glyph);
            button.AddCssClass("flat");
            button.AddCssClass("rs-tool");
            // The reel's own vector glyphs recoloured — no theme bitmap, so the
            // palette tools share the header's exact drawing.
            if (ToolIconDraw.ButtonIcon(button, tool.Name, 18) is { } picture)
                button.SetChild(picture);
            button.SetSizeRequest(Cell, CellHeight);
            button.SetFocusOnClick(false);
            button.SetTooltipText(tool.Key.Length > 0 ? $"{tool.Title} ({tool.Key})" : tool.Title);
            A11y.Role(button, Gtk.AccessibleRole.Radio);
            A11y.Label(button, AccessibleText.Tool(tool));
            // Every button, across both grids, joins the first one's group, so exactly one tool
            // shows active at a time.
            if (_tools.Count > 0) button.SetGroup(_tools.Values.First());
            // A shift-press or a press of at least two clicks marks the press as
            // sticky; it is classified in the capture phase, before the toggle fires.
            var press = GestureClick.New();
            // Capture phase sees the press before the button handles the click and toggles.
            press.SetPropagationPhase(PropagationPhase.Capture);
            press.OnPressed += (g, e) =>
            {
                var shift = (g.GetCurrentEventState() & ModifierType.ShiftMask) != 0;
                _stickyPress = shift || e.NPress >= 2;
                // A sticky press on the active tool latches it: the toggle stays
                // inert, so this press is what turns it sticky.
                if (button.GetActive() && _stickyPress
                    && _target is { } target && target.PaletteTool == tool.Name && !target.PaletteSticky)
                    target.PaletteChooseTool(tool.Name, true);
            };
            button.AddController(press);
            button.OnToggled += (_, _) =>
            {
                // Only the newly active button acts; the previous one's deactivation toggle is
                // ignored.
                if (_syncing || !button.GetActive()) return;
                _target?.PaletteChooseTool(tool.Name, _stickyPress);
                // Reset so the next toggle starts non-sticky.
                _stickyPress = false;
            };
            _tools[tool.Name] = button;
            // Four per row, so the sixth tool (i = 5) goes to column 1, row 1.
            grid.Attach(button, i % 4, i / 4, 1, 1);
            i++;
        }
        return grid;
    }

    private void MirrorFrom(MainWindow w)
    {
        // Mirroring sets buttons active, and without the flag each SetActive would send the tool
        // back to the window; finally clears it even if a step throws.
        _syncing = true;
        try
        {
            var live = w.PaletteHasDocument;
            foreach (var (name, button) in _tools)
            {
                button.SetActive(name == w.PaletteTool);
                // A latched tool carries the sticky style.
                if (name == w.PaletteTool && w.PaletteSticky) button.AddCssClass("rs-sticky");
                else button.RemoveCssClass("rs-sticky");
                // With no document, every tool and the options panel go insensitive.
                button.SetSensitive(live);
            }
            _options.Widget.SetSensitive(live);
            _options.SetOrthoAngle(w.OrthoAngleShown);
            var options = w.OptionsStateNow();
            _options.Show(options);
            // The stamp picker rows live on the target window, so they are
            // pushed in while the stamp option shows.
            if (options.Opts.Contains(Opt.Stamp))
                _options.SetStamps(w.StampPickerRows(), w.StampPickerKey);
            // The same for the stencil: its name and thumbnail are the
            // active window's, so the panel mirrors them in for the palette.
            if (options.Opts.Contains(Opt.Stencil))
                _options.SetStencil(w.StencilName, w.StencilThumb);
            // The Standards lock mirror: the greyed opts come from the
            // followed window, whose palette this is.
            _options.SetLocked(w.StandardsLockedOpts(), Standards.LockTip);
        }
        finally { _syncing = false; }
    }

    /// <summary>Depth-first search over a widget subtree; null when nothing matches.</summary>
    internal static Widget? Find(Widget w, Func<Widget, bool> match)
    {
        // Checks children only, never w itself, depth-first in sibling order.
        for (var c = w.GetFirstChild(); c != null; c = c.GetNextSibling())
        {
            if (match(c)) return c;
            if (Find(c, match) is { } found) return found;
        }
        return null;
    }
}
