using System;
using System.Collections.Generic;
using System.Linq;

namespace Allelin;

/// <summary>
/// What a change of the document model touched: the ids of the markups that changed, and whether
/// the change kept everything else in place (so the lists can patch those rows instead of
/// rebuilding).
/// </summary>
internal sealed record ModelDelta(IReadOnlyList<string> Changed, bool InPlace)
{
    /// <summary>This change followed by a later one: the ids of both, in place only when both are.</summary>
    public ModelDelta Then(ModelDelta next) =>
        new(Changed.Concat(next.Changed).Distinct(StringComparer.Ordinal).ToList(), InPlace && next.InPlace);
}
