using System.Globalization;
using System.Text.Json;

namespace Allelin;

/// <summary>The forms' words, and readings of what the page answers when form data goes out or comes in.</summary>
internal static class FormText
{
    public static string FlattenBody(int fields) =>
        $"The {(fields == 1 ? "field" : fields.ToString(CultureInfo.CurrentCulture) + " fields")} become part of the page, showing their values, and can't be filled in any more. Revert brings the form back until you save.";

    /// <summary>The exported data: the page's text, or an object's JSON; null when it sent nothing.</summary>
    public static string? ExportedText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString() is { Length: > 0 } text ? text : null,
        JsonValueKind.Object => value.GetRawText(),
        _ => null,
    };

    /// <summary>How many fields an import filled: a number, or an object's "filled".</summary>
    public static int ImportedCount(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : RfiRules.Int(value, "filled");

    public static string NothingBody(string file) => $"No field of this form has a name that “{file}” gives a value for.";
}
