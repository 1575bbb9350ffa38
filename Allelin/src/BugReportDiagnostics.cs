using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allelin;

/// <summary>The diagnostics text a report carries, and the scrubbing that keeps paths and names out of it.</summary>
internal static class BugReportDiagnostics
{
    /// <summary>Absolute paths (Unix, home-relative and Windows), which carry user and project names.</summary>
    static readonly Regex Paths = new(@"(?<![\w.])(?:~|[A-Za-z]:)?[/\\](?:[^\s/\\""“”':]+[/\\])*[^\s/\\""“”':]+", RegexOptions.Compiled);

    /// <summary>Every path in the text becomes "{path}".</summary>
    public static string ScrubPaths(string? s) => string.IsNullOrEmpty(s) ? "" : Paths.Replace(s, "{path}");

    /// <summary>[[w,h],…] as the page answers it; anything else reads as no sizes.</summary>
    public static IReadOnlyList<(double Width, double Height)> ParsePageSizes(JsonElement value)
    {
        var sizes = new List<(double, double)>();
        if (value.ValueKind != JsonValueKind.Array) return sizes;
        foreach (var pair in value.EnumerateArray())
            if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() == 2
                && pair[0].TryGetDouble(out var w) && pair[1].TryGetDouble(out var h))
                sizes.Add((w, h));
        return sizes;
    }

    /// <summary>The licence in a word or two, never the key.</summary>
    public static string LicenseState(bool developerBuild, bool licensed, DateTimeOffset? checkedAt, bool needsCheck, TrialStatus trial, DateTimeOffset now) =>
        developerBuild ? "developer build"
        : licensed ? $"licensed, checked {(int)(now - checkedAt!.Value).TotalDays} days ago"
        : needsCheck ? "licensed, needs checking"
        : trial.Phase switch { TrialPhase.Active => $"trial, {trial.DaysLeft} days left", TrialPhase.Expired => "trial ended", _ => "free" };

    /// <summary>The settings file as "key: value" lines, with paths scrubbed and e-mails and tokens left out.</summary>
    public static IReadOnlyList<string> SettingLines(JsonObject? settings)
    {
        if (settings is null) return [];
        var lines = new List<string>();
        foreach (var (key, node) in settings.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var lower = key.ToLowerInvariant();
            if (lower.Contains("email") || lower.Contains("token") || lower.Contains("key") || lower.Contains("password")) continue;
            var text = node is JsonValue ? node.ToJsonString() : node is JsonArray a ? $"[{a.Count} items]" : node is JsonObject ? "{…}" : "null";
            lines.Add(key + ": " + ScrubPaths(text.Length > 120 ? text[..120] + "…" : text));
        }
        return lines;
    }

    /// <summary>A document's own log, beside it.</summary>
    public static string LogPath(string documentPath) => documentPath + ".log";

    /// <summary>The file's last lines (at most <paramref name="lines"/>, each cut to <paramref name="width"/>); null when unreadable.</summary>
    public static IReadOnlyList<string>? Tail(string path, int lines, int width)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var all = File.ReadAllLines(path);
            return [.. all.Skip(Math.Max(0, all.Length - lines)).Select(l => ScrubPaths(l.Length > width ? l[..width] : l))];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The diagnostics section, under the report's id.</summary>
    public static string Build(string id, BugDiagnosticsFacts f)
    {
        var b = new StringBuilder();
        void Line(string name, string? value) { if (!string.IsNullOrEmpty(value)) b.Append(name).Append(": ").AppendLine(value); }
        Line("Report", id);
        Line("Generated", f.Generated.ToString("u", CultureInfo.InvariantCulture));
        Line("App", $"{f.AppName} {f.Version} (build {f.Build}) · {(f.Pro ? "Pro" : "free")} · {f.Platform}");
        Line("License", f.License);
        Line("System", f.Os);
        Line("Hardware", f.Hardware);
        Line("Displays", string.Join(", ", f.Displays));
        Line("Language", f.Language);
        if (f.FreeDisk is { } free) Line("Free disk", CloudFormat.Size(free));
        if (f.Document is { } d)
        {
            Line("Document", $"{d.Name} · {(d.Bytes is { } n ? CloudFormat.Size(n) : "not saved")} · {d.Pages} sheets{(d.Unsaved ? " · unsaved changes" : "")}");
            var sizes = d.PageSizes.GroupBy(s => s).OrderByDescending(g => g.Count())
                .Select(g => $"{g.Key.Width.ToString(CultureInfo.InvariantCulture)} × {g.Key.Height.ToString(CultureInfo.InvariantCulture)} ({g.Count()})");
            Line("Sheet sizes", string.Join(", ", sizes));
        }
        if (f.Crash is { } c) Line("Crash", $"{c.Name} at {c.When.ToString("u", CultureInfo.InvariantCulture)}");
        void Section(string title, IReadOnlyList<string>? lines)
        {
            if (lines is not { Count: > 0 }) return;
            b.AppendLine().AppendLine("== " + title);
            foreach (var l in lines) b.AppendLine(l);
        }
        Section("Settings", f.Settings);
        Section("Document log", f.DocumentLog);
        Section("App log", f.AppLog);
        return b.ToString();
    }
}
