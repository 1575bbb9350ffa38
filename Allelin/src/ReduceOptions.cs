using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Reduce File Size's choices: a picture preset (its resolution and JPEG quality, or Custom
/// with its own), and the clean-ups: shared copies merged, form fields flattened, page
/// thumbnails, embedded files and other programs' private data removed.
/// </summary>
internal sealed record ReduceOptions
{
    public sealed record Preset(string Label, int? Dpi, int? Quality);

    /// <summary>The presets; the last is Custom.</summary>
    public static readonly IReadOnlyList<Preset> PicturePresets =
    [
        new("Leave pictures as they are", null, null),
        new("High (300 dpi)", 300, 85),
        new("Medium (150 dpi)", 150, 75),
        new("Small (96 dpi)", 96, 60),
        new("Custom", null, null),
    ];

    public static readonly IReadOnlyList<int> CustomDpis = [72, 96, 150, 200, 300, 400, 600];
    public static readonly IReadOnlyList<int> CustomQualities = [40, 50, 60, 70, 75, 80, 85, 90, 95];

    public int PresetIndex { get; init; } = 2;
    public int CustomDpi { get; init; } = 150;
    public int CustomQuality { get; init; } = 75;
    public bool Dedupe { get; init; } = true;
    public bool Flatten { get; init; }
    public bool Thumbnails { get; init; } = true;
    public bool Embedded { get; init; }
    public bool PrivateData { get; init; } = true;

    public bool IsCustom => PresetIndex == PicturePresets.Count - 1;

    public int CustomDpiIndex => Nearest(CustomDpis, CustomDpi);
    public int CustomQualityIndex => Nearest(CustomQualities, CustomQuality);

    public static string DpiTitle(int dpi) => dpi.ToString(CultureInfo.InvariantCulture) + " dpi";
    public static string QualityTitle(int quality) => "JPEG " + quality.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>The same choices on another preset; a preset brings its own resolution and
    /// quality to the custom boxes, Custom keeps theirs.</summary>
    public ReduceOptions WithPreset(int index)
    {
        var at = Math.Clamp(index, 0, PicturePresets.Count - 1);
        var preset = PicturePresets[at];
        return this with
        {
            PresetIndex = at,
            CustomDpi = preset.Dpi ?? CustomDpi,
            CustomQuality = preset.Quality ?? CustomQuality,
        };
    }

    /// <summary>What the page's optimizer takes; no resolution leaves pictures alone.</summary>
    public JsonObject ForPage()
    {
        var preset = PicturePresets[Math.Clamp(PresetIndex, 0, PicturePresets.Count - 1)];
        var pictures = IsCustom || preset.Dpi is not null;
        return new JsonObject
        {
            ["dpi"] = pictures ? (IsCustom ? CustomDpi : preset.Dpi) : null,
            ["quality"] = pictures ? (IsCustom ? CustomQuality : preset.Quality) : null,
            ["dedupe"] = Dedupe,
            ["flatten"] = Flatten,
            ["thumbnails"] = Thumbnails,
            ["embedded"] = Embedded,
            ["privateData"] = PrivateData,
        };
    }

    private static int Nearest(IReadOnlyList<int> values, int value)
    {
        var best = 0;
        for (var i = 1; i < values.Count; i++)
            if (Math.Abs(values[i] - value) < Math.Abs(values[best] - value)) best = i;
        return best;
    }
}
