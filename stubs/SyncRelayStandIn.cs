// Stands in for the sync relay that ISyncTransport posts to. It keeps groups, devices, one-time
// pair-code hashes and the sealed envelopes it is sent, and pages envelopes out by cursor; it
// never opens them. Start: dotnet run --project stubs -- sync-relay [--port 5380], then set the
// app's sync.relay.url setting to http://127.0.0.1:5380/
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Beacon.Stubs;

public sealed class SyncRelayStandIn : IStandIn
{
    public string Name => "sync-relay";
    public string Usage => "[--port 5380]  community sync relay (app setting sync.relay.url)";

    // The wire format of Beacon.Infrastructure's SyncProtocol.cs.
    public sealed record Envelope(string Id, string Version, string Ciphertext, long Cursor = 0);
    public sealed record Device(string Id, string Name, string LastSeen);
    public sealed record Request(string Action, string Group, string Device, string Name, string Credential,
        long Cursor = 0, Envelope[]? Records = null, string? PairHash = null, string? RemoveDevice = null);
    public sealed record Reply(string Group, long Cursor, Envelope[] Records, Device[] Devices, bool More = false);

    sealed class Member(string name, string credential) { public string Name = name, Credential = credential, LastSeen = ""; }
    sealed class Group
    {
        public readonly Dictionary<string, Member> Devices = [];
        public readonly HashSet<string> PairHashes = [];
        public readonly Dictionary<string, (Envelope Envelope, string From)> Records = [];
        public long Cursor;
    }

    const int Page = 40;
    readonly Dictionary<string, Group> _groups = [];

    public async Task RunAsync(string[] args, CancellationToken cancellationToken)
    {
        await using var app = await StartAsync(StandInHost.Port(args, 5380), cancellationToken);
        Console.WriteLine($"sync relay on {app.Urls.First()}/");
        await StandInHost.ServeAsync(app, cancellationToken);
    }

    /// <summary>Serves the relay on 127.0.0.1 (port 0 picks a free one; read it from Urls).</summary>
    public async Task<WebApplication> StartAsync(int port, CancellationToken cancellationToken = default)
    {
        var app = StandInHost.Create(port);
        app.MapPost("/", (Request request) => { lock (_groups) return Handle(request); });
        await app.StartAsync(cancellationToken);
        return app;
    }

    IResult Handle(Request r)
    {
        if (r.Action == "create")
        {
            if (!_groups.TryAdd(r.Group, new Group())) return Results.Conflict();
            return Register(_groups[r.Group], r);
        }
        if (!_groups.TryGetValue(r.Group, out var group)) return Results.NotFound();
        // Joining spends one code whose hash a paired device left here; join sends the code itself.
        if (r.Action == "join")
            return r.PairHash is not null && !group.Devices.ContainsKey(r.Device) && group.PairHashes.Remove(Hash(r.PairHash))
                ? Register(group, r) : Results.StatusCode(403);
        if (!group.Devices.TryGetValue(r.Device, out var member) || member.Credential != Hash(r.Credential)) return Results.StatusCode(403);
        (member.Name, member.LastSeen) = (r.Name, DateTimeOffset.UtcNow.ToString("O"));
        switch (r.Action)
        {
            case "pair" when r.PairHash is not null: group.PairHashes.Add(r.PairHash); break;
            case "remove" when r.RemoveDevice is not null:
                if (!group.Devices.Remove(r.RemoveDevice)) return Results.NotFound();
                break;
            case "exchange": return Exchange(group, r);
            default: return Results.BadRequest();
        }
        return Results.Json(ReplyFor(group, r.Group, 0, [], false));
    }

    static IResult Register(Group group, Request r)
    {
        group.Devices[r.Device] = new Member(r.Name, Hash(r.Credential)) { LastSeen = DateTimeOffset.UtcNow.ToString("O") };
        return Results.Json(ReplyFor(group, r.Group, 0, [], false));
    }

    static IResult Exchange(Group group, Request r)
    {
        // Keeps the newest version of each record id; a stored envelope gets the group's next cursor.
        foreach (var e in r.Records ?? [])
            if (!group.Records.TryGetValue(e.Id, out var old) || string.CompareOrdinal(e.Version, old.Envelope.Version) > 0)
                group.Records[e.Id] = (e with { Cursor = ++group.Cursor }, r.Device);
        var waiting = group.Records.Values.Where(x => x.Envelope.Cursor > r.Cursor && x.From != r.Device)
            .Select(x => x.Envelope).OrderBy(x => x.Cursor).ToList();
        var page = waiting.Take(Page).ToArray();
        var more = waiting.Count > Page;
        return Results.Json(ReplyFor(group, r.Group, more ? page[^1].Cursor : group.Cursor, page, more));
    }

    static Reply ReplyFor(Group group, string id, long cursor, Envelope[] records, bool more) =>
        new(id, cursor, records, group.Devices.Select(d => new Device(d.Key, d.Value.Name, d.Value.LastSeen)).ToArray(), more);

    static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
