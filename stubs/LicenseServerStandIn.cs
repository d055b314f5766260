// Stands in for the Veldetia licence server (POST /api/license/activate). It knows no key: every
// activation is refused as the server refuses an unknown key, 404 {"code":"invalid_license"}.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class LicenseServerStandIn : IStandIn
{
    public string Name => "license";
    public string Usage => "[--port N]  licence server on 127.0.0.1 that refuses every key (default port 5381)";

    public WebApplication Build(int port)
    {
        var app = StandInHost.Create(port);
        app.MapPost("/api/license/activate", () => Results.Json(new { code = "invalid_license" }, statusCode: StatusCodes.Status404NotFound));
        return app;
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var app = Build(StandInHost.Port(args, 5381));
        await app.StartAsync(cancellationToken);
        Console.WriteLine($"Licence stand-in: {app.Urls.First()}/api/license/activate (refuses every key)");
        await StandInHost.ServeAsync(app, cancellationToken);
    }
}
