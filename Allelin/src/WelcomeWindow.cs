/*
 * Builds and runs one shared start-up chooser window. It is a fixed 760×480 page with a drawn grid
 * backdrop, open buttons and a drop zone on the left, and a panel of recent-document cards with
 * footer links on the right. The static Show and ShowForNewTab create the single instance on
 * demand and record an optional tab host. Buttons, shortcuts, card clicks, drops and the sample
 * card all lead into Open or OpenSetAsync, which route into that host's tabs or into windows. The
 * card grid is rebuilt from the recents store when the store changes, the window becomes active or
 * the chooser is shown again, but each rebuild waits while a card's context menu is open.
 * Destroying the window unhooks its store, edition and style handlers and clears the shared
 * instance.
 */
using System.Runtime.InteropServices;
using Adw;
using Cairo;
using Gdk;
using Gio;
using GLib;
using Gtk;
using Pango;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using Task = System.Threading.Tasks.Task;
using Window = Adw.Window;

namespace Allelin;

/// <summary>
/// The launch chooser. The left panel is a blueprint drawing lit from a glow
/// point, with the app's name, edition and version, the open actions and a
/// drop zone. The right panel holds the optional sample card, the recents
/// grid and a footer with the sync join, the user guide and release notes.
/// </summary>
internal sealed class WelcomeWindow
{
    /// <summary>
    /// The live chooser. Show creates it when null and the destroy handler resets it, so the
    /// statics reach at most one instance at a time.
    /// </summary>
    private static WelcomeWindow? _shared;
    /// <summary>
    /// Set while a close waits in the idle queue, so repeated DismissSoon calls before it runs
    /// queue a single close rather than several.
    /// </summary>
    private static bool _dismissQueued;
    /// <summary>The tab host a new-tab chooser opens its pick into, or null.</summary>
    private static TabHost? _tabHost;
    private readonly Adw.ApplicationWindow _window;
    /// <summary>
    /// Assigned in BuildLeft; the null-forgiving initializer covers the moment before the
    /// constructor reaches that call.
    /// </summary>
    private Gtk.Label _profile = null!;
    /// <summary>
    /// The card whose context menu was opened last. The card.open, card.reveal and card.remove
    /// actions act on it, because the menu entries carry no target of their own.
    /// </summary>
    private RecentItem? _menuItem;
    /// <summary>
    /// The popover currently up, or null. While it is set, a grid rebuild is deferred, since
    /// rebuilding would remove the card the popover is parented to.
    /// </summary>
    private Gtk.PopoverMenu? _openMenu;
    /// <summary>
    /// Records that a rebuild was requested while a menu was open, so the menu's close handler can
    /// run it afterwards.
    /// </summary>
    private bool _reloadPending;
    /// <summary>
    /// Set once by the destroy handler, so queued reloads or late callbacks that run after
    /// destruction return early instead of touching torn-down widgets.
    /// </summary>
    private bool _closed;

    // The dropped file list is walked natively.
    [DllImport("libgtk-4.so.1")] private static extern nint gdk_file_list_get_files(nint fileList);
    /// <summary>
    /// g_slist_free releases only the list nodes; the GFile objects the nodes point to are not
    /// freed by it.
    /// </summary>
    [DllImport("libglib-2.0.so.0")] private static extern void g_slist_free(nint list);
    /// <summary>
    /// Returns a newly allocated local path, or NULL when the GFile has no local path; the caller
    /// must release it with g_free.
    /// </summary>
    [DllImport("libgio-2.0.so.0")] private static extern nint g_file_get_path(nint file);
    [DllImport("libglib-2.0.so.0")] private static extern void g_free(nint memory);

    /// <summary>
    /// Whether the chooser is up.
    /// </summary>
    public static bool IsVisible => _shared != null;

    /// <summary>
    /// The window the chooser is up in, or null when it is not up at all.
    /// </summary>
    public static Gtk.Window? Shown => _shared?._window;

    /// <summary>
    /// The tab host the chooser was summoned for, while it still holds tabs
    /// and belongs to an open window; otherwise null, so a pick opens a window.
    /// </summary>
    private static TabHost? TabHostNow =>
        _tabHost is { Count: > 0 } h
        && App.Current.Windows.Any(w => ReferenceEquals(w.Host, h))
            ? h : null;

    /// <summary>Summons the chooser for a new tab, so the chosen document lands
    /// in that tab host rather than in a window of its own.</summary>
    public static void ShowForNewTab(TabHost host)
    {
        // Show clears _tabHost first, so the host has to be stored after Show returns or it would
        // be wiped.
        Show();
        _tabHost = host;
    }

    public static void Show()
    {
        _tabHost = null;
        // Reuses the existing window if one is up, so a second call only raises it and refreshes
        // the grid.
        _shared ??= new WelcomeWindow();
        _shared._window.Present();
        // Refreshes the recents every time the chooser is summoned, unless a card menu is open, in
        // which case the refresh waits for it to close.
        _shared.ReloadWhenFree();
    }

    /// <summary>
    /// Closes, queued so the picker that called this has finished taking its
    /// selection.
    /// </summary>
    public static void DismissSoon()
    {
        // Does nothing when there is no chooser or when a close is already queued.
        if (_shared == null || _dismissQueued) return;
        _dismissQueued = true;
        // Priority 200 is GLib's default idle priority, so the close runs after pending
        // higher-priority work and the calling picker finishes first. The close targets whichever
        // chooser is shared when it runs, which may be none.
        GLib.Functions.IdleAdd(200, () =>
        {
            _dismissQueued = false;
            _shared?._window.Close();
            return false;
        });
    }

