using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's "formField" message: the form field that took the focus (null name: none has it),
/// its kind ("text", "checkbox", "radio", "choice", "signature"…), value, options and flags, and
/// the sheet it is on.
/// </summary>
internal sealed record FormFieldMessage(
    string Name,
    string Kind,
    string Value,
    IReadOnlyList<string> Options,
    IReadOnlyList<string> Flags,
    int Page)
{
    public bool Focused => Name.Length > 0;

    /// <summary>Reads <c>{ type: 'formField', name, kind, value, options, flags, page }</c>.</summary>
    public static FormFieldMessage Parse(JsonElement m) => new(
        RfiRules.Str(m, "name"), RfiRules.Str(m, "kind"), RfiRules.Str(m, "value"),
        Strings(m, "options"), Strings(m, "flags"), RfiRules.Int(m, "page"));

    private static IReadOnlyList<string> Strings(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToList()
            : [];
}
