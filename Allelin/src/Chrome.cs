/*
 * Builds the application's whole GTK stylesheet from the design palette and keeps it in step with
 * the light or dark style and the user's hot colours. Apply pins libadwaita's colour scheme from
 * the Theme preference, connects the style manager's "dark" notification and Standards.Changed
 * once, then calls LoadCss. LoadCss regenerates the sheet through Stylesheet only when the dark
 * flag or the joined hot-colour hexes differ from the last load, puts it into one display-wide
 * CssProvider and raises Restyled. HotSwatches builds dots whose colours come from per-index
 * classes the sheet generates, and MarkSwatches rings the current one; Animate and Caption are
 * small helpers styled by the same rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Adw;
using GLib;
using Gdk;
using Gtk;
using Window = Gtk.Window;
using Application = Gtk.Application;
using Task = System.Threading.Tasks.Task;

using System.Text;

namespace Allelin;

/// <summary>The window's chrome, derived from the design tokens (Theme.For: dark when the system is, or as the
/// user's Theme preference pins it): the libadwaita colours are redefined from the same palette, so widgets Adwaita
/// draws itself (buttons, the menu bar, pop-ups, entries) meet the panes' in one key. Corner radii, the pill shapes
/// and the two shadows (rest and lifted) are the design's, in the window's stylesheet.</summary>
internal static class Chrome
{
    /// <summary>
    /// The one provider this class adds to the display. It is created on the first LoadCss that
    /// finds a display, and after that only its contents are replaced, so a reload swaps the
    /// stylesheet instead of stacking another copy on top of the old one.
    /// </summary>
    private static CssProvider? _css;
    /// <summary>
    /// The dark flag the loaded stylesheet was built for. It is null until the first load, so it
    /// can never equal IsDark before a sheet exists, and the restyle guard cannot skip that first
    /// load.
    /// </summary>
    private static bool? _cssDark;

    /// <summary>Whether the window's style is dark now (the header bar and its button change with the style).</summary>
    public static bool IsDark => StyleManager.GetDefault().GetDark();

    /// <summary>Apply the Theme preference (libadwaita's own colour scheme) and load the palette as CSS (watching
    /// the style and the app's standards). Call once, after the Adwaita application has its display.</summary>
    public static void Apply()
    {
        // The null-forgiving operator relies on the Adwaita application already being set up,
        // which is the precondition the summary states: call Apply only once the application has
        // its display.
        var styleManager = StyleManager.GetDefault()!;
        // Only the exact strings "light" and "dark" pin a scheme; any other value falls to
        // Default. On a repeat call the notify handler is already connected, so a scheme change
        // made here can flip the manager's dark property and reload the CSS at once. The explicit
        // LoadCss below then finds nothing changed and returns at its guard.
        styleManager.ColorScheme = AppSettings.Theme switch
        {
            "light" => ColorScheme.ForceLight,
            "dark" => ColorScheme.ForceDark,
            _ => ColorScheme.Default                         // follow the system
        };
        // Apply can run more than once, but the flag means the two handlers are subscribed only
        // the first time. Subscribing again would run LoadCss once per subscription on every
        // change. The guard inside LoadCss would absorb the extra runs, but the handlers would
        // pile up.
        if (!_watching)
        {
            _watching = true;
            // The notify signal fires for any StyleManager property. Filtering on the property
            // name "dark" limits reloads to real light/dark flips, which are the only StyleManager
            // change the stylesheet depends on.
            styleManager.OnNotify += (_, e) => { if (e.Pspec.GetName() == "dark") LoadCss(); };
            // Every Standards.Changed event calls LoadCss. LoadCss rebuilds only when the joined
            // hot-colour hexes or the dark flag differ from the last load, so an event that leaves
            // both unchanged costs one string join and a comparison.
            Standards.Changed += LoadCss;
        }
        // On the first Apply this call creates the provider and loads the first sheet. On a repeat
        // call it usually returns early, because either nothing changed or the notify handler has
        // already reloaded for the new scheme.
        LoadCss();
    }

    /// <summary>
    /// Whether the style-manager and Standards handlers have been connected. It is static, so it
    /// holds for every call of Apply in the process.
    /// </summary>
    private static bool _watching;

    /// <summary>Load the stylesheet for the style and the hot colours. Run once; the watchers re-run it on every
    /// change, guarded so only a real colour change restyles (restyling repaints every widget).</summary>
    private static void LoadCss()
    {
        var display = Display.GetDefault();
        // With no default display, nothing is loaded and no cached field changes. The next call,
        // from Apply or from a watcher, therefore starts from scratch as if this one had not
        // happened.
        if (display is null) return;
        // The style is read once, so the guard, the recorded flag and the palette choice below all
        // use the same value.
        var dark = IsDark;
        // Joining the hex codes makes one comparable key for everything the hot-colour classes
        // depend on. For example, colours A, B and C give "A|B|C", so changing a colour,
        // reordering the list or adding one all count as a change. Order matters because each
        // swatch class is tied to its position.
        string hot = string.Join("|", Theme.Hot.Select(h => h.Hex));   // the hot colours are the user's
        // The restyle guard: if a provider exists and both the dark flag and the hot key equal the
        // last load's, regenerating would produce the same sheet. Loading it anyway would repaint
        // every widget for nothing, so the method returns.
        if (_css is not null && _cssDark == dark && _cssHot == hot) return;
        // Recorded before the provider exists, so the next guard compares against this load's key.
        _cssHot = hot;
        if (_css is null)
        {
            // Created only on the first load that reaches this point; later loads reuse this
            // object.
            _css = CssProvider.New();
            // Priority 600 is GTK's application level, above the theme's and the settings'
            // providers. These rules therefore override libadwaita's own, for every window and
            // popover on the display, not just the main window.
            StyleContext.AddProviderForDisplay(display, _css, 600);
        }
        // Recorded with the hot key so the next guard can compare both.
        _cssDark = dark;
        // LoadFromString replaces everything the provider held, and GTK re-resolves styles for the
        // display. Theme.For(dark) picks the palette for the same dark value the guard just
        // compared.
        _css.LoadFromString(Stylesheet(Theme.For(dark)));
        // Raised only after a real reload, never when the guard returned early. Subscribers that
        // restyle widgets by hand therefore run once per actual change, after the new CSS is
        // already in force.
        Restyled?.Invoke();
    }

    /// <summary>The style changed: restyle what the window styles by hand.</summary>
    public static event Action? Restyled;

    /// <summary>
    /// Formats with the invariant culture so CSS gets plain digits in every locale: Px(10) gives
    /// "10px", and Ms(90) gives "90ms".
    /// </summary>
    private static string Px(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
    private static string Ms(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture) + "ms";
    /// <summary>
    /// Rounds to four places and formats with the invariant culture, so a fraction stays short and
    /// keeps a dot. Num(1.2) gives "1.2", Num(10) gives "10", and Num(1.0 / 3) gives "0.3333". A
    /// locale that uses a decimal comma would otherwise print "1,2", which CSS does not read as a
    /// number.
    /// </summary>
    private static string Num(double v) => Math.Round(v, 4).ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The fractional counterpart of Px: P(1.5) gives "1.5px", and P(54) gives "54px".
    /// </summary>
    private static string P(double v) => Num(v) + "px";
    /// <summary>
    /// Builds one box-shadow layer with no horizontal offset and no spread: vertical offset, blur,
    /// then colour. Without a colour it uses black at the shadow's own alpha; for example OffsetY
    /// 1, Blur 3 and Alpha 0.18 yield "0 1px 3px rgba(0,0,0,0.18)". $GLOW passes an accent colour
    /// instead.
    /// </summary>
    private static string Shadow(LookShadow s, string? color = null) =>
        $"0 {Num(s.OffsetY)}px {Num(s.Blur)}px {color ?? $"rgba(0,0,0,{Num(s.Alpha)})"}";

    private const string Rules = @"window.rs-window, .rs-canvas { background-color: @rs_canvas; color: @rs_text; }
/* One family, five sizes (SHELL-UI ▸ Windows and Linux: alignment and type ▸ Type): the window's root is the dialog body's
   13 px, so nothing in it (the menu bar, its menus, a dialog shown in the window) inherits the desktop's 11 pt (14.7 px);
   every pane, bar and list sets its own size from the table in px. */
window.rs-window { font-size: 13px; }
/* Every other toplevel (the palette, a panel popped out, a dialog floated off its window) and every popover (the menus are
   popovers of their own surface and took the desktop's 14.67 px) start from the same 13 px. */
window, popover { font-size: 13px; }
/* Push buttons and pop-ups' values in regular weight, the Mac's (libadwaita draws every button's words bold). A class that
   wants a weight (the band's words, the toolbar's text buttons, Welcome's actions) sets its own. */
button { font-weight: normal; }
button.heading { font-weight: 700; }
/* libadwaita's dim label is an opacity: the muted token instead, so a dimmed word is the same grey as every other note. */
.dim-label { opacity: 1; color: @rs_text_muted; }

/* The window's title: 13 px, the file's path under it 11 px textMuted (libadwaita's .subtitle is `smaller` of 13: 10.83 px,
   and dimmed by an opacity). */
windowtitle .title { font-size: 13px; }
windowtitle .subtitle { font-size: 11px; color: @rs_text_muted; opacity: 1; }

/* Menus (the menu bar's, the pull-downs', the context menus; GtkPopoverMenu): the Mac's 13 px items on 22 px rows (libadwaita's
   are 30 tall), 5 px of padding inside the menu, a separator 4 px above and below its hairline, accelerators 13 px textMuted. */
popover.menu > contents { padding: 5px; }
popover.menu modelbutton { min-height: 22px; padding: 0 10px; font-size: 13px; font-weight: normal; border-radius: $SM; }
popover.menu modelbutton accelerator { font-size: 13px; color: @rs_text_muted; margin-left: 24px; }
popover.menu modelbutton:disabled accelerator { color: @rs_text_faint; }
popover.menu separator { margin: 4px 0; }
popover.menu label.title { font-size: 13px; font-weight: 600; min-height: 22px; padding: 0 10px; }
popover.menu modelbutton check, popover.menu modelbutton radio { min-width: 14px; min-height: 14px; padding: 0; margin: 0 6px 0 0; }

/* libadwaita's alerts (only the MCP approval still is one; Dialogs.cs draws the rest as sheets): the Mac alert's 13 px bold
   message, its informative text 13 px textMuted, buttons 24 px with the words 12 px in. */
dialog.alert .message-area .title-1, dialog.alert .message-area .title-2, dialog.alert .message-area .title-3,
dialog.alert .message-area .title-4, dialog.alert .message-area .heading { font-size: 13px; font-weight: 700; }
dialog.alert .message-area .body { font-size: 13px; color: @rs_text_muted; opacity: 1; }
dialog.alert .response-area button { min-height: 24px; padding: 0 12px; }

/* Search fields in the panes (the sidebar's Search, the Bookmarks' and stencils' filters, the Markups List's filter, docked or
   popped out, the Keyboard Shortcuts filter): the Mac's 22 px rounded field with 11 px words (libadwaita's are 34 and the
   desktop's 14.67 px); in a dialog (the form grid's sheet style) 24 px and 13 px. A Gtk.SearchEntry's node is `entry.search` in
   GTK 4 (`searchentry` in older themes' selectors): both are named. */
