using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>
/// Export Markups to Excel and Export Takeoff Summary: the list's rows, columns and groups as the
/// request the page builds the workbook from (exportXlsx / exportTakeoff), and the file written
/// from its answer (<c>{ data, missing }</c>, data as base64; a takeoff may answer <c>{ csv }</c> too).
/// </summary>
internal static class ExcelExport
{
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>The bytes of a workbook, and the set files it couldn't read.</summary>
    public sealed record Workbook(byte[] Bytes, IReadOnlyList<string> Missing);

    public static string FileName(string? path) => Stem(path) + " markups.xlsx";

    public static string SetFileName(string folder) => new DirectoryInfo(folder).Name + " markups.xlsx";

    public static string TakeoffFileName(string? path, string? setFolder) =>
        (setFolder is not null ? new DirectoryInfo(setFolder).Name : Stem(path)) + " takeoff.xlsx";

    public static string Title(string? path, string? setFolder) =>
        setFolder is not null ? new DirectoryInfo(setFolder).Name : Stem(path);

    private static string Stem(string? path) => path is null ? "Markups" : Path.GetFileNameWithoutExtension(path);

    public static bool IsCsv(string path) => string.Equals(Path.GetExtension(path), ".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>The workbook request: the rows as the list shows them, its groups, and the takeoff choice.</summary>
    public static JsonObject Request(IReadOnlyList<MarkupRow> rows, IReadOnlyList<MarkupListGroup> groups, string sort,
        IReadOnlyList<MarkupColumn> columns, bool sheetPerGroup, string title, ExcelSet? set, string takeoffBy)
    {
        var request = Base(rows, sort, columns, title, set);
        request["groups"] = new JsonArray(groups.Select(g => (JsonNode)new JsonObject
        {
            ["title"] = g.Title,
            ["keys"] = new JsonArray(g.Rows.Select(r => (JsonNode)r.Key).ToArray()),
        }).ToArray());
        request["sheetPerGroup"] = sheetPerGroup && groups.Count > 0;
        request["takeoffBy"] = takeoffBy;
        return request;
    }

    public static JsonObject TakeoffRequest(IReadOnlyList<MarkupRow> rows, string sort, IReadOnlyList<MarkupColumn> columns,
        string title, string groupBy, ExcelSet? set)
    {
        var request = Base(rows, sort, columns, title, set);
        request["groupBy"] = groupBy;
        return request;
    }

    private static JsonObject Base(IReadOnlyList<MarkupRow> rows, string sort, IReadOnlyList<MarkupColumn> columns, string title, ExcelSet? set)
    {
        var culture = CultureInfo.CurrentCulture;
        var request = new JsonObject
        {
            ["title"] = title,
            ["sort"] = sort,
            ["columns"] = new JsonArray(columns.Select(c => (JsonNode)new JsonObject { ["key"] = c.Key, ["title"] = c.Title, ["type"] = c.Type }).ToArray()),
            ["rows"] = new JsonArray(rows.Select(r =>
            {
                var cells = new JsonObject();
                foreach (var c in columns) cells[c.Key] = c.Key switch
                {
                    "subject" => r.Subject,
                    "comments" => r.Comments,
                    _ when RfiRules.IsColumn(c.Key) => RfiRules.CellText(r, c.Key, culture),
                    _ => r.Text(c.Key, culture),
                };
                return (JsonNode)new JsonObject
                {
                    ["id"] = r.Id, ["key"] = r.Key, ["file"] = r.File, ["page"] = r.Page, ["type"] = r.Type, ["cells"] = cells,
                };
            }).ToArray()),
        };
        if (set is not null)
            request["set"] = new JsonObject
            {
                ["files"] = new JsonArray(set.Files.Select(f => (JsonNode)new JsonObject { ["path"] = f.Path, ["name"] = f.Name }).ToArray()),
                ["openKey"] = set.OpenKey,
            };
        return request;
    }

    /// <summary>The page's workbook; null with the reason when it sent none that reads.</summary>
    public static Workbook? Parse(JsonElement value, out string kind)
    {
        kind = "The drawing view sent no workbook.";
        string data = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : RfiRules.Str(value, "data");
        if (data.Length == 0) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { kind = "The drawing view's workbook didn't read."; return null; }
        var missing = value.ValueKind == JsonValueKind.Object && value.TryGetProperty("missing", out var m) && m.ValueKind == JsonValueKind.Array
            ? m.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString() ?? "").ToList()
            : new List<string>();
        kind = "";
        return new Workbook(bytes, missing);
    }

    public static bool Write(string target, Workbook workbook, out string kind) => WriteBytes(target, workbook.Bytes, out kind);

    public static bool WriteBytes(string target, byte[] bytes, out string kind)
    {
        kind = "";
        try
        {
            File.WriteAllBytes(target, bytes);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            kind = e.Message;
            return false;
        }
    }

    /// <summary>The set files the export couldn't read, named; null when it read them all.</summary>
    public static string? MissingNote(IReadOnlyList<string> missing) =>
        missing.Count == 0 ? null
        : (missing.Count == 1 ? "One file of the set couldn't be read, so its markups are left out: " : $"{missing.Count} files of the set couldn't be read, so their markups are left out: ")
          + string.Join(", ", missing) + ".";

    /// <summary>The takeoff as the file asks: its CSV text (UTF-8 with its mark) or the workbook's bytes.</summary>
    public static byte[]? TakeoffBytes(JsonElement value, bool csv, out string kind)
    {
        if (csv)
        {
            kind = "The drawing view sent no takeoff.";
            return RfiRules.Str(value, "csv") is { Length: > 0 } text ? MarkupTable.CsvEncoding.GetPreamble().Concat(MarkupTable.CsvEncoding.GetBytes(text)).ToArray() : null;
        }
        return Parse(value, out kind)?.Bytes;
    }
}
