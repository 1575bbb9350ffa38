// Shared by the stand-in servers under stubs/ (Licence, Updates, Telemetry, BugReports,
// CloudStorage, CloudSigning, Sync): one ASP.NET Core app bound to 127.0.0.1 only, on the port given
// (0: a free one), with an optional second, https port under a certificate made at start.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Stubs;

internal static class Loopback
{
    /// <summary>Builds the app; map adds the routes, then it is started.</summary>
    public static WebApplication Start(int port, Action<WebApplication> map, bool https = false)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(System.Net.IPAddress.Loopback, port);
            if (https) k.Listen(System.Net.IPAddress.Loopback, 0, l => l.UseHttps(SelfSigned()));
        });
        var app = builder.Build();
        map(app);
        app.Start();
        return app;
    }

    /// <summary>The bound addresses, http first: "http://127.0.0.1:PORT".</summary>
    public static string[] Urls(WebApplication app) =>
        [.. app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.OrderBy(a => a.StartsWith("https") ? 1 : 0)];

    /// <summary>Runs from the command line: [port] [folder]; says where it listens, then waits for Ctrl+C.</summary>
    public static async Task RunAsync(string what, WebApplication app, string? note = null)
    {
        Console.WriteLine($"{what} on {string.Join(" and ", Urls(app))}");
        if (note != null) Console.WriteLine(note);
        await app.WaitForShutdownAsync();
    }

    public static int Port(string[] args) => args.Length > 0 ? int.Parse(args[0]) : 0;

    public static string Folder(string[] args, string name) =>
        Directory.CreateDirectory(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "allelin-stub-" + name)).FullName;

    static X509Certificate2 SelfSigned()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
