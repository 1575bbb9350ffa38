using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>Seal Set's page calls (window.allelin.seal and the set batch): the arguments sent and the
/// answers read back, so the run itself is plain C#.</summary>
internal static class SealPage
{
    /// <summary>templates(): [{id, name, text}] statement templates; unreadable entries are skipped.</summary>
    public static IReadOnlyList<(string Id, string Name, string Text)> ParseTemplates(JsonElement value)
    {
        var list = new List<(string, string, string)>();
        // A list, or an object holding it under "templates", as JSON or as its text.
        foreach (var e in ReadArray(value) ?? DigitalSign.Parse(value)["templates"] as JsonArray ?? [])
            if (e is JsonObject o && Str(o, "text") is { Length: > 0 } text)
                list.Add((Str(o, "id"), Str(o, "name") is { Length: > 0 } name ? name : text.Split('\n')[0], text));
        return list;
    }

    static JsonArray? ReadArray(JsonElement value)
    {
        try
        {
            return (value.ValueKind == JsonValueKind.String ? JsonNode.Parse(value.GetString()!) : JsonNode.Parse(value.GetRawText())) as JsonArray;
        }
        catch (JsonException) { return null; }
    }

    static string Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>resolveStatement(text, fields): the statement with the licensee lines and the file filled in.</summary>
    public static JsonObject ResolveArgs(string text, SealPreset preset, string file)
    {
        var fields = preset.Fields();
        fields["file"] = file;
        return new JsonObject { ["text"] = text, ["fields"] = fields };
    }

    /// <summary>pictureFromPdf(b64): {image, aspect}; no image when the page couldn't draw one.</summary>
    public static (string? Image, double Aspect) ParsePicture(JsonElement value)
    {
        var o = DigitalSign.Parse(value);
        var image = Str(o, "image");
        var aspect = o["aspect"] is JsonValue a && a.TryGetValue<double>(out var d) && d > 0 ? d : 1;
        return (image.StartsWith("data:image/", StringComparison.Ordinal) ? image : null, aspect);
    }

    /// <summary>apply(spec): the resolved preset and the sheets it goes on.</summary>
    public static JsonObject ApplyArgs(JsonObject resolved, SealSheets sheets)
    {
        var spec = (JsonObject)resolved.DeepClone();
        spec["sheets"] = sheets.ToJson();
        return new JsonObject { ["spec"] = spec };
    }

    /// <summary>apply's answer: how many seal markups went on, and the labels of the sheets changed.</summary>
    public static (int Sealed, List<string> Changed) ParseApply(JsonElement value)
    {
        var o = DigitalSign.Parse(value);
        var count = o["sealed"] is JsonValue c && c.TryGetValue<int>(out var n) ? n : 0;
        var changed = (o["sheets"] as JsonArray ?? []).Select(s => s is JsonValue v && v.TryGetValue<string>(out var l) ? l : null).OfType<string>().ToList();
        return (count, changed);
    }

    /// <summary>appendVerification(info): the preset's lines, the file and the sheets sealed.</summary>
    public static JsonObject VerificationArgs(JsonObject info, string file, IReadOnlyList<string> sheets)
    {
        var copy = (JsonObject)info.DeepClone();
        copy["file"] = file;
        copy["sheets"] = new JsonArray([.. sheets.Select(s => (JsonNode?)s)]);
        return new JsonObject { ["info"] = copy };
    }

    /// <summary>A set file whose sealed result is written to <paramref name="output"/> instead of itself.</summary>
    public static JsonObject CopyFile(JsonObject file, string output)
    {
        var copy = (JsonObject)file.DeepClone();
        copy["output"] = output;
        return copy;
    }

    /// <summary>The set run's arguments: the seal op (spec, sheets, signing) and the verification file.</summary>
    public static JsonObject SetArgs(JsonObject resolved, SealSheets sheets, JsonObject? sign, string? verificationUrl, JsonObject info)
    {
        var args = new JsonObject { ["op"] = new JsonObject { ["spec"] = ApplyArgs(resolved, sheets)["spec"]!.DeepClone(), ["sign"] = sign?.DeepClone() } };
        args["verification"] = verificationUrl is null ? null : new JsonObject { ["url"] = verificationUrl, ["info"] = info.DeepClone() };
        return args;
    }

    /// <summary>The set run's report: how many files were sealed (and signed), which failed, and the verification file.</summary>
    public static (string Title, string Body) SetReport(IReadOnlyList<BatchResult> results, JsonObject extra, string? signer, string where)
    {
        var done = results.Count(r => r.Ok);
        var failed = results.Where(r => !r.Ok && !r.Cancelled).ToList();
        var cancelled = results.Any(r => r.Cancelled);
        var files = done == 1 ? "1 file" : $"{done.ToString(CultureInfo.CurrentCulture)} files";
        var title = cancelled ? "Seal Set stopped" : failed.Count > 0 ? $"Sealed {files}, {failed.Count} not" : $"Sealed {files}";
        var lines = new List<string> { $"{files} sealed{(signer is null ? "" : " and signed as " + signer)} in {where}." };
        lines.AddRange(failed.Select(f => $"“{f.File}”: {f.Error ?? "not sealed"}"));
        if (cancelled) lines.Add("The files after the one in hand were left as they were.");
        if (extra["verification"] is JsonObject v)
            lines.Add(v["error"] is JsonValue e && e.TryGetValue<string>(out var error) ? "The verification page couldn't be written: " + error : "The verification page is beside the files.");
        return (title, string.Join("\n", lines));
    }
}