.rs-sidebar entry.search, .rs-markups entry.search, .rs-list-head entry.search, entry.search.rs-list-filter, .rs-shortcuts-card entry.search,
.rs-sidebar searchentry, .rs-markups searchentry, .rs-list-head searchentry, searchentry.rs-list-filter, .rs-shortcuts-card searchentry {
    min-height: 22px; padding-top: 0; padding-bottom: 0; padding-left: 6px; padding-right: 6px; font-size: 11px; border-radius: $MD; }
.rs-sidebar entry.search > text, .rs-markups entry.search > text, .rs-list-head entry.search > text, entry.search.rs-list-filter > text,
.rs-shortcuts-card entry.search > text, .rs-sidebar searchentry > text, .rs-markups searchentry > text, .rs-list-head searchentry > text,
searchentry.rs-list-filter > text, .rs-shortcuts-card searchentry > text { min-height: 0; }
.rs-sidebar entry.search > image, .rs-markups entry.search > image, .rs-list-head entry.search > image, entry.search.rs-list-filter > image,
.rs-shortcuts-card entry.search > image, .rs-sidebar searchentry > image, .rs-markups searchentry > image, .rs-list-head searchentry > image,
searchentry.rs-list-filter > image, .rs-shortcuts-card searchentry > image { -gtk-icon-size: 14px; min-height: 0; margin-top: 0; margin-bottom: 0; }

/* The toolbar: on the surface, a hairline under it; flat buttons (no bezel). Look, refined: each
   group of controls sits on a well (sunken, radius 10, a 1 px borderSubtle edge, 32 px tall and
   2 px past its first and last control); the separators between groups keep their place but are
   space now (4 px between wells). Hover is the border tint at 75 %, pressed the border, both
   fading over the fast duration (GTK skips CSS transitions with gtk-enable-animations off). */
.rs-toolbar-bar { background-color: @rs_surface; border-bottom: 1px solid @rs_border; }
.rs-toolbar { padding: 4px 8px; } /* 32 px wells (28 px buttons) in a 40 px band, as on the Mac */
.rs-toolbar .rs-well { background-color: @rs_sunken; border: 1px solid @rs_border_subtle; border-radius: $LG;
    padding: 1px; min-height: 28px; }
.rs-toolbar separator { background: none; min-width: 0; min-height: 0; margin: 0; }
.rs-toolbar button, .rs-toolbar menubutton > button, .rs-palette button.rs-tool {
    min-height: 28px; min-width: 28px; padding: 0 6px; border-radius: $MD;
    background: none; box-shadow: none; color: @rs_text;
    transition: background-color $FAST $EASE, color $FAST $EASE, box-shadow $FAST $EASE, outline-color $FAST $EASE; }
.rs-toolbar button:hover, .rs-toolbar menubutton > button:hover, .rs-palette button.rs-tool:hover { background-color: alpha(@rs_border, 0.75); }
.rs-toolbar button:active, .rs-toolbar menubutton > button:active, .rs-toolbar menubutton > button:checked,
.rs-palette button.rs-tool:active { background-color: @rs_border; }
.rs-toolbar button:disabled, .rs-toolbar menubutton > button:disabled, .rs-palette button.rs-tool:disabled { color: @rs_text_faint; }
.rs-toolbar button.text-button, .rs-toolbar menubutton > button { font-size: 11px; font-weight: 500; }
.rs-toolbar button.rs-tool, .rs-palette button.rs-tool { font-size: 15px; font-weight: normal; }
/* Exact 28 px tool cells (Mac 2026-10-17: every cell 28 × 28 whatever its glyph): no padding for a wide glyph to grow the cell by. */
.rs-toolbar button.rs-tool { padding: 0; min-width: 28px; min-height: 28px; }
/* The current tool: the accent fill (radius 5) with a 1 px halo of the accent at 30 % a pixel outside it. */
.rs-toolbar button.rs-tool:checked, .rs-palette button.rs-tool:checked { background-color: @rs_accent; color: @rs_accent_fg;
    border-radius: 5px; outline: 1px solid alpha(@rs_accent, 0.3); outline-offset: 1px; }
.rs-toolbar button.rs-tool:checked:focus-visible, .rs-palette button.rs-tool:checked:focus-visible {
    outline: 2px solid alpha(@rs_accent, 0.6); outline-offset: 1px; }
.rs-toolbar button.rs-tool.rs-sticky:checked, .rs-palette button.rs-tool.rs-sticky:checked { box-shadow: inset 0 -2px alpha(@rs_accent_fg, 0.85); }
/* Toggles show on as the accent tint behind the accent glyph. */
.rs-toolbar button.rs-toggle:checked { background-color: @rs_accent_tint; color: @rs_accent; }
.rs-toolbar spinbutton { min-height: 26px; border-radius: $MD; }
.rs-toolbar spinbutton > button { min-width: 0; padding: 0 4px; border-radius: 0; }
.rs-toolbar button.suggested-action { background-color: @rs_accent; color: @rs_accent_fg; padding: 0 10px; }

/* The hot colours: an 11 px dot in an 18 px circle, ringed in the accent while it is the stroke. */
.rs-swatches button.rs-swatch { min-width: 0; min-height: 0; padding: 0; margin: 0; border-radius: 9999px;
    background: none; box-shadow: none; transition: box-shadow $FAST $EASE, background-color $FAST $EASE; }
.rs-swatches button.rs-swatch:hover { background-color: alpha(@rs_border, 0.75); }
.rs-swatches button.rs-swatch.rs-current { box-shadow: inset 0 0 0 1.5px @rs_accent; }
.rs-swatch-dot { min-width: 11px; min-height: 11px; border-radius: 9999px; box-shadow: 0 0 0 0.5px alpha(@rs_border_strong, 0.5); }

/* Panes: flat on the canvas, a hairline (the paned's handle) where they meet the document. */
.rs-sidebar, .rs-inspector, .rs-markups { background-color: @rs_canvas; color: @rs_text; }
paned.rs-paned > separator { background-color: @rs_canvas; box-shadow: none; border: none; min-width: 7px; min-height: 7px;
    background-repeat: no-repeat; background-position: center; }
paned.rs-paned.horizontal > separator { background-image: image(@rs_border_strong), linear-gradient(to right, transparent 3px, @rs_border 3px, @rs_border 4px, transparent 4px);
    background-size: 3px 28px, auto; }
paned.rs-paned.vertical > separator { background-image: image(@rs_border_strong), linear-gradient(to bottom, transparent 3px, @rs_border 3px, @rs_border 4px, transparent 4px);
    background-size: 28px 3px, auto; }
.rs-sidebar list, .rs-inspector list.boxed-list { background: transparent; }
/* The side panels' lists (Sheets, Set, Search, Bookmarks, the Markups List; Mac 2026-10-17) draw a selected row's tint out to
   the list's edges, which are the filter field's: Sheets and Set have no field (the pane's edges), Search's and the
   Bookmarks' are 6 in, the Markups List's 10. A row's content starts 8 inside the tint, 6 clear of its 2 px accent bar. */
.rs-sidebar list > row { border-radius: $MD; margin: 1px 0; transition: background-color $FAST $EASE; }
.rs-sidebar list.rs-search-results > row { margin: 1px 6px; }
.rs-sidebar list > row:hover { background-color: alpha(@rs_sunken, 0.7); }
/* A selected row (Sheets and the Markups List): the rounded accent tint with a 2 px accent bar at its
   left edge, 3 px in from its top and bottom. */
.rs-sidebar list > row:selected, .rs-sidebar list > row:selected:hover,
.rs-markups listview.rs-markup-list > row:selected {
    background-color: @rs_accent_tint; color: @rs_accent;
    background-image: linear-gradient(@rs_accent, @rs_accent); background-repeat: no-repeat;
    background-size: 2px calc(100% - 6px); background-position: left 3px; }
/* The Sheets list: the tint marks the selected sheets (several at a time), the bar the sheet on screen. */
.rs-sidebar list > row.rs-sheet-selected, .rs-sidebar list > row.rs-sheet-selected:hover { background-color: @rs_accent_tint; color: @rs_accent; }
.rs-sidebar list > row.rs-sheet-current {
    background-image: linear-gradient(@rs_accent, @rs_accent); background-repeat: no-repeat;
    background-size: 2px calc(100% - 6px); background-position: left 3px; }
.rs-sidebar list > row.rs-sheet-selected .rs-dim, .rs-sidebar list > row:selected .rs-dim { color: @rs_accent; }
.rs-sidebar list > row.rs-drop-above { box-shadow: inset 0 2px 0 @rs_accent; }
.rs-sidebar list > row.rs-drop-below { box-shadow: inset 0 -2px 0 @rs_accent; }
.rs-bookmark-top { font-weight: 600; }
.rs-sidebar listview.rs-bookmark-tree { background-color: transparent; }
.rs-sidebar listview.rs-bookmark-tree > row { padding: 0 0 0 4px; margin: 0 6px; border-radius: $MD; }
.rs-sidebar listview.rs-bookmark-tree > row:selected { background-color: @rs_accent_tint; color: @rs_accent;
    background-image: linear-gradient(@rs_accent, @rs_accent); background-repeat: no-repeat;
    background-size: 2px calc(100% - 6px); background-position: left 3px; }
.rs-sidebar listview.rs-bookmark-tree > row:selected .rs-dim { color: @rs_accent; }
.rs-bm-row.rs-drop-before { box-shadow: inset 0 2px 0 @rs_accent; }
.rs-bm-row.rs-drop-after { box-shadow: inset 0 -2px 0 @rs_accent; }
.rs-bm-row.rs-drop-onto { background-color: alpha(@rs_accent, 0.2); border-radius: $MD; }
/* Layer folders (LayerFoldersGtk.cs): the drop line above or below a row, the folder row tinted, the Solo tag. */
list > row.rs-fdrop-before { box-shadow: inset 0 2px 0 @rs_accent; }
list > row.rs-fdrop-after { box-shadow: inset 0 -2px 0 @rs_accent; }
list > row.rs-fdrop-onto { background-color: @rs_accent_tint; }
.rs-folder-name { font-weight: 600; }
.rs-solo-tag { color: @rs_accent; font-size: 10px; font-weight: 600; }
.rs-bm-row editablelabel { min-height: 0; }
.rs-sheet-row { padding: 4px 8px; }
/* Search: a hit's badge (or text) is 4 inside the file headers' content, a sheet header's caption likewise. */
.rs-sheet-row.rs-search-hit-row { padding-left: 12px; }
.rs-search-sheet { margin-left: 4px; }
/* Search: the field with its count, the toggles (accent on its tint while on), the rows. */
.rs-search-field { margin: 4px 6px 0 6px; }
.rs-search-count { font-size: 10px; font-feature-settings: ""tnum""; color: @rs_text_faint; }
.rs-search-toggles { margin: 0 6px; }
button.rs-search-toggle { min-width: 26px; min-height: 20px; padding: 0 4px; border-radius: $SM; font-size: 11px;
    background: transparent; border: 1px solid @rs_border; color: @rs_text_muted; }
