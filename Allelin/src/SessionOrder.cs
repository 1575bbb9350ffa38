namespace Allelin;

/// <summary>The order a session is recorded in: each window's tabs as its tab strip shows them,
/// the windows in turn, every tab once.</summary>
internal static class SessionOrder
{
    public static IEnumerable<T> Tabs<T>(IEnumerable<T> windows, Func<T, IEnumerable<T>> tabsOf) where T : class
    {
        var seen = new HashSet<T>(ReferenceEqualityComparer.Instance);
        foreach (var w in windows)
            foreach (var tab in tabsOf(w))
                if (seen.Add(tab)) yield return tab;
    }
}
