// Stand-in for the bug-report service BugReportBundle.UploadAsync posts to (Report a Bug):
// POST /v1/reports, a multipart form with the report's subject, email and id and its zip as the
// file "bundle". Each bundle it receives is checked to be a zip and kept in its folder as
// <ref>.zip, with the form's fields and the User-Agent in <ref>.json; the answer's "ref" is the
// reference the program shows. Start: dotnet run --project stubs/BugReports -- [port] [folder];
// ALLELIN_BUGREPORT_HOST=http://127.0.0.1:PORT
using System.Text.Json.Nodes;

namespace Stubs;

public static class BugReportServer
{
    public static WebApplication Start(string folder, int port = 0) => Loopback.Start(port, app =>
    {
        app.MapPost("/v1/reports", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType) return Results.BadRequest(new { error = "the report comes as a multipart form" });
            var form = await r.ReadFormAsync();
            if (form.Files["bundle"] is not { } file) return Results.BadRequest(new { error = "no bundle in the form" });
            using var zip = new MemoryStream();
            await file.CopyToAsync(zip);
            // A zip starts with "PK": a local file header, or the end record of an empty one.
            if (zip.Length < 4 || zip.GetBuffer()[0] != 'P' || zip.GetBuffer()[1] != 'K')
                return Results.BadRequest(new { error = "the bundle isn't a zip" });
            var reference = "AR-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
            var about = new JsonObject { ["received"] = DateTimeOffset.UtcNow, ["user_agent"] = r.Headers.UserAgent.ToString(), ["file"] = file.FileName };
            foreach (var (name, value) in form) about[name] = value.ToString();
            await File.WriteAllBytesAsync(Path.Combine(folder, reference + ".zip"), zip.ToArray());
            await File.WriteAllTextAsync(Path.Combine(folder, reference + ".json"), about.ToJsonString());
            return Results.Json(new JsonObject { ["ref"] = reference }, statusCode: 201);
        });
    });

    public static Task Main(string[] args)
    {
        var folder = Loopback.Folder(args, "bugreports");
        return Loopback.RunAsync("Bug-report stand-in", Start(folder, Loopback.Port(args)), "bundles: " + folder);
    }
}
