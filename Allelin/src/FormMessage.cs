using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's "form" message: the document's form was read ("parsed": the field count is new and
/// field editing starts over) or a field's value changed ("changed": the document is edited).
/// </summary>
internal sealed record FormMessage(string Event, int Fields)
{
    public bool Parsed => Event == "parsed";
    public bool Changed => Event == "changed";

    /// <summary>Reads <c>{ type: 'form', event, fields }</c>; a missing count is 0.</summary>
    public static FormMessage Parse(JsonElement m) => new(RfiRules.Str(m, "event"), RfiRules.Int(m, "fields"));
}
