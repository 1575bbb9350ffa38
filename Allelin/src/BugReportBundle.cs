using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>
/// A report on disk and on its way: written to its own folder under the reports folder (report.txt,
/// the screenshot, the diagnostics, the crash file and, when allowed, the document), zipped, and
/// uploaded or handed to the mail program.
/// </summary>
internal static class BugReportBundle
{
    /// <summary>The largest document a report takes along.</summary>
    public const long DocumentLimit = 50L * 1024 * 1024;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(2) };

#if NETFRAMEWORK // the Windows program keeps its data under its app data folder
    public static string ReportsFolder() => Path.Combine(AppSettings.AppDataFolder, "reports");
#else
    public static string ReportsFolder() => Path.Combine(Xdg.DataFolder, "reports");
#endif

    /// <summary>The saved reports, newest first: each one's subject line (its folder name when it has
    /// no report.txt) and its folder.</summary>
    public static IReadOnlyList<(string Title, string Folder)> Previous(string reportsFolder)
    {
        if (!Directory.Exists(reportsFolder)) return [];
        return Directory.GetDirectories(reportsFolder).OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
            .Select(folder => (File.Exists(Path.Combine(folder, "report.txt")) && File.ReadLines(Path.Combine(folder, "report.txt")).FirstOrDefault() is { Length: > 0 } subject
                ? subject : Path.GetFileName(folder), folder))
            .ToList();
    }

    public static string NewId(DateTime now) =>
        now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(2)).ToLowerInvariant();

    /// <summary>Whether the document may go along: it must be a saved file under the size limit.</summary>
    public static DocumentCheck CheckDocument(string? path, long? limit)
    {
        if (path is null || !File.Exists(path)) return new DocumentCheck(false, "The document isn't saved as a file, so it can't go with the report.", 0);
        var bytes = new FileInfo(path).Length;
        var max = limit ?? DocumentLimit;
        return bytes > max
            ? new DocumentCheck(false, $"The document is {CloudFormat.Size(bytes)}, over the {CloudFormat.Size(max)} a report can take.", bytes)
            : new DocumentCheck(true, null, bytes);
    }

    public static string Subject(BugReportDraft draft) =>
        $"[Allelin PDF] {draft.Kind}: {(draft.Title.Length > 0 ? draft.Title : FirstLine(draft.Happened))}";

    static string FirstLine(string text) => text.Split('\n')[0].Trim() is { Length: > 80 } l ? l[..80] + "…" : text.Split('\n')[0].Trim();

    /// <summary>The report's text: what was written, then the facts about the app.</summary>
    public static string ReportText(BugReportDraft draft, BugAppFacts app, string id, DateTime now)
    {
        var b = new StringBuilder();
        b.AppendLine(Subject(draft)).AppendLine();
        void Part(string title, string text) { if (text.Length > 0) b.AppendLine(title).AppendLine(text).AppendLine(); }
        Part("What happened", draft.Happened);
        Part("What I expected", draft.Expected);
        Part("Steps", draft.Steps);
        b.AppendLine($"Report {id} · {now.ToString("u", CultureInfo.InvariantCulture)}");
        b.AppendLine($"{app.AppName} {app.Build} · {app.Platform} · {app.Os}");
        if (draft.Email.Length > 0) b.AppendLine("Reply to: " + draft.Email);
        return b.ToString();
    }

    public static WrittenReport Write(BugReportDraft draft, BugAppFacts app, string reportsFolder, string id, DateTime now)
    {
        var folder = Path.Combine(reportsFolder, id);
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        void Put(string name, Action<string> write) { var path = Path.Combine(folder, name); write(path); files.Add(path); }
        Put("report.txt", p => File.WriteAllText(p, ReportText(draft, app, id, now)));
        if (draft.Screenshot is { Length: > 0 } png) Put("screenshot.png", p => File.WriteAllBytes(p, png));
        if (draft.Diagnostics is { Length: > 0 } diagnostics) Put("diagnostics.txt", p => File.WriteAllText(p, diagnostics));
        if (draft.Crash is { } crash && File.Exists(crash.Path)) Put(crash.Name, p => File.Copy(crash.Path, p, true));
        if (draft.DocumentPath is { } doc && CheckDocument(doc, null).Allowed) Put(Path.GetFileName(doc), p => File.Copy(doc, p, true));
        return new WrittenReport(id, folder, draft, files);
    }

    public static void Zip(WrittenReport report, string zipPath)
    {
        var scratch = zipPath + ".tmp";
        File.Delete(scratch);
        using (var zip = ZipFile.Open(scratch, ZipArchiveMode.Create))
            foreach (var file in report.Files.Where(File.Exists))
                zip.CreateEntryFromFile(file, Path.GetFileName(file), CompressionLevel.Optimal);
        File.Move(scratch, zipPath, overwrite: true);
    }

    /// <summary>
    /// Posts the zip to the report service. The answer's reference when it took the report ("" when it
    /// gave none); null when it could not be reached or refused, so the e-mail path follows.
    /// </summary>
    public static async Task<string?> UploadAsync(WrittenReport report, string zipPath, string userAgent)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(Subject(report.Draft)), "subject");
            content.Add(new StringContent(report.Draft.Email), "email");
            content.Add(new StringContent(report.Id), "id");
            var zip = new StreamContent(File.OpenRead(zipPath));
            zip.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            content.Add(zip, "bundle", Path.GetFileName(zipPath));
            using var request = new HttpRequestMessage(HttpMethod.Post, BugReportConfig.UploadUrl) { Content = content };
            // A header is ASCII: the system line's " · ", or any other character past it, goes as "; ".
            request.Headers.UserAgent.TryParseAdd(Regex.Replace(userAgent, @"\s*[^\x00-\x7F]+\s*", "; "));
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            try
            {
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                return CloudJson.Str(doc.RootElement, "ref");
            }
            catch (JsonException) { return ""; }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return null; }
    }

    public static string Mailto(string subject, string body) =>
        $"mailto:{BugReportConfig.Mailbox}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";

    /// <summary>The e-mail's body: the report, and which zip to attach.</summary>
    public static string MailBody(string report, string? zipName) =>
        report + (zipName is null ? "\n(Attach the report's files.)" : $"\n(Attach “{zipName}”.)");
}