button.rs-search-toggle:hover:not(:checked) { background-color: alpha(@rs_border, 0.75); }
button.rs-search-toggle:checked { background-color: @rs_accent_tint; color: @rs_accent; font-weight: 600;
    border-color: alpha(@rs_accent, 0.45); }
button.rs-search-replace { min-height: 20px; padding: 0 8px; font-size: 11px; border-radius: $MD; }
.rs-search-file { font-size: 11px; font-weight: 600; }
.rs-search-sheet { font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; color: @rs_text_muted; }
.rs-search-hit { font-size: 11px; color: @rs_text_muted; }
.rs-search-detail { font-size: 10px; }
.rs-sidebar list > row:selected .rs-search-hit, .rs-sidebar list > row:selected .rs-search-count { color: @rs_accent; }
.rs-thumb { background-color: white; border: 1px solid @rs_border; border-radius: $SM; }
.rs-set-current { font-weight: bold; color: @rs_accent; }
.rs-sidebar-tabs { margin: 8px 8px 4px 8px; }
.rs-sidebar-tabs button { border-radius: $MD; min-height: 24px; font-size: 11px; }
.rs-sidebar-tabs button:checked { background-color: @rs_accent_tint; color: @rs_accent; }

/* Captions: small tracked capitals, faint, with a 12 × 1.5 accent tick under the first letter in
   3 px of padding above and below (the margins give that back, so the text keeps its line). */
.rs-caption, .rs-inspector preferencesgroup label.heading {
    font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; color: @rs_text_faint; }
.rs-caption, .rs-inspector preferencesgroup label.heading, .rs-group-title {
    padding-top: $CAPTIONPAD; padding-bottom: $CAPTIONPAD;
    background-image: linear-gradient(@rs_accent, @rs_accent); background-repeat: no-repeat;
    background-size: $TICKW $TICKH; background-position: left bottom; }
.rs-caption { margin: 3px 14px 1px 14px; }

/* The Markups List: compact 24 px rows in the right column, group headers in caption type. */
.rs-list-head { padding: 5px 6px 0 0; }
.rs-list-head .rs-caption { margin: 0 4px 0 14px; }
.rs-list-head menubutton > button { min-height: 22px; min-width: 22px; padding: 0 4px; border-radius: $MD; }
/* The Filter and ⋯ pull-downs (PullDownGlyph): flat, a drawn glyph and a small chevron, 34 × 22; the `border` tint at 75 %
   on hover (fading over 90 ms), `border` while the menu is open. */
.rs-list-head menubutton.rs-pulldown > button { min-width: 34px; min-height: 22px; padding: 0; margin: 0; border-radius: $MD;
    background: none; box-shadow: none; border: none; transition: background-color $FAST $EASE; }
.rs-list-head menubutton.rs-pulldown > button:hover { background-color: alpha(@rs_border, 0.75); }
.rs-list-head menubutton.rs-pulldown > button:active, .rs-list-head menubutton.rs-pulldown > button:checked { background-color: @rs_border; }
.rs-list-filter { margin: 4px 10px 6px 10px; }
.rs-list-head .rs-list-filter { margin: 0 2px; }
.rs-markups listview.rs-markup-list { background-color: @rs_canvas; }
/* The list runs out to the filter field's edges (the scroller is inset 10 like the field), so a selected row's tint does too;
   its content starts 8 inside the tint, 6 clear of the accent bar (it was 2). */
.rs-markups scrolledwindow.rs-markup-scroll { margin: 0 10px; }
.rs-markups listview.rs-markup-list > row { padding: 0; margin: 0; border-radius: $MD; }
.rs-markups listview.rs-markup-list > row:selected .rs-markup-title { color: @rs_accent; }
.rs-markup-row { padding: 0 8px; min-height: $ROW; }
.rs-markup-title { font-size: 11px; font-weight: 500; }
.rs-markup-row .rs-dim { font-size: 11px; }
.rs-history-row .rs-dim { font-size: 10px; }   /* who and when under a History entry: the small size, as Windows' and the Mac's */
.rs-markup-trailing { font-size: 10px; color: @rs_text_faint; }
/* A group header: the hairline above it and its content run between the rows' content edges (8 in), the 10 px chevron
   centred on the swatch column (14 px at 8: 10 in) and the caption on the subjects' column (8 after the chevron). */
.rs-group-header { margin: 0 8px; padding: 0 0 0 2px; min-height: $ROW; border-top: 1px solid @rs_border; }
.rs-group-header.rs-first { border-top: none; }
.rs-group-chevron { color: @rs_text_faint; margin-right: 4px; }
.rs-group-title, .rs-group-count { font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; }
.rs-group-title { color: @rs_text_muted; }
.rs-group-count { color: @rs_text_faint; }
button.rs-group-count-button { min-height: 0; min-width: 0; padding: 0 2px; }
.rs-group-totals { font-size: 10px; }
.rs-list-totals { padding: 3px 10px 4px 10px; border-top: 1px solid @rs_border_subtle; font-size: 11px; }   /* a borderSubtle hairline parts it from the rows */
/* The empty list says why, centred 28 px under the filter (MarkupList.EmptyState). */
.rs-empty-title { font-size: 12px; font-weight: 500; color: @rs_text_muted; }
.rs-empty-note { font-size: 11px; color: @rs_text_faint; }

/* Properties: labels muted, numbers in tabular figures; Width, Font size, Margin and Depth are pill
   fields (no bezel: a capsule on the surface with a borderStrong edge that turns the accent while
   editing, text 8 px in, 64 px wide, Depth 56). */
.rs-inspector spinbutton, .rs-inspector entry, .rs-inspector text, .rs-inspector .rs-form-value { font-feature-settings: ""tnum""; }
.rs-inspector spinbutton.rs-pill-field, .rs-inspector entry.rs-pill-field {
    border-radius: 9999px; background-color: @rs_surface; background-image: none; border: none;
    box-shadow: inset 0 0 0 1px @rs_border_strong; min-height: 22px; outline-color: transparent;
    transition: box-shadow $FAST $EASE; }
.rs-inspector spinbutton.rs-pill-field:focus-within, .rs-inspector entry.rs-pill-field:focus-within {
    box-shadow: inset 0 0 0 1px @rs_accent; outline-color: transparent; }
.rs-inspector spinbutton.rs-pill-field > text { min-width: 32px; padding: 0 6px; }
.rs-inspector spinbutton.rs-pill-field > button { min-width: 18px; min-height: 18px; padding: 0; margin: 0 2px;
    background: none; border: none; box-shadow: none; border-radius: 9999px; }
.rs-inspector spinbutton.rs-pill-field > button:hover { background-color: alpha(@rs_border, 0.75); }
.rs-inspector entry.rs-pill-field { padding: 0 8px; }
/* Colour pills (Properties' Stroke and Fill, the options' colour wells): the pill fields' metric, 22 px, a capsule,
   a 1 px border_strong ring (the accent with the keyboard); the colour fills the capsule. The ring is the
   button's outline, drawn over the swatch. */
/* (A Gtk.ColorDialogButton's CSS node is `colorbutton`: the `colordialogbutton` selectors never matched, so the pills were
   libadwaita's 34 px buttons. Both names are kept.) */
colorbutton.rs-colour-pill > button, colorbutton.rs-options-well > button,
colordialogbutton.rs-colour-pill > button, colordialogbutton.rs-options-well > button {
    min-height: 22px; min-width: 0; padding: 0; margin: 0; border: none; border-radius: 9999px; background: none; box-shadow: none;
    outline: 1px solid @rs_border_strong; outline-offset: -1px; }
colorbutton.rs-colour-pill > button:focus-visible, colorbutton.rs-options-well > button:focus-visible,
colordialogbutton.rs-colour-pill > button:focus-visible, colordialogbutton.rs-options-well > button:focus-visible { outline-color: @rs_accent; }
colorbutton.rs-colour-pill > button > colorswatch, colorbutton.rs-options-well > button > colorswatch,
colordialogbutton.rs-colour-pill > button > colorswatch, colordialogbutton.rs-options-well > button > colorswatch {
    min-height: 22px; margin: 0; border-radius: 9999px; box-shadow: none; }
/* One field skin in Properties (the Mac's: every field white with an edge): its text fields and pop-ups take the pill fields'
   surface and 1 px borderStrong edge (the accent while editing or open), not libadwaita's grey fill beside them. */
.rs-inspector entry:not(.rs-pill-field), .rs-inspector dropdown > button, .rs-inspector spinbutton:not(.rs-pill-field) {
    background-color: @rs_surface; background-image: none; border: none; box-shadow: inset 0 0 0 1px @rs_border_strong;
    outline-color: transparent; transition: box-shadow $FAST $EASE; }
.rs-inspector entry:not(.rs-pill-field):focus-within, .rs-inspector spinbutton:not(.rs-pill-field):focus-within,
.rs-inspector dropdown > button:checked { box-shadow: inset 0 0 0 1px @rs_accent; outline-color: transparent; }
.rs-inspector dropdown > button:hover { background-color: mix(@rs_surface, @rs_sunken, 0.5); }
.rs-inspector entry:disabled, .rs-inspector dropdown > button:disabled, .rs-inspector spinbutton:disabled { box-shadow: inset 0 0 0 1px @rs_border; }
/* The rows are the pane grid's pitch apart (22 + 4); Compact sets 1 (Settings ▸ Panel rows). A hidden row leaves no gap. */
.rs-form-pane .rs-form-group > * { margin-bottom: 4px; }
.rs-form-pane.rs-compact .rs-form-group > * { margin-bottom: 1px; }
.rs-form-pane .rs-form-group { margin-bottom: 0; }
.rs-history-row { margin-bottom: 4px; }

/* Properties' sections (InspectorSections.cs): a caption row of a 9 px chevron, the caption in tracked capitals without the
   tick, a borderSubtle hairline to the right edge, 20 px, 4 px above it; an accent link at the right for the empty rows. */
.rs-inspector-title { font-size: 12px; font-weight: 600; }
.rs-section-head { min-height: 20px; margin-top: 4px; }
.rs-section-caption { font-size: $CAPTIONFONT; font-weight: 600; letter-spacing: $TRACKING; color: @rs_text_faint; }
separator.rs-section-rule { background-color: @rs_border_subtle; min-height: 1px; min-width: 0; margin: 0 2px 0 4px; }
.rs-section-caption { margin-left: 4px; }   /* 10 (chevron) + 4 + 4: the caption stays 18 in while the chevron sits on the left edge */
button.rs-section-chevron { min-width: 10px; min-height: 14px; padding: 0; border-radius: 4px; color: @rs_text_muted; background: none; box-shadow: none; }
button.rs-section-chevron:hover { background-color: alpha(@rs_border, 0.75); }
button.rs-section-empty { min-height: 16px; min-width: 0; padding: 0 4px; font-size: 10px; font-weight: normal; color: @rs_accent; background: none; box-shadow: none; }
button.rs-section-empty:hover { background-color: alpha(@rs_accent_tint, 0.6); }
/* Panel rows: Compact sets the Markups List's rows 20 high (24 comfortable; group headers stay 24). */
.rs-markups.rs-compact .rs-markup-row { min-height: 20px; }

