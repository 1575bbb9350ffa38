// Stand-in for the update feed UpdateFeed.cs, LinuxUpdateFeed.cs and Updater.cs read
// (linux.json and windows.json under the feed's base address). The feed is built, at each
// request, from the release files put in its folder: the newest version among them is offered.
//   linux.json:   allelin_<version>_amd64.deb, allelin_<version>_arm64.deb,
//                 allelin-<version>-x86_64.pkg.tar.zst, notes in <version>.txt
//   windows.json: Allelin-<version>.zip (and an installer Allelin-<version>.exe), each with its
//                 release signature beside it as <file>.sig (base64 DER ECDSA, made by whoever
//                 releases it; this server signs nothing, so the program's check stays as it is).
// The download links must be https: the files are served on a second, https port under a
// certificate made at start. Start: dotnet run --project stubs/Updates -- [port] [folder];
// ALLELIN_UPDATE_HOST=http://127.0.0.1:PORT
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs;

public static partial class UpdateServer
{
    [GeneratedRegex(@"(\d+(?:\.\d+){1,3})")]
    private static partial Regex VersionIn();

    static Version? VersionOf(string name) =>
        VersionIn().Match(name) is { Success: true } m && Version.TryParse(m.Value, out var v) ? v : null;

    /// <summary>The newest version the files of these kinds give, with its files; null for none.</summary>
    static (Version Version, string[] Files)? Newest(string folder, params string[] endings)
    {
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>()
            .Where(f => endings.Any(e => f.EndsWith(e, StringComparison.Ordinal)) && VersionOf(f) != null).ToList();
        if (files.Count == 0) return null;
        var newest = files.Max(f => VersionOf(f)!)!;
        return (newest, [.. files.Where(f => VersionOf(f) == newest)]);
    }

    public static WebApplication Start(string folder, int port = 0)
    {
        WebApplication? self = null;
        string Link(string file) => Loopback.Urls(self!).First(u => u.StartsWith("https")) + "/files/" + Uri.EscapeDataString(file);
        string Notes(Version v) => File.Exists(Path.Combine(folder, v + ".txt")) ? File.ReadAllText(Path.Combine(folder, v + ".txt")).Trim() : "";
        JsonObject? Package(string[] files, string ending)
        {
            var file = files.FirstOrDefault(f => f.EndsWith(ending, StringComparison.Ordinal));
            var path = file == null ? null : Path.Combine(folder, file);
            if (path == null || !File.Exists(path + ".sig")) return null;
            using var stream = File.OpenRead(path);
            return new JsonObject
            {
                ["url"] = Link(file!), ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(stream)),
                ["signature"] = File.ReadAllText(path + ".sig").Trim(),
            };
        }

        return self = Loopback.Start(port, app =>
        {
            app.MapGet("/linux.json", () =>
            {
                if (Newest(folder, ".deb", ".pkg.tar.zst") is not { } release) return Results.NotFound();
                var feed = new JsonObject { ["version"] = release.Version.ToString(), ["notes"] = Notes(release.Version) };
                foreach (var (name, ending) in new[] { ("deb_amd64", "_amd64.deb"), ("deb_arm64", "_arm64.deb"), ("arch_x86_64", "x86_64.pkg.tar.zst") })
                    if (release.Files.FirstOrDefault(f => f.EndsWith(ending, StringComparison.Ordinal)) is { } file) feed[name] = Link(file);
                return Results.Json(feed);
            });
            app.MapGet("/windows.json", () =>
            {
                if (Newest(folder, ".zip") is not { } release || Package(release.Files, ".zip") is not { } zip) return Results.NotFound();
                zip["version"] = release.Version.ToString();
                zip["notes"] = Notes(release.Version);
                if (Package(Newest(folder, ".exe") is { } i && i.Version == release.Version ? i.Files : [], ".exe") is { } installer)
                    zip["installer"] = installer;
                return Results.Json(zip);
            });
            app.MapGet("/files/{name}", (string name) =>
                Path.GetFileName(name) == name && File.Exists(Path.Combine(folder, name))
                    ? Results.File(Path.Combine(folder, name), "application/octet-stream", name) : Results.NotFound());
        }, https: true);
    }

    public static Task Main(string[] args)
    {
        var folder = Loopback.Folder(args, "updates");
        return Loopback.RunAsync("Update feed stand-in", Start(folder, Loopback.Port(args)), "release files: " + folder);
    }
}
