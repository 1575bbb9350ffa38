using System;
using System.Linq;

namespace Allelin;

/// <summary>
/// Sizing rules for the sidebar thumbnails. Pure constants and
/// arithmetic, no GTK, so the rules are testable on their own.
/// </summary>
internal static class ThumbnailSizes
{
    /// <summary>Status and scale chrome above and below the paper.</summary>
    public const double Chrome = 32;
    /// <summary>
    /// The strip bounds follow from these: MinStrip 104, MaxStrip 352, DefaultStrip 104.
    /// </summary>
    public const double MinPaper = 72;
    public const double MaxPaper = 320;
    /// <summary>The default paper height.</summary>
    public const double DefaultPaper = 72;
    public const double MinStrip = MinPaper + Chrome;
    public const double MaxStrip = MaxPaper + Chrome;
    public const double DefaultStrip = DefaultPaper + Chrome;
    public const double PanoramaAspect = 2.2;
    /// <summary>The minimum height left to the drawing area.</summary>
    public const double DrawingMinimum = 240;
    /// <summary>Box height at and above which the oversample factor
    /// drops one step.</summary>
    public const double BigPaper = 160;
    // Default decode-cache budget across all open tabs.
    public const long DefaultBudgetBytes = 160L * 1024L * 1024L;
    /// <summary>
    /// Must stay ascending. NextPaper takes the first larger and the last smaller entry.
    /// </summary>
    public static readonly double[] PaperSteps = {
        72, 96, 128, 160, 208, 256, 320,
    };

    /// <summary>
    /// Strip 150 gives 118. Strip 50 clamps to 72, and strip 400 to 320.
    /// </summary>
    public static double Paper(double stripHeight) =>
        Math.Round(Math.Clamp(stripHeight - Chrome, MinPaper, MaxPaper));

    /// <summary>
    /// Snaps a paper height into range: paper 100.4 gives 132, and paper 500 gives 352.
    /// </summary>
    public static double StripHeight(double paper) => Paper(paper + Chrome) + Chrome;

    // The cap keeps the 40 toolbar, the 30 status bar and a minimum
    // drawing area, never going below the minimum strip.
    public static double MaxStripFor(double contentHeight) =>
        Math.Max(MinStrip, Math.Min(MaxStrip,
            contentHeight - 40 - 30 - DrawingMinimum));

    /// <summary>
    /// Paper 72 gives 158.4, which rounds up to 159.
    /// </summary>
    public static int BoxWidth(double paper) => (int)Math.Ceiling(paper * PanoramaAspect);

    /// <summary>The next step's paper: +1 larger, otherwise smaller;
    /// null past the ends.</summary>
    public static double? NextPaper(double paper, int direction)
    {
        if (direction > 0)
        {
            // The half-pixel margin keeps a paper sitting on a step from matching itself. From 96,
            // up is 128 and down is 72. From 320, up is null.
            return PaperSteps.Cast<double?>().FirstOrDefault(p => p > paper + .5);
        }
        return PaperSteps.Cast<double?>().LastOrDefault(p => p < paper - .5);
    }

    /// <summary>Target-buffer supersampling factor: ALLELIN_THUMB_OVERSAMPLE
    /// wins (1 to 8), else 3 for HiDPI and 4 at a 1x display; boxes at
    /// or above BigPaper drop one, not below 2.</summary>
    public static int Oversample(int scaleFactor, double boxHeight)
    {
        string env = Environment.GetEnvironmentVariable(
            "ALLELIN_THUMB_OVERSAMPLE");
        // Unparsable values, or values outside 1..8, fall through to the computed factor.
        if (int.TryParse(env, out int forced) && forced >= 1 && forced <= 8)
        {
            return forced;
        }
        int factor = scaleFactor <= 1 ? 4 : 3;
        // At a box of 160, a 1x display gets 3 and HiDPI gets 2.
        return boxHeight >= BigPaper ? Math.Max(2, factor - 1) : factor;
    }

    /// <summary>The decode-cache budget: a positive ALLELIN_THUMB_BUDGET_MB
    /// wins, else DefaultBudgetBytes.</summary>
    public static long BudgetBytes
    {
        get
        {
            string env = Environment.GetEnvironmentVariable(
                "ALLELIN_THUMB_BUDGET_MB");
            // "64" gives 67,108,864 bytes. Zero, negative or unparsable values fall back to 160
            // MiB.
            return long.TryParse(env, out long mb) && mb > 0
                ? mb * 1024L * 1024L : DefaultBudgetBytes;
        }
    }

    /// <summary>Request options as JSON: height to two decimals, dpr
    /// floored at 1, and the oversample factor.</summary>
    public static string OptionsJson(double boxHeight, int scaleFactor) =>
        FormattableString.Invariant(
            $"{{\"height\":{boxHeight:0.##},\"dpr\":{Math.Max(1, scaleFactor)},\"oversample\":{Oversample(scaleFactor, boxHeight)}}}");
}
