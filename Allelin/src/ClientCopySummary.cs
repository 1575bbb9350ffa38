using System.Text.Json;

namespace Allelin;

/// <summary>What window.allelin.clientCopy.summary() reports: the statuses, layers and subjects the
/// markups use, and each markup's own status, layer and subject, so the sheet can count what goes.</summary>
internal sealed record ClientCopySummary(
    IReadOnlyList<ClientCopyRow> Statuses,
    IReadOnlyList<ClientCopyRow> Layers,
    IReadOnlyList<ClientCopyRow> Subjects,
    IReadOnlyList<(string Status, string Layer, string Subject)> Markups)
{
    public static readonly ClientCopySummary Empty = new([], [], [], []);

    /// <summary>Reads the summary; anything but an object gives an empty one.</summary>
    public static ClientCopySummary Parse(JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return Empty;
        static IReadOnlyList<ClientCopyRow> Rows(JsonElement m, string name)
        {
            var rows = new List<ClientCopyRow>();
            if (m.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var r in a.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.Object && PageMessage.Str(r, "name") is { Length: > 0 } n)
                        rows.Add(new ClientCopyRow(n, Math.Max(0, PageMessage.Int(r, "count")), PageMessage.Bool(r, "hidden")));
            return rows;
        }
        var markups = new List<(string, string, string)>();
        if (m.TryGetProperty("markups", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var k in list.EnumerateArray())
                if (k.ValueKind == JsonValueKind.Object)
                    markups.Add((PageMessage.Str(k, "status"), PageMessage.Str(k, "layer"), PageMessage.Str(k, "subject")));
        return new ClientCopySummary(Rows(m, "statuses"), Rows(m, "layers"), Rows(m, "subjects"), markups);
    }

    /// <summary>Whether a row starts ticked (left out): as remembered, or, for layers never chosen
    /// before, when the layer is hidden.</summary>
    public static bool Ticked(ClientCopyRow row, IReadOnlyList<string> remembered, bool rememberedIsList)
        => rememberedIsList ? remembered.Contains(row.Name, StringComparer.Ordinal) : row.Hidden;

    /// <summary>How many markups the options send.</summary>
    public string CountLine(ClientCopyOptions o)
    {
        var going = Markups.Count(k => !o.ExcludeStatuses.Contains(k.Status, StringComparer.Ordinal)
            && !o.ExcludeLayers.Contains(k.Layer, StringComparer.Ordinal)
            && !o.ExcludeSubjects.Contains(k.Subject, StringComparer.Ordinal));
        return going == Markups.Count
            ? $"All {SetText.Plural(going, "markup")} go to the client."
            : $"{going} of {SetText.Plural(Markups.Count, "markup")} go to the client.";
    }
}
