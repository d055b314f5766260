// Stands in for the product's update feed and its download server. From a folder it is given, it
// serves a manifest for a newer version (GET /manifest) and the installer that manifest names
// (GET /installer/<file>): the newest file in the folder, its size and SHA-256 read from the file
// on each request. It signs nothing.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class UpdateFeedStandIn : IStandIn
{
    public string Name => "update-feed";
    public string Usage => "--folder DIR [--version V] [--port N]  update manifest for version V (default 99.0.0) and the newest file in DIR as its installer (default port 5392)";

    public WebApplication Build(int port, string folder, string version)
    {
        var app = StandInHost.Create(port);
        app.MapGet("/manifest", (HttpRequest request) =>
        {
            var installer = new DirectoryInfo(folder).EnumerateFiles().OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault();
            if (installer is null) return Results.NotFound();
            using var stream = installer.OpenRead();
            return Results.Json(new
            {
                latestVersion = version,
                installerUrl = $"{request.Scheme}://{request.Host}/installer/{Uri.EscapeDataString(installer.Name)}",
                installerSize = installer.Length,
                installerSha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
            });
        });
        app.MapGet("/installer/{name}", (string name) =>
        {
            var path = Path.GetFullPath(Path.Combine(folder, Path.GetFileName(name)));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
        return app;
    }

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        if (StandInHost.Option(args, "--folder") is not { } folder || !Directory.Exists(folder))
        {
            Console.WriteLine("Give the folder that holds the installer: update-feed --folder DIR");
            return;
        }
        await using var app = Build(StandInHost.Port(args, 5392), folder, StandInHost.Option(args, "--version") ?? "99.0.0");
        await app.StartAsync(cancellationToken);
        Console.WriteLine($"Update feed stand-in: {app.Urls.First()}/manifest (installer: the newest file in {Path.GetFullPath(folder)})");
        await StandInHost.ServeAsync(app, cancellationToken);
    }
}
