using Adw;
using Gtk;

namespace Allelin;

/// The app's empty states: Adwaita status pages, the platform's shape of an empty area with a glyph,
/// a headline and a sentence, styled alike wherever they appear.
internal static class EmptyState
{
    /// The class of every page the app styles; the stylesheet below is its look (a 64px glyph over
    /// a headline over a muted sentence).
    public const string CssClass = "rs-empty-state";

    public const string Css = """
        statuspage.rs-empty-state .icon { -gtk-icon-size: 64px; margin-bottom: 16px; }
        statuspage.rs-empty-state .title { font-size: 13px; font-weight: 600; }
        statuspage.rs-empty-state .description { font-size: 13px; color: @rs_text_muted; }
        """;

    private static bool _cssAdded;

    /// Restyles a page for the app with Css's rules, installing them once.
    public static void Style(StatusPage page)
    {
        page.AddCssClass(CssClass);
        // The class goes on every page; the stylesheet is added once, and retried later if there
        // is no display yet.
        if (_cssAdded || Gdk.Display.GetDefault() is not { } display) return;
        _cssAdded = true;
        var provider = CssProvider.New();
        provider.LoadFromString(Css);
        StyleContext.AddProviderForDisplay(display, provider,
            Gtk.Constants.STYLE_PROVIDER_PRIORITY_APPLICATION + 1);
    }
}
