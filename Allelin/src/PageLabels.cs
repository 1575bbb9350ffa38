namespace Allelin;

/// <summary>Page calls that need the sheets' labels read first (exports name sheets by them).</summary>
internal static class PageLabels
{
    /// <summary>The call once the labels are in: a promise of its answer.</summary>
    public static string Then(string call) =>
        "Promise.resolve(window.allelin.ensureLabels ? window.allelin.ensureLabels() : null).then(function () { return " + call + "; })";
}
