namespace Allelin;

/// <summary>The documents a comparison can be made with: the others open in windows and tabs.</summary>
internal static class CompareWith
{
    /// <summary>The other open documents, each once, in window order; never this one or an unsaved one.</summary>
    public static IReadOnlyList<string> Candidates(string? thisPath, IEnumerable<string?> open)
    {
        var list = new List<string>();
        foreach (var path in open)
            if (path != null && (thisPath == null || !AppSettings.SamePath(path, thisPath)) && !list.Any(p => AppSettings.SamePath(p, path)))
                list.Add(path);
        return list;
    }

    /// <summary>The "Compare with" dropdown: a file to choose, then the open documents.</summary>
    public static IReadOnlyList<string> Titles(IReadOnlyList<string> candidates)
        => ["A file…", .. candidates.Select(c => Path.GetFileName(c) ?? c)];

    /// <summary>The sheet's lead for the entry picked.</summary>
    public static string Body(string thisName, IReadOnlyList<string> candidates, int picked)
        => picked > 0 && picked <= candidates.Count
            ? $"“{thisName}” is compared with “{Path.GetFileName(candidates[picked - 1])}”, open in another window."
            : $"“{thisName}” is compared with a file you choose next.";
}
