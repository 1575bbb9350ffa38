using System.Globalization;

namespace Allelin;

/// <summary>
/// The design tokens: the light and dark palettes, the hot colours (the markup colours one
/// click away), the design's ease curve and colour parsing.
/// </summary>
internal static class Theme
{
    public static readonly ThemePalette Light = new(
        Canvas: "#F4F5F7", Surface: "#FFFFFF", Sunken: "#E9EBEF", Overlay: "#FFFFFF",
        Border: "#D5D8DE", BorderSubtle: "#E4E6EA", BorderStrong: "#B4B9C2",
        Text: "#16181D", TextMuted: "#5A6070", TextFaint: "#8A909C",
        Accent: "#2563C9", AccentForeground: "#FFFFFF", AccentTint: "#DCE7F8",
        Bar: "#1F232A", BarForeground: "#F4F5F7", BarMuted: "#9AA3B2");

    public static readonly ThemePalette Dark = new(
        Canvas: "#1B1D22", Surface: "#23262C", Sunken: "#16181D", Overlay: "#2B2E35",
        Border: "#3A3E46", BorderSubtle: "#30333A", BorderStrong: "#50555F",
        Text: "#E8EAED", TextMuted: "#A5ABB6", TextFaint: "#757B87",
        Accent: "#4C8DF0", AccentForeground: "#FFFFFF", AccentTint: "#22375A",
        Bar: "#111317", BarForeground: "#E8EAED", BarMuted: "#8A909C");

    public static ThemePalette For(bool dark) => dark ? Dark : Light;

    /// <summary>Dark when the Theme setting says so ("light", "dark"), else as the system is (asked only then).</summary>
    public static bool IsDark(string? theme, Func<bool> systemDark) => theme switch { "light" => false, "dark" => true, _ => systemDark() };

    /// <summary>The hot colours the program starts with; #FFD426 is the highlighter.</summary>
    public static readonly IReadOnlyList<(string Name, string Hex)> BuiltInHot =
    [
        ("Red", "#E00000"), ("Orange", "#FF8000"), ("Yellow", "#FFD426"), ("Green", "#43A047"),
        ("Blue", "#2563C9"), ("Purple", "#8E24AA"), ("Black", "#000000"),
    ];

    /// <summary>The hot colours in use.</summary>
    public static IReadOnlyList<(string Name, string Hex)> Hot => BuiltInHot;

    /// <summary>"#RRGGBB" or "#RGB" (the # optional) as bytes; null for anything else.</summary>
    public static ThemeRgb? Rgb(string? hex)
    {
        var h = (hex ?? "").Trim().TrimStart('#');
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
        if (h.Length != 6 || !int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return null;
        return new ThemeRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);
    }

    /// <summary>The design's ease, cubic-bezier(0.2, 0, 0, 1), at time 0..1.</summary>
    public static double Ease(double t)
    {
        t = Math.Clamp(double.IsFinite(t) ? t : 1, 0, 1);
        // Solve x(s) = t for the curve's parameter s by bisection, then give y(s).
        static double Bez(double s, double p1, double p2) => 3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;
        double lo = 0, hi = 1, s = t;
        for (var i = 0; i < 40; i++)
        {
            s = (lo + hi) / 2;
            if (Bez(s, 0.2, 0) < t) lo = s; else hi = s;
        }
        return Bez(s, 0, 1);
    }

    /// <summary>A caption as the panes show it: upper case.</summary>
    public static string Caption(string text) => text.ToUpper(CultureInfo.CurrentCulture);
}
