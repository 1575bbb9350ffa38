using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// The drawing tools, by the names the page's setTool knows them: navigation tools first, then
/// the markup tools, then the measuring tools, each with its title, text glyph, whether the free
/// edition has it, its Tool menu text and its single key. The keys can be changed in Keyboard
/// Shortcuts (<see cref="SetKeys"/>); <c>[</c> and <c>]</c> step through the stamps.
/// </summary>
internal static class Tools
{
    private static ToolInfo T(string name, string title, string glyph, ToolGroup group, bool free, string key = "") =>
        WithKey(new ToolInfo(name, title, glyph, group, free, title), key);

    private static readonly IReadOnlyList<ToolInfo> Defaults =
    [
        T("select", "Select", "↖", ToolGroup.Navigate, true, "v"),
        T("pan", "Pan", "✋", ToolGroup.Navigate, true, "h"),
        T("text", "Text Box", "T", ToolGroup.Markup, true, "t"),
        T("callout", "Callout", "❝", ToolGroup.Markup, false, "q"),
        T("cloudCallout", "Cloud Callout", "☁❝", ToolGroup.Markup, false),
        T("pen", "Pen", "✎", ToolGroup.Markup, true, "p"),
        T("highlight", "Highlight", "▮", ToolGroup.Markup, true, "i"),
        T("eraser", "Eraser", "⌫", ToolGroup.Markup, false, "shift+e"),
        T("line", "Line", "╱", ToolGroup.Markup, true, "l"),
        T("arrow", "Arrow", "→", ToolGroup.Markup, true, "a"),
        T("polyline", "Polyline", "⌇", ToolGroup.Markup, false, "n"),
        T("rect", "Rectangle", "▭", ToolGroup.Markup, true, "r"),
        T("ellipse", "Ellipse", "◯", ToolGroup.Markup, true, "e"),
        T("polygon", "Polygon", "⬠", ToolGroup.Markup, false, "shift+p"),
        T("cloud", "Cloud", "☁", ToolGroup.Markup, false, "c"),
        T("revcloud", "Revision Cloud", "☁△", ToolGroup.Markup, false, "shift+c"),
        T("stamp", "Stamp", "⎔", ToolGroup.Markup, false, "s"),
        T("stencil", "Stencil", "◫", ToolGroup.Markup, false),
        T("link", "Link", "🔗", ToolGroup.Markup, false, "k"),
        T("space", "Space", "⬚", ToolGroup.Markup, false),
        T("redact", "Redact", "█", ToolGroup.Markup, false),
        T("measureLength", "Length", "↔", ToolGroup.Measure, false, "shift+l"),
        T("measurePolylength", "Polylength", "⌇↔", ToolGroup.Measure, false),
        T("measureArea", "Area", "▱", ToolGroup.Measure, false, "shift+a"),
        T("measurePerimeter", "Perimeter", "⬡", ToolGroup.Measure, false),
        T("measureVolume", "Volume", "⬢", ToolGroup.Measure, false),
        T("measureCount", "Count", "#", ToolGroup.Measure, false, "shift+n"),
        T("measureAngle", "Angle", "∠", ToolGroup.Measure, false),
        T("measureRadius", "Radius", "◔", ToolGroup.Measure, false),
        T("calibrate", "Calibrate", "⇹", ToolGroup.Measure, false),
    ];

    /// <summary>Tools that draw no markup of their own: they move about, pick, or set something up.</summary>
    private static readonly HashSet<string> NoMarkup = new(StringComparer.Ordinal) { "select", "pan", "eraser", "link", "space", "calibrate" };

    private static IReadOnlyList<ToolInfo> _all = Defaults;
    private static (char Previous, char Next) _stampKeys = ('[', ']');

    /// <summary>Every tool, in toolbar order, with its current key.</summary>
    public static IReadOnlyList<ToolInfo> All => _all;

    /// <summary>The tools the lists and menus name (all of them).</summary>
    public static IReadOnlyList<ToolInfo> Listed => _all;

    public static ToolInfo? Find(string name) => _all.FirstOrDefault(t => t.Name == name);

    /// <summary>Whether the tool of that name makes markups (a preset or a default look applies to it).</summary>
    public static bool CreatesMarkups(string name) => Find(name) is not null && !NoMarkup.Contains(name);

    /// <summary>The tool a single key picks, with its modifiers; null when none has it.</summary>
    public static ToolInfo? ForKey(char key, bool shift, bool alt)
    {
        char k = char.ToLowerInvariant(key);
        return _all.FirstOrDefault(t => t.Letter != 0 && t.Letter == k && t.Shift == shift && t.Alt == alt);
    }

    /// <summary>A key chord as Windows Forms names its key ("A"), for <see cref="ForShortcut"/>.</summary>
    public static KeySpec? Combo(bool shift, bool alt, string keyName) => KeySpec.FromWinForms(keyName, false, alt, shift);

    /// <summary>The tool a chord without Ctrl picks; null when none has it.</summary>
    public static ToolInfo? ForShortcut(KeySpec? chord) =>
        chord is { Ctrl: false, Key.Length: 1 } k ? ForKey(k.Key[0], k.Shift, k.Alt) : null;

    /// <summary>The one-key tools for the page: catalog key ("shift+r") to tool name.</summary>
    public static IReadOnlyDictionary<string, string> PageKeyMap() => _all.Where(t => t.Letter != 0)
        .ToDictionary(t => (t.Alt ? "alt+" : "") + (t.Shift ? "shift+" : "") + t.Letter, t => t.Name, StringComparer.Ordinal);

    /// <summary>Replaces keys from the shortcut settings: tool name to catalog key ("shift+r"; empty: none).</summary>
    public static void SetKeys(IReadOnlyDictionary<string, string> keys) =>
        _all = Defaults.Select(t => keys.TryGetValue(t.Name, out var spec) ? WithKey(t, spec) : t).ToList();

    /// <summary>The keys that step the stamp picker back and on.</summary>
    public static void SetStampStepKeys((string Previous, string Next) keys) =>
        _stampKeys = (KeyChar(keys.Previous, '['), KeyChar(keys.Next, ']'));

    /// <summary>−1 or +1 when the key steps the stamps, 0 when it doesn't.</summary>
    public static int StampStepFor(char key, bool shift) =>
        shift ? 0 : key == _stampKeys.Next ? 1 : key == _stampKeys.Previous ? -1 : 0;

    private static char KeyChar(string spec, char fallback) =>
        KeySpec.Parse(spec) is { Ctrl: false, Alt: false, Shift: false, Key.Length: 1 } k ? k.Key[0] : fallback;

    private static ToolInfo WithKey(ToolInfo t, string spec) =>
        KeySpec.Parse(spec) is { Ctrl: false, Key.Length: 1 } k && char.IsAsciiLetterOrDigit(k.Key[0])
            ? t with { Letter = char.ToLowerInvariant(k.Key[0]), Shift = k.Shift, Alt = k.Alt }
            : t with { Letter = '\0', Shift = false, Alt = false };
}
