namespace Allelin;

/// <summary>The paper sizes the page last reported, kept so a dialog still has them when the
/// page does not answer.</summary>
internal static class Papers
{
    private static readonly IReadOnlyList<Paper> Standard =
    [
        new("letter", "Letter (8.5 × 11 in)", 612, 792),
        new("tabloid", "Tabloid (11 × 17 in)", 792, 1224),
        new("archC", "ARCH C (18 × 24 in)", 1296, 1728),
        new("archD", "ARCH D (24 × 36 in)", 1728, 2592),
        new("archE", "ARCH E (36 × 48 in)", 2592, 3456),
        new("a4", "A4 (210 × 297 mm)", 595.28, 841.89),
        new("a3", "A3 (297 × 420 mm)", 841.89, 1190.55),
        new("a1", "A1 (594 × 841 mm)", 1683.78, 2383.94),
        new("a0", "A0 (841 × 1189 mm)", 2383.94, 3370.39),
    ];

    /// <summary>The papers to offer now.</summary>
    public static IReadOnlyList<Paper> Current { get; private set; } = Standard;

    /// <summary>Keeps the page's list; an empty one leaves the list as it was.</summary>
    public static void Remember(IReadOnlyList<Paper> papers)
    {
        if (papers.Count > 0) Current = papers;
    }

    /// <summary>Where the key stands in the list; the fallback key's place, else 0.</summary>
    public static int IndexOf(IReadOnlyList<Paper> papers, string? key, string fallback)
    {
        for (var i = 0; i < papers.Count; i++) if (papers[i].Key == key) return i;
        for (var i = 0; i < papers.Count; i++) if (papers[i].Key == fallback) return i;
        return 0;
    }
}
