using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// One markup as the Markups List and Table show it. <see cref="Key"/> tells rows of different
/// files apart (a set lists several); <see cref="Id"/> is the markup's id in its own file.
/// <see cref="Values"/> holds the column values by column key; custom columns keep what was typed
/// under "col:" + their name.
/// </summary>
internal sealed record MarkupRow
{
    public string Id { get; init; } = "";
    public string Key { get; init; } = "";
    /// <summary>The file the markup is in; empty for the open document.</summary>
    public string File { get; init; } = "";
    /// <summary>The file's place in the set; 0 for the open document.</summary>
    public int FileIndex { get; init; }
    /// <summary>The sheet, counted from 0.</summary>
    public int Page { get; init; }
    public string Type { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Author { get; init; } = "";
    public string Status { get; init; } = "";
    public string Comments { get; init; } = "";
    public string? Stroke { get; init; }
    public string? Fill { get; init; }
    public bool Locked { get; init; }
    /// <summary>The space the markup lies in, if any.</summary>
    public string Space { get; init; } = "";
    /// <summary>The RFI or submittal the markup carries, if any.</summary>
    public RfiFields? Rfi { get; init; }
    public IReadOnlyDictionary<string, JsonNode?> Values { get; init; } = new Dictionary<string, JsonNode?>();

    /// <summary>
    /// A column's value as shown: text as it stands, a number in the culture's form (up to four
    /// decimals), true as "Yes"; empty when the row has none.
    /// </summary>
    public string Text(string key, CultureInfo culture)
    {
        switch (key)
        {
            case "subject": return Subject;
            case "author": return Author;
            case "status": return Status;
            case "comments": return Comments;
            case "space": return Space;
            case "page": return (Page + 1).ToString(culture);
        }
        if (!Values.TryGetValue(key, out JsonNode? node) || node is not JsonValue value) return "";
        if (value.TryGetValue(out string? s)) return s;
        if (value.TryGetValue(out double d)) return d.ToString("0.####", culture);
        if (value.TryGetValue(out bool b)) return b ? "Yes" : "";
        return value.ToJsonString();
    }

    /// <summary>What was typed into the custom column of that name, as stored.</summary>
    public string StoredText(string name) =>
        Values.TryGetValue("col:" + name, out JsonNode? node) && node is JsonValue value
            ? value.TryGetValue(out string? s) ? s : value.ToJsonString()
            : "";
}
