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

    /// <summary>The kind in words: "Text field", "Check box", "Radio button", "Choice list", "Signature field", "Button".</summary>
    public string KindText => Kind switch
    {
        "text" => "Text field",
        "checkbox" => "Check box",
        "radio" => "Radio button",
        "choice" or "combo" or "list" => "Choice list",
        "signature" => "Signature field",
        "button" => "Button",
        _ => Kind.Length > 0 ? char.ToUpperInvariant(Kind[0]) + Kind[1..] : "Field",
    };

    /// <summary>The inspector's hint under the field's name.</summary>
    public string Note(bool pro) => Flags.Contains("readonly") || Flags.Contains("readOnly")
        ? "A read-only form field."
        : pro ? "A form field: fill it in on the page." : "A form field: fill it in on the page. Editing forms is in Pro.";

    /// <summary>
    /// The inspector's rows for the field: Type, Value, Options (choice fields only), Flags (when
    /// any) and Sheet, each once.
    /// </summary>
    public IEnumerable<(string Label, string Text)> Rows(System.Func<int, string> sheetLabel)
    {
        yield return ("Type", KindText);
        yield return ("Value", Value.Length > 0 ? Value : "(empty)");
        if (Options.Count > 0) yield return ("Options", string.Join(", ", Options));
        if (Flags.Count > 0) yield return ("Flags", string.Join(", ", Flags));
        yield return ("Sheet", sheetLabel(Page));
    }

    /// <summary>Reads <c>{ type: 'formField', name, kind, value, options, flags, page }</c>.</summary>
    public static FormFieldMessage Parse(JsonElement m) => new(
        RfiRules.Str(m, "name"), RfiRules.Str(m, "kind"), RfiRules.Str(m, "value"),
        Strings(m, "options"), Strings(m, "flags"), RfiRules.Int(m, "page"));

    private static IReadOnlyList<string> Strings(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToList()
            : [];
}