    /// <summary>
    /// Builds the whole window once: styles, both panels, the drop target, shortcuts and the card
    /// menu actions. It then hooks app-wide change events, which the destroy handler later unhooks.
    /// </summary>
    private WelcomeWindow()
    {
        _window = Adw.ApplicationWindow.New(App.Current.GtkApp);
        _window.SetTitle("Welcome to Allelin PDF");
        AppIcon.Ensure();
        _window.SetIconName("com.eldenor.Allelin");
        _window.AddCssClass("rs-welcome");
        // The provider is added to the display, not the window, so it is needed once per process.
        // The flag is set only when a display exists, so a construction without one tries again
        // next time.
        if (!_cssAdded)
        {
            if (Gdk.Display.GetDefault() is { } display)
            {
                _cssAdded = true;
                var css = CssProvider.New();
                css.LoadFromString(Css);
                // Priority 601 is one above GTK's application priority of 600, so these rules take
                // precedence over providers added at that level. Every rule in Css is scoped under
                // the rs-welcome class this window carries.
                StyleContext.AddProviderForDisplay(display, css, 601u);
            }
        }
        // The window size matches the 760×480 page below, whose children sit at absolute
        // coordinates and would not reflow on resize.
        _window.SetDefaultSize(760, 480);
        _window.SetResizable(false);

        // A Gtk.Fixed places each child at an absolute pixel position, taken mostly from
        // WelcomeLayout.
        var page = Gtk.Fixed.New();
        page.SetSizeRequest(760, 480);
        BuildLeft(page);
        BuildPanel(page);

        // Wrapping the page in a WindowHandle lets a drag on any area that doesn't take input move
        // the window.
        var handle = Gtk.WindowHandle.New();
        handle.SetChild(page);
        // The drop target sits on the handle, so a drop anywhere on the page is accepted, not just
        // on the drop zone, which ignores input.
        handle.AddController(DropTarget());
        _window.SetContent(handle);
        _window.AddController(Shortcuts());

        var actions = SimpleActionGroup.New();
        Action(actions, "open", OpenRecent);
        Action(actions, "reveal", item => _ = RevealAsync(item));
        Action(actions, "remove", Remove);
        // The "card" prefix is what the context menu's "card.open", "card.reveal" and
        // "card.remove" entries resolve against.
        _window.InsertActionGroup("card", actions);

        // Reloads each time the window becomes active again, so documents opened or removed
        // elsewhere show up on return.
        _window.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "is-active" && _window.IsActive) ReloadWhenFree();
        };
        // These three subscriptions are on long-lived objects and would keep calling into this
        // instance after it closes; the destroy handler removes them.
        RecentsStore.Shared.Changed += OnRecentsChanged;
        Edition.Changed += OnEditionChanged;
        Adw.StyleManager.GetDefault().OnNotify += OnStyleNotify;
        _window.OnDestroy += (_, _) =>
        {
            // The flag makes the teardown run once even if destroy is signalled again.
            if (_closed) return;
            _closed = true;
            RecentsStore.Shared.Changed -= OnRecentsChanged;
            Edition.Changed -= OnEditionChanged;
            Adw.StyleManager.GetDefault().OnNotify -= OnStyleNotify;
            // The statics are cleared only while they still refer to this instance.
            if (ReferenceEquals(_shared, this))
            {
                _shared = null;
                _tabHost = null;
            }
        };
        // Sets the edition pill text and the join mark now; later changes arrive through
        // Edition.Changed.
        OnEditionChanged();
    }

    // MARK: Left panel

    private void BuildLeft(Gtk.Fixed page)
    {
        // The drawing fills the panel behind everything else on it.
        _blueprint.SetContentWidth(272);
        _blueprint.SetContentHeight(480);
        // The drawing takes no input, so pointer presses and drags fall through to the window
        // handle.
        _blueprint.SetCanTarget(false);
        // Drawn on demand; OnStyleNotify queues a redraw when dark mode changes, because the
        // colours depend on it.
        _blueprint.SetDrawFunc((_, cr, width, height) => DrawBlueprint(cr, width, height));
        // Put first at the page origin, so every widget added later stacks above it.
        page.Put(_blueprint, 0, 0);

        var close = Gtk.Button.NewFromIconName("window-close-symbolic");
        close.AddCssClass("rs-welcome-close");
        close.SetTooltipText("Close (Esc)");
        close.SetFocusOnClick(false);
        // The dismissal is logged before the window closes.
        close.OnClicked += (_, _) => { Act("dismiss"); _window.Close(); };
        page.Put(close, 10, 10);

        var icon = Gtk.Image.NewFromIconName("com.eldenor.Allelin");
        icon.SetPixelSize((int)WelcomeLayout.Icon.Width);
        icon.SetCanTarget(false);
        page.Put(icon, WelcomeLayout.Icon.X, WelcomeLayout.Icon.Y);

        var name = Label("Allelin PDF", "rs-welcome-name");
        name.SetSizeRequest((int)WelcomeLayout.Name.Width, (int)WelcomeLayout.Name.Height);
        page.Put(name, WelcomeLayout.Name.X, WelcomeLayout.Name.Y);

        // The edition pill and the version sit in one row, the version shifted
        // by CapLine so its cap line meets the pill's.
        var edition = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        edition.SetBaselinePosition(Gtk.BaselinePosition.Center);
        _editionPill.AddCssClass("rs-edition-pill");
        _editionPill.SetValign(Gtk.Align.Center);
        edition.Append(_editionPill);
        var version = Label(WelcomeText.Version(
                Updater.VersionLabel(Updater.CurrentVersion), null, Edition.DeveloperBuild,
                WelcomeText.EditionPill(Edition.IsPro && !Edition.InTrial, Edition.InTrial)),
            "rs-welcome-version");
        edition.Append(version);
        // The offset callback returns the pill's baseline minus the version's, both measured
        // against the row. When either baseline is not yet known it returns null.
        CapLine.Hold(version, () =>
        {
            return CapLine.Baseline(_editionPill, edition) is { } m
                && CapLine.Baseline(version, edition) is { } i ? m - i : null;
        }, _editionPill);
        edition.SetSizeRequest(-1, 18);
        page.Put(edition, 30, 166);

        var openPdf = ActionButton("document-open-symbolic", "Open PDF…", "Ctrl+O", primary: true);
        openPdf.OnClicked += (_, _) => _ = OpenPdfAsync();
        // The primary button is the window's default widget and takes initial focus, so Enter
        // opens the PDF picker straight away.
        openPdf.SetReceivesDefault(true);
        _window.SetDefaultWidget(openPdf);
        _window.SetFocus(openPdf);
        page.Put(openPdf, WelcomeLayout.OpenPdf.X, WelcomeLayout.OpenPdf.Y);

        var openFolder = ActionButton("folder-open-symbolic", "Open Folder as Set…", "Ctrl+Shift+O", primary: false);
        openFolder.OnClicked += (_, _) => _ = OpenFolderAsync();
        page.Put(openFolder, WelcomeLayout.OpenFolder.X, WelcomeLayout.OpenFolder.Y);

        _dropZone.AddCssClass("rs-drop-zone");
        _dropZone.SetSizeRequest((int)WelcomeLayout.DropZone.Width, (int)WelcomeLayout.DropZone.Height);
        // The zone is decoration only: it ignores pointer input, the page-wide drop target
        // receives the drop, and SetDropActive toggles the zone's highlight.
        _dropZone.SetCanTarget(false);
        var dropInner = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        dropInner.SetValign(Gtk.Align.Center);
        dropInner.SetVexpand(true);
        var dropGlyph = Gtk.Image.NewFromGicon(ThemedIcon.NewFromNames(
            ["document-import-symbolic", "folder-download-symbolic", "go-down-symbolic"]));
        dropGlyph.SetPixelSize(22);
        dropGlyph.SetMarginBottom(2);
        dropInner.Append(dropGlyph);
        var dropTitle = Label("Drop a PDF or a folder here", "rs-drop-title");
        dropTitle.SetXalign(0.5f);
        dropInner.Append(dropTitle);
        var dropBody = Label("A folder opens as a set", "rs-drop-sub");
        dropBody.SetXalign(0.5f);
        dropInner.Append(dropBody);
        _dropZone.Append(dropInner);
        page.Put(_dropZone, WelcomeLayout.DropZone.X, WelcomeLayout.DropZone.Y);

        var show = CheckButton.NewWithLabel("Show this window at launch");
        show.AddCssClass("rs-welcome-check");
        // The check box reads and writes the setting directly on each toggle.
        show.SetActive(AppSettings.ShowWelcomeAtLaunch);
        show.OnToggled += (_, _) => AppSettings.ShowWelcomeAtLaunch = show.GetActive();
        page.Put(show, WelcomeLayout.ShowAtLaunch.X, WelcomeLayout.ShowAtLaunch.Y - 3);
        // Starts empty; ShowProfile fills it in and hides it when there is no text.
        _profile = Label("", "rs-dim");
        _profile.SetEllipsize(EllipsizeMode.End);
        _profile.SetSizeRequest((int)WelcomeLayout.Profile.Width, -1);
        page.Put(_profile, WelcomeLayout.Profile.X, WelcomeLayout.Profile.Y - 2);
        ShowProfile();
    }

    /// <summary>
    /// Field initializers run before the constructor body, so these widgets already exist when
    /// BuildLeft configures them.
    /// </summary>
    private readonly DrawingArea _blueprint = DrawingArea.New();
    private readonly Gtk.Label _editionPill = Gtk.Label.New("");
    private readonly Gtk.Box _dropZone = Gtk.Box.New(Gtk.Orientation.Vertical, 4);

    /// <summary>
    /// Builds an icon, title and shortcut row inside a button. Both action buttons use OpenPdf's
    /// width and height, and primary only chooses the CSS class.
    /// </summary>
    private static Gtk.Button ActionButton(string icon, string title, string shortcut, bool primary)
    {
        const int gap = 10;
        var inner = Gtk.Box.New(Gtk.Orientation.Horizontal, gap);
        var glyph = Gtk.Image.NewFromIconName(icon);
        inner.Append(glyph);
        var label = Label(title, "rs-action-title");
        inner.Append(label);
        var key = Label(shortcut, "rs-action-key");
        key.SetHexpand(true);
        key.SetXalign(1f);
        inner.Append(key);
        var row = new RowLine(inner, (int)WelcomeLayout.OpenPdf.Height, label);
        row.Add(key);
        row.Centre(glyph, label);

        var button = Gtk.Button.New();
        button.SetChild(inner);
        button.AddCssClass("rs-welcome-action");
        button.AddCssClass(primary ? "rs-primary" : "rs-secondary");
        button.SetSizeRequest((int)WelcomeLayout.OpenPdf.Width, (int)WelcomeLayout.OpenPdf.Height);
        // When the title and its shortcut don't both fit, the shortcut moves
        // into the tooltip.
        var room = WelcomeLayout.OpenPdf.Width - 2 * 12 - 16 - gap;
        // room is the button width minus 2×12, minus 16, minus one gap. The title measured at
        // Medium 13px, plus a gap, plus the shortcut measured at 11px must fit within it.
        // Otherwise the shortcut label is hidden and the shortcut is given in the tooltip instead.
        var fits = TextWidth(label, title, "Medium 13px")
            + gap + TextWidth(key, shortcut, "11px") <= room;
        if (!fits)
        {
            key.SetVisible(false);
            button.SetTooltipText($"{title} ({shortcut})");
        }
        // The accessible name carries the shortcut even when its visible label has been hidden.
        A11y.Label(button, AccessibleText.Button(ShortcutCatalog.CleanTitle(title), shortcut), null);
        return button;
    }

    /// <summary>
    /// A string's width in the widget's font family with the given style.
    /// </summary>
    private static int TextWidth(Gtk.Widget widget, string text, string style)
    {
        // Falls back to the family name Sans when the widget has no Pango context or font
        // description yet.
        var family = widget.GetPangoContext()?.GetFontDescription()?.GetFamily() ?? "Sans";
        var layout = widget.CreatePangoLayout(text);
        // The description is the family followed by the style, for example "Sans Medium 13px", so
        // the weight and size come from the caller rather than from the widget.
        layout.SetFontDescription(FontDescription.FromString(family + " " + style));
        layout.GetPixelSize(out var width, out _);
        return width;
    }

    /// <summary>
    /// Every label made here starts left-aligned; callers that want centred text reset xalign
    /// afterwards.
    /// </summary>
    private static Gtk.Label Label(string text, string css)
    {
        var label = Gtk.Label.New(text);
        label.AddCssClass(css);
        label.SetXalign(0f);
        return label;
    }

    /// <summary>
    /// Paints the left panel: a faint grid that fades with distance from the glow point, then a
    /// soft accent glow over it. It reads the dark state and theme on each call, so a redraw is
    /// enough to follow a theme change.
    /// </summary>
    private static void DrawBlueprint(Cairo.Context cr, int width, int height)
    {
        // The dark flag picks the accent palette as well as the grid and glow alphas.
        var dark = Chrome.IsDark;
        // The glow is the theme's accent.
        var (r, g, b) = Theme.Rgb(Theme.For(dark).Accent) is { } rgb
            ? (rgb.Item1 / 255d, rgb.Item2 / 255d, rgb.Item3 / 255d)
            : (0.8, 0.1, 0.1);
        // When the accent cannot be parsed into RGB, the fixed fallback colour above is used
        // instead.
        var (glowX, glowY) = WelcomeLayout.GlowCenter;
        const double spacing = 16;

        // Grid lines are drawn into a group; the mask then fades them out
        // away from the glow.
        cr.PushGroup();
        cr.SetSourceRgba(r, g, b, WelcomeLayout.GridAlpha(dark));
        cr.LineWidth = 0.5;
        // Lines start at glowX mod spacing, so one vertical line passes through the glow point.
        // With a glow x of 100, 100 % 16 = 4 and the lines fall at 4.5, 20.5 … 100.5. The
        // half-pixel offset centres each 0.5-wide line on a pixel column.
        for (var x = glowX % spacing + 0.5; x < width; x += spacing)
        {
            cr.MoveTo(x, 0);
            cr.LineTo(x, height);
        }
        // The same offset puts one horizontal line through the glow's y.
        for (var y = glowY % spacing + 0.5; y < height; y += spacing)
        {
            cr.MoveTo(0, y);
            cr.LineTo(width, y);
        }
        // All grid lines are added to one path and stroked together.
        cr.Stroke();
        // The stroked grid becomes the source pattern, so the mask below decides how strongly it
        // shows at each point.
        cr.PopGroupToSource();

        // The mask's alpha runs from 1 at the glow centre to 0 at radius 230. The grid is at full
        // strength at the glow, about half strength 115 px away and invisible beyond 230 px.
        using (var falloff = new RadialGradient(glowX, glowY, 0, glowX, glowY, 230))
        {
            falloff.AddColorStopRgba(0, 0, 0, 0, 1);
            falloff.AddColorStopRgba(1, 0, 0, 0, 0);
            cr.Mask(falloff);
        }
        // The glow is painted over the masked grid and reaches zero alpha at radius 120.
        using var source = new RadialGradient(glowX, glowY, 0, glowX, glowY, 120);
        source.AddColorStopRgba(0, r, g, b, WelcomeLayout.GlowAlpha(dark));
        source.AddColorStopRgba(1, r, g, b, 0);
        cr.SetSource(source);
        // Paint covers the whole area, but a radial pattern's default extend pads with its last
        // stop, which is transparent, so nothing shows beyond the glow radius.
        cr.Paint();
    }

    // MARK: Right panel

    private readonly Gtk.Label _count = Gtk.Label.New("");
    /// <summary>
    /// Rebuilt by Reload in _items order, so a child's index locates its item.
    /// </summary>
    private readonly Gtk.FlowBox _grid = Gtk.FlowBox.New();
    /// <summary>
    /// Shows the "grid" page or the "empty" page; Reload picks one from the item count.
    /// </summary>
    private readonly Gtk.Stack _gridStack = Gtk.Stack.New();
    /// <summary>
    /// The mark beside the join link; OnEditionChanged shows it on non-Pro editions.
    /// </summary>
    private readonly Gtk.Label _joinPill = Gtk.Label.New("LICENSE");

    private void BuildPanel(Gtk.Fixed page)
    {
        var right = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        right.AddCssClass("rs-welcome-panel");
        right.SetSizeRequest((int)WelcomeLayout.Panel.Width, (int)WelcomeLayout.Panel.Height);

        // The sample card is built only when a bundled sample exists, and even then SampleCard may
        // return it hidden.
        if (SampleBundled != null)
        {
            right.Append(SampleCard());
        }

        var captionRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        captionRow.SetMarginStart(25);
        captionRow.SetMarginEnd(25);
        // The caption's top margin is derived from WelcomeLayout.Caption.Y; with a Y of 20 it
        // would be (20 − 3) − 1 = 16.
        captionRow.SetMarginTop((int)(WelcomeLayout.Caption.Y - 3) - 1);
        var caption = Chrome.Caption("Recent");
        caption.SetHexpand(true);
        captionRow.Append(caption);
        _count.AddCssClass("rs-recent-count");
        _count.SetValign(Gtk.Align.Center);
        captionRow.Append(_count);
        right.Append(captionRow);

        _grid.AddCssClass("rs-recent-grid");
        _grid.SetHomogeneous(true);
        // Equal minimum and maximum fix the layout at three cards per row.
        _grid.SetMinChildrenPerLine(3u);
        _grid.SetMaxChildrenPerLine(3u);
        _grid.SetColumnSpacing(12u);
        _grid.SetRowSpacing(12u);
        _grid.SetSelectionMode(Gtk.SelectionMode.None);
        // A single click activates a card, and no selection is kept.
        _grid.SetActivateOnSingleClick(true);
        _grid.SetValign(Gtk.Align.Start);
        _grid.SetMarginStart(15);
        _grid.SetMarginEnd(15);
        _grid.SetMarginTop(10);
        _grid.SetMarginBottom(10);
        _grid.OnChildActivated += (_, e) =>
        {
            // The bounds check drops an activation whose index has no matching item in _items.
            var index = e.Child.GetIndex();
            if (index >= 0 && index < _items.Count) OpenRecent(_items[index]);
        };
        // Tab and Shift+Tab step from card to card.
        var arrows = Gtk.EventControllerKey.New();
        // The capture phase sees Tab before the grid's own focus handling, so this handler can
        // move focus first.
        arrows.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        arrows.OnKeyPressed += (_, e) =>
        {
            // Shift+Tab usually arrives as ISO_Left_Tab, but a plain Tab keyval with Shift held
            // also counts as backwards.
            var backwards = e.Keyval == Gdk.Constants.KEY_ISO_Left_Tab
                || (e.Keyval == Gdk.Constants.KEY_Tab
                    && (e.State & Gdk.ModifierType.ShiftMask) != 0);
            // Any key other than Tab, and Tab with Ctrl or Alt, passes through untouched.
            if ((e.Keyval != Gdk.Constants.KEY_Tab && e.Keyval != Gdk.Constants.KEY_ISO_Left_Tab)
                || (e.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.AltMask)) != 0) return false;
            var focus = _window.GetFocus();
            if (focus == null) return false;
            // Focus may sit on a widget inside a card, so the nearest flow box child ancestor
            // stands in for it.
            var card = focus as Gtk.FlowBoxChild
                ?? focus.GetAncestor(Gtk.FlowBoxChild.GetGType()) as Gtk.FlowBoxChild;
            if (card == null) return false;
            var step = card.GetIndex() + (backwards ? -1 : 1);
            // At either end of the list the key is left unhandled, so ordinary focus navigation
            // carries focus out of the grid.
            if (step < 0 || step >= _items.Count || _grid.GetChildAtIndex(step) is not { } next)
            {
                return false;
            }
            next.GrabFocus();
            return true;
        };
        _grid.AddController(arrows);
        var scroll = Gtk.ScrolledWindow.New();
        // The grid never scrolls horizontally; a vertical scrollbar appears when the rows
        // overflow.
        scroll.SetPolicy(Gtk.PolicyType.Never, Gtk.PolicyType.Automatic);
        scroll.SetChild(_grid);
        var gridPage = GridWithFades(scroll);
        _gridStack.AddNamed(gridPage, "grid");

        var empty = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        empty.SetValign(Gtk.Align.Center);
        empty.SetHalign(Gtk.Align.Center);
        var emptyTitle = Label("No recent documents", "rs-welcome-empty-title");
        emptyTitle.SetXalign(0.5f);
        empty.Append(emptyTitle);
        var emptyBody = Label("PDFs and sets you open appear here.", "rs-welcome-empty-body");
        emptyBody.SetXalign(0.5f);
        empty.Append(emptyBody);
        _gridStack.AddNamed(empty, "empty");

        // The stack takes the spare height between the caption row and the footer.
        _gridStack.SetVexpand(true);
        _gridStack.SetMarginTop(3);
        right.Append(_gridStack);

        var hairline = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        hairline.AddCssClass("rs-hairline");
        right.Append(hairline);

        // The footer: a link and two muted actions.
        var footer = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        footer.SetSizeRequest(-1, 47);
        footer.SetMarginStart(19);
        footer.SetMarginEnd(19);

        var joinInner = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
        joinInner.Append(Gtk.Image.NewFromGicon(ThemedIcon.NewFromNames(
            ["network-server-symbolic", "network-workgroup-symbolic"])));
        var joinText = Gtk.Label.New("Join a sync server…");
        joinText.AddCssClass("rs-join-words");
        joinInner.Append(joinText);
        _joinPill.AddCssClass("rs-link-pill");
        _joinPill.SetValign(Gtk.Align.Center);
        joinInner.Append(_joinPill);
        // strong adds the rs-strong class, which sets the join link apart from the two muted
        // links.
        var join = Link(joinInner, strong: true);
        join.OnClicked += (_, _) => JoinSync();
        footer.Append(join);
        // An expanding empty box pushes the guide and release-notes links to the far end of the
        // footer.
        var spring = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        spring.SetHexpand(true);
        footer.Append(spring);
        var manual = Link(Gtk.Label.New("User Guide"), strong: false);
        manual.OnClicked += (_, _) =>
        {
            Act("user_guide");
            // Bundled guide files are tried first; the web address is opened only when none of
            // them opens.
            OpenBundled(WelcomeText.UserGuideFiles, "https://www.product.example/guide");
        };
        footer.Append(manual);
        var notes = Link(Gtk.Label.New("Release Notes"), strong: false);
        notes.OnClicked += (_, _) =>
        {
            Act("release_notes");
            Xdg.Open(WelcomeText.ReleaseNotesTarget(AppContext.BaseDirectory, null));
        };
        footer.Append(notes);
        right.Append(footer);

        page.Put(right, WelcomeLayout.Panel.X, WelcomeLayout.Panel.Y);
    }

    /// <summary>
    /// Builds the sample card with a title row and two links at fixed positions. The detail text is
    /// fixed and not read from the bundle.
    /// </summary>
    private Gtk.Widget SampleCard()
    {
        var card = Gtk.Fixed.New();
        card.AddCssClass("rs-tint-card");
        card.SetSizeRequest((int)(WelcomeLayout.Panel.Width - 32), 60);
        card.SetHalign(Gtk.Align.Start);
        card.SetMarginStart(15);
        card.SetMarginTop(11);

        var titleRow = Gtk.Box.New(Gtk.Orientation.Horizontal, 6);
        titleRow.SetBaselinePosition(Gtk.BaselinePosition.Center);
        var title = Label("Try the sample set", "rs-card-head");
        title.SetValign(Gtk.Align.BaselineFill);
        titleRow.Append(title);
        var detail = Label("27 review markups and a 12-sheet set.", "rs-dim");
        detail.SetEllipsize(EllipsizeMode.End);
        detail.SetHexpand(true);
        detail.SetValign(Gtk.Align.BaselineFill);
        titleRow.Append(detail);
        titleRow.SetSizeRequest((int)(WelcomeLayout.Panel.Width - 32 - 20), 18);
        card.Put(titleRow, 9, 6);

        var links = Gtk.Box.New(Gtk.Orientation.Horizontal, 2);
        var open = Link(Gtk.Label.New("Open the sample drawing"), strong: false);
        open.OnClicked += (_, _) => OpenSample(card, drawing: true);
        links.Append(open);
        var set = Link(Gtk.Label.New("Open the sample set"), strong: false);
        set.OnClicked += (_, _) => OpenSample(card, drawing: false);
        links.Append(set);
        card.Put(links, 3, 28);
        // The card's visibility depends both on the persisted hidden setting and on whether a
        // sample is bundled.
        card.SetVisible(SampleSet.ShowsCard(AppSettings.SampleCardHidden, SampleBundled != null));
        return card;
    }

    /// <summary>
    /// The recents area with a translucent fade over the top and bottom inset
    /// bands.
    /// </summary>
    private static Gtk.Widget GridWithFades(Gtk.ScrolledWindow scroll)
    {
        var overlay = Gtk.Overlay.New();
        overlay.SetChild(scroll);
        Gtk.Box top = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        Gtk.Box bottom = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        top.AddCssClass("rs-grid-fade-top");
        bottom.AddCssClass("rs-grid-fade-bottom");
        // Both bands get the same setup: they ignore input and focus so clicks reach the cards,
        // they start invisible, and they stand 16 px tall at the top and at the bottom.
        foreach ((Gtk.Box fade, Gtk.Align align) in new[]
        {
            (top, Gtk.Align.Start),
            (bottom, Gtk.Align.End),
        })
        {
            fade.SetCanTarget(false);
            fade.SetCanFocus(false);
            fade.SetValign(align);
            fade.SetSizeRequest(-1, 16);
            // The end margin leaves the rightmost 12 px of the scrolled area uncovered by the
            // bands.
            fade.SetMarginEnd(12);
            fade.SetOpacity(0);
            overlay.AddOverlay(fade);
        }
        var adjustment = scroll.GetVadjustment();
        // The fade strengths track the scroll position.
        void Update()
        {
            (double topOpacity, double bottomOpacity) = WelcomeLayout.FadeStrengths(
                adjustment.GetValue(), adjustment.GetUpper(), adjustment.GetPageSize());
            top.SetOpacity(topOpacity);
            bottom.SetOpacity(bottomOpacity);
        }
        // ValueChanged fires on scrolling. Changed fires when the upper bound or page size
        // changes, as after Reload replaces the cards, so the fades also follow content changes
        // that involve no scrolling.
        adjustment.OnValueChanged += (_, _) => Update();
        adjustment.OnChanged += (_, _) => Update();
        return overlay;
    }

    /// <summary>
    /// A flat link-styled button. Focus-on-click is off, so clicking it leaves keyboard focus where
    /// it was.
    /// </summary>
    private static Gtk.Button Link(Gtk.Widget child, bool strong)
    {
        var button = Gtk.Button.New();
        button.SetChild(child);
        button.AddCssClass("rs-welcome-link");
        if (strong) button.AddCssClass("rs-strong");
        button.SetValign(Gtk.Align.Center);
        button.SetFocusOnClick(false);
        return button;
    }

    /// <summary>
    /// Installs a copy of the bundled sample, hides the card for good, and opens the installed path
    /// like any other.
    /// </summary>
    private void OpenSample(Gtk.Widget card, bool drawing)
    {
        // The bundle can be absent; in that case the links do nothing.
        if (SampleBundled == null) return;
        // The destination is derived from the documents folder and ALLELIN_SAMPLES_DEST, which
        // GetEnvironmentVariable returns as null when it is unset.
        var destination = SampleSet.Destination(
            SampleSet.DocumentsFolder(), Environment.GetEnvironmentVariable("ALLELIN_SAMPLES_DEST"));
        var path = drawing
            ? SampleSet.InstallDrawing(SampleBundled, destination)
            : SampleSet.InstallSet(SampleBundled, destination);
        // Persisted, so the card stays hidden on later launches, and hidden at once here.
        AppSettings.SampleCardHidden = true;
        card.SetVisible(false);
        Act(drawing ? "sample_sheet" : "sample_set");
        Telemetry.Capture("sample_opened", new Dictionary<string, object?> { ["which"] = drawing ? "sheet" : "set" });
        // Open checks Directory.Exists to decide whether the returned path opens as a set or as a
        // document.
        Open([path], _window);
    }

    private void ShowProfile()
    {
        var text = ProfileText.WelcomeLabel(AppSettings.ActiveProfile, AppSettings.ProfileFirm);
        // The standards in force follow the profile.
        var standards = Standards.Readout;
        if (standards != null)
        {
            // Joins the two parts with a middle dot, uses either one alone, or leaves text null
            // when both are missing.
            text = text == null ? standards : text + "  ·  " + standards;
        }
        // A null text hides the label entirely rather than showing an empty line.
        _profile.SetLabel(text ?? "");
        _profile.SetVisible(text != null);
        // The tooltip appears only when a firm profile path is set; null clears any earlier
        // tooltip.
        _profile.SetTooltipText(AppSettings.FirmProfilePath.Length > 0
            ? "Firm profile: " + AppSettings.FirmProfilePath : null);
    }

    // MARK: Reload

    private void Reload()
    {
        // A reload queued before destruction does nothing once the window is gone.
        if (_closed) return;
        // Snapshot of the items shown; card clicks and Tab steps index into it until the next
        // reload.
        _items = RecentsStore.Shared.ShownItems;
        _openMenu = null;
        // Every card is rebuilt from scratch on each reload.
        _grid.RemoveAll();
        // Clamped to at least 1 and passed to thumbnail rendering.
        var scale = Math.Max(1, _window.GetScaleFactor());
        foreach (var item in _items)
        {
            var card = Card(item, scale);
            _grid.Append(card);
            // The flow box child around the card is what gets focus, so it
            // carries the accessible name.
            if (card.GetParent() is { } child)
            {
                // FlowBox wraps each appended widget in a FlowBoxChild, and that wrapper is the
                // parent labelled here.
                A11y.Label(child, RecentCard.AccessibleName(item, item.Exists), item.Path);
            }
        }
        _count.SetLabel(RecentCard.CountText(_items.Count));
        ShowProfile();
        // No items shows the empty-state page in place of the grid.
        _gridStack.SetVisibleChildName(_items.Count > 0 ? "grid" : "empty");
    }

    private void OnRecentsChanged()
    {
        ReloadWhenFree();
    }

    /// <summary>
    /// Reloads now, or once the open card menu has closed.
    /// </summary>
    private void ReloadWhenFree()
    {
        // While a card menu is open, the reload is only flagged; the menu's close handler runs it.
        if (_openMenu != null)
        {
            _reloadPending = true;
            return;
        }
        Reload();
    }

    // MARK: Card

    private Gtk.Widget Card(RecentItem item, int scale)
    {
        // Existence is read once and used for the style, tooltip and meta line, so the three agree
        // even if the file changes meanwhile.
        var exists = item.Exists;
        var card = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        card.AddCssClass("rs-recent-card");
        if (!exists) card.AddCssClass("rs-missing");
        card.SetSizeRequest(140, 150);
        // The tooltip shows the accessible name on the first line and the full path below.
        card.SetTooltipText($"{RecentCard.AccessibleName(item, exists)}\n{item.Path}");

        const int wellWidth = 128;
        const int wellHeight = 84;
        var well = Gtk.Fixed.New();
        well.AddCssClass("rs-card-well");
        well.SetSizeRequest(wellWidth, wellHeight);
        well.SetHalign(Gtk.Align.Center);
        well.SetMarginTop(5);

        // Uses the thumbnail picture when there is one; otherwise a generic icon.
        if (Picture(item, wellWidth, wellHeight, scale) is { } picture)
        {
            well.Put(picture.widget, picture.x, picture.y);
        }
        else
        {
            // Sets get folder icon names and documents get document icon names; the first one the
            // theme has is used.
            var glyph = Gtk.Image.NewFromGicon(ThemedIcon.NewFromNames(item.IsSet
                ? new[] { "folder", "folder-symbolic" }
                : new[] { "application-pdf", "x-office-document", "text-x-generic" }));
            const int size = 52;
            glyph.SetPixelSize(size);
            // The glyph is centred in the well: (128 − 52) / 2 = 38 across and (84 − 52) / 2 = 16
            // down.
            well.Put(glyph, (wellWidth - size) / 2d, (wellHeight - size) / 2d);
        }

        if (item.IsSet)
        {
            var pill = Gtk.Label.New("SET");
            pill.AddCssClass("rs-set-pill");
            well.Put(pill, 6, 6);
        }

        // The chip appears only on documents whose first sheet yields a chip: Item1 is the number
        // line and Item2 the title line.
        if (!item.IsSet && SheetIndexText.CardChip(item.FirstSheet) is { } chip)
        {
            const int chipHeight = 27;
            var stack = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
            stack.AddCssClass("rs-card-chip");
            var number = Gtk.Label.New(chip.Item1);
            number.AddCssClass("rs-card-chip-number");
            var title = Gtk.Label.New(chip.Item2);
            title.AddCssClass("rs-card-chip-title");
            foreach (var label in new[] { number, title })
            {
                label.SetXalign(0);
                label.SetEllipsize(EllipsizeMode.End);
                // (128 − 24) / 6 = 17, so each chip line is capped at 17 characters; the floor of
                // 8 would only apply to a narrower well.
                label.SetMaxWidthChars(Math.Max(8, (wellWidth - 24) / 6));
                stack.Append(label);
            }
            stack.SetCanTarget(false);
            // Measured, then sized outright so Pango ellipsises a long sheet
            // name rather than clipping it.
            stack.Measure(Gtk.Orientation.Horizontal, -1, out _, out var natural, out _, out _);
            // The width is clamped between 40 and 116. A natural width of 70 stays 70 and is put
            // at x 128 − 6 − 70 = 52, y 84 − 6 − 27 = 51, the well's bottom-right corner with a 6
            // px inset.
            var width = Math.Min(wellWidth - 12, Math.Max(natural, 40));
            stack.SetSizeRequest(width, chipHeight);
            well.Put(stack, wellWidth - 6 - width, wellHeight - 6 - chipHeight);
        }

        card.Append(well);

        const int textInset = 9;
        var name = Label(RecentCard.Title(item), "rs-card-name");
        name.SetEllipsize(EllipsizeMode.Middle);
        // A one-character maximum keeps the label's natural width minimal, so a long name never
        // widens the card. It takes the card's width and ellipsises in the middle, keeping both
        // ends of the name visible.
        name.SetMaxWidthChars(1);
        name.SetMarginStart(textInset);
        name.SetMarginEnd(textInset);
        name.SetMarginTop(8);
        card.Append(name);
        var folder = Label(item.Folder, "rs-card-folder");
        folder.SetEllipsize(EllipsizeMode.End);
        folder.SetMaxWidthChars(1);
        folder.SetMarginStart(textInset);
        folder.SetMarginEnd(textInset);
        folder.SetMarginTop(1);
        card.Append(folder);
        var meta = Label(RecentCard.Meta(item, exists), "rs-card-meta");
        meta.SetEllipsize(EllipsizeMode.End);
        meta.SetMaxWidthChars(1);
        meta.SetMarginStart(textInset);
        meta.SetMarginEnd(textInset);
        meta.SetMarginTop(1);
        card.Append(meta);

        // Right click for the card's menu.
        var click = Gtk.GestureClick.New();
        // Button 3 is the secondary mouse button.
        click.SetButton(3);
        click.OnPressed += (gesture, e) =>
        {
            // Claiming the sequence keeps other gestures from also acting on this press.
            gesture.SetState(Gtk.EventSequenceState.Claimed);
            ShowCardMenu(card, item, e.X, e.Y);
        };
        card.AddController(click);
        return card;
    }

    /// <summary>
    /// The first page of a PDF from its cached thumbnail, fitted and centred
    /// in the well; null when there is no readable thumbnail.
    /// </summary>
    private static (Gtk.Widget widget, double x, double y)? Picture(RecentItem item, int wellWidth, int wellHeight, int scale)
    {
        // The thumbnail is looked up in the recents store's cache by the item's path.
        var path = RecentsStore.Shared.ThumbnailPath(item.Path);
        if (!File.Exists(path)) return null;
        GdkPixbuf.Pixbuf pixbuf;
        try
        {
            // Both a loader error and a null result fall back to the glyph.
            pixbuf = GdkPixbuf.Pixbuf.NewFromFile(path) ?? throw new IOException();
        }
        catch (Exception ex) when (ex is GException or IOException)
        {
            return null;
        }
        // The page is fitted within 108×68, leaving margins inside the 128×84 well.
        var maxWidth = wellWidth - 20;
        var maxHeight = wellHeight - 16;
        // Only the fitted width and height are used here; the offsets are recomputed below to
        // centre in the well.
        var (_, _, pageWidth, pageHeight) = FilmstripLayout.FitPixels(maxWidth, maxHeight,
            pixbuf.GetWidth(), pixbuf.GetHeight(), true);
        // A fit that collapses to zero in either direction falls back to the glyph.
        if (pageWidth <= 0 || pageHeight <= 0) return null;
        var picture = Gtk.Picture.New();
        picture.AddCssClass("rs-card-picture");
        picture.SetCanShrink(true);
        picture.SetContentFit(Gtk.ContentFit.Contain);
        picture.SetSizeRequest(pageWidth, pageHeight);
        picture.SetCanTarget(false);
        picture.SetPaintable(ThumbnailTextures.Fit(pixbuf, pageWidth, pageHeight, scale));
        // Centres the picture: a 60×68 fit sits at (128 − 60) / 2 = 34 and (84 − 68) / 2 = 8.
        return (picture, (wellWidth - pageWidth) / 2d,
            (wellHeight - pageHeight) / 2d);
    }

    private void ShowCardMenu(Gtk.Widget card, RecentItem item, double x, double y)
    {
        // Remembered so the card actions know which item the chosen entry applies to.
        _menuItem = item;
        // Two sections: opening, then the card's own commands.
        var model = Gio.Menu.New();
        var toggle = Gio.Menu.New();
        toggle.Append(RecentCard.OpenTitle(item), "card.open");
        model.AppendSection(null, toggle);
        var commands = Gio.Menu.New();
        commands.Append("Show in Files", "card.reveal");
        commands.Append("Remove from Recents", "card.remove");
        model.AppendSection(null, commands);

        var popover = Gtk.PopoverMenu.NewFromModel(model);
        // The popover hangs from the card, which is why grid rebuilds are held back while it is
        // open.
        popover.SetParent(card);
        popover.SetHasArrow(false);
        popover.SetHalign(Gtk.Align.Start);
        // A 1×1 rectangle at the press point opens the menu where the click happened.
        popover.SetPointingTo(new Gdk.Rectangle { X = (int)x, Y = (int)y, Width = 1, Height = 1 });
        // Once closed the popover is torn down, and a reload held back while
        // it was open runs.
        popover.OnClosed += (_, _) =>
        {
            // Deferred to idle, so the close and any chosen action finish before the popover is
            // unparented and the grid is possibly rebuilt.
            GLib.Functions.IdleAdd(200, () =>
            {
                // The parent check keeps a popover that is already detached from being unparented
                // twice.
                if (popover.GetParent() != null) popover.Unparent();
                // A newer menu may have opened in the meantime; the field is cleared only when it
                // still holds this popover.
                if (ReferenceEquals(_openMenu, popover))
                {
                    _openMenu = null;
                }
                // Runs a reload that was held back, once no menu is open.
                if (_reloadPending && _openMenu == null)
                {
                    _reloadPending = false;
                    Reload();
                }
                return false;
            });
        };
        // Recorded before the popup, so any reload requested from here on waits for the close.
        _openMenu = popover;
        popover.Popup();
    }

    // MARK: Actions

    private async void OpenRecent(RecentItem item)
    {
        // A missing item opens nothing; the dialog defaults to removing it.
        if (!item.Exists)
        {
            // A missing document offers to leave the list.
            var remove = await Dialogs.ChooseAsync(_window,
                RecentCard.MissingTitle(item), RecentCard.MissingBody(item),
                new (string, string)[] { ("cancel", "Cancel"), ("remove", "Remove from Recents") },
                "remove");
            // Cancel or dismissing the dialog leaves the item in the recents.
            if (remove == "remove") Remove(item);
            return;
        }
        Act("open_recent");
        Telemetry.Count("recent", "opened");
        if (item.IsSet)
        {
            // A set goes to the summoned tab host while it is still valid, otherwise into a blank
            // or new window.
            _ = OpenSetAsync(item.Path, _window, TabHostNow);
        }
        else
        {
            Open([item.Path], _window);
        }
    }

    /// <summary>
    /// Opens the chosen items: folders as sets, everything else as documents,
    /// into the tab host the chooser was summoned for when there is one, and
    /// into windows otherwise. A blank current tab takes the document itself.
    /// </summary>
    private static void Open(IEnumerable<string> paths, Gtk.Window? owner)
    {
        // Paths are split by Directory.Exists into folders, which open as sets, and files.
        var (files, folders) = WelcomeText.Sort(paths, Directory.Exists);
        // Read once, so every item from this call goes to the same target.
        var host = TabHostNow;
        // Folders start first and are not awaited; each one runs its own checks and dialogs.
        foreach (var folder in folders) _ = OpenSetAsync(folder, owner, host);
        foreach (var file in files)
        {
            // Files that vanished between choosing and opening are skipped without notice.
            if (!File.Exists(file)) continue;
            var path = Path.GetFullPath(file);
            var answering = host?.Current;
            // A blank current tab is reused only when no window already shows the same path;
            // otherwise the path goes to OpenTab or OpenWindow.
            if (answering is { IsBlank: true } free
                && !App.Current.Windows.Any(w => w.DocumentPath != null && AppSettings.SamePath(w.DocumentPath, path)))
            {
                free.OpenDocument(path, false, false, true);
                free.Present();
                continue;
            }
            if (host != null)
            {
                App.Current.OpenTab(path, host);
            }
            else
            {
                App.Current.OpenWindow(path);
            }
        }
    }

    /// <summary>
    /// Opens a set named on its own; a missing folder leaves the recents
    /// with a notice instead.
    /// </summary>
    public static void OpenRecentSet(string folder, Gtk.Window? owner)
    {
        // A missing folder is removed from the store, the menus are refreshed, and a notice is
        // shown without waiting for it.
        if (!Directory.Exists(folder))
        {
            var item = new RecentItem(folder, true);
            RecentsStore.Shared.Remove(item);
            App.Current.RefreshMenus();
            _ = Dialogs.InfoAsync(owner, RecentCard.MissingTitle(item), RecentCard.MissingBody(item));
            return;
        }
        Telemetry.Count("recent", "opened");
        // An existing folder opens through the same path as a set chosen on the chooser.
        _ = OpenSetAsync(folder, owner, TabHostNow);
    }

    /// <summary>
    /// Opens a folder as a set, into the given tab host or else into a blank
    /// or new window.
    /// </summary>
    private static async Task OpenSetAsync(string folder, Gtk.Window? owner,
        TabHost? host = null)
    {
        // A folder without PDFs ends with a notice, and no window or tab is created.
        if (!WelcomeText.ContainsPdf(folder))
        {
            await Dialogs.InfoAsync(owner, WelcomeText.NoPdfsTitle(folder),
                "A set is a folder of PDFs and its subfolders, one level deep.");
            return;
        }
        // A blank tab or window serves the set rather than a new one.
        MainWindow win;
        if (host is { } h)
        {
            var here = h.Current;
            // Inside a tab host, a blank current tab is reused; otherwise a new empty tab is
            // added.
            win = here is { IsBlank: true } ? here : App.Current.NewEmptyTab(h);
        }
        else
        {
            // Without a host, the first blank window is reused; otherwise a new empty window is
            // made.
            win = App.Current.Windows.FirstOrDefault(w => w.IsBlank)
                ?? App.Current.NewEmptyWindow();
        }
        // The window is presented before the set loads, so it is up while the load runs.
        win.Present();
        await win.OpenSetAsync(folder);
    }

    /// <summary>
    /// Logs a welcome_action telemetry event carrying the given action name.
    /// </summary>
    private static void Act(string action) =>
        Telemetry.Capture("welcome_action", new Dictionary<string, object?> { ["action"] = action });

    private async Task OpenPdfAsync()
    {
        Act("open");
        // Each picked path goes through Open and follows the same tab-or-window routing.
        Open(await Dialogs.OpenDocumentFilesAsync(_window), _window);
    }

    private async Task OpenFolderAsync()
    {
        Act("open_set");
        var folder = await Dialogs.SelectFolderAsync(_window, "Open Folder as Set");
        // A cancelled picker returns null and nothing opens.
        if (folder != null) await OpenSetAsync(folder, _window, TabHostNow);
    }

    private async Task RevealAsync(RecentItem item)
    {
        try
        {
            // Asks the desktop to show the item in its folder; true means that worked.
            if (await FileLauncher.New(Gio.FileHelper.NewForPath(item.Path)).OpenContainingFolderAsync(_window))
            {
                return;
            }
        }
        catch (GException)
        {
            // No file manager answered: open the folder itself.
        }
        // When that reports false or throws, the parent folder itself is opened; an empty parent
        // opens nothing.
        var folder = RecentsStore.Parent(item.Path);
        if (folder.Length > 0) Xdg.Open(folder);
    }

    private static void Remove(RecentItem item)
    {
        RecentsStore.Shared.Remove(item);
        // Sets leave only the store. Documents also leave the app's recent list, and the menus
        // refresh.
        if (item.IsSet) return;
        AppSettings.RemoveRecent(item.Path);
        App.Current.RefreshMenus();
    }

    private void JoinSync()
    {
        Act("join_sync");
        // On a free edition this leads to the upgrade prompt; on Pro it joins
        // directly.
        if (!Edition.IsPro)
        {
            // Free editions get the upgrade prompt, which is not awaited; nothing else happens.
            UpgradePrompt.ShowAsync(_window, "welcome");
            return;
        }
        // Joins from the active window, else the last one, else a new empty window.
        var win = App.Current.ActiveWindow
            ?? App.Current.Windows.LastOrDefault()
            ?? App.Current.NewEmptyWindow();
        win.Present();
        // The sheet belongs to the app's window, so the chooser comes off.
        DismissSoon();
        // The chooser's close is queued just before, so it runs after this call returns.
        win.JoinSyncServer();
    }

    private static void OpenBundled(IEnumerable<string> names, string url)
    {
        foreach (var name in names)
        {
            var path = Path.Combine(AppContext.BaseDirectory, name);
            // The first bundled file that exists and that Xdg.Open opens wins; a failed open moves
            // on to the next name.
            if (File.Exists(path) && Xdg.Open(path)) return;
        }
        // When no bundled file opened, the fallback address is opened.
        Xdg.Open(url);
    }

    // MARK: Edition

    private void OnEditionChanged()
    {
        // Late edition changes after destruction are ignored.
        if (_closed) return;
        _editionPill.SetLabel(WelcomeText.EditionPill(
            Edition.IsPro && !Edition.InTrial, Edition.InTrial));
        // The mark is only for a free edition; Pro joins directly.
        _joinPill.SetVisible(!Edition.IsPro);
    }

    private void OnStyleNotify(GObject.Object sender, GObject.Object.NotifySignalArgs e)
    {
        // Only changes to the dark property redraw, since DrawBlueprint reads the dark state.
        if (!_closed && e.Pspec.GetName() == "dark") _blueprint.QueueDraw();
    }

    private ShortcutController Shortcuts()
    {
        var controller = ShortcutController.New();
        // Local scope keeps these shortcuts within this window.
        controller.SetScope(Gtk.ShortcutScope.Local);
        void Key(string accel, System.Action run)
        {
            // An accelerator that fails to parse is skipped rather than added.
            var trigger = ShortcutTrigger.ParseString(accel);
            if (trigger == null) return;
            controller.AddShortcut(Shortcut.New(trigger, CallbackAction.New((_, _) =>
            {
                // While a dialog is up on the chooser, the shortcut reports the key as unhandled
                // so the dialog can use it.
                if (_window.GetVisibleDialog() != null) return false;
                run();
                return true;
            })));
        }
        // Escape and Ctrl+W both log a dismissal and close the chooser.
        Key("Escape", () => { Act("dismiss"); _window.Close(); });
        Key("<Control>w", () => { Act("dismiss"); _window.Close(); });
        Key("<Control>o", () => _ = OpenPdfAsync());
        Key("<Control><Shift>o", () => _ = OpenFolderAsync());
        // Ctrl+Q quits the whole app, not only the chooser.
        Key("<Control>q", App.Current.QuitAll);
        return controller;
    }

    // MARK: Drop

    private Gtk.DropTarget DropTarget()
    {
        // Accepts GdkFileList drops with the copy action.
        var drop = Gtk.DropTarget.New(Gdk.FileList.GetGType(), DragAction.Copy);
        // Entering highlights the drop zone and offers a copy.
        drop.OnEnter += (_, _) =>
        {
            SetDropActive(true);
            return DragAction.Copy;
        };
        drop.OnLeave += (_, _) => SetDropActive(false);
        drop.OnDrop += (_, e) =>
        {
            SetDropActive(false);
            // The boxed value is the native GdkFileList pointer, walked into paths.
            var paths = FileListPaths(e.Value.GetBoxed());
            // PDFs and folders alike: a folder opens as a set.
            var (files, folders) = WelcomeText.Sort(paths, Directory.Exists);
            // A drop that holds neither files nor folders is refused.
            if (files.Count + folders.Count == 0) return false;
            Act("drop");
            // Deferred, so the drop completes before anything opens.
            GLib.Functions.IdleAdd(200,
                () => { Open(paths, _shared?._window); return false; });
            // The deferred open targets the chooser window as it is then, which is null if the
            // chooser has closed in the meantime.
            return true;
        };
        return drop;
    }

    /// <summary>
    /// Adds or removes the rs-active class that highlights the drop zone.
    /// </summary>
    private void SetDropActive(bool active)
    {
        if (active) _dropZone.AddCssClass("rs-active");
        else _dropZone.RemoveCssClass("rs-active");
    }

    /// <summary>
    /// Every path a file list carries, in order, walked from the boxed
    /// GdkFileList's GSList of GFiles.
    /// </summary>
    internal static List<string> FileListPaths(nint fileList)
    {
        var paths = new List<string>();
        // A null list gives an empty result.
        if (fileList == IntPtr.Zero) return paths;
        // The GSList returned here is freed below once the walk ends.
        var head = gdk_file_list_get_files(fileList);
        // A GSList node holds its data pointer at offset 0 and its next pointer one pointer-size
        // further in, so the loop follows next until it reaches null.
        for (var node = head; node != IntPtr.Zero; node = Marshal.ReadIntPtr(node, IntPtr.Size))
        {
            // Each node's data is a GFile pointer; a null one is skipped.
            var file = Marshal.ReadIntPtr(node);
            if (file == IntPtr.Zero) continue;
            // Files without a local path are left out of the result.
            var pathPtr = g_file_get_path(file);
            if (pathPtr == IntPtr.Zero) continue;
            // Copied into a managed string before the native buffer is freed.
            var path = Marshal.PtrToStringUTF8(pathPtr);
            if (!string.IsNullOrEmpty(path)) paths.Add(path);
            g_free(pathPtr);
        }
        // Frees the list nodes once all paths have been read.
        if (head != IntPtr.Zero) g_slist_free(head);
        return paths;
    }

    // MARK: Actions

    private IReadOnlyList<RecentItem> _items = [];

    /// <summary>The bundled sample set, or null when none is installed.</summary>
    private static readonly string? SampleBundled = SampleSet.BundledRoot(AppContext.BaseDirectory);

    /// <summary>
    /// Registers a parameterless action that applies run to the last menu's item; if no card menu
    /// has been opened yet, activation does nothing.
    /// </summary>
    private void Action(SimpleActionGroup actions, string name, Action<RecentItem> run)
    {
        var action = SimpleAction.New(name, null);
        action.OnActivate += (_, _) =>
        {
            // The item is read at activation time, so it is the item of the menu the entry was
            // chosen from.
            if (_menuItem is { } item) run(item);
        };
        actions.AddAction(action);
    }

    // MARK: CSS

    /// <summary>
    /// The chooser's own adjustments to font sizes and spacing.
    /// </summary>
    public const string Css = """
        .rs-welcome .rs-edition-pill, .rs-welcome .rs-set-pill, .rs-welcome .rs-link-pill { font-size: 10px; }
        .rs-welcome .rs-edition-pill { min-height: 16px; padding: 2px 7px 0 7px; }
        .rs-welcome .rs-card-folder, .rs-welcome .rs-card-meta, .rs-welcome .rs-card-chip-number, .rs-welcome .rs-card-chip-title { font-size: 10px; }
        .rs-welcome .rs-drop-zone .rs-drop-sub { font-size: 11px; }
        .rs-welcome .rs-welcome-action .rs-action-key { font-weight: 400; }
        .rs-welcome .rs-welcome-link .rs-join-words { margin-top: 1px; }
        """;

    /// <summary>
    /// Static, so the style provider is added once per process rather than once per window.
    /// </summary>
    private static bool _cssAdded;
}