/* Panels floating over the drawing (MainWindow.Layout.cs): a hairline on the inner edge, an 8 px
   soft shade beside it; the pins and the sidebar's × in their top-right corners. The material is
   the overlay token at 72 % over the canvas (WebKitGTK's view can't be blurred through, so it is
   opaque, like libadwaita's popovers); it fades in over the slow duration as the panel appears
   (rs-material is added a couple of frames after the panel shows), and the sections inside draw
   no fill of their own. */
.rs-float-left { border-right: 1px solid @rs_border; }
.rs-float-right { border-left: 1px solid @rs_border; }
.rs-float-left, .rs-float-right { background-color: alpha(mix(@rs_canvas, @rs_overlay, $MATERIAL), 0);
    transition: background-color $SLOW $EASE; }
.rs-float-left.rs-material, .rs-float-right.rs-material { background-color: mix(@rs_canvas, @rs_overlay, $MATERIAL); }
.rs-float-left .rs-sidebar, .rs-float-right .rs-inspector, .rs-float-right .rs-markups,
.rs-float-right .rs-markups listview.rs-markup-list { background-color: transparent; }
.rs-shade-left { background-image: linear-gradient(to right, $SHADESTOPS); }
.rs-shade-right { background-image: linear-gradient(to left, $SHADESTOPS); }
button.rs-pin { min-width: 22px; min-height: 22px; padding: 0; border-radius: $MD; color: @rs_text_muted;
    transition: background-color $FAST $EASE; }
button.rs-pin:hover { background-color: alpha(@rs_border, 0.75); }
button.rs-pin.rs-pinned { color: @rs_accent; background-color: @rs_accent_tint; }

/* The Sheets filmstrip (Filmstrip.cs): paper + 32 px (104 by default) under a hairline that is a divider with a 7 px grip
   (the hairline darkens to borderStrong while hovered or dragged). Each thumbnail is a rounded white
   sheet (radius 6, clipped) with a borderStrong hairline and a soft drop shadow; hover lifts it 1 px
   (the shadow grows) over the fast duration. The current one: an accent hairline, a 1.5 px accent
   ring 2 px outside (radius 8) and a faint accent glow; its label in the accent. The markup count is
   an accent pill 4 px inside the sheet's top-right corner, edged in the surface. */
.rs-strip { background-color: @rs_canvas; border-top: 1px solid @rs_border; }
.rs-strip-grip { background: image(@rs_border_strong) no-repeat center / 28px 3px; }
.rs-strip-grip.rs-hot { background-image: image(@rs_text_faint); box-shadow: inset 0 1px @rs_border_strong; }
.rs-strip.rs-column-left { border-top: none; border-right: 1px solid @rs_border; } /* Thumbnails: Left / Right, the hairline on the inner edge */
.rs-strip.rs-column-right { border-top: none; border-left: 1px solid @rs_border; }
.rs-strip-grip.rs-column { background-size: 3px 28px; }
.rs-strip-grip.rs-column-left.rs-hot { box-shadow: inset -1px 0 @rs_border_strong; }
.rs-strip-grip.rs-column-right.rs-hot { box-shadow: inset 1px 0 @rs_border_strong; }
.rs-toolbar-bar.rs-at-left { border-bottom: none; border-right: 1px solid @rs_border; } /* Toolbar: Left / Right */
.rs-toolbar-bar.rs-at-right { border-bottom: none; border-left: 1px solid @rs_border; }
.rs-toolbar.rs-vertical { padding: 8px 4px; }
.rs-strip-tile { border-radius: $MD; }
/* One of several sheets selected (SHELL-UI ▸ Selecting several sheets): the accent tint behind the whole tile, under the
   ring the sheet on screen keeps; dragging them, an accent bar in the gap they would land in. */
.rs-strip-tile.rs-selected { background-color: @rs_accent_tint; box-shadow: inset 0 0 0 1px alpha(@rs_accent, 0.55); }
.rs-strip-drop { background-color: @rs_accent; border-radius: 1px; }
.rs-strip-tiles:focus-visible .rs-strip-tile.rs-current { box-shadow: inset 0 0 0 2px alpha(@rs_accent, 0.6); }
.rs-strip-thumb { background-color: white; border-radius: $MD;
    box-shadow: 0 0 0 1px @rs_border_strong, $TILEREST;
    transition: transform $FAST $EASE, box-shadow $FAST $EASE; }
.rs-strip-thumb.rs-hover { transform: translateY(-1px); box-shadow: 0 0 0 1px @rs_border_strong, $TILELIFT; }
.rs-strip-thumb.rs-current { box-shadow: 0 0 0 1px @rs_accent, $GLOW, $TILEREST;
    outline: 1.5px solid @rs_accent; outline-offset: 2px; }
.rs-strip-thumb.rs-current.rs-hover { box-shadow: 0 0 0 1px @rs_accent, $GLOW, $TILELIFT; }
.rs-strip-label { font-size: 11px; font-weight: 500; color: @rs_text_muted; }
.rs-strip-label.rs-current { color: @rs_accent; }
.rs-strip-title { font-size: 10px; color: @rs_text_faint; }
.rs-strip-badge { background-color: @rs_accent; color: @rs_accent_fg; border-radius: 9999px; font-size: $BADGEFONT;
    font-weight: 600; font-feature-settings: ""tnum""; min-width: $BADGEMINW; min-height: $BADGEH; padding: 0 4px;
    box-shadow: 0 0 0 1px alpha(@rs_surface, 0.85); transition: transform $FAST $EASE; }
.rs-strip-badge.rs-hover { transform: translateY(-1px); }
/* Names only (Settings ▸ Sheets strip; SheetsStrip.cs): the tile's card in the surface colour, ringed and lifted as a
   tile's paper is, the sheet's number in the text colour over its title. */
.rs-strip-card { background-color: @rs_surface; border-radius: $MD;
    box-shadow: 0 0 0 1px @rs_border_strong, $TILEREST;
    transition: transform $FAST $EASE, box-shadow $FAST $EASE; }
.rs-strip-card.rs-hover { transform: translateY(-1px); box-shadow: 0 0 0 1px @rs_border_strong, $TILELIFT; }
.rs-strip-card.rs-current { box-shadow: 0 0 0 1px @rs_accent, $GLOW, $TILEREST;
    outline: 1.5px solid @rs_accent; outline-offset: 2px; }
.rs-strip-card.rs-current.rs-hover { box-shadow: 0 0 0 1px @rs_accent, $GLOW, $TILELIFT; }
.rs-strip-label.rs-in-card { color: @rs_text; }
.rs-strip-label.rs-in-card.rs-current { color: @rs_accent; }
/* Invert Drawing: the strip's and the Sheets list's pictures as the sheet shows (white paper on #111). Display only. */
.rs-inverted .rs-strip-thumb, .rs-inverted .rs-thumb { filter: $INVERTFILTER; }

/* The status band: the bar colour with white text, lit from above (the bar blended 14 % toward
   barMuted at the top, a 1 px line of barForeground at 14 % along its top edge). Its items one 14 px
   ink gap apart with no separators (Robin, 2026-11-27; SpaceBand); 32 px tall, the first letter's ink
   14 in, the right-hand group's last well 8 from the end. */
.rs-statusbar { background-color: @rs_bar; background-image: linear-gradient(to bottom, $BANDTOP, $BANDBOTTOM);
    box-shadow: inset 0 1px alpha(@rs_bar_fg, $BANDLINE); color: @rs_bar_fg; padding: 0 $BANDEND 0 $BANDTEXT; min-height: $BANDHEIGHT; border: none; }
.rs-statusbar label { font-size: 11px; font-weight: 500; }
.rs-statusbar label.rs-band-strong { font-weight: 600; }
/* ""Sheet 1 of 12"" underlines under the pointer; its entry and the previous / next arrows (MainWindow.SheetNav.cs). */
.rs-statusbar label.rs-band-link:hover { text-decoration-line: underline; }
.rs-statusbar entry.rs-band-field { min-height: 22px; padding: 0 6px; font-size: 11px; font-weight: 600; }
.rs-statusbar button.rs-band-arrow { min-width: 20px; min-height: 20px; padding: 0; }
.rs-statusbar button.rs-band-arrow:disabled { opacity: 0.45; }
.rs-statusbar .rs-band-muted { color: @rs_bar_muted; }
.rs-statusbar button, .rs-statusbar menubutton > button { color: @rs_bar_fg; background: none; box-shadow: none;
    min-height: 20px; min-width: 0; padding: 0 3px; border-radius: $SM; transition: background-color $FAST $EASE; }
.rs-statusbar button:hover, .rs-statusbar menubutton > button:hover { background-color: alpha(@rs_bar_fg, 0.14); }
.rs-statusbar button:disabled { color: @rs_bar_fg; }
/* The right-hand group (MainWindow.BandGroup.cs): each group of cells on a translucent well of the bar's foreground (no
   edge), 24 px cells; a cell's hover and press are layered over the well (about 22 % and 30 % together); an open panel is a
   raised segment with its glyph in the bar colour; the zoom level 54 × 22, semibold tabular figures, no capsule. The bar
   colours are the palette's (light and dark: Theme.For), so the wells read in both. */
.rs-statusbar .rs-band-well { background-color: alpha(@rs_bar_fg, $BWELL); border-radius: $BWELLR; padding: $BWELLPAD; }
.rs-statusbar .rs-band-well button.rs-band-cell, .rs-statusbar .rs-band-well menubutton.rs-band-cell > button {
    min-width: $BCELL; min-height: $BCELL; padding: 0; margin: 0; border-radius: $BCELLR; color: @rs_bar_fg;
    background: none; box-shadow: none; transition: background-color $FAST $EASE, color $FAST $EASE; }
.rs-statusbar .rs-band-well button.rs-band-cell:hover, .rs-statusbar .rs-band-well menubutton.rs-band-cell > button:hover {
    background-color: alpha(@rs_bar_fg, $BHOVER); }
.rs-statusbar .rs-band-well button.rs-band-cell:active, .rs-statusbar .rs-band-well menubutton.rs-band-cell > button:active,
.rs-statusbar .rs-band-well menubutton.rs-band-cell > button:checked { background-color: alpha(@rs_bar_fg, $BPRESS); }
.rs-statusbar .rs-band-well button.rs-band-cell:disabled, .rs-statusbar .rs-band-well menubutton.rs-band-cell > button:disabled {
    color: alpha(@rs_bar_fg, $BDISABLED); background: none; }
.rs-statusbar .rs-band-well button.rs-band-cell.rs-toggle:checked { background-color: alpha(@rs_bar_fg, $BRAISED); color: @rs_bar; }
/* A word cell: its word's ink and 8 each side, set on the label from its Pango ink (MainWindow.BandGroup.cs PadWord),
   so its left room equals its right; open or closed, the same rectangle. */
