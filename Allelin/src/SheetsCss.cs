/*
 * Installs the sidebar's style sheet for the default display. Three parts are joined into one CSS
 * provider: fixed label font sizes, control sizes computed from FormStyle.Pane, and the shortcuts
 * card's layout rules. Ensure can be called any number of times. It installs the provider at most
 * once, and until a default display exists each call returns without installing, so a later call
 * can still do it.
 */
using System.Globalization;
using Gdk;
using Gio;
using Gtk;
using Application = Gtk.Application;
using Button = Gtk.Button;
using ColorChooserDialog = Gtk.ColorChooserDialog;
using DrawingArea = Gtk.DrawingArea;
using Grid = Gtk.Grid;
using Orientation = Gtk.Orientation;
using Revealer = Gtk.Revealer;
using StringList = Gtk.StringList;

namespace Allelin;

/// <summary>
/// The sidebar's own style: font sizes for the sheet and set labels and the strip's badges,
/// the sidebar controls' sizes and the shortcuts card's layout.
/// </summary>
internal static class SheetsCss
{
    /// <summary>
    /// Set only after a display is found, so a call made before one exists leaves this false and a
    /// later call retries.
    /// </summary>
    private static bool _installed;

    public const string Css = """
        .rs-sidebar label.rs-sheet-name, .rs-sidebar label.rs-set-name { font-size: 12px; }
        .rs-sidebar label.rs-sheet-name { font-weight: 500; }
        .rs-sidebar label.rs-sheet-count, .rs-sidebar label.rs-set-count { font-size: 11px; font-feature-settings: "tnum"; }
        .rs-sidebar label.rs-set-folder { font-size: 11px; }
        .rs-sidebar label.rs-sheet-detail { font-size: 10px; }
        label.rs-strip-label { font-size: 11px; }
        label.rs-strip-title { font-size: 10px; }
        label.rs-strip-badge { font-size: 10px; font-feature-settings: "tnum"; }
        """;

    /// <summary>
    /// The sizes are read when the sheet is built, so they follow the FormStyle.Pane values. Search
    /// toggles are two pixels shorter than the buttons; a ButtonHeight of 28, for example, gives
    /// 26px.
    /// </summary>
    private static string SidebarCss()
    {
        var field = Px(FormStyle.Pane.FieldHeight);
        var button = Px(FormStyle.Pane.ButtonHeight);
        var font = Px(FormStyle.Pane.FontSize);
        // In a $$ raw string single braces stay literal CSS and double braces interpolate.
        return $$"""
            .rs-sidebar .rs-sidebar-tabs button { min-height: {{button}}; padding: 0 10px; font-size: {{font}}; font-weight: 400; }
            .rs-sidebar entry.rs-sidebar-filter { min-height: {{field}}; padding-top: 0; padding-bottom: 0; font-size: {{font}}; }
            .rs-sidebar entry.rs-sidebar-filter > text { min-height: 0; }
            .rs-sidebar .rs-search-toggles.linked > button, .rs-sidebar .rs-search-toggles.linked > button:checked { font-weight: 400; }
            .rs-sidebar button.rs-search-toggle { min-width: 24px; min-height: {{Px(FormStyle.Pane.ButtonHeight - 2)}}; padding: 0; }
            .rs-sidebar button.rs-search-replace { min-height: {{button}}; font-weight: 400; }
            .rs-sidebar button.rs-search-mark { min-height: {{button}}; padding: 0 8px; font-size: {{font}}; font-weight: 400; }
            .rs-sidebar .rs-bookmark-tools button, .rs-sidebar .rs-bookmark-tools menubutton > button {
                min-width: {{field}}; min-height: {{field}}; padding: 0; font-weight: 400; }
            .rs-sidebar .rs-bm-row editablelabel { font-size: 12px; }
            """;
    }

    // Pixels to their CSS spelling, culture-free.
    private static string Px(int v) => v.ToString(CultureInfo.InvariantCulture) + "px";

    public static void Ensure()
    {
        if (_installed) return;
        if (Display.GetDefault() is not { } display) return;
        _installed = true;
        var provider = CssProvider.New();
        provider.LoadFromString(Css + SidebarCss() + """
            .rs-shortcuts-card { padding: 16px 6px 12px 22px; }
            .rs-shortcuts-head { margin: 0 10px 4px 0; min-height: 22px; }
            .rs-shortcuts-head button.text-button { font-weight: 400; }
            .rs-shortcuts-head button.circular { min-width: 22px; min-height: 22px; padding: 0; }
            .rs-shortcuts-columns { padding: 0 16px 16px 0; }
            box.rs-shortcut-row { min-height: 22px; font-size: 12px; }
            box.rs-shortcuts-caption-row { min-height: 30px; }
            label.rs-shortcuts-caption { margin: 0; }
            .rs-shortcuts-hint { margin: 8px 16px 0 0; }
            """);
        // GTK's application priority is 600 and its user priority 800, so 601 places these rules
        // above application-level providers and below user ones.
        StyleContext.AddProviderForDisplay(display, provider, 601);
    }
}
