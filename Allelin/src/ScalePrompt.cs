using System.Collections.Generic;

namespace Allelin;

/// <summary>
/// Whether to ask for a sheet's scale before measuring on it: only in Pro, only for a tool that
/// measures lengths (not count, angle or calibrate), only on a sheet with no scale of its own,
/// and once per sheet until the document changes (<see cref="Reset"/>).
/// </summary>
internal sealed class ScalePrompt
{
    private readonly HashSet<int> _asked = new();

    /// <summary>The measuring tools whose results depend on the scale.</summary>
    public static bool NeedsScale(string? tool) =>
        tool is "measureLength" or "measurePolylength" or "measureArea" or "measurePerimeter" or "measureVolume" or "measureRadius";

    public bool ShouldAsk(string? tool, int page, DocumentModel? model, bool pro)
    {
        if (!pro || !NeedsScale(tool) || model == null || page < 0 || page >= model.PageCount) return false;
        if (!model.UsesDefaultScale(page)) return false;
        return _asked.Add(page);
    }

    /// <summary>Forgets the sheets asked about, for a new document.</summary>
    public void Reset() => _asked.Clear();
}