.rs-statusbar .rs-band-well button.rs-band-cell.rs-band-word { padding: 0; }
.rs-statusbar .rs-band-well button.rs-band-cell.rs-band-word label { font-size: 11px; font-weight: 500; }
.rs-statusbar .rs-band-well menubutton.rs-band-level > button { min-width: $LEVELW; min-height: $LEVELH; padding: 0 2px; }
.rs-statusbar .rs-band-well menubutton.rs-band-level label { font-size: 11px; font-weight: 600; font-feature-settings: ""tnum""; }
.rs-statusbar .rs-band-well separator.rs-band-rule { background-color: alpha(@rs_bar_fg, $BRULE); background-image: none;
    min-width: 1px; min-height: 14px; margin: 0 3px; }
.rs-statusbar .rs-band-well button.rs-band-cell:focus-visible, .rs-statusbar .rs-band-well menubutton.rs-band-cell > button:focus-visible {
    outline: 2px solid @rs_bar_fg; outline-offset: -2px; }
.rs-statusbar .rs-trial { color: @rs_bar_fg; font-weight: 600; }

/* The tool palette (a small window of its own): a slim flat header bar (the close button and the caption), four 52 px
   cells to a row, hairlines between the blocks, the STYLE block's column (OptionsPanel.Css) at the grid's width. */
window.rs-palette { background-color: @rs_overlay; color: @rs_text; }
.rs-palette button.rs-tool { min-width: 52px; min-height: 30px; padding: 0; }
.rs-palette .rs-caption { margin: 1px 2px 0 2px; }
headerbar.rs-palette-bar { min-height: 24px; padding: 0 4px; background: none; box-shadow: none; border: none; }
headerbar.rs-palette-bar .rs-caption { margin: 0; }
/* Its own class: the command palette's .rs-palette-rule (CommandPalette.cs) carries an accent gradient. */
.rs-tool-rule { background-color: @rs_border; background-image: none; min-height: 1px; min-width: 0; margin: 2px 0; }

/* The Welcome window (WelcomeWindow.cs), on the canvas colour. */
window.rs-welcome { background-color: @rs_canvas; color: @rs_text; }
button.rs-welcome-close { min-width: 24px; min-height: 24px; padding: 0; border-radius: 9999px; color: @rs_text_muted;
    background: none; box-shadow: none; transition: background-color $FAST $EASE; }
button.rs-welcome-close:hover { background-color: alpha(@rs_border, 0.75); }
.rs-welcome-name { font-size: 30px; font-weight: 600; }
.rs-edition-pill { min-height: 18px; padding: 0 7px; border-radius: 9999px; background-color: @rs_accent_tint; color: @rs_accent;
    font-size: 10px; font-weight: 700; letter-spacing: 0.9px; }   /* the Mac's 9.5 pt on the table's small size */
.rs-welcome-version { font-size: 11px; color: @rs_text_faint; }
button.rs-welcome-action { min-height: 36px; padding: 0 12px; border-radius: 8px; border: none;
    transition: background-color $FAST $EASE, box-shadow $FAST $EASE; }
button.rs-welcome-action.rs-primary { background-color: @rs_accent; color: @rs_accent_fg; box-shadow: none; }
button.rs-welcome-action.rs-primary:hover { background-color: mix(@rs_accent, white, 0.1); }
button.rs-welcome-action.rs-primary:active { background-color: alpha(@rs_accent, 0.85); }
button.rs-welcome-action.rs-secondary { background-color: @rs_surface; color: @rs_text; box-shadow: inset 0 0 0 1px @rs_border; }
button.rs-welcome-action.rs-secondary:hover { background-color: mix(@rs_surface, @rs_sunken, 0.8); box-shadow: inset 0 0 0 1px @rs_border_strong; }
button.rs-welcome-action.rs-secondary:active { background-color: @rs_sunken; }
.rs-welcome-action .rs-action-title { font-size: 13px; font-weight: 500; }
.rs-welcome-action .rs-action-key { font-size: 11px; }
.rs-welcome-action.rs-primary .rs-action-key { color: alpha(@rs_accent_fg, 0.7); }
.rs-welcome-action.rs-secondary .rs-action-key { color: @rs_text_faint; }
.rs-drop-zone { border-radius: $LG; border: 1.2px dashed @rs_border_strong; background-color: alpha(@rs_surface, 0.35);
    color: @rs_text_muted; transition: background-color $FAST $EASE, border-color $FAST $EASE, color $FAST $EASE; }
.rs-drop-zone .rs-drop-title { font-size: 12px; font-weight: 500; }
.rs-drop-zone .rs-drop-sub { font-size: 10px; color: @rs_text_faint; }
.rs-drop-zone.rs-active { background-color: @rs_accent_tint; border-color: @rs_accent; color: @rs_accent; }
checkbutton.rs-welcome-check label { font-size: 11px; }
.rs-welcome-panel { background-color: @rs_surface; border: 1px solid @rs_border; border-radius: $LG; }
.rs-welcome-panel .rs-caption { margin: 0; }
.rs-recent-count { font-size: 10px; font-weight: 500; color: @rs_text_faint; font-feature-settings: ""tnum""; }
flowbox.rs-recent-grid, flowbox.rs-recent-grid > flowboxchild,
flowbox.rs-recent-grid > flowboxchild:hover, flowbox.rs-recent-grid > flowboxchild:selected {
    background: none; padding: 0; margin: 0; border-radius: $CARDRADIUS; box-shadow: none; outline-color: transparent; }
.rs-recent-card { background-color: $CARDBG; border: 1px solid @rs_border; border-radius: $CARDRADIUS; box-shadow: $CARDREST;
    transition: transform $FAST $EASE, box-shadow $FAST $EASE, border-color $FAST $EASE; }
flowbox.rs-recent-grid > flowboxchild:hover .rs-recent-card { transform: translateY(-$CARDLIFTPX); box-shadow: $CARDLIFT;
    border-color: mix(@rs_border, @rs_accent, $CARDEDGE); }
flowbox.rs-recent-grid > flowboxchild:focus-visible .rs-recent-card { border-color: @rs_accent; }
.rs-recent-card.rs-missing { opacity: 0.5; }
.rs-card-well { background-color: @rs_sunken; border-radius: $MD; }
.rs-card-well image { color: @rs_text_faint; }
.rs-card-picture { background-color: white; box-shadow: 0 1px 3px rgba(0,0,0,0.18), 0 0 0 1px rgba(0,0,0,0.06); }
.rs-card-name { font-size: 12px; font-weight: 600; }
.rs-card-folder { font-size: 10px; color: @rs_text_muted; }
.rs-card-meta { font-size: 10px; color: @rs_text_faint; font-feature-settings: ""tnum""; }
.rs-missing .rs-card-meta { color: @rs_text; font-weight: 500; }
.rs-card-chip { background-color: alpha(@rs_surface, 0.92); border-radius: 5px; padding: 1px 6px; }
.rs-card-chip-number { font-size: 10px; font-weight: 700; color: @rs_text; }   /* the Mac's 9 and 8.5 pt chip on the small size */
.rs-card-chip-title { font-size: 10px; color: @rs_text_muted; }
.rs-set-pill { min-height: 15px; padding: 0 5px; border-radius: 9999px; background-color: @rs_accent; color: @rs_accent_fg;
    font-size: 10px; font-weight: 700; letter-spacing: 0.8px; }
.rs-link-pill { min-height: 15px; padding: 0 5px; border-radius: 9999px; background-color: @rs_accent_tint; color: @rs_accent;
    font-size: 10px; font-weight: 700; letter-spacing: 0.8px; }
.rs-tint-card { background-color: mix(@rs_surface, @rs_accent_tint, 0.55); border: 1px solid @rs_border; border-radius: 9px; }
.rs-card-head { font-size: 13px; font-weight: 600; }
.rs-hairline { background-color: @rs_border_subtle; min-height: 1px; }
button.rs-welcome-link { background: none; box-shadow: none; color: @rs_text_muted; min-height: 28px; padding: 0 6px;
    border-radius: $MD; font-size: 12px; font-weight: normal; transition: color $FAST $EASE, background-color $FAST $EASE; }
button.rs-welcome-link.rs-strong { color: @rs_text; font-weight: 500; }
button.rs-welcome-link:hover { color: @rs_accent; background-color: alpha(@rs_accent_tint, 0.6); }
/* Focus rings on the rounded shapes: the outline follows the border-radius (8 px actions, $MD links). */
button.rs-welcome-action:focus-visible, button.rs-welcome-link:focus-visible { outline: 2px solid alpha(@rs_accent, 0.6); outline-offset: -2px; }
/* The Recent grid's edge fades (opacity set from the scroll position, WelcomeWindow.GridWithFades). */
.rs-grid-fade-top { background-image: linear-gradient(to bottom, @rs_surface, alpha(@rs_surface, 0)); }
.rs-grid-fade-bottom { background-image: linear-gradient(to top, @rs_surface, alpha(@rs_surface, 0)); }
.rs-welcome-empty-title { font-size: 13px; font-weight: 500; color: @rs_text_muted; }
.rs-welcome-empty-body { font-size: 11px; color: @rs_text_faint; }

.rs-pro-only { opacity: 0.55; }
.rs-dim { color: @rs_text_muted; font-size: 11px; }
.rs-pro-badge { font-size: 10px; font-weight: 600; color: @rs_accent_fg; background-color: @rs_accent;
                border-radius: 4px; padding: 0 4px; margin-left: 4px; }
.rs-trial { color: @rs_accent; }

/* Keyboard and accessibility (SHELL-UI ▸ Keyboard and accessibility). The pane holding the keyboard: a 2 px
   accent ring a few px outside its caption (an outline: no layout shift); the drawing's, round its edge,
   fading over `slow` (GTK skips transitions with animations off). */
.rs-focus-ring { outline: 2px solid @rs_accent; outline-offset: 3px; border-radius: $SM; }
.rs-drawing { outline: 2px solid transparent; outline-offset: -2px; transition: outline-color $SLOW $EASE; }
.rs-drawing.rs-drawing-ring { outline-color: @rs_accent; transition: none; }
/* Split View (SHELL-UI ▸ Split view): the paned's handle is the Mailroom hairline in a 7 px grip with a notch (border; border_strong while
   hovered or dragged); the pane that has the keyboard wears a 2 px ring in the accent at 80 %. */
paned.rs-split > separator { min-width: 7px; min-height: 7px; background-color: @rs_canvas; box-shadow: none; border: none;
    background-repeat: no-repeat; background-position: center; }
paned.rs-split.horizontal > separator { background-size: 3px 28px, auto; background-image: image(@rs_border_strong), linear-gradient(to right, transparent 3px, @rs_border 3px, @rs_border 4px, transparent 4px); }
paned.rs-split.vertical > separator { background-size: 28px 3px, auto; background-image: image(@rs_border_strong), linear-gradient(to bottom, transparent 3px, @rs_border 3px, @rs_border 4px, transparent 4px); }
paned.rs-split.horizontal > separator:hover, paned.rs-split.horizontal > separator:active {
    background-image: image(@rs_text_faint), linear-gradient(to right, transparent 3px, @rs_border_strong 3px, @rs_border_strong 4px, transparent 4px); }
paned.rs-split.vertical > separator:hover, paned.rs-split.vertical > separator:active {
    background-image: image(@rs_text_faint), linear-gradient(to bottom, transparent 3px, @rs_border_strong 3px, @rs_border_strong 4px, transparent 4px); }
