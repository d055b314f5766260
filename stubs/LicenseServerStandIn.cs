// Stands in for the Veldetia licence server (POST /api/license/activate). It knows no key: every
// activation is refused as the server refuses an unknown key, 404 {"code":"invalid_license"}.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Beacon.Stubs;

public sealed class LicenseServerStandIn : IStandIn
{
    public string Name => "license";
    public string Usage => "[--port N]  licence server on 127.0.0.1 that refuses every key (default port 5381)";

    public WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        app.MapPost("/api/license/activate", () => Results.Json(new { code = "invalid_license" }, statusCode: StatusCodes.Status404NotFound));
        return app;
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var index = Array.IndexOf(args, "--port");
        var port = index >= 0 && index + 1 < args.Length ? int.Parse(args[index + 1]) : 5381;
        await using var app = Build(port);
        await app.StartAsync(cancellationToken);
        Console.WriteLine($"Licence stand-in: {app.Urls.First()}/api/license/activate (refuses every key)");
        try { await Task.Delay(Timeout.Infinite, cancellationToken); } catch (OperationCanceledException) { }
        await app.StopAsync();
    }
}
