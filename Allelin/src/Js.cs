using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Scripts for the page's <c>window.allelin</c>: values as JavaScript literals, calls as
/// expressions or statements, and the string a call answers with.
/// </summary>
internal static class Js
{
    /// <summary>A value as a JavaScript literal: strings quoted and escaped, numbers in the
    /// invariant culture, bools and null as words, JSON nodes as themselves.</summary>
    public static string Arg(object? value) => value switch
    {
        null => "null",
        string s => JsonSerializer.Serialize(s),
        bool b => b ? "true" : "false",
        double d => double.IsFinite(d) ? d.ToString("R", CultureInfo.InvariantCulture) : "null",
        float f => float.IsFinite(f) ? f.ToString("R", CultureInfo.InvariantCulture) : "null",
        IFormattable n and (int or long or short or byte or uint or ulong or decimal) => n.ToString(null, CultureInfo.InvariantCulture),
        JsonNode node => node.ToJsonString(),
        JsonElement e => e.GetRawText(),
        _ => JsonSerializer.Serialize(value),
    };

    /// <summary>The expression <c>window.allelin.fn(args…)</c>.</summary>
    public static string Call(string fn, params object?[] args) =>
        $"window.allelin.{fn}({string.Join(", ", args.Select(Arg))})";

    /// <summary>The call as a statement, to string several together.</summary>
    public static string Statement(string fn, params object?[] args) => Call(fn, args) + ";";

    /// <summary>The call whose answer comes back as a string: a string as it is, anything else
    /// as its JSON.</summary>
    public static string Value(string fn, params object?[] args) =>
        $"(v => typeof v === 'string' ? v : JSON.stringify(v ?? null))({Call(fn, args)})";

    /// <summary>The text of an answer that is a JSON string literal, or null when it is not one.</summary>
    public static string? DecodeString(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.TrimStart()[0] != '"') return null;
        try { return JsonSerializer.Deserialize<string>(raw); }
        catch (JsonException) { return null; }
    }
}
