namespace Allelin;

/// <summary>The status values markups can be given: the firm standard's list when it sets one
/// (after "None"), else Allelin PDF's own.</summary>
internal static class ProfileStatuses
{
    public static IReadOnlyList<string> Current =>
        StandardRules.List(Standards.Current, StandardItem.Statuses) is { list.Count: > 0 } standard
            ? ["None", .. standard.list.Where(s => !s.Equals("None", StringComparison.OrdinalIgnoreCase))]
            : SetText.Statuses;
}