.rs-drawing.rs-split-ring { outline-color: alpha(@rs_accent, 0.8); transition: none; }
.rs-statusbar button.rs-band-split { min-width: 22px; min-height: 20px; padding: 0; margin-left: 2px; }
.rs-statusbar button.rs-band-split-offset { min-height: 20px; padding: 0 4px; font-size: 10px; font-feature-settings: ""tnum""; }
/* The toolbar's focused button (Tab, Ctrl+Tab or the arrows; never a click): a ring just inside its shape. */
.rs-toolbar button:focus-visible, .rs-toolbar menubutton > button:focus-visible, .rs-toolbar colorswatch:focus-visible {
    outline: 2px solid @rs_accent; outline-offset: -2px; }
/* A swatch's keyboard ring is a rounded square, apart from its round current-stroke ring. */
.rs-swatches button.rs-swatch:focus-visible { border-radius: $SM; outline: 2px solid @rs_accent; outline-offset: -1px; }
.rs-statusbar button:focus-visible, .rs-statusbar menubutton > button:focus-visible { outline: 2px solid @rs_bar_fg; outline-offset: -2px; }
.rs-statusbar button.rs-band-help { min-width: 22px; min-height: 20px; padding: 0; font-weight: 600; }

/* Help ▸ Keyboard Shortcuts: the overlay token over the window, radius lg, a hairline; fades over `base`. */
.rs-shortcuts { opacity: 0; transition: opacity $BASE $EASE; }
.rs-shortcuts.rs-shown { opacity: 1; }
.rs-shortcuts-scrim { background-color: transparent; }
.rs-shortcuts-card { background-color: alpha(@rs_overlay, $OVERLAYALPHA); border: 1px solid @rs_border; border-radius: $LG;
    box-shadow: 0 8px 24px rgba(0,0,0,0.28); padding: 16px 16px 12px 22px; }
