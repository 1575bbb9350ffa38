using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allelin;

/// <summary>What the PDF script puts on the page to pick up photos and attach them to several callouts at once.</summary>
/// <remarks>
/// The function names and script bodies the host calls on window.allelin's photos, siteItem,
/// siteReport and siteVisit objects, and the helpers that build and check the JSON passed
/// to and from them.
/// </remarks>
internal static class SitePhotos
{
    public const string ToolName = "siteItem";
    public const string AddFunction = "photos.add";
    public const string CreateFunction = "siteItem.create";
    public const string ReportFunction = "siteReport.export";
    /// <summary>
    /// Lists every function on the four objects as "object.key", such as "photos.add". If an object
    /// or window.allelin itself is missing, it adds nothing, so the result is an empty array rather
    /// than a script error.
    /// </summary>
    public const string FunctionNamesScript =
        "['photos', 'siteItem', 'siteReport', 'siteVisit'].reduce(function (out, o) " +
        "{ return out.concat(window.allelin && window.allelin[o] " +
        "? Object.keys(window.allelin[o]).filter(function (k) { return typeof window.allelin[o][k] === 'function'; })" +
        ".map(function (k) { return o + '.' + k; }) : []); }, [])";
    /// <summary>
    /// The bodies wrapped in JSON.parse expect the page to answer with a JSON string. The others
    /// pass the page's value back as it is.
    /// </summary>
    public const string PrepareBody = "return JSON.parse(await window.allelin.photos.prepare(items, options));";
    public const string AddBody = "return JSON.parse(await window.allelin.photos.add(id, items, options));";
    public const string ListBody = "return JSON.parse(window.allelin.photos.list(id));";
    public const string ThumbBody = "return await window.allelin.photos.thumb(ref, px);";
    public const string FullBody = "return window.allelin.photos.full(ref);";
    public const string FileNameBody = "return window.allelin.photos.fileName(id, index);";
    public const string RemoveBody = "return window.allelin.photos.remove(id, index);";
    public const string MoveBody = "return window.allelin.photos.move(id, from, to);";
    public const string CaptionBody = "return window.allelin.photos.setCaption(id, index, text);";
    public const string TakeDroppedBody = "return JSON.parse(await window.allelin.photos.takeDropped(token, options));";
    public const string CancelDroppedBody = "return window.allelin.photos.cancelDropped(token);";
    public const string CreateBody = "return window.allelin.siteItem.create(o);";
    public const string CancelItemBody = "return window.allelin.siteItem.cancel();";
    public const string DefaultsBody = "return JSON.parse(window.allelin.siteReport.defaults(ids));";
    public const string ExportBody = "return await window.allelin.siteReport.export(options);";
    /// <summary>Prepare downscales and re-encodes every picture in the page, which can take a
    /// while, so the call waits longer than usual.</summary>
    public static readonly TimeSpan PrepareTimeout = TimeSpan.FromMinutes(3);
    /// <summary>The report reads every observations page of every visit it names.</summary>
    public static readonly TimeSpan ReportTimeout = TimeSpan.FromMinutes(15);
    /// <summary>A thumbnail's long side in pixels.</summary>
    public const int ThumbPixels = 160;
    /// <summary>The largest photo file taken, in bytes (64 MB).</summary>
    public const long MaxFileBytes = 64 << 20;

    /// <summary>The pictures as the page receives them: each one's file name and bytes.</summary>
    public static JsonArray Items(IEnumerable<(string Name, byte[] Data)> pictures)
        => new(pictures.Select(p => (JsonNode)new JsonObject
        {
            // Base64 turns every 3 bytes into 4 characters, so a 64 MB photo travels as about 85
            // MB of text.
            ["data"] = System.Convert.ToBase64String(p.Data),
            ["name"] = p.Name
        }).ToArray());

    /// <summary>
    /// The statuses the shell offers: Open first, then the project's own, in their order,
    /// without repeats, whitespace, or an empty or "None" entry.
    /// </summary>
    public static IReadOnlyList<string> Statuses(IEnumerable<string> shell)
    {
        // Open goes in first so it always leads, and a project's own "open" in any case is then
        // dropped as a repeat.
        var list = new List<string> { "Open" };
        foreach (var value in shell.Select(s => s.Trim()))
        {
            if (value.Length == 0 || value.Equals("None", StringComparison.OrdinalIgnoreCase)) continue;
            // Entries are compared ignoring case, and the first spelling wins: "Closed" followed
            // by "closed" keeps only "Closed".
            if (!list.Contains(value, StringComparer.OrdinalIgnoreCase)) list.Add(value);
        }
        return list;
    }

