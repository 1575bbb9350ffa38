using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>The size photos on markups are kept at: the setting's value (one of
/// <see cref="SitePhotosText.SizeChoices"/>) and what the page's photo preparation takes for it.</summary>
internal static class PhotoSizes
{
    /// <summary>The setting as a known size; null when unset or unknown.</summary>
    public static string? Parse(string? value)
        => SitePhotosText.SizeChoices.Any(c => c.Size == value?.Trim().ToLowerInvariant()) ? value!.Trim().ToLowerInvariant() : null;

    /// <summary>The setting's entry in <see cref="SitePhotosText.SizeChoices"/>; an unset one shows the first.</summary>
    public static int IndexOf(string? value) => Math.Max(0, SitePhotosText.SizeChoices.ToList().FindIndex(c => c.Size == Parse(value)));

    /// <summary>What photos.prepare takes: the long side in pixels (0: as it is) and the JPEG quality; a
    /// photo's location and camera details are always dropped.</summary>
    public static JsonObject Options(string size) => new()
    {
        ["maxSide"] = Parse(size) == "full" ? 0 : 2000,
        ["quality"] = 0.85,
        ["stripMetadata"] = true,
    };
}
