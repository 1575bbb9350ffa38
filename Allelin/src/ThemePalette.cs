namespace Allelin;

/// <summary>The design's colour tokens for one appearance (light or dark), as "#RRGGBB".</summary>
internal sealed record ThemePalette(
    string Canvas, string Surface, string Sunken, string Overlay,
    string Border, string BorderSubtle, string BorderStrong,
    string Text, string TextMuted, string TextFaint,
    string Accent, string AccentForeground, string AccentTint,
    string Bar, string BarForeground, string BarMuted);