    /// <summary>
    /// allelin.siteItem.create's options for one marked observation: the page it goes on, the
    /// spot, and the form's answers. Photos are included only when there are some, and the
    /// note and status are trimmed, the status defaulting to Open.
    /// </summary>
    public static JsonObject CreateArgs(SiteItemAt at, string note, string status, JsonNode? photos)
    {
        // Line endings become "\n" before trimming, so a note pasted with CRLF reaches the page
        // the same as one typed.
        var value = new JsonObject
        {
            ["page"] = at.Page,
            ["at"] = new JsonArray(at.X, at.Y),
            ["note"] = note.Replace("\r\n", "\n").Trim(),
            ["status"] = status.Trim().Length > 0 ? status.Trim() : "Open"
        };
        // A JsonNode can have only one parent, so the caller's array is cloned rather than moved
        // in. A non-array or an empty array leaves "photos" out.
        if (photos is JsonArray { Count: > 0 } array) value["photos"] = array.DeepClone();
        return value;
    }

    /// <summary>
    /// Whether <paramref name="head"/> (a buffer's first 12 bytes) reads as an image the page
    /// can use: what <see cref="ImagePagesFiles.PageReads"/> takes, a GIF, or a WebP. The
    /// signatures are exact, no decompression involved.
    /// </summary>
    public static bool PageReads(ReadOnlySpan<byte> head)
        => ImagePagesFiles.PageReads(head) || head.Length >= 6
           && head[0] == 'G' && head[1] == 'I' && head[2] == 'F' && head[3] == '8'
           || head.Length >= 12 && head[0] == 'R' && head[1] == 'I' && head[2] == 'F' && head[3] == 'F'
           && head[8] == 'W' && head[9] == 'E' && head[10] == 'B' && head[11] == 'P';

