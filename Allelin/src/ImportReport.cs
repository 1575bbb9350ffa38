using System.Text.Json;

namespace Allelin;

/// <summary>What came of importing a markups file: how many markups were added (null: none, the import failed), from which file, and why it failed.</summary>
internal sealed record ImportReport(int? Count, string Name, string? Error)
{
    public static ImportReport From(int? count, string name, string? error) => new(count, name, error);

    /// <summary>The page's answer to importMarkups: its count of added markups, or its rejection.</summary>
    public static ImportReport FromAnswer(PageCallResult answer, string name) =>
        !answer.Ok ? new(null, name, answer.Error) : new(CountOf(answer.Value), name, null);

    /// <summary>The page's "markupsImported" message: <c>{ count, name, error }</c>.</summary>
    public static ImportReport FromMessage(JsonElement m)
    {
        string error = RfiRules.Str(m, "error");
        return error.Length > 0
            ? new(null, RfiRules.Str(m, "name"), error)
            : new(CountOf(m), RfiRules.Str(m, "name"), null);
    }

    // A bare number, or an object's "count"; anything else counts as none.
    private static int CountOf(JsonElement v) =>
        v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : RfiRules.Int(v, "count");

    /// <summary>How many markups were added; 0 when the import failed.</summary>
    public int Added => Count ?? 0;

    public string Title => Count is null ? "Couldn't import markups" : "Markups imported";

    public string Body
    {
        get
        {
            string from = Name.Length > 0 ? $" from “{Name}”" : "";
            if (Count is not { } count)
                return $"Nothing was imported{from}." + (string.IsNullOrWhiteSpace(Error) ? "" : "\n\n" + Error);
            return count switch
            {
                0 => $"The file{from.Replace(" from", "")} held no markups this document could take.",
                1 => $"1 markup was added{from}.",
                _ => $"{count} markups were added{from}.",
            };
        }
    }
}
