using System.Collections;
using System.Globalization;
using System.Resources;

namespace Allelin;

/// <summary>
/// The accessible-name table of the Windows forms, generated from <c>AccessibleNames.resx</c>
/// (not in the tree): entries keyed "<c>Type.field</c>", each "Name" or "Name|Help". With no
/// table embedded, no form has entries, and the forms keep the names their code gives.
/// </summary>
internal static class AccessibleNames
{
    static readonly ResourceSet? Table = Load();

    static ResourceSet? Load()
    {
        try
        {
            return new ResourceManager("Allelin.AccessibleNames", typeof(AccessibleNames).Assembly)
                .GetResourceSet(CultureInfo.InvariantCulture, true, false);
        }
        catch (MissingManifestResourceException)
        {
            return null;
        }
    }

    /// <summary>The entries of one form or control type, by its class name.</summary>
    public static IEnumerable<(string Field, string Name, string? Help)> For(string type)
    {
        if (Table == null) yield break;
        foreach (DictionaryEntry entry in Table)
        {
            if (entry.Key is not string key || !key.StartsWith(type + ".", StringComparison.Ordinal) || entry.Value is not string value)
                continue;
            int bar = value.IndexOf('|');
            yield return (key.Substring(type.Length + 1), bar < 0 ? value : value.Substring(0, bar), bar < 0 ? null : value.Substring(bar + 1));
        }
    }
}
