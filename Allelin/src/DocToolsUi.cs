using System.Globalization;
using Gdk;
using Gtk;
using Pango;

namespace Allelin;

/// <summary>Shared widgets and styling for the Document Tools dialogs. It provides small tracked
/// captions, muted secondary text, headings, caption + control lines, page boxes and right-aligned
/// button rows, plus the CSS those widgets rely on.</summary>
internal static class DocToolsUi {
    private static bool _css;

    /// <summary>The classes the shared dialogs rely on: multi-row drag drop highlighting for the
    /// combine list, the Reduce Pages result line (large, tabular figures) and the small faint
    /// dialog caption.</summary>
    public static void EnsureCss() {
        // The flag is set only once a display exists, so a call made before one is available
        // returns without it and a later call retries.
        if (_css || Gdk.Display.GetDefault() is not { } display) return;
        _css = true;
        var css = Gtk.CssProvider.New();
        // In this $$ raw string single braces stay literal CSS, and only {{…}} interpolates.
        css.LoadFromString($$"""
            .rs-combine-list > row.rs-drop-above { box-shadow: inset 0 2px 0 @accent_color; }
            .rs-combine-list > row.rs-drop-below { box-shadow: inset 0 -2px 0 @accent_color; }
            .rs-reduce-result { font-size: 15px; font-weight: 600; font-feature-settings: "tnum"; }
            .rs-dialog-caption { font-size: {{Px(10)}}; font-weight: 600; letter-spacing: {{Px(1.2)}}; color: @rs_text_faint; }
            """);
        // 600 is GTK's application priority, so these rules override the theme's own.
        StyleContext.AddProviderForDisplay(display, css, 600);
    }

    /// <summary>
    /// Uses the invariant culture so 1.2 always prints as "1.2px"; a comma decimal from the user's
    /// locale would make the CSS invalid.
    /// </summary>
    private static string Px(double v) => v.ToString(CultureInfo.InvariantCulture) + "px";

    /// <summary>The small faint caption above a section (uppercase, tracked) — the Share sheet's format.</summary>
    public static Label Caption(string text) {
        EnsureCss();
        var label = Label.New(text.ToUpperInvariant());
        label.AddCssClass("rs-dialog-caption");
        label.Xalign = 0;
        label.Halign = Align.Start;
        return label;
    }

    /// <summary>Muted secondary text (counts; the form caption style).</summary>
    public static Label Muted(string text, int maxChars = 0) {
        var label = Label.New(text);
        label.Xalign = 0;
        label.Wrap = true;
        if (maxChars > 0) label.MaxWidthChars = maxChars;
        label.AddCssClass("rs-dim");
        return label;
    }

    /// <summary>The form heading.</summary>
    public static Label Title(string text) {
        var label = Label.New(text);
        label.AddCssClass("rs-form-title");
        label.Xalign = 0;
        return label;
    }

    /// <summary>A caption + control line with right-aligned caption labels (the Share sheet's format).</summary>
    public static Box Line(string caption, int captionChars, params Widget[] widgets) {
        var row = Box.New(Orientation.Horizontal, 8);
        var label = Label.New(caption ?? "");
        label.Xalign = 1;
        label.Yalign = 0.5f;
        // A fixed caption width in characters keeps the controls of stacked lines in one column.
        label.SetWidthChars(captionChars);
        row.Append(label);
        foreach (var w in widgets) row.Append(w);
        return row;
    }

    /// <summary>A sheet's page box.</summary>
    public static Box Page(params Widget[] children) {
        var page = Box.New(Orientation.Vertical, 10);
        page.MarginTop = 18; page.MarginBottom = 16; page.MarginStart = 20; page.MarginEnd = 20;
        foreach (var c in children) page.Append(c);
        return page;
    }

    /// <summary>A right-aligned button row (e.g. Cancel / Reduce).</summary>
    public static Box Buttons(params Widget[] buttons) {
        var row = Box.New(Orientation.Horizontal, 8);
        row.Halign = Align.End;
        row.MarginTop = 6;
        foreach (var b in buttons) row.Append(b);
        return row;
    }
}
