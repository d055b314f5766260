/*
 * Runs a small local web server that lets paired phones read and act on the creator's data over
 * the LAN. StartAsync stops any earlier instance and builds a minimal ASP.NET Core app on an
 * ephemeral port. It installs a gate that requires a known Bearer token on /api paths other than
 * /api/pair, and maps each route to ICompanionActions with the creator id given at start.
 * CompanionAccess holds the single current pairing code and the token-to-device map under one
 * lock. StopAsync clears both, so every phone must pair again after a restart.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Beacon.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>
/// Serves the Companion page and API to phones on the chosen LAN address. A phone pairs once with
/// the pairing code and then sends its device token as a Bearer header on every /api call.
/// </summary>
public sealed class CompanionServer(ICompanionActions actions) : IAsyncDisposable
{
    private WebApplication? _app;
    private Guid _creatorId;
    public CompanionAccess Access { get; } = new();
    public string Address { get; private set; } = "";
    public bool IsRunning => _app is not null;

    /// <summary>Private IPv4 addresses (10/8, 172.16/12, 192.168/16) of the interfaces that are up.</summary>
    public static IEnumerable<IPAddress> LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
        .Where(a => a.AddressFamily == AddressFamily.InterNetwork && a.GetAddressBytes() is var b
            && (b[0] == 10 || (b[0] == 172 && b[1] is >= 16 and < 32) || (b[0] == 192 && b[1] == 168)))
        .Distinct().ToArray();

    /// <summary>Starts on an ephemeral port of the address and returns a fresh pairing code.</summary>
    public async Task<string> StartAsync(Guid creatorId, IPAddress address, CancellationToken ct = default)
    {
        // Stopping first also forgets every paired device and the old code, so a restart never
        // carries old tokens over.
        await StopAsync();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the operating system pick a free port, which is read back from app.Urls once
        // the app has started.
        builder.WebHost.ConfigureKestrel(k => k.Listen(address, 0));
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            // StartsWithSegments matches /api and /api/... but not /apix. Only the exact /api/pair
            // path goes through without a token, because a phone has none before pairing.
            if (ctx.Request.Path.StartsWithSegments("/api") && ctx.Request.Path != "/api/pair")
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                // The token is everything after the seven characters of "Bearer ". An unknown
                // token, a missing header or a differently cased scheme ends the request with 401
                // before any endpoint runs.
                if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || Access.Find(header[7..]) is null) { ctx.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            }
            // The actions refuse with UnauthorizedAccessException once the creator changed; the
            // phone has to pair again.
            try { await next(); }
            catch (UnauthorizedAccessException e) { ctx.Response.StatusCode = StatusCodes.Status403Forbidden; await ctx.Response.WriteAsJsonAsync(new { error = e.Message }); }
            catch (InvalidOperationException e) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; await ctx.Response.WriteAsJsonAsync(new { error = e.Message }); }
        });
        app.MapGet("/", () => Results.Content(Page, "text/html; charset=utf-8"));
        // A null result from Pair becomes 401. On success the body is {token}, which the page
        // stores and then sends as its Bearer header.
        app.MapPost("/api/pair", (PairRequest request) => Access.Pair(request.Code, request.Name) is { } token ? Results.Json(new { token }) : Results.Unauthorized());
        app.MapGet("/api/card", (CancellationToken c) => actions.CardAsync(_creatorId, c));
        app.MapPost("/api/card/dismiss", (CancellationToken c) => actions.DismissAsync(_creatorId, c));
        app.MapPost("/api/ask", (AskRequest request, CancellationToken c) => actions.AskAsync(_creatorId, request.Query ?? "", c));
        app.MapGet("/api/people", (string? q, CancellationToken c) => actions.LookupAsync(_creatorId, q ?? "", c));
        app.MapGet("/api/people/{id:guid}", (Guid id, CancellationToken c) => actions.PersonAsync(_creatorId, id, c));
        app.MapPost("/api/people/{id:guid}/memories", (Guid id, MemoryRequest request, CancellationToken c) => actions.SaveMemoryAsync(_creatorId, id, request.Text ?? "", request.Category, c));
        app.MapGet("/api/live", (CancellationToken c) => actions.LiveFeaturesAsync(_creatorId, c));
        app.MapPost("/api/cues/{id:guid}/dismiss", (Guid id, CancellationToken c) => actions.DismissCueAsync(_creatorId, id, c));
        app.MapGet("/api/rescue", (CancellationToken c) => actions.RescueAsync(_creatorId, c));
        app.MapGet("/api/memories/pending", (CancellationToken c) => actions.PendingMemoriesAsync(_creatorId, c));
        // A false result from ResolveMemoryAsync is answered with 409 Conflict and a true one with
        // 200.
        app.MapPost("/api/memories/{id:guid}", async (Guid id, ResolveRequest request, CancellationToken c)
            => await actions.ResolveMemoryAsync(_creatorId, id, request.Approve, request.EditedSummary, c) ? Results.Ok() : Results.Conflict());
        // If Kestrel fails to start, the half-built app is disposed and the exception rethrown, so
        // _app stays null and Address stays empty from the earlier stop.
        try { await app.StartAsync(ct); } catch { await app.DisposeAsync(); throw; }
        _app = app; _creatorId = creatorId;
        Address = app.Urls.Single().TrimEnd('/');
        // The code is renewed only after the server is up, so a failed start hands out no code.
        return Access.RenewPairing();
    }

    /// <summary>Stopping forgets every paired device and the pairing code.</summary>
    public async Task StopAsync()
    {
        // The fields are cleared before shutdown is awaited, so IsRunning reads false at once and
        // the gate rejects every existing token.
        var app = _app; _app = null; Address = "";
        Access.Clear();
        if (app is null) return;
        // Shutdown waits at most three seconds for open requests, and DisposeAsync runs in finally
        // even if stopping throws.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await app.StopAsync(stop.Token); } finally { await app.DisposeAsync(); }
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    internal sealed record PairRequest(string? Code, string? Name);
    internal sealed record AskRequest(string? Query);
    internal sealed record MemoryRequest(string? Text, MemoryCategory Category);
    internal sealed record ResolveRequest(bool Approve, string? EditedSummary);

    /// <summary>The phone page: pairs with the code after '#', then shows the current card and asks questions.</summary>
    private const string Page = """
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>WelriTia Companion</title>
</head>
<body><div id="status"></div><h2 id="name"></h2><div id="user" class="label"></div><div id="blocks"></div>
<form id="ask"><input id="query" placeholder="Ask WelriTia" maxlength="500"><button>Ask</button></form><div id="answer"></div>
<script>
(()=>{const $=id=>document.getElementById(id);let token=localStorage.getItem('welritia.companion');
function el(cls,label,text){const d=document.createElement('div');d.className=cls;const l=document.createElement('div');l.className='label';l.textContent=label;const t=document.createElement('div');t.textContent=text;d.append(l,t);return d}
async function api(path,body){const r=await fetch(path,{method:body?'POST':'GET',headers:{'Content-Type':'application/json',Authorization:'Bearer '+token},body:body&&JSON.stringify(body)});if(r.status===401||r.status===403){localStorage.removeItem('welritia.companion');token=null;$('status').textContent='Pair again: scan the new code on your PC.';throw new Error()}return r.json()}
async function pair(){const code=location.hash.slice(1);if(!code)return;const r=await fetch('/api/pair',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({code,name:navigator.platform||'Phone'})});if(!r.ok){$('status').textContent='That pairing code expired or was used. Renew it on your PC.';return}token=(await r.json()).token;localStorage.setItem('welritia.companion',token);history.replaceState(null,'',location.pathname)}
async function card(){if(!token)return;try{const c=await api('/api/card');$('status').textContent='';$('name').textContent=c.name;$('user').textContent=c.username;$('blocks').replaceChildren(...c.blocks.map(b=>el('block',b.label,b.text)))}catch{}}
$('ask').onsubmit=async e=>{e.preventDefault();try{const a=await api('/api/ask',{query:$('query').value});$('answer').replaceChildren(el('block',a.evidence,a.summary),...a.people.map(p=>el('block',p.displayName+' '+p.username,p.evidence)))}catch{}};
pair().then(card);setInterval(card,3000)})();
</script></body></html>
""";
}

/// <summary>The pairing code and the paired devices. A code works once, for two minutes.</summary>
public sealed class CompanionAccess
{
    /// <summary>
    /// One lock guards the code, its expiry and the device map, because concurrent requests call
    /// Pair and Find while other callers may renew, revoke or clear.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, CompanionDevice> _devices = new(StringComparer.Ordinal);
    private string? _code;
    private DateTimeOffset _codeExpiresAt;

    public IReadOnlyList<CompanionDevice> Devices { get { lock (_gate) return _devices.Values.OrderBy(d => d.PairedAt).ToArray(); } }

    public string RenewPairing()
    {
        lock (_gate)
        {
            // Each renewal replaces any earlier code. The value is uniform in 0 to 999999 and
            // padded to six digits, so 4217 becomes 004217.
            _code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            _codeExpiresAt = DateTimeOffset.UtcNow.AddMinutes(2);
            return _code;
        }
    }

    /// <summary>Returns the new device's token, or null for a wrong, used or expired code.</summary>
    public string? Pair(string? code, string? name)
    {
        lock (_gate)
        {
            // Expiry is checked before the comparison, so even the right code fails once two
            // minutes have passed. A null current code blocks all pairing until RenewPairing runs.
            if (_code is null || DateTimeOffset.UtcNow > _codeExpiresAt) return null;
            if (code != _code) return null;
            // Clearing the code before issuing a token makes it single-use, so a second phone with
            // the same code gets null.
            _code = null;
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _devices[token] = new CompanionDevice { Name = string.IsNullOrWhiteSpace(name) ? "Phone" : name.Trim(), PairedAt = DateTimeOffset.UtcNow };
            return token;
        }
    }

    public CompanionDevice? Find(string token)
    {
        lock (_gate) return _devices.GetValueOrDefault(token);
    }

    public void Revoke(Guid deviceId)
    {
        // Removes every entry whose device Id matches. The keys are copied to an array first
        // because the dictionary cannot change while it is being enumerated.
        lock (_gate) foreach (var token in _devices.Where(p => p.Value.Id == deviceId).Select(p => p.Key).ToArray()) _devices.Remove(token);
    }

    public void Clear()
    {
        // After this, no token is known and RenewPairing must run before any phone can pair again.
        lock (_gate) { _devices.Clear(); _code = null; }
    }
}
