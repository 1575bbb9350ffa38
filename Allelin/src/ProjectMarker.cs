using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// The record that joins a document to a project on a sync server. Versioned and
/// additive: <c>format</c> is the compatibility contract, and a reader that doesn't
/// recognize it treats the whole record as absent rather than guessing at unfamiliar fields.
/// </summary>
sealed record ProjectMarker
{
    /// <summary>
    /// These defaults are what For writes. Parse replaces every one with what the record holds.
    /// </summary>
    public string Format { get; init; } = "allelin-project";
    public int Version { get; init; } = 1;
    public string Server { get; init; } = "";
    public string Project { get; init; } = "";

    /// <summary>The project's name when it was linked, for a person reading the
    /// record. The id stays authoritative.</summary>
    public string ProjectName { get; init; } = "";

    public string LinkedBy { get; init; }
    public string LinkedAt { get; init; }

    /// <summary>The project as a person says it, falling back to the id.</summary>
    public string DisplayName =>
        ProjectName.Trim().Length > 0 ? ProjectName.Trim() : Project;

    /// <summary>
    /// Marks a document as belonging to a project on a server. <paramref name="author"/> is
    /// a display name and nothing more - the relationship is to the project, not to a
    /// session.
    /// </summary>
    public static ProjectMarker For(string server, SyncProject project, string author) => new()
    {
        Server = server,
        Project = project.Id,
        ProjectName = project.Name,
        LinkedBy = string.IsNullOrWhiteSpace(author) ? null : author,
        LinkedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
    };

    public string ToJson()
    {
        // Keys after format are written in alphabetical order. LinkedAt and LinkedBy are left out
        // entirely when null, never written as null.
        var node = new JsonObject { ["format"] = Format };

        if (LinkedAt != null) node["linkedAt"] = LinkedAt;
        if (LinkedBy != null) node["linkedBy"] = LinkedBy;

        // The ids are the connection - required, exactly as on the server.
        node["project"] = Project;
        node["projectName"] = ProjectName;
        node["server"] = Server;
        node["version"] = Version;

        // Indented so a person opening the record can read it.
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Reads a marker, or returns null when there is nothing salvageable: wrong format, no
    /// server or project, or a malformed object. An unparseable marker must never be able
    /// to unlink or mis-point a connection - the absence path is the safe one.
    /// </summary>
    public static ProjectMarker Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return null;

            // Missing or non-string values stay null, so an absent linkedBy or linkedAt reads back
            // as absent rather than empty.
            string Optional(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;

            var parsed = new ProjectMarker
            {
                Format = PageMessage.Str(root, "format"),
                Version = (int)SyncMessages.Long(root, "version"),
                Server = PageMessage.Str(root, "server"),
                Project = PageMessage.Str(root, "project"),
                ProjectName = PageMessage.Str(root, "projectName"),
                LinkedBy = Optional("linkedBy"),
                LinkedAt = Optional("linkedAt"),
            };

            // A record in a different format, or without a server or project, is treated as no
            // link at all.
            return parsed.Format == "allelin-project" && parsed.Server.Length > 0 && parsed.Project.Length > 0
                ? parsed
                : null;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here. A well-formed but wrong-shaped record is handled
            // by the check above.
            return null;
        }
    }
}