.rs-shortcuts-title { font-size: 15px; font-weight: 600; }   /* display type: the Mac overlay's 15 pt semibold title (SHELL-UI ▸ Type ▸ Linux family) */
.rs-shortcuts-columns { padding: 12px 6px 16px 0; }
.rs-shortcuts-caption { margin: 0 0 4px 0; }
.rs-shortcut-row { min-height: 22px; font-size: 12px; }
.rs-shortcut-keys { color: @rs_accent; font-weight: 500; font-feature-settings: ""tnum""; }
.rs-shortcuts-hint { font-size: 11px; color: @rs_text_faint; margin-top: 8px; }";

    /// <summary>
    /// Assembles the complete sheet for one palette, in this order: the design's named colours,
    /// libadwaita's colour names (plus CSS variables where GTK allows), the fixed and extra rules
    /// with placeholders filled, the command palette's and tour's rules, then one class per hot
    /// colour. The output depends only on the palette, the hot colours and the GTK version. That is
    /// why LoadCss can skip the rebuild when the dark flag and the hot key match.
    /// </summary>
    private static string Stylesheet(ThemePalette p)
    {
        // One builder for the whole sheet; every block below appends to it in order. Where two
        // rules have equal specificity, the later one wins, so appended blocks can refine the
        // fixed rules.
        var css = new StringBuilder();
        // Writes one GTK named colour: "@define-color rs_canvas " followed by the palette's Canvas
        // value and a semicolon. The rules refer to it as @rs_canvas, so renaming a name here
        // means renaming every reference in the rule text too.
        void Color(string name, string hex) => css.Append("@define-color ").Append(name).Append(' ').Append(hex).Append(";\n");
        // Sixteen rs_ names each map one palette member. The values are written verbatim, so each
        // palette member has to be a colour string CSS can parse.
        Color("rs_canvas", p.Canvas);
        Color("rs_surface", p.Surface);
        Color("rs_sunken", p.Sunken);
        Color("rs_overlay", p.Overlay);
        Color("rs_border", p.Border);
        Color("rs_border_subtle", p.BorderSubtle);
        Color("rs_border_strong", p.BorderStrong);
        Color("rs_text", p.Text);
        Color("rs_text_muted", p.TextMuted);
        Color("rs_text_faint", p.TextFaint);
        // The accent feeds rs_accent here and also three libadwaita names below, so the
        // current-tool fill, selection bars, focus rings and Adwaita's own accented widgets all
        // share it.
        Color("rs_accent", p.Accent);
        Color("rs_accent_fg", p.AccentForeground);
        Color("rs_accent_tint", p.AccentTint);
        // The bar trio drives the status band: rs_bar is its background, rs_bar_fg its text, wells
        // and hover layers, and rs_bar_muted its secondary labels.
        Color("rs_bar", p.Bar);
        Color("rs_bar_fg", p.BarForeground);
        Color("rs_bar_muted", p.BarMuted);
        // libadwaita's palette names, as colours and (on GTK 4.16 and later) as CSS variables,
        // so a widget taking a derived colour takes the design's too
        (string name, string kebab, string hex)[] adw =
        {
            ("accent_bg_color", "accent-bg-color", p.Accent),
            ("accent_fg_color", "accent-fg-color", p.AccentForeground),
            ("accent_color", "accent-color", p.Accent),
            ("window_bg_color", "window-bg-color", p.Canvas),
            ("window_fg_color", "window-fg-color", p.Text),
            ("view_bg_color", "view-bg-color", p.Surface),
            ("view_fg_color", "view-fg-color", p.Text),
            ("headerbar_bg_color", "headerbar-bg-color", p.Surface),
            ("headerbar_fg_color", "headerbar-fg-color", p.Text),
            ("headerbar_border_color", "headerbar-border-color", p.Border),
            ("sidebar_bg_color", "sidebar-bg-color", p.Canvas),
            ("sidebar_fg_color", "sidebar-fg-color", p.Text),
            ("card_bg_color", "card-bg-color", p.Surface),
            ("card_fg_color", "card-fg-color", p.Text),
            ("popover_bg_color", "popover-bg-color", p.Overlay),
            ("popover_fg_color", "popover-fg-color", p.Text),
            ("dialog_bg_color", "dialog-bg-color", p.Overlay),
            ("dialog_fg_color", "dialog-fg-color", p.Text)
        };
        // Redefining libadwaita's own named colours with the design's values lets widgets Adwaita
        // styles from those names take the palette without per-widget rules. This covers buttons,
        // header bars, cards, popovers and dialogs. The accent is used for both accent_bg_color
        // and accent_color, and the overlay for both popovers and dialogs.
        foreach (var (name, _, hex) in adw) Color(name, hex);
        // The CSS-variable form is emitted only when GTK reports a major version above 4 or a
        // minor version of 16 or more. Otherwise the sheet carries just the @define-color names
        // written above.
        if (Gtk.Functions.GetMajorVersion() > 4 || Gtk.Functions.GetMinorVersion() >= 16)
        {
            // Opens a :root block that sets each libadwaita name in its kebab-case variable form.
            css.Append(":root {\n");
            // Each entry becomes a line such as "--accent-bg-color: " followed by the accent
            // value, taken from the same table as the named colours so the two forms always agree.
            foreach (var (_, kebab, hex) in adw)
                css.Append("  --").Append(kebab).Append(": ").Append(hex).Append(";\n");
            // --border-color comes from the palette's Border and appears only in the variable
            // block; it has no @define-color twin.
            css.Append("  --border-color: ").Append(p.Border).Append(";\n}\n");
        }
        // the radii and the motion
        var sm = Px(3); var md = Px(6); var lg = Px(10);
        // the design's ease
        var ease = "cubic-bezier(0.2, 0, 0, 1)";
        // fast times hover, press and lift transitions, slow the floating panels' material and the
        // focus-ring fade, and baseMs the Keyboard Shortcuts overlay fade. They fill $FAST, $SLOW
        // and $BASE.
        var fast = Ms(90); var slow = Ms(220); var baseMs = Ms(140);
        // Whether the palette passed in equals Theme.Dark, rather than IsDark, so the sheet
        // matches the palette it was asked to draw. It chooses the side-panel shade stops, the
        // Recent cards' shadows and the cards' background: $CARDBG becomes @rs_overlay when dark
        // and @rs_surface otherwise.
        var dark = p == Theme.Dark;
        // The band's two gradient stops come from this palette and fill $BANDTOP and $BANDBOTTOM
        // in the status bar's top-to-bottom background-image.
        var (bandTop, bandBottom) = Look.BandGradient(p);

        // The zoom level's minimum width and height inside the status band's wells.
        var bandLevelW = P(54); var bandLevelH = P(22);             // the zoom level: 54 by 22
        // Caption type: the font size and letter-spacing are shared by the captions, section
        // captions, group titles, options captions and font headings.
        var captionFont = P(10);
        var tracking = P(1.2);
        // Padding above and below a caption. The accent tick is a background drawn at the bottom
        // of that padding, which places it just under the letters.
        var captionPad = P(3);
        // The tick's width and height, used as the background-size of the single-colour accent
        // gradient under a caption.
        var tickW = P(12);
        var tickH = P(1.5);
        // The minimum height of Markups List rows and group headers. The Compact rule overrides
        // rows to 20 px, but group headers keep this value.
        var rowH = P(24);
        // Written verbatim into $INVERTFILTER and applied only to the strip and Sheets-list
        // thumbnails under .rs-inverted; nothing else in the sheet uses it.
        var invertFilter = "invert(1) hue-rotate(180deg) contrast(0.875) brightness(1.0667)";
        // The filmstrip's markup-count badge: font size, minimum width and height, so a one-digit
        // count still reads as a pill.
        var badgeFont = P(10); var badgeMinW = P(14); var badgeH = P(13);
        // the status band
        var bandLine = Num(0.14);
        // The band's minimum height, with its text inset on the left and the last well's inset on
        // the right, used as padding "0 8px 0 12px".
        var bandHeight = P(32);
        var bandText = P(12);
        var bandEnd = P(8);                                         // the last well's measure from the band's end
        // Padding of a well around its cells. A well's corner is larger than a cell's, so a cell
        // that fills a 2 px-padded well still nests inside the curve.
        var bWellPad = P(2);
        var bWellR = P(8);                                          // a well's outer corner
        var bCellR = P(6);                                          // a cell's corner
        // A band cell's minimum width and height.
        var bCell = P(24);
        // Alphas of the bar foreground, each used inside alpha(@rs_bar_fg, value): the well's
        // fill, a cell's hover and press, a raised toggle's near-opaque plate, a disabled glyph,
        // and the rule between cells. Hover and press are drawn over the well's 0.14, so the eye
        // sees the two layers combined.
        var bWell = Num(0.14);
        var bHover = Num(0.10);
        var bPress = Num(0.19);
        var bRaised = Num(0.92);
        var bDisabled = Num(0.45);
        var bRule = Num(0.30);
        // the Recent cards' shapes
        string cardRadius = P(9);
        // Used after a minus sign in the rules, so "translateY(-$CARDLIFTPX)" becomes
        // "translateY(-2px)", lifting a hovered card.
        string cardLiftPx = P(2);
        // The mix ratio from border toward accent for a hovered card's edge: mix(@rs_border,
        // @rs_accent, 0.55).
        var cardEdge = Num(0.55);

        // Used as alpha(@rs_overlay, 0.97) on the shortcuts card.
        var overlayAlpha = Num(0.97);                                 // the overlay token behind the Keyboard Shortcuts sheet

        // The fixed rules and the extra blocks (options bar, FormGrid.Css, pop-out hint, panel
        // heads, layers) are joined first, then one chain replaces placeholders across the whole
        // text. Tokens in FormGrid.Css are replaced too. string.Replace substitutes every
        // occurrence of a substring, so a token that begins another token must be replaced after
        // it. That is why $BWELLPAD and $BWELLR come before $BWELL, $BCELLR before $BCELL, and
        // $CARDLIFTPX before $CARDLIFT; in the other order "$BCELLR" would become "24pxR".
        css.Append((Rules + @".rs-options-bar { background-color: @rs_surface; border-bottom: 1px solid @rs_border; }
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
.rs-options entry.rs-options-size, .rs-options-column entry.rs-options-size { min-height: 22px; padding: 0 6px; font-size: 11px; font-feature-settings: ""tnum""; }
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
.rs-tabular { font-feature-settings: ""tnum""; }" + FormGrid.Css + @"/* The hint: 4 under its section's caption row (the row ends at 29, the pin at 28), 10 in from the column's edges as the Mac's
   and Windows'; in Properties it is in the form, whose own 10 are its sides. */
.rs-popout-hint { background-color: @rs_surface; border: 1px solid @rs_border; border-radius: 8px; padding: 6px 4px 6px 8px; margin: 4px 10px 6px 10px; }
.rs-inspector .rs-popout-hint { margin: 4px 0 6px 0; }
.rs-popout-hint-glyph { color: @rs_accent; }
/* The Markups List's and Layers' caption rows (SHELL-UI ▸ Windows and Linux: alignment and type ▸ Panels: captions, headers
   and rows): 24 px, 5 under the column's top so their centre line (17) is the column's pin's; the caption on it (CapLine);
   the Filter, Views and ⋯ pull-downs pane buttons 20 tall centred on it (they were 22, and the row about 46 with the
   34 px filter field); the pop-out and the pin's slot 22 × 22. */
.rs-list-head { min-height: 24px; }
/* Properties' caption row, the same: its title (12 px semibold) on the pop-out's centre line, 10 in as the form's labels,
   the pop-out and the pin's slot 8 from the column's edge (the pin's own margin). The form scrolls under its lower edge. */
.rs-inspector-head { min-height: 24px; padding: 5px 8px 0 10px; }
.rs-list-head menubutton > button, .rs-list-head menubutton.rs-pulldown > button { min-height: 20px; padding-top: 0; padding-bottom: 0; }
/* Views ▾ (while the list is popped out): a pane button's words, 11 px regular (it took the desktop's 11 pt, 14.67 px, in bold). */
.rs-list-head menubutton > button { font-size: 11px; font-weight: 400; }
/* The floating panels (Properties, the Markups Table, Layers): the header and the section on one colour, the canvas
   (the palette class gave the window the overlay, a band of another colour above the section). */
window.rs-palette.rs-panel-window { background-color: @rs_canvas; }
/* The header's Dock button (ToolPalette.SlimBar), as on Windows and the Mac: the Dock glyph and ""Dock"" in the accent on a
   faint accent plate with an accent hairline, 22 high with the hairline (min-height leaves the border out: it was 24), 6
   either side; ""Dock"" 11 px medium, the Mac's DockTitleButton weight (it was semibold, heavier than the 11 px pane buttons
   beside it); the accent tint on hover. */
.rs-palette-bar button.rs-dock-button { min-height: 20px; padding: 0 6px; margin: 0; border-radius: $MD; color: @rs_accent;
    font-size: 11px; font-weight: 500; background-color: alpha(@rs_accent, 0.08); border: 1px solid alpha(@rs_accent, 0.35);
    box-shadow: none; transition: background-color $FAST $EASE; }
.rs-palette-bar button.rs-dock-button:hover { background-color: @rs_accent_tint; border-color: alpha(@rs_accent, 0.6); }
/* The Markups Table's window's title line (ToolPalette.SlimLine): 24 high, flat, the close button, the list's own bar
   (its caption 10 right of the close button, its last button 8 left of the Dock button; MainWindow.MarkupsList.cs
   LendListHead), the Dock button 4 in from the right as on the other panels' bars, all on one line, the column
   headings straight under it. */
windowhandle.rs-palette-bar { background: none; box-shadow: none; border: none; }
.rs-panel-line { min-height: 24px; padding: 0 4px; }
.rs-list-head.rs-panel-head { padding: 0 8px 0 0; }
.rs-list-head.rs-panel-head .rs-caption { margin: 0 4px 0 10px; }
.rs-popout-hint-text { font-size: 11px; color: @rs_text_muted; }
button.rs-popout-hint-close { min-width: 16px; min-height: 16px; padding: 0; border-radius: 9999px; color: @rs_text_muted;
    background: none; box-shadow: none; }
button.rs-popout-hint-close:hover { background-color: alpha(@rs_border, 0.75); }
/* The right column's own rows (they ride here into the stylesheet; SHELL-UI ▸ Windows and Linux: alignment and type ▸ Form rows):
   Properties' Text ▸ Style toggles are the pane row's 22 high and 24 wide, their glyph centred (Adwaita's image button is 34
   high and made the row 12 taller than the rest). */
.rs-inspector button.rs-text-style-toggle { min-height: 22px; min-width: 24px; padding: 0; margin: 0; }" + @".rs-layers list.rs-layer-list > row { min-height: 26px; padding: 0; margin: 0; border-radius: $SM; }
.rs-layers checkbutton.rs-layer-check { padding: 0; margin: 0; min-width: 22px; min-height: 22px; }
.rs-layers checkbutton.rs-layer-check > check { min-width: 14px; min-height: 14px; margin: 4px; padding: 0; }
.rs-layers button.rs-layer-cell { min-width: 22px; min-height: 22px; padding: 0; margin: 0; }
.rs-layers button.rs-layer-chevron { min-width: 16px; min-height: 22px; padding: 0; margin: 0; }
.rs-layers .rs-layer-name { font-size: 12px; font-weight: 400; }
.rs-layers .rs-layer-name.rs-folder-name, .rs-layers list.rs-layer-list > row:selected .rs-layer-name { font-weight: 600; }
.rs-layers .rs-layer-count { font-size: 11px; font-feature-settings: ""tnum""; }
.rs-layers .rs-solo-tag { font-size: 10px; }
.rs-layers button.rs-pane-button { min-height: 20px; min-width: 0; padding: 0 8px; margin: 0; font-size: 11px; font-weight: 400; }
/* The caption row fits the default column whole: ""LAYERS"", New Folder, New Layer and the
   pop-out needed about 10 px more than the column's ~282, so the caption read ""LA…"". The buttons' sides are 9 (the
   Mac's 12: this font is wider) and the caption gives up its 4 px end margin (the row's 6 px spacing stays): 16 px back. */
.rs-layers .rs-list-head .rs-caption { margin-right: 0; }
.rs-layers button.rs-head-button { min-height: 24px; min-width: 0; padding: 0 9px; margin: 0; border: none; border-radius: $MD;
    font-size: 11px; font-weight: 600; background: @rs_accent; color: @rs_accent_fg; box-shadow: none; outline-offset: 1px; }
.rs-layers button.rs-head-button:hover { background: @rs_accent; }
.rs-layers button.rs-head-button:active { background: mix(@rs_accent, black, 0.15); }
.rs-layers button.rs-head-button.rs-quiet { background: @rs_surface; color: @rs_text; box-shadow: inset 0 0 0 1px @rs_border_strong; }
.rs-layers button.rs-head-button.rs-quiet:hover { background: @rs_surface; }
.rs-layers button.rs-head-button.rs-quiet:active { background: @rs_border; }
.rs-layers button.rs-head-button:disabled, .rs-layers button.rs-head-button:disabled > label { filter: none; opacity: 1; }
.rs-layers button.rs-head-button.rs-quiet:disabled { color: @rs_text_muted; }
/* The footer's lines of buttons: each button its words' width (8 each side), 4 apart, from the column's edge (the flow box's
   cells had Adwaita's 3 px of padding, and the cells shared out the line, so Rename… was half the column wide). */
.rs-layers flowbox.rs-pane-buttons > flowboxchild { padding: 0; margin: 0; min-width: 0; min-height: 0; }
/* The tokens, not libadwaita's .dim-label (an opacity; SHELL-UI ▸ Type ▸ Colours, as the Mac's LayersPanel): counts, notes and
   No layer textMuted, a hidden layer's or sheet's name textFaint, at their own 11 and 12 px. */
.rs-layers .rs-layer-count, .rs-layers .rs-layer-note { color: @rs_text_muted; }
.rs-layers .rs-layer-note { font-size: 11px; }
.rs-layers .rs-layer-name.rs-layer-muted { color: @rs_text_muted; }
.rs-layers .rs-layer-name.rs-layer-hidden { color: @rs_text_faint; }
/* The Trace Paper panel's form (MainWindow.TracePaper.cs): its pull-downs (Sheet, Clip) and In exports' list are the pane's
   22 px controls in regular 11 px words, not Adwaita's bold; ""Drawing on …"" 11 px semibold, the accent on a sheet. */
.rs-layers menubutton > button, .rs-layers dropdown > button { min-height: 22px; padding-top: 0; padding-bottom: 0; font-size: 11px; font-weight: 400; }
.rs-layers label.rs-trace-drawing-on { font-size: 11px; font-weight: 600; color: @rs_text_muted; }
.rs-layers label.rs-trace-drawing-on.rs-on-sheet { color: @rs_accent; }")
            .Replace("$SM", sm)
            .Replace("$MD", md)
            .Replace("$LG", lg)
            .Replace("$FAST", fast)
            .Replace("$SLOW", slow)
            .Replace("$BASE", baseMs)
            .Replace("$LEVELW", bandLevelW)
            .Replace("$LEVELH", bandLevelH)
            .Replace("$CAPTIONFONT", captionFont)
            .Replace("$TRACKING", tracking)
            .Replace("$CAPTIONPAD", captionPad)
            .Replace("$TICKW", tickW)
            .Replace("$TICKH", tickH)
            .Replace("$ROW", rowH)
            .Replace("$INVERTFILTER", invertFilter)
            .Replace("$BADGEFONT", badgeFont)
            .Replace("$BADGEMINW", badgeMinW)
            .Replace("$BADGEH", badgeH)
            .Replace("$BANDLINE", bandLine)
            .Replace("$BANDHEIGHT", bandHeight)
            .Replace("$BANDTEXT", bandText)
            .Replace("$BANDEND", bandEnd)
            .Replace("$BWELLPAD", bWellPad)
            .Replace("$BWELLR", bWellR)
            .Replace("$BCELLR", bCellR)
            .Replace("$BCELL", bCell)
            .Replace("$BWELL", bWell)
            .Replace("$BHOVER", bHover)
            .Replace("$BPRESS", bPress)
            .Replace("$BRAISED", bRaised)
            .Replace("$BDISABLED", bDisabled)
            .Replace("$BRULE", bRule)
            .Replace("$CARDRADIUS", cardRadius)
            .Replace("$CARDLIFTPX", cardLiftPx)
            .Replace("$CARDEDGE", cardEdge)
            .Replace("$OVERLAYALPHA", overlayAlpha)
            .Replace("$EASE", ease)
            .Replace("$SHADESTOPS", Look.ShadeCss(dark))
            .Replace("$BANDTOP", bandTop)
            .Replace("$BANDBOTTOM", bandBottom)
            .Replace("$TILEREST", Shadow(Look.TileRest))
            .Replace("$TILELIFT", Shadow(Look.TileLifted))
            .Replace("$GLOW", Shadow(Look.CurrentGlow, Look.Rgba(p.Accent, Look.CurrentGlow.Alpha)))
            .Replace("$CARDREST", Shadow(WelcomeLayout.CardShadow(0, dark)))
            .Replace("$CARDLIFT", Shadow(WelcomeLayout.CardShadow(1, dark)))
            .Replace("$CARDBG", dark ? "@rs_overlay" : "@rs_surface")
            .Replace("$MATERIAL", Num(0.72)));
        // Appended after the replacement chain, so this text gets no $ substitution. The numbers
        // passed equal sm, md and lg (3, 6 and 10 px) and fast and baseMs (90 and 140 ms), written
        // out as plain integers, so a change to those values above has to be repeated here.
        css.Append(CommandPalette.Css(3, 6, 10, 90, 140));

        // The tour's rules also bypass the chain, so the 140 ms duration and the ease curve are
        // spelled out literally; changing baseMs or ease above does not reach them.
        css.Append(@".rs-tour-dim, .rs-tour-card { opacity: 0; transition: opacity 140ms cubic-bezier(0.2, 0, 0, 1); }
.rs-tour-dim.rs-shown, .rs-tour-card.rs-shown { opacity: 1; }
.rs-tour-card { background-color: @rs_overlay; border: 1px solid @rs_border; border-radius: 8px; padding: 12px 14px;
    box-shadow: 0 10px 28px rgba(0,0,0,0.30); color: @rs_text; }
.rs-tour-count { font-size: 11px; color: @rs_text_muted; }
.rs-tour-title { font-size: 13px; font-weight: 600; }
.rs-tour-text { font-size: 12px; }
.rs-tour-waiting { font-size: 11px; font-style: italic; color: @rs_text_muted; }
.rs-tour-skip { color: @rs_accent; }
/* Skip Tour, Back and Next: the sheet's buttons (13 px, 24 tall, the words 12 in from each side), on one baseline as Windows draws them. */
.rs-tour-card button.text-button { font-size: 13px; min-height: 24px; padding: 0 12px; }");
        // each hot colour's dot
        for (var k = 0; k < Theme.Hot.Count; k++)
            css.Append(".rs-hot-").Append(k.ToString(System.Globalization.CultureInfo.InvariantCulture))
               .Append(" { background-color: ").Append(Theme.Hot[k].Hex).Append("; }\n");
        // The sheet ends with one ".rs-hot-k" rule per hot colour, numbered from 0 in Theme.Hot's
        // order; two colours give .rs-hot-0 and .rs-hot-1. HotSwatches puts the same class on each
        // dot, so the position, not the hex, ties a dot to its colour. This is why LoadCss
        // rebuilds whenever the joined hex list changes.
        return css.ToString();
    }

    /// <summary>Whether to animate: the user's app setting, on top of GTK's accessibility one.</summary>
    public static bool AnimationsEnabled => AppSettings.Animations && (Gtk.Settings.GetDefault()?.GtkEnableAnimations ?? true);

    /// <summary>Drive a 0..1 animation over `ms` with the design's in-out ease, stepped by a frame clock. Returns a
    /// function to cancel it; `done` runs on completion. Callers skip it and apply closed states directly when
    /// AnimationsEnabled is false (GTK's is a widget property; ours is the app setting).</summary>
    public static Action Animate(int ms, Action<double> step, Action done)
    {
        // Progress is measured by a stopwatch rather than by counting ticks. A late or skipped
        // timer tick therefore jumps ahead instead of stretching the animation's length.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Declared before the callback so both the callback and the cancel closure share it. 0
        // means there is no live timer.
        uint source = 0;
        // A GLib timeout at priority 0 with a 16 ms interval on the main loop, roughly sixty steps
        // a second. The first step runs after the first interval, not at once, so a caller sets
        // any starting state itself.
        source = GLib.Functions.TimeoutAdd(0, 16, () =>
        {
            // Progress is elapsed time over the duration, clamped to 1. Math.Max(1, ms) keeps a
            // zero or negative duration from dividing by zero and makes it finish on the first
            // tick. With ms 220, a tick at 110 ms gives t 0.5, and a tick at 230 ms clamps to 1.0.
            var t = Math.Min(1.0, clock.Elapsed.TotalMilliseconds / Math.Max(1, ms));
            // step always gets the eased value, never the raw fraction, and the last call it gets
            // is Theme.Ease(1.0), made just before done.
            step(Theme.Ease(t));
            // On the final tick the handle is cleared before done runs, so the canceller does
            // nothing if called from inside done or afterwards. Returning false tells GLib to drop
            // the timeout.
            if (t >= 1.0) { source = 0; done(); return false; }
            return true;
        });
        // The canceller removes a pending timeout and zeroes the handle, so a second call, or a
        // call after completion, does nothing. Cancelling skips done and leaves the widget at its
        // last stepped value.
        return () => { if (source != 0) { GLib.Functions.SourceRemove(source); source = 0; } };
    }

    /// <summary>The hot colours as swatch buttons: a dot in a circle each; a click picks the stroke, an Alt-click
    /// the fill; MarkSwatches rings the current stroke.</summary>
    public static Button[] HotSwatches(System.Action<string, bool> pick, int size = 18)
    {
        // One button per hot colour in Theme.Hot's order. Index k is both the array slot and the
        // rs-hot-k class, and MarkSwatches relies on that order when it pairs buttons with colours
        // by position.
        var buttons = new Button[Theme.Hot.Count];
        for (var k = 0; k < buttons.Length; k++)
        {
            (string name, string hex) = Theme.Hot[k];
            // The dot is an empty Box whose look comes entirely from CSS: rs-swatch-dot gives the
            // 11 px round shape and ring, and rs-hot-k the fill from the generated rule.
            var dot = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
            dot.AddCssClass("rs-swatch-dot");
            dot.AddCssClass("rs-hot-" + k.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Centred both ways, so the dot keeps its own size inside the larger button instead of
            // stretching to fill it.
            dot.SetHalign(Gtk.Align.Center); dot.SetValign(Gtk.Align.Center);
            // The default size is left to CSS; other sizes scale the dot by the default's 11:18
            // ratio. For example, size 24 gives 24 × 11 / 18 = 14.67, rounded to 15 px each way.
            if (size != 18) dot.SetSizeRequest((int)Math.Round(size * 11.0 / 18), (int)Math.Round(size * 11.0 / 18));
            var b = Gtk.Button.New();
            b.SetChild(dot);
            // size sets the requested square. The round shape, transparent background and hover
            // tint come from the ".rs-swatches button.rs-swatch" rules, which match only inside a
            // container with the rs-swatches class.
            b.SetSizeRequest(size, size);
            b.AddCssClass("rs-swatch");
            b.SetValign(Gtk.Align.Center); b.SetHalign(Gtk.Align.Center);
            // A click does not take keyboard focus, so picking a colour leaves the focus where it
            // was.
            b.SetFocusOnClick(false);
            // The tooltip names the colour and the two click actions. Only a swatch whose hex is
            // exactly the string "#FFD426", compared case-sensitively, gets " (the highlighter)"
            // appended. MarkSwatches later restores this tooltip text as the accessible
            // description.
            b.SetTooltipText(name + (hex == "#FFD426" ? " (the highlighter)" : "") + " — click: stroke, Alt-click: fill");
            // The accessible label comes from the colour's name through the app's A11y and
            // AccessibleText helpers, so a screen reader announces the name rather than an empty
            // button.
            A11y.Label(b, AccessibleText.Swatch(name));
            // Per-button state shared by the press gesture and the click handler. It is declared
            // inside the loop, so each button captures its own variable.
            bool fill = false;
            var press = Gtk.GestureClick.New();
            // Capture phase lets this gesture see the press before the button's own click
            // handling, so the Alt state is recorded before clicked fires on release.
            press.SetPropagationPhase(Gtk.PropagationPhase.Capture);
            // Only the Alt modifier is tested; any other modifier held with it is ignored.
            press.OnPressed += (g, _) => fill = g.GetCurrentEventState().HasFlag(Gdk.ModifierType.AltMask);
            b.AddController(press);
            // fill is reset after each pick, so an activation with no pointer press before it,
            // such as a keyboard activation, finds false and picks the stroke. The hex is the one
            // captured when the button was built; a later change to Theme.Hot needs new buttons.
            b.OnClicked += (_, _) => { pick(hex, fill); fill = false; };
            buttons[k] = b;
        }
        return buttons;
    }

    /// <summary>
    /// Puts rs-current on each swatch whose hex equals the stroke and takes it off the rest; a null
    /// stroke clears them all.
    /// </summary>
    public static void MarkSwatches(IReadOnlyList<Button> swatches, string? stroke)
    {
        // Walks only the overlap of the two lists, so swatches past Theme.Hot's count are left
        // untouched and missing swatches are not an error.
        for (var k = 0; k < swatches.Count && k < Theme.Hot.Count; k++)
        {
            // An ordinal case-insensitive match, so a stroke of "#abcdef" marks the swatch listed
            // as "#ABCDEF".
            bool on = stroke != null && string.Equals(Theme.Hot[k].Hex, stroke, StringComparison.OrdinalIgnoreCase);
            // A swatch already in the right state is skipped. This avoids a class change, which
            // restyles the widget, and an accessible-description update on every call.
            if (on == swatches[k].HasCssClass("rs-current")) continue;
            if (on) swatches[k].AddCssClass("rs-current"); else swatches[k].RemoveCssClass("rs-current");
            // While current, the description says so. When the swatch stops being current, its
            // tooltip text is restored as the description, or an empty string when it has no
            // tooltip.
            A11y.Description(swatches[k], on ? "current stroke colour" : (swatches[k].GetTooltipText() ?? ""));
        }
    }

    /// <summary>A caption label (small tracked capitals, faint) for panel and group titles.</summary>
    public static Label Caption(string text)
    {
        // Upper-cased with the invariant culture, so the result does not depend on the user's
        // locale: "Layers" becomes "LAYERS". Size, weight, tracking, colour and the accent tick
        // all come from the rs-caption rules.
        var l = Label.New(text.ToUpperInvariant());
        l.AddCssClass("rs-caption");
        // Left-aligned within whatever width the parent gives it, so the tick, drawn at the
        // background's left bottom, sits under the first letter.
        l.SetXalign(0);
        return l;
    }

    /// <summary>
    /// The joined hot-colour key of the last load, compared by the guard in LoadCss. It only
    /// matters once a provider exists, because the guard checks _css first and the first load
    /// always proceeds.
    /// </summary>
    private static string _cssHot = "";
}
