// Stands in for BetterTok Desktop's "Send Webhook" chat action: posts each typed or file line as a
// chat message to WelriTia's receiver, with the token from the link WelriTia shows.
using System.Net.Http.Json;

namespace Beacon.Stubs;

public sealed class BetterTokStandIn : IStandIn
{
    public string Name => "bettertok";
    public string Usage => "--url \"http://127.0.0.1:8787/bettertok?token=...\" [--file lines.txt]  lines: [user:] message";

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var url = StandInHost.Option(args, "--url");
        if (url is null)
        {
            Console.WriteLine("Copy the link from WelriTia (Settings → Connection → BetterTok) and pass it with --url.");
            return;
        }
        using var http = new HttpClient();
        var file = StandInHost.Option(args, "--file");
        using var reader = file is null ? Console.In : new StreamReader(file);
        Console.WriteLine($"Posting chat lines to {url.Split('?')[0]}; Ctrl+C stops.");
        try
        {
            while (await reader.ReadLineAsync(cancellationToken).AsTask().WaitAsync(cancellationToken) is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var colon = line.IndexOf(':');
                var user = colon > 0 && !line[..colon].Contains(' ') ? line[..colon].Trim() : "viewer";
                var message = colon > 0 && user != "viewer" ? line[(colon + 1)..].Trim() : line.Trim();
                try
                {
                    using var response = await http.PostAsJsonAsync(url, new { username = user, nickname = user, comment = message }, cancellationToken);
                    Console.WriteLine($"{(int)response.StatusCode} {response.StatusCode}");
                }
                catch (HttpRequestException ex) { Console.WriteLine($"Could not reach WelriTia: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }
}
