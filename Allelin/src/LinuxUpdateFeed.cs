using System.Text.Json;

namespace Allelin;

/// <summary>
/// The parsed /etc/os-release. Only a few fields are kept: enough to tell which package format this
/// distribution takes.
/// </summary>
internal sealed record OsRelease(string Id, string VersionId, IReadOnlyList<string> IdLike)
{
    /// <summary>"arch", "ubuntu-24.04", ... -- the release as a short, URL-safe label.</summary>
    public string Label
    {
        // Characters outside ASCII letters, digits, '-', '.' and '_' are dropped and the result is
        // capped at 40, so an id of "ubuntu" with VERSION_ID "24.04" gives "ubuntu-24.04".
        get
        {
            var raw = (VersionId.Length > 0 ? Id + "-" + VersionId : Id).Where(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray();
            var label = new string([.. raw]);
            // If every character was filtered out, the label is still non-empty.
            return label.Length > 0 ? label[..Math.Min(label.Length, 40)] : "linux";
        }
    }

    /// <summary>Which package this distribution wants; <see cref="PackageKind.Other"/> gets the plain download link.</summary>
    public PackageKind Packages =>
        Id is "debian" or "ubuntu" || IdLike.Contains("debian") || IdLike.Contains("ubuntu") ? PackageKind.Deb
        : Id is "arch" || IdLike.Contains("arch") ? PackageKind.Arch
        : PackageKind.Other;

    /// <summary>
    /// Reads /etc/os-release, falling back to /usr/lib/os-release, where the distribution puts its shipped copy.
    /// A system with no readable os-release at all reads as plain "linux", which has no package and gets the download link.
    /// </summary>
    public static OsRelease Read()
    {
        // A read error on the first path falls through to the second path rather than failing.
        foreach (var path in new[] { "/etc/os-release", "/usr/lib/os-release" })
        {
            try
            {
                if (File.Exists(path))
                    return Parse(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        return new("linux", "", []);
    }

    /// <summary>
    /// os-release's key=value lines: blanks and # comments skipped, values double- or single-quoted where they
    /// need quoting. A malformed file reads as whatever parsed, falling back to plain "linux".
    /// </summary>
    public static OsRelease Parse(string text)
    {
        // A key repeated later in the file overwrites the earlier value.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.Split('\n'))
        {
            // Trim also removes the '\r' that CRLF line endings leave after splitting on '\n'.
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                continue;

            var eq = trimmed.IndexOf('=');
            // Lines with no '=' or an empty key are skipped.
            if (eq <= 0)
                continue;

            fields[trimmed[..eq].Trim()] = Unquote(trimmed[(eq + 1)..].Trim());
        }

        // ID and ID_LIKE are lowercased so the package checks can compare exactly; VERSION_ID
        // keeps its case.
        var id = fields.GetValueOrDefault("ID", "linux").ToLowerInvariant();
        var like = fields.GetValueOrDefault("ID_LIKE", "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.ToLowerInvariant()).ToList();
        // An ID present but empty also becomes "linux".
        return new(id.Length > 0 ? id : "linux", fields.GetValueOrDefault("VERSION_ID", ""), like);
    }

    /// <summary>Strips one level of quoting, resolving double-quoted backslash escapes as os-release writes them.</summary>
    private static string Unquote(string v)
    {
        // Single-quoted values are taken literally, with no escapes.
        if (v.Length >= 2 && v[0] == '\'' && v[^1] == '\'')
            return v[1..^1];
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
        {
            var sb = new System.Text.StringBuilder();
            for (var i = 1; i < v.Length - 1; i++)
            {
                // A backslash makes the next character literal. A backslash just before the
                // closing quote has nothing to escape, so it is kept.
                if (v[i] == '\\' && i + 1 < v.Length - 1)
                    i++;
                sb.Append(v[i]);
            }
            return sb.ToString();
        }
        // A value with no quotes, or unmatched ones, is returned as it stands.
        return v;
    }
}

/// <summary>
/// The release feed a Linux Allelin checks: one small JSON document with the version, release notes and a download
/// link per package format, or none, for a distribution whose package isn't in it. Pure parsing, so it can be
/// tested without a network.
/// </summary>
internal static class LinuxUpdateFeed
{
    /// <summary>The feed URL Linux Allelin checks: the shared base's linux.json with the version, edition and OS as queries.</summary>
    public static Uri FeedUrl(Version app, string edition, string os) =>
        new(UpdateFeed.BaseUrl, $"linux.json?v={Uri.EscapeDataString(UpdateFeed.Normalize(app).ToString(3))}" +
            $"&edition={Uri.EscapeDataString(edition)}&os={Uri.EscapeDataString(os)}");

    /// <summary>
    /// Strict read of one feed document: anything unreadable is a <see cref="FormatException"/>. Download links are
    /// resolved against the feed's own URL and required to be https or absent.
    /// </summary>
    public static LinuxUpdateInfo Parse(string json, Uri feedUrl)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("The update feed isn't a JSON object.");

            // A property that isn't a JSON string reads as absent, and string values are trimmed.
            string? text(string name) =>
                root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()?.Trim() : null;
            Uri? link(string name)
            {
                // An empty or absent link means no package, not an error.
                if (text(name) is not { Length: > 0 } raw)
                    return null;
                // Relative links resolve against the feed URL. A link that fails to parse or isn't
                // https rejects the whole document instead of being dropped.
                if (!Uri.TryCreate(feedUrl, raw, out var u) || u.Scheme != Uri.UriSchemeHttps)
                    throw new FormatException($"The update's \"{name}\" isn't an https URL.");
                return u;
            }

            if (text("version") is not { Length: > 0 } versionText)
                throw new FormatException("The update feed has no \"version\".");
            var version = UpdateFeed.ParseVersion(versionText)
                ?? throw new FormatException($"Bad version \"{versionText}\" in the update feed.");

            var aur = text("aur") ?? ""; // letters/digits/-/./+/_ -- a helper runs it, so reject anything else
            if (aur.Length > 0 && !aur.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '+' or '_'))
                throw new FormatException("The update's AUR package name is malformed.");

            return new(version, versionText, text("notes") ?? "",
                link("deb_amd64"), link("deb_arm64"), link("arch_x86_64"), aur);
        }
        catch (JsonException ex)
        {
            // JSON errors are rethrown as FormatException, so callers handle one exception type
            // for any unreadable feed.
            throw new FormatException("The update feed isn't valid JSON.", ex);
        }
    }

    /// <summary>The package a distribution wants this CPU's build of, or null for there isn't one.</summary>
    public static Uri? DownloadFor(LinuxUpdateInfo update, PackageKind kind, System.Runtime.InteropServices.Architecture arch) =>
        kind == PackageKind.Deb ? arch == System.Runtime.InteropServices.Architecture.Arm64 ? update.DebArm64
            : arch == System.Runtime.InteropServices.Architecture.X64 ? update.DebAmd64 : null
        : kind == PackageKind.Arch && arch == System.Runtime.InteropServices.Architecture.X64 ? update.ArchX86_64
        : null;
}
