using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Loads an office standard's header preset into the Headers &amp; Footers spec being edited.</summary>
internal static class StandardsHeaders
{
    /// <summary>Puts the stored spec's values into <paramref name="spec"/>, in place.</summary>
    public static void Load(HeadersSpec spec, JsonObject stored)
    {
        var from = HeadersSpec.FromStored(stored);
        Array.Copy(from.Text, spec.Text, spec.Text.Length);
        spec.SizeIndex = from.SizeIndex;
        spec.MarginIndex = from.MarginIndex;
        spec.IntoContent = from.IntoContent;
        spec.BatesStart = from.BatesStart;
        spec.BatesDigits = from.BatesDigits;
        spec.BatesPrefix = from.BatesPrefix;
        spec.BatesSuffix = from.BatesSuffix;
        spec.Range = from.Range;
        spec.From = from.From;
    }
}