    /// <summary>Whether the path ends in one of the photo extensions.</summary>
    public static bool IsPicture(string path)
        => SitePhotosText.Patterns.Any(
            p => path.EndsWith(p[1..], StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The file a dropped photo is written to before the page reads it: under Allelin-Photos in
    /// the temp directory, its name made file-safe and ending in .jpg or .jpeg.
    /// </summary>
    public static string TempPath(string fileName)
    {
        var directory = Path.Combine(Path.GetTempPath(), "Allelin-Photos");
        Directory.CreateDirectory(directory);
        // An empty name becomes "Photo.jpg", and each character not allowed in a file name, '/'
        // among them, becomes '_'. Two photos with the same name get the same path.
        var safe = new string((fileName.Length > 0 ? fileName : "Photo.jpg")
                              .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // The extension is added, not swapped: "site.png" becomes "site.png.jpg".
        if (!safe.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
            && !safe.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase)) safe += ".jpg";
        return Path.Combine(directory, safe);
    }

    /// <summary>
    /// The bytes of a "data:...;base64," URL, or null when it is anything else or its
    /// content is not valid base64.
    /// </summary>
    public static byte[]? DataUrlBytes(string? url)
    {
        if (url is null) return null;
        // Only the part before the first comma is the header, so "data:image/jpeg;base64,AAAA" has
        // the header "data:image/jpeg;base64". Both "data:" and ";base64" must match case exactly.
        var comma = url.IndexOf(',', StringComparison.Ordinal);
        if (!url.StartsWith("data:", StringComparison.Ordinal) || comma < 0
            || !url[..comma].EndsWith(";base64", StringComparison.Ordinal)) return null;
        // Invalid base64 gives null rather than throwing, the same answer as a URL that is not a
        // data URL.
        try { return System.Convert.FromBase64String(url[(comma + 1)..]); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// What allelin.siteReport.export answers: how many markups, photos and pages it filled in.
    /// </summary>
    public static (int Items, int Photos, int Pages) Report(JsonElement m)
        => (Int(m, "items"), Int(m, "photos"), Int(m, "pages"));

    /// <summary>
    /// Whether a message is the report's own writer rather than the document's
    /// export - its kind, "siteReport".
    /// </summary>
    public static bool IsReportExport(JsonElement m) => Str(m, "kind") == "siteReport";

    /// <summary>
    /// Whether a failure's kind is the report's writer's - its kind, "siteReport".
    /// </summary>
    public static bool IsReportFailure(string message) => message == "siteReport";

    /// <summary>
    /// A missing key, a value that is not a string, or an m that is not an object all give "", so
    /// callers cannot tell an absent key from an empty one.
    /// </summary>
    internal static string Str(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? ""
            : "";

    /// <summary>
    /// A number property, truncated toward zero and clamped to int. Missing, a different
    /// kind, or a non-finite number all come back as 0.
    /// </summary>
    internal static int Int(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var e)
        && e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out var d) && double.IsFinite(d)
            ? (int)Math.Clamp(d, int.MinValue, int.MaxValue)
            : 0;

    /// <summary>
    /// Only a JSON true counts. The string "true" and the number 1 both read as false.
    /// </summary>
    internal static bool Bool(JsonElement m, string key) =>
        m.ValueKind == JsonValueKind.Object && m.TryGetProperty(key, out var e)
        && e.ValueKind == JsonValueKind.True;
}

/// <summary>The menu entry and the field report's ignored kind, shared with the host.</summary>
internal static class SiteVisitsText
{
    public const string MenuTitle = "Site Visits…";
    public const string MenuTip = "Site visits: their numbered observations with photos, status and who is responsible, and the field report";
    // The host's own words, so the two stay in step.
    public const string SaveTitle = "Save Field Report";
    public const string Making = "Making the field report…";
    public const string FailedTitle = "Couldn't make the field report";
    public const string IsOpen = "That is the open document. Choose another name for the report.";
    // The page script's messages this host acts on: its exports, its photo box, and the
    // Site Visits panel.
    public const string ExportMessage = "fieldReportExport";
    public const string PhotosMessage = "siteVisitPhotos";
    public const string PanelMessage = "siteVisits";
    // The name the page script registers the Site Visits panel's toggle under.
    public const string Function = "siteVisit.togglePanel";
    public const string ToggleBody = "return window.allelin.siteVisit.togglePanel(o);";

    /// <summary>
    /// The Site Visits panel's options: no camera or voice, photos on, the author, the
    /// statuses (SitePhotos.Statuses), and the firm when one is set.
    /// </summary>
    public static JsonObject ShellOptions(IEnumerable<string> statuses, string author, string firm)
    {
        // Camera and voice are always off here. Statuses go through SitePhotos.Statuses, so Open
        // leads and repeats are gone.
        var value = new JsonObject
        {
            ["camera"] = false,
            ["voice"] = false,
            ["photos"] = true,
            ["author"] = author,
            ["statuses"] = new JsonArray(SitePhotos.Statuses(statuses).Select(s => (JsonNode)JsonValue.Create(s)!).ToArray())
        };
        // A blank firm is left out entirely rather than sent as an empty string.
        if (firm.Trim().Length > 0) value["firm"] = firm.Trim();
        return value;
    }

    /// <summary>The fields the relay carries for one export request, checked.</summary>
    public sealed record ExportRequest(string Name, JsonObject? Options);

    /// <summary>
    /// The checked form of an export request's fields: the name made savable (see
    /// <see cref="SafeName"/>) and the options as an object the host may merge into, or null
    /// when they are missing or not an object.
    /// </summary>
    public static ExportRequest ParseExport(JsonElement m)
    {
        JsonObject? options = null;
        if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("options", out var o)
            && o.ValueKind == JsonValueKind.Object)
        {
            // The raw text is parsed again so the options become a JsonObject of their own, still
            // usable and changeable after the message's JsonDocument is gone.
            try { options = JsonNode.Parse(o.GetRawText()) as JsonObject; }
            catch (JsonException) { options = null; }
        }
        // A missing or non-string name reaches SafeName as "" and becomes "Field Report.pdf".
        return new ExportRequest(SafeName(SitePhotos.Str(m, "name")), options);
    }

    /// <summary>
    /// A copy of the options with the given author, and the firm when one is set; both
    /// replace what the options named.
    /// </summary>
    public static JsonObject Signed(JsonObject options, string author, string firm)
    {
        // The options are cloned so the caller's copy stays as it was.
        var signed = (JsonObject)options.DeepClone();
        // The author is always set, even when empty. A blank firm keeps whatever firm the options
        // already had.
        signed["author"] = author;
        if (firm.Trim().Length > 0) signed["firm"] = firm.Trim();
        return signed;
    }

    /// <summary>The name trimmed, "Field Report.pdf" when empty, with unsafe characters
    /// replaced by '-' and ending in .pdf.</summary>
    public static string SafeName(string name)
    {
        // The platform's invalid characters differ by system, so '/', '\\' and ':' are listed as
        // well and a name comes out the same everywhere: " A/B: Level 2 " becomes "A-B- Level
        // 2.pdf".
        var safe = new string((name.Trim().Length > 0 ? name.Trim() : "Field Report.pdf")
                              .Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':' ? '-' : c)
                              .ToArray());
        // The check ignores case, so "Report.PDF" is kept as it is.
        return safe.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? safe : safe + ".pdf";
    }

    /// <summary>
    /// The id a photos message (PhotosMessage) carries, or an empty string when it has none.
    /// </summary>
    public static string PhotosFor(JsonElement m) => SitePhotos.Str(m, "id");
}
