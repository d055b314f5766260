using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Beacon.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace Beacon.Infrastructure;
public sealed class LiveEffectsServer : IAsyncDisposable, IDisposable
{
    private readonly LiveEffectEngine _engine;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentDictionary<Guid, WebSocket> _clients = new();
    private WebApplication? _app;
    private string? _token;
    private CancellationTokenSource? _tickCancellation;
    private Task? _tickTask;
    public event Action<LiveEffectsServerStatus>? StatusChanged;
    public LiveEffectEngine Engine => _engine;

    public LiveEffectsServer(LiveEffectEngine engine)
    {
        _engine = engine;
    }

    public string? Url { get; private set; }
    public bool IsRunning => _app is not null;

    public async Task<string> StartAsync(CancellationToken cancellationToken = default)
    {
        // Return the existing URL only when the server is fully started. A half-started state
        // falls through to StopAsync, which clears it before a fresh start.
        if (_app is not null && Url is not null && _token is not null)
        {
            return OverlayUrl;
        }

        await StopAsync();
        _token = NewToken();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free port on the loopback interface only. Because there is
        // exactly one listener, app.Urls.Single below has exactly one address to return.
        builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0));
        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        // This middleware runs for every request, including the WebSocket upgrade, so both the
        // page and the socket need the token. The headers are set before the check so a 403
        // response carries them too.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            // Rejected requests get a 403 with no body and never reach the endpoints.
            if (!IsAuthorized(context))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            await next();
        });
        app.MapGet("/overlay/live-effects", () => Results.Content(Page, "text/html; charset=utf-8"));
        app.Map("/overlay/live-effects/ws", HandleWebSocketAsync);
        // Url and _app are assigned only after Kestrel has started. If startup throws, the app is
        // disposed and the token cleared, so IsRunning stays false and OverlayUrl keeps throwing.
        try
        {
            await app.StartAsync(cancellationToken);
            Url = app.Urls.Single().TrimEnd('/');
            _app = app;
            // Subscribe only once the server is live, so engine changes are never broadcast before
            // clients can exist.
            _engine.Changed += OnChanged;
            _tickCancellation = new CancellationTokenSource();
            // The loop runs until StopAsync cancels it. StopAsync then awaits the stored task
            // before disposing the token source.
            _tickTask = TickLoopAsync(_tickCancellation.Token);
            PublishStatus("Running", "No clients");
            return OverlayUrl;
        }
        catch
        {
            await app.DisposeAsync();
            _token = null;
            throw;
        }
    }

    /// <summary>
    /// Throws when no token exists, that is, before a successful start or after a stop. The token
    /// is URL-escaped even though base64url output needs no escaping.
    /// </summary>
    public string OverlayUrl => Url + "/overlay/live-effects?token=" + Uri.EscapeDataString(_token ?? throw new InvalidOperationException("Live Effects server is not running."));

    public async Task StopAsync()
    {
        // Unsubscribe and stop ticking before closing sockets, so no new broadcasts race with the
        // client teardown below.
        _engine.Changed -= OnChanged;
        _tickCancellation?.Cancel();
        if (_tickTask is not null)
        {
            // Cancellation is the expected way for the tick loop to end, so it is swallowed here.
            try { await _tickTask; } catch (OperationCanceledException) { }
            _tickTask = null;
        }
        _tickCancellation?.Dispose();
        _tickCancellation = null;
        PublishStatus("Stopped", "No clients");
        // Iterate over a copy because entries are removed inside the loop. Close failures are
        // ignored because the peer may already be gone.
        foreach (var pair in _clients.ToArray())
        {
            _clients.TryRemove(pair.Key, out _);
            try { await pair.Value.CloseAsync(WebSocketCloseStatus.NormalClosure, "WelriTia stopping", CancellationToken.None); } catch { }
            pair.Value.Dispose();
        }

        // Clear the shared fields before the slow shutdown, so IsRunning reports false and
        // OverlayUrl throws while Kestrel stops.
        var app = _app;
        _app = null;
        Url = null;
        _token = null;
        if (app is not null)
        {
            // Graceful shutdown is limited to 3 seconds. After that, pending requests are
            // abandoned and the app is disposed anyway.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await app.StopAsync(timeout.Token); } catch (OperationCanceledException) { }
            await app.DisposeAsync();
        }
    }

    /// <summary>
    /// Both conditions must hold: the peer address must be loopback and the token query value must
    /// match exactly, with case-sensitive ordinal comparison. A connection with no remote address
    /// counts as IPAddress.None, which is not loopback.
    /// </summary>
    private bool IsAuthorized(HttpContext context)
        => IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None)
           && string.Equals(context.Request.Query["token"], _token, StringComparison.Ordinal);

    private async Task HandleWebSocketAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        // The socket is disposed when this handler returns. Returning from the handler also ends
        // the HTTP request.
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var id = Guid.NewGuid();
        // Register the client before sending the first snapshot, so a change that happens during
        // the initial send is still broadcast to it.
        _clients[id] = socket;
        PublishStatus("Running", "Connected");
        try
        {
            // Each new client immediately receives the current state, so a page opened mid-effect
            // can draw what is already running.
            await SendAsync(socket, _engine.Snapshot(), context.RequestAborted);
            // Incoming data is read and discarded. The loop exists only to notice a close frame,
            // an abort or a socket error.
            var buffer = new byte[256];
            while (socket.State == WebSocketState.Open && !context.RequestAborted.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
        finally
        {
            // Runs on every exit path, so a client is never left registered after its handler
            // ends.
            _clients.TryRemove(id, out _);
            PublishStatus("Running", "Disconnected");
        }
    }

    private async Task TickLoopAsync(CancellationToken cancellationToken)
    {
        // The engine advances every 100 ms while the server runs.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
                _engine.Tick();
        }
        catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Fire-and-forget. BroadcastAsync catches per-socket send failures, so one bad client does not
    /// stop delivery to the others.
    /// </summary>
    private void OnChanged(LiveEffectsSnapshot snapshot) => _ = BroadcastAsync(snapshot);
    private async Task BroadcastAsync(LiveEffectsSnapshot snapshot)
    {
        // Failed sockets are collected and removed after the loop rather than during enumeration.
        var dead = new List<Guid>();
        foreach (var pair in _clients)
        {
            try { await SendAsync(pair.Value, snapshot, CancellationToken.None); }
            catch { dead.Add(pair.Key); }
        }

        foreach (var id in dead)
            if (_clients.TryRemove(id, out var socket)) socket.Dispose();
        // The status reports the label of the last entry in Active, or null when no effect is
        // active.
        var current = snapshot.Active.LastOrDefault();
        PublishStatus("Running", _clients.Count == 0 ? "No clients" : "Delivered", current is null ? null : LiveEffectCatalog.Get(current.EffectId).Label);
    }

    private static Task SendAsync(WebSocket socket, LiveEffectsSnapshot snapshot, CancellationToken cancellationToken)
    {
        // Web defaults produce camelCase names, which the page reads as active, instanceId,
        // effectId, startedAt, endsAt and payload.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(snapshot, JsonOptions));
        return socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }
    private void PublishStatus(string server, string delivery, string? lastEffect = null)
        => StatusChanged?.Invoke(new LiveEffectsServerStatus(server, _clients.Count, delivery == "Connected" ? "Connected" : _clients.Count == 0 ? "Disconnected" : "Connected", lastEffect, delivery));

    /// <summary>
    /// 32 random bytes give a 43-character base64url string. Padding is stripped, and '+' and '/'
    /// are replaced, so the token is safe to place in a query string as is.
    /// </summary>
    private static string NewToken() => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    /// <summary>
    /// Blocks the caller until shutdown finishes, including the up-to-3-second Kestrel stop.
    /// </summary>
    public void Dispose() => StopAsync().GetAwaiter().GetResult();
    public async ValueTask DisposeAsync() => await StopAsync();
    /// <summary>
    /// The page copies its own query string, including the token, onto the WebSocket URL and
    /// reconnects 1 second after any close. Each snapshot adds or refreshes effects by instanceId,
    /// and an empty active list clears every effect. Effects are drawn by numeric effectId from 0
    /// to 21, and each one is removed locally once its endsAt has passed. Particle layouts are
    /// seeded from a hash of instanceId, so redraws of the same instance stay stable. Adding
    /// ?debug=1 to the page URL shows a status box.
    /// </summary>
    private const string Page = """
<!doctype html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1"><title>WelriTia Live Effects</title>
<style>html,body{margin:0;width:100%;height:100%;overflow:hidden;background:transparent!important}canvas{display:block;width:100vw;height:100vh;background:transparent!important}#debug{display:none;position:fixed;left:8px;top:8px;padding:7px 9px;color:#d9e5ff;background:rgba(8,12,24,.84);border:1px solid rgba(146,160,210,.35);border-radius:7px;font:12px ui-monospace,Consolas,monospace;z-index:10}</style></head>
<body><canvas id="effects"></canvas><div id="debug"></div><script>
(()=>{
const c=document.getElementById('effects'),x=c.getContext('2d'),active=new Map(),debug=document.getElementById('debug');let w=0,h=0,particles=[];const debugMode=new URLSearchParams(location.search).get('debug')==='1';if(debugMode)debug.style.display='block';function diag(s){console.info('[WelriTia Live Effects]',s);if(debugMode)debug.textContent=s}
function resize(){const d=devicePixelRatio||1;w=innerWidth;h=innerHeight;c.width=w*d;c.height=h*d;x.setTransform(d,0,0,d,0,0)}addEventListener('resize',resize);resize();
const MAX_PARTICLES=40;function rand(a,b){return a+Math.random()*(b-a)}function easeOut(t){return 1-Math.pow(1-t,3)}function easeInOut(t){return t<.5?2*t*t:1-Math.pow(-2*t+2,2)/2}function clamp(v,a=0,b=1){return Math.max(a,Math.min(b,v))}function rgba(hex,a){return hex.replace('#','').match(/.{2}/g).map(v=>parseInt(v,16)).concat([a]).join(',')}function color(hex,a){return 'rgba('+rgba(hex,a)+')'}function hash(s){let n=0;for(let i=0;i<s.length;i++)n=(n*31+s.charCodeAt(i))>>>0;return n}function text(t,main,sub,accent='#ffd166',scale=1){x.save();x.textAlign='center';x.textBaseline='middle';x.shadowColor=color('#08101f',.75);x.shadowBlur=14;x.lineJoin='round';x.strokeStyle=color('#08101f',.7);x.lineWidth=Math.max(2,w*.004);x.font='800 '+Math.max(24,Math.min(92,w*.075*scale))+'px Segoe UI,Arial,sans-serif';x.strokeText(main,w/2,h*.48);x.fillStyle=accent;x.fillText(main,w/2,h*.48);if(sub){x.shadowBlur=8;x.font='600 '+Math.max(13,Math.min(28,w*.022))+'px Segoe UI,Arial,sans-serif';x.fillStyle='rgba(255,255,255,.9)';x.fillText(sub,w/2,h*.55)}x.restore()}function ring(cx,cy,r,a,stroke='#ffd166',width=4){x.save();x.globalAlpha=a;x.strokeStyle=stroke;x.lineWidth=width;x.beginPath();x.arc(cx,cy,r,0,Math.PI*2);x.stroke();x.restore()}function heart(cx,cy,s,fill,a,rot=0){x.save();x.translate(cx,cy);x.rotate(rot);x.scale(s,s);x.globalAlpha=a;x.fillStyle=fill;x.beginPath();x.moveTo(0,10);x.bezierCurveTo(-28,-7,-15,-25,0,-12);x.bezierCurveTo(15,-25,28,-7,0,10);x.fill();x.restore()}function star(cx,cy,s,fill,a){x.save();x.translate(cx,cy);x.globalAlpha=a;x.fillStyle=fill;x.beginPath();for(let i=0;i<8;i++){const r=i%2?s:s*.32,ang=-Math.PI/2+i*Math.PI/4;x.lineTo(Math.cos(ang)*r,Math.sin(ang)*r)}x.closePath();x.fill();x.restore()}function coin(cx,cy,s,a,rot){x.save();x.translate(cx,cy);x.rotate(rot);x.globalAlpha=a;x.fillStyle='#d9a441';x.strokeStyle='#ffe7a3';x.lineWidth=2;x.beginPath();x.ellipse(0,0,s,s*.68,0,0,Math.PI*2);x.fill();x.stroke();x.fillStyle='#fff0b8';x.font='700 '+s*.75+'px Segoe UI,Arial';x.textAlign='center';x.textBaseline='middle';x.fillText('✦',0,0);x.restore()}function add(e){if(!e||!Array.isArray(e.active)){diag('render error: invalid snapshot');return}for(const q of e.active)active.set(q.instanceId,{...q,born:performance.now(),seed:hash(q.instanceId)});if(!e.active.length)active.clear();diag('snapshot received · effects '+e.active.length)}
function particlesFor(e,kind,count,draw){count=Math.min(count,MAX_PARTICLES);const age=clamp((Date.now()-new Date(e.startedAt).getTime())/(new Date(e.endsAt).getTime()-new Date(e.startedAt).getTime()));const seed=e.seed;for(let i=0;i<count;i++){const p=(seed+i*997)%10000/10000, q=(seed+i*3137)%10000/10000;draw(i,p,q,age)}}
function draw(t){if(t===undefined)diag('render loop started');x.clearRect(0,0,w,h);const now=Date.now();for(const [id,e] of active){const start=new Date(e.startedAt).getTime(),end=new Date(e.endsAt).getTime(),duration=end-start,left=end-now;if(left<=0){active.delete(id);continue}const age=clamp((now-start)/duration),inA=easeOut(clamp(age/.16)),outA=easeOut(clamp(left/Math.min(500,duration*.24))),a=Math.min(inA,outA);
if(e.effectId===0){particlesFor(e,'confetti',34,(i,p,q,t)=>{const ang=(p-.5)*1.5,dist=easeOut(clamp(t/.68))*Math.min(w,h)*.62;const px=w*.5+Math.sin(ang)*dist*(.65+q*.5),py=h*.37+Math.cos(ang)*dist*.7+(t*t)*h*.5;const s=5+q*9;x.save();x.translate(px,py);x.rotate((p*8+t*5)*(i%2?-1:1));x.globalAlpha=a*(.55+.45*q);x.fillStyle=['#ffcf70','#ff6b9d','#73d7ff','#b798ff','#7ce0a1'][i%5];x.fillRect(-s*.8,-s*.35,s*1.6,s*.7);x.restore()});particlesFor(e,'spark',10,(i,p,q,t)=>star(w*.5+(p-.5)*w*.55,h*.37+(q-.5)*h*.2,3+q*4,'#fff4c2',a*(1-t)))}
if(e.effectId===1){x.save();x.globalAlpha=a*.12*Math.sin(Math.min(1,age/.2)*Math.PI);x.fillStyle='#ff4d8d';x.fillRect(w*.28,h*.31,w*.44,h*.25);x.restore();particlesFor(e,'heart',22,(i,p,q,t)=>{const px=p*w,py=((q*h*.95+t*h*.3)%(h+100))-50,s=8+q*18;heart(px,py,s,['#ff6b9d','#ff9fbd','#e94d7a'][i%3],a*(.35+.6*(1-q)),Math.sin(t*5+i)*.22)})}
if(e.effectId===2){particlesFor(e,'money',24,(i,p,q,t)=>{const px=p*w,py=((q*h+t*h*.8)%(h+100))-50,s=8+q*12;if(i%5===0){x.save();x.translate(px,py);x.rotate(Math.sin(t*5+i)*.25);x.globalAlpha=a*.7;x.fillStyle='#7fcf9b';x.strokeStyle='#d2f1bb';x.lineWidth=1;x.fillRect(-s*1.1,-s*.55,s*2.2,s*1.1);x.strokeRect(-s*1.1,-s*.55,s*2.2,s*1.1);x.restore()}else coin(px,py,s,a*(.45+.5*q),t*5+i)})}
if(e.effectId===3){x.save();x.globalAlpha=a*.16;x.fillStyle='#6ea4d8';x.fillRect(0,0,w,h);x.globalAlpha=a*.82;x.strokeStyle='#d9f5ff';x.shadowColor='#8fe7ff';x.shadowBlur=18;x.lineWidth=Math.max(3,w*.006);x.beginPath();x.moveTo(w*.58,0);x.lineTo(w*.48,h*.25);x.lineTo(w*.57,h*.39);x.lineTo(w*.4,h*.62);x.lineTo(w*.46,h);x.stroke();x.globalAlpha=a*.3;x.strokeStyle='#fff';x.lineWidth=2;x.stroke();x.restore();if(age>.1&&age<.28){x.fillStyle=color('#ffffff',a*.28);x.fillRect(0,0,w,h)}ring(w*.5,h*.5,Math.min(w,h)*(.12+age*.32),a*.32,'#b8efff',3)}
if(e.effectId===4){x.save();x.globalAlpha=a*.15;x.fillStyle='#573c9c';x.fillRect(0,0,w,h);for(let i=0;i<8;i++){const yy=(h*(.28+i*.055)+Math.sin(age*10+i)*12);x.globalAlpha=a*(.15+.12*(i%2));x.fillStyle=i%2?'#ff5c9a':'#54e1ff';x.fillRect(-w*.04,yy,w*1.08,2+i%3)}x.globalAlpha=a*.7;x.fillStyle='#fff';x.font='700 '+Math.max(18,w*.04)+'px Segoe UI,Arial';x.textAlign='center';x.fillText('SIGNAL SHIFT',w/2,h*.18);x.restore()}
if(e.effectId===5){x.save();x.globalAlpha=a*.16;x.fillStyle='#f0b94f';x.fillRect(w*.12,h*.28,w*.76,h*.38);x.restore();particlesFor(e,'gold',30,(i,p,q,t)=>{star(p*w, h*(.25+q*.5)-t*h*.12,2+q*7,'#ffe59b',a*(.25+.7*q)*(1-t*.5))});ring(w*.5,h*.48,Math.min(w,h)*(.1+easeOut(age)*.34),a*.42,'#f7c65d',3);text(age<.18?'':'', 'GOLDEN MOMENT','', '#ffe39a',.72)}
if(e.effectId===6){x.save();const pulse=1+Math.sin(age*Math.PI*5)*.025;x.globalAlpha=a*.12;x.fillStyle='#6c42bd';x.fillRect(0,0,w,h);for(let i=0;i<5;i++){x.globalAlpha=a*.12;x.fillStyle=['#f46b9b','#7ad9ee','#ffd166','#a58bff','#7de0a0'][i];x.beginPath();x.moveTo(w*.5,h*.46);x.lineTo(w*(.18+i*.17),0);x.lineTo(w*(.24+i*.15),0);x.closePath();x.fill()}x.restore();particlesFor(e,'party',25,(i,p,q,t)=>{const px=(p*w+t*w*.15)%w,py=((q*h+t*h*.5)%(h+80))-40;star(px,py,3+q*5,['#ffd166','#ff7da9','#7ce0e8','#b99cff'][i%4],a*.75)});text('', 'DANCE PARTY','', '#ffffff',pulse)}
if(e.effectId===7){const centers=[[.32,.45],[.62,.38],[.5,.58]];centers.forEach((c,i)=>{const tt=clamp(age*.95-i*.18);if(tt>0){const cx=c[0]*w,cy=c[1]*h,rad=easeOut(tt)*Math.min(w,h)*.18;x.save();x.globalAlpha=a*(1-tt)*.75;x.strokeStyle=['#ffd166','#ff8fab','#8de7ff'][i];x.lineWidth=3;x.beginPath();x.arc(cx,cy,rad,0,Math.PI*2);x.stroke();x.restore();particlesFor(e,'firework',12,(j,p,q)=>{const ang=p*Math.PI*2,rr=rad*(.3+q*.7);star(cx+Math.cos(ang)*rr,cy+Math.sin(ang)*rr,2+q*3,'#ffe7a0',a*(1-tt))})}})}
if(e.effectId===8){const symbols=['✦','✿','●','★'];particlesFor(e,'emoji',18,(i,p,q,t)=>{const px=p*w,py=((q*h+t*h*.35)%(h+50))-25;x.save();x.translate(px,py);x.rotate((q-.5)*2);x.globalAlpha=a*(.3+.5*(1-q));x.fillStyle=['#ffcf70','#ff83ad','#8fdcf0','#b89cff'][i%4];x.font=(14+q*18)+'px Segoe UI Symbol,Segoe UI';x.textAlign='center';x.fillText(symbols[i%4],0,0);x.restore()})}
if(e.effectId===9){x.save();x.globalAlpha=a*.13;x.strokeStyle='#ffe29a';x.lineWidth=5;x.beginPath();x.moveTo(-w*.1,h*.72);x.quadraticCurveTo(w*.45,h*.28,w*1.1,h*.1);x.stroke();x.restore();text('', 'VICTORY','', '#ffe4a3',.9);particlesFor(e,'victory',22,(i,p,q,t)=>star(p*w,h*(.2+q*.6)-t*h*.15,3+q*5,'#fff1bd',a*.7))}
if(e.effectId===10){ring(w*.5,h*.5,easeOut(age)*Math.min(w,h)*.28,a*.55,'#ff7fae',5);particlesFor(e,'love',28,(i,p,q,t)=>{const ang=p*Math.PI*2,rr=easeOut(age)*Math.min(w,h)*(.12+q*.28);heart(w*.5+Math.cos(ang)*rr,h*.5+Math.sin(ang)*rr,6+q*14,'#ff6b9d',a*(1-age),ang)});text('', 'LOVE BOMB','', '#ff9fbd',.72)}
if(e.effectId===11){particlesFor(e,'birthday',20,(i,p,q,t)=>{const px=p*w,py=((q*h+t*h*.25)%(h+60))-30; x.save();x.globalAlpha=a*.7;x.fillStyle=['#ff7f9f','#ffd166','#7bdff2','#b69cff'][i%4];x.beginPath();x.ellipse(px,py,8+q*7,12+q*12,0,0,Math.PI*2);x.fill();x.restore()});text('', 'BIRTHDAY PARTY','', '#ffe6a5',.62)}
if(e.effectId===12){x.save();x.globalAlpha=a*.18;x.strokeStyle='#ef6262';x.lineWidth=4;x.strokeRect(w*.04,h*.08,w*.92,h*.84);x.globalAlpha=a*.38;x.fillStyle='#e65b68';x.fillRect(w*.06,(h*(.2+easeInOut(age)*.6)),w*.88,2);x.restore();text('', 'ALERT','', '#ff9a8a',.65)}
if(e.effectId===13){x.save();x.globalAlpha=a*.16;x.fillStyle='#e95d43';x.fillRect(0,0,w,h);x.restore();particlesFor(e,'rage',22,(i,p,q,t)=>{const px=p*w,py=h*(.65-q*.4)-t*h*.15;star(px,py,3+q*8,['#ff784f','#ffb14e','#e54d45'][i%3],a*.7)});text('', 'RAGE MODE','', '#ffb06b',.7)}
if(e.effectId===14){x.save();x.globalAlpha=a*.2;x.fillStyle='#39d6b4';x.fillRect(w*.42,0,w*.16,h*.55);x.globalAlpha=a*.3;x.strokeStyle='#67f0d1';x.lineWidth=3;x.beginPath();x.moveTo(w*.5,0);x.lineTo(w*.5,h*.7);x.stroke();for(let i=0;i<7;i++){x.fillStyle='#56e0d0';x.fillRect(w*.08+i*w*.13,h*(.22+Math.sin(age*4+i)*.08),w*.05,2)}x.restore();text('', 'ALIEN MODE','', '#83f5d1',.65)}
if(e.effectId===15){x.save();x.globalAlpha=a*.16;x.fillStyle='#77d7f2';x.fillRect(0,0,w,h);x.globalAlpha=a*.42;x.strokeStyle='#b9f4ff';x.lineWidth=4;x.beginPath();x.moveTo(0,h*.08);x.quadraticCurveTo(w*.2,h*.25,w*.05,h*.46);x.moveTo(w,h*.9);x.quadraticCurveTo(w*.8,h*.68,w*.95,h*.4);x.stroke();x.restore();particlesFor(e,'ice',18,(i,p,q,t)=>star(p*w,h*(.2+q*.7),3+q*6,'#bdf4ff',a*.7))}
if(e.effectId===16){x.save();const grad=x.createRadialGradient(w*.5,h*.45,0,w*.5,h*.45,Math.max(w,h)*.7);grad.addColorStop(0,'rgba(255,245,210,0)');grad.addColorStop(.62,'rgba(8,12,28,.05)');grad.addColorStop(1,'rgba(8,12,28,.62)');x.fillStyle=grad;x.fillRect(0,0,w,h);x.restore();text('', 'MAIN CHARACTER','', '#fff0b9',.62)}
if(e.effectId===17){x.save();for(let i=0;i<7;i++){const px=w*(.08+i*.14),py=h*(.2+((i*1.7+age*.25)% .65));x.globalAlpha=a*.16;x.fillStyle=['#ff6b9d','#ffd166','#61d9ed','#a98bff'][i%4];x.beginPath();x.arc(px,py,Math.min(w,h)*(.08+i%3*.02),0,Math.PI*2);x.fill()}x.restore()}
if(e.effectId===18){particlesFor(e,'sparkle',20,(i,p,q,t)=>star(w*.5+(p-.5)*easeOut(age)*w*.5,h*.48+(q-.5)*easeOut(age)*h*.3,2+q*7,'#fff5c2',a*(1-age)))}
if(e.effectId===19){ring(w*.5,h*.5,Math.min(w,h)*(.1+easeOut(age)*.18),a*.3,'#ffd6a0',3);text('', 'WELCOME BACK',e.payload?.displayName||'', '#ffd39b',.62);particlesFor(e,'welcome',16,(i,p,q,t)=>star(w*.5+(p-.5)*w*.5,h*.48+(q-.5)*h*.3,2+q*5,'#ffd39b',a*.5))}
if(e.effectId===20){ring(w*.5,h*.5,Math.min(w,h)*(.12+easeOut(age)*.28),a*.5,'#cda7ff',4);text('','REGULAR UNLOCKED',e.payload?.displayName||'','#f3cc73',.56);particlesFor(e,'regular',24,(i,p,q,t)=>star(p*w,h*(.25+q*.5)-t*h*.12,2+q*6,['#ffd166','#cda7ff','#fff1b0'][i%3],a*.7))}
if(e.effectId===21){const n=e.payload?.publicAppearanceMilestone||'25';text('',n,'LIVES WITH THE COMMUNITY','#ffe19a',1.15);text('','',e.payload?.displayName||'','#fff',.45);ring(w*.5,h*.48,Math.min(w,h)*(.18+easeOut(age)*.3),a*.42,'#ffd166',4);particlesFor(e,'milestone',24,(i,p,q,t)=>star(p*w,h*(.2+q*.55)-t*h*.1,2+q*6,'#ffe29a',a*.65))}
}requestAnimationFrame(draw)}diag('render loop started');requestAnimationFrame(draw);
function connect(){diag('WebSocket connecting');const u=new URL('/overlay/live-effects/ws',location.href);u.protocol=location.protocol==='https:'?'wss:':'ws:';u.search=location.search;const s=new WebSocket(u);s.onopen=()=>diag('WebSocket connected');s.onmessage=e=>{try{const snapshot=JSON.parse(e.data);diag('snapshot received · effects '+(snapshot.active||[]).length);add(snapshot)}catch{diag('render error: invalid snapshot')}};s.onerror=()=>diag('render error: WebSocket');s.onclose=()=>{diag('WebSocket disconnected');setTimeout(connect,1000)}}connect();
})();</script></body></html>
""";
}
