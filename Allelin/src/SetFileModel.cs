using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>One file of an open set as the page read it (batch.runAll(files, 'markups'), whose value for a
/// file is its model, as getModel() gives it): its path, name and stamp when read, its model, and the
/// error when it couldn't be read.</summary>
internal sealed record SetFileModel(string Path, string Name, string Stamp, DocumentModel Model, string? Error)
{
    /// <summary>The markups the list shows.</summary>
    public IReadOnlyList<JsonObject> Listed => Model.Markups;

    /// <summary>The file's sheets: the number (label), title and revision of each page.</summary>
    public IReadOnlyList<(string Number, string Title, string Rev)> Sheets
        => Enumerable.Range(0, Model.PageCount)
            .Select(i => (Model.RawLabelFor(i), Model.TitleFor(i), PageTools.Str(Model.PageInfo(i)?["rev"]))).ToList();

    /// <summary>The file from its batch result; a missing, failed or unreadable result is a file with
    /// nothing read and the reason.</summary>
    public static SetFileModel From(string path, string name, string stamp, BatchResult? result)
    {
        if (result is not { Ok: true } || result.Value is null)
            return new(path, name, stamp, DocumentModel.Empty, result?.Error ?? "The file couldn't be read.");
        try
        {
            var json = result.Value is JsonValue v && v.TryGetValue<string>(out var s) ? s : result.Value.ToJsonString();
            return new(path, name, stamp, DocumentModel.Parse(json), null);
        }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException)
        {
            return new(path, name, stamp, DocumentModel.Empty, e.Message);
        }
    }
}
