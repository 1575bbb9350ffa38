using System.Text.Json;

namespace Allelin;

/// <summary>
/// The page's "formAlert" message: a form's own script called <c>app.alert</c>. Its title
/// (the form's, else "Form") and the text it shows.
/// </summary>
internal sealed record FormAlertMessage(string Title, string Body)
{
    public static FormAlertMessage Parse(JsonElement m)
    {
        var title = RfiRules.Str(m, "title").Trim();
        return new(title.Length > 0 ? title : "Form", RfiRules.Str(m, "message") is { Length: > 0 } message ? message : RfiRules.Str(m, "body"));
    }
}
