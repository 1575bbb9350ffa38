namespace Allelin;

/// <summary>What the free (view-only) edition and Pro each allow.</summary>
internal static class EditionRules
{
    /// <summary>The Pro features, one line each, as the upgrade prompt lists them.</summary>
    public static readonly string[] ProFeatures =
    [
        "Markups: clouds, callouts, stamps, text and freehand",
        "Measuring: length, area, count and scale calibration",
        "Saving your markups into the PDF",
        "The Markups List, custom columns and export to Excel",
        "Tool chest, visual search and whole-set search",
    ];

    /// <summary>ALLELIN_EDITION set to free, reader or view-only forces the view-only state.</summary>
    public static bool ForcedViewOnly(string? env) =>
        (env ?? "").Trim().ToLowerInvariant() is "free" or "reader" or "view-only" or "viewonly";
}
