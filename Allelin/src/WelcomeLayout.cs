namespace Allelin;

/// <summary>
/// The Welcome window's geometry (760 × 480): the left column's icon, name, buttons, drop zone
/// and switches; the right panel of recent cards; the blueprint behind them; the cards' shadows.
/// </summary>
internal static class WelcomeLayout
{
    public static readonly LookRect Icon = new(30, 40, 64, 64);
    public static readonly LookRect Name = new(30, 112, 240, 40);
    public static readonly LookRect OpenPdf = new(30, 200, 240, 36);
    public static readonly LookRect OpenFolder = new(30, 244, 240, 36);
    public static readonly LookRect DropZone = new(30, 292, 240, 100);
    public static readonly LookRect ShowAtLaunch = new(30, 412, 240, 20);
    public static readonly LookRect Profile = new(30, 442, 240, 20);
    /// <summary>The right panel: the recent cards and their caption.</summary>
    public static readonly LookRect Panel = new(300, 0, 460, 480);
    /// <summary>The recents' caption, within the panel (offset by the cards above it).</summary>
    public static readonly LookRect Caption = new(20, 24, 200, 16);

    /// <summary>The beta card at the panel's top: pill and headline, detail, then its links.</summary>
    public static readonly LookRect BetaCard = new(320, 20, 420, 80);

    /// <summary>The sample card: below the beta card when that shows, else in its place.</summary>
    public static LookRect SampleCard(bool beta) => new(320, beta ? BetaCard.Bottom + 8 : BetaCard.Y, 420, 60);

    /// <summary>How far the cards shown push the caption and the recents down.</summary>
    public static double Shift(bool beta, bool sample) => (beta ? BetaCard.Height + 8 : 0) + (sample ? SampleCard(false).Height + 8 : 0);

    /// <summary>The recents' height: from under the caption to the footer's divider.</summary>
    public static double GridHeightFor(bool beta, bool sample) => Panel.Bottom - 49 - 40 - Shift(beta, sample);

    /// <summary>Where the blueprint's glow centres, behind the icon.</summary>
    public static readonly (double X, double Y) GlowCenter = (62, 72);

    public static double GridAlpha(bool dark) => dark ? 0.07 : 0.05;
    public static double GlowAlpha(bool dark) => dark ? 0.35 : 0.22;

    /// <summary>The top and bottom fades over the recents: each grows over the first 24 pixels
    /// of scroll left in its direction.</summary>
    public static (double Top, double Bottom) FadeStrengths(double value, double upper, double page)
    {
        static double Of(double room) => double.IsFinite(room) ? Math.Clamp(room / 24, 0, 1) : 0;
        return (Of(value), Of(upper - page - value));
    }

    /// <summary>A recent card's shadow: at rest (0) or lifted under the pointer (1).</summary>
    public static LookShadow CardShadow(int level, bool dark) => level <= 0
        ? new LookShadow(dark ? 0.4 : 0.12, 4, 1)
        : new LookShadow(dark ? 0.55 : 0.2, 12, 4);
}
