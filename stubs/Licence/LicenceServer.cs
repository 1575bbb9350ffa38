// Stand-in for the licence server LemonSqueezyVerifier.cs calls (LemonSqueezy's /v1/licenses/
// activate, validate and deactivate: form-encoded POSTs answered with JSON). It holds no keys at
// all, so every key is one it doesn't know: each call is refused with the error body the real
// service gives an unknown key. No key is made here and nothing passes a licence or trial check.
// Start: dotnet run --project stubs/Licence -- [port]; ALLELIN_LICENSE_HOST=http://127.0.0.1:PORT
using System.Text.Json.Nodes;

namespace Stubs;

public static class LicenceServer
{
    /// <summary>The refusal, in the fields the verifier reads: the endpoint's verdict false and the error text.</summary>
    static IResult Refuse(string verdict, IFormCollection form)
    {
        var key = form["license_key"].ToString();
        var error = key.Length == 0 ? "The license key field is required." : "license_key not found.";
        return Results.Json(new JsonObject
        {
            [verdict] = false, ["error"] = error, ["license_key"] = null, ["instance"] = null, ["meta"] = null,
        }, statusCode: key.Length == 0 ? 400 : 404);
    }

    public static WebApplication Start(int port = 0) => Loopback.Start(port, app =>
    {
        app.MapPost("/v1/licenses/activate", async (HttpRequest r) => Refuse("activated", await r.ReadFormAsync()));
        app.MapPost("/v1/licenses/validate", async (HttpRequest r) => Refuse("valid", await r.ReadFormAsync()));
        app.MapPost("/v1/licenses/deactivate", async (HttpRequest r) => Refuse("deactivated", await r.ReadFormAsync()));
    });

    public static Task Main(string[] args) => Loopback.RunAsync("Licence stand-in (refuses every key)", Start(Loopback.Port(args)));
}
