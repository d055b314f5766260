using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Beacon.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Beacon.Infrastructure;

/// <summary>A loopback-only HUD origin.</summary>
public sealed class HudDockServer : IAsyncDisposable, IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HudDockHub _hub;
    /// <summary>
    /// A fresh id per server instance lets the page tell a restarted server apart from the one it
    /// was following, and reset its version tracking.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// 32 random bytes give a 64-character hex token, fixed for the life of this server instance;
    /// the page fetches it from /hud/session and sends it back as X-Hud-Token.
    /// </summary>
    private readonly string _commandToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    private WebApplication? _app;
    public bool IsRunning => _app != null;
    public int Port { get; private set; }
    public string? Url { get; private set; }

    public HudDockServer(HudDockHub hub) => _hub = hub;

    /// <summary>Tries the saved port first and falls back to an ephemeral one if that port is busy.</summary>
    public async Task<string> StartAsync(int preferredPort = 28765, CancellationToken ct = default)
    {
        // Stopping first means a repeated start replaces the listener instead of leaving a second
        // one bound.
        await StopAsync(); // Never leave the old listener running.
        // Only a failure on a nonzero preferred port falls back; if port 0 itself fails the
        // exception propagates, so the fallback never loops.
        try { return await StartOnAsync(preferredPort, ct); }
        catch when (preferredPort != 0) { return await StartOnAsync(0, ct); }
    }

    private async Task<string> StartOnAsync(int port, CancellationToken ct)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            // Bodies over 8192 bytes are rejected by Kestrel, which surfaces as
            // BadHttpRequestException in the command handler and is reported as 413.
            k.Limits.MaxConcurrentConnections = 8; k.Limits.MaxRequestBodySize = 8192;
            k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
        });
        var app = builder.Build();
        app.Use(async (ctx, next) =>
        {
            // These headers are set before the checks below so that 403 responses carry them too.
            ctx.Response.Headers.CacheControl = "no-store";
            ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
            ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
            // The page, stylesheet and script are all served from this origin, so 'self' covers
            // every load; inline script and style are refused, which is why hud.js builds the DOM
            // with textContent and never innerHTML.
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; script-src 'self'; style-src 'self'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
            // Rejects any connection whose remote address is not loopback, even though Kestrel
            // only listens on loopback, so a request that somehow arrives from elsewhere still
            // gets 403.
            if (ctx.Connection.RemoteIpAddress is { } ip && !IPAddress.IsLoopback(ip)) { ctx.Response.StatusCode = 403; return; }
            var host = ctx.Request.Host.Host;
            if (host is not ("127.0.0.1" or "localhost")) { ctx.Response.StatusCode = 403; return; }
            await next();
        });

        app.MapGet("/hud", () => Results.Content(
            "<!doctype html>\r\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\r\n" +
            "<title>WelriTia Viewer HUD</title><link rel=\"stylesheet\" href=\"/hud.css\"><link id=\"theme\" rel=\"stylesheet\" href=\"/hud/theme.css\"></head>\r\n" +
            "<body><div id=\"banner\" class=\"banner\" hidden>Reconnecting to WelriTia…</div><main id=\"app\"></main>\r\n" +
            "<div id=\"panel\" hidden></div><div id=\"notice\" role=\"status\" hidden></div><script src=\"/hud.js\"></script></body></html>",
            "text/html"));

        app.MapGet("/hud.css", () => Results.Content(
            ":root { color-scheme: dark; --accent:#8BE0B0; --background-opacity:.88; --content-opacity:1; --header-opacity:1; --footer-opacity:1; --font-scale:1; --row-padding:10px; --card-border:1px; --card-shadow:0 8px 24px #0005; }\r\n" +
            "* { box-sizing:border-box; } [hidden] { display:none!important; }\r\n" +
            "body { margin:0; background:#0c0e16; color:#e1e6eb; font:13px/1.4 \"Segoe UI\",system-ui,sans-serif; }\r\n" +
            "button,input,select,textarea { font:inherit; color:inherit; } button { cursor:pointer; background:#292534; border:1px solid #544775; border-radius:7px; padding:5px 8px; min-height:28px; }\r\n" +
            "button:hover { background:#3b3151; } button:focus-visible,input:focus-visible,select:focus-visible,textarea:focus-visible { outline:2px solid #c9bcf0; outline-offset:2px; }\r\n" +
            "button:disabled { opacity:.5; cursor:default; } input,select,textarea { background:#10141b; border:1px solid #4c5260; border-radius:6px; padding:7px; max-width:100%; } textarea { width:100%; min-height:72px; resize:vertical; }\r\n" +
            "main { height:100vh; padding:6px; min-width:0; } .card { position:relative; display:flex; flex-direction:column; height:100%; min-width:0; border:var(--card-border) solid #8065dd; border-radius:14px; overflow:hidden; box-shadow:var(--card-shadow); }\r\n" +
            ".card::before { content:\"\"; position:absolute; inset:0; background:#15191f; opacity:var(--background-opacity); pointer-events:none; }\r\n" +
            ".header,.footer { position:relative; display:flex; align-items:center; gap:5px; flex:none; padding:8px 10px; flex-wrap:wrap; }\r\n" +
            ".header::before,.footer::before { content:\"\"; position:absolute; inset:0; background:#202329; pointer-events:none; }\r\n" +
            ".header::before { opacity:var(--header-opacity); } .footer::before { opacity:var(--footer-opacity); } .header>* ,.footer>* { position:relative; }\r\n" +
            ".brand { font-weight:750; margin-right:auto; font-size:14px; } .brand span { color:#b79cff; } .header button { padding:2px 6px; background:transparent; border-color:transparent; }\r\n" +
            ".body { position:relative; flex:1; min-height:0; overflow:auto; scrollbar-width:thin; padding:10px 14px; font-size:calc(13px * var(--font-scale)); opacity:var(--content-opacity); }\r\n" +
            ".head { display:flex; gap:10px; align-items:center; margin-bottom:10px; } .initials { width:48px; height:48px; display:flex; flex:none; align-items:center; justify-content:center; border-radius:50%; background:var(--accent); color:var(--accent-text,#071a12); font-size:22px; font-weight:750; }\r\n" +
            ".names { flex:1; min-width:0; } .name-line { display:flex; flex-wrap:wrap; gap:7px; align-items:center; } .name { font-size:1.3em; font-weight:700; overflow-wrap:anywhere; }\r\n" +
            ".handle,.muted { color:#aab2bf; font-size:max(10.5px,.86em); overflow-wrap:anywhere; } .badges { display:flex; flex-wrap:wrap; gap:4px; margin-left:auto; max-width:142px; flex:none; align-self:flex-start; }\r\n" +
            ".badge { padding:4px 7px; border-radius:6px; border:1px solid #3b404c; color:#969eac; font-size:12px; font-weight:650; }\r\n" +
            ".badge.twitch.active { border-color:#a879fa; color:#c2a1ff; background:#382550; } .badge.tiktok.active { border-color:#37d1bc; color:#70e3d6; background:#163934; }\r\n" +
            ".chip,.tag { display:inline-block; color:var(--accent); border:1px solid var(--accent); border-radius:9px; padding:2px 6px; font-size:max(10.5px,.78em); margin:4px 4px 0 0; }\r\n" +
            ".totals { display:grid; grid-template-columns:repeat(4,minmax(0,1fr)); gap:7px; margin:12px 0; } .total { background:#191d27; border:1px solid #333444; border-radius:10px; padding:8px 3px; text-align:center; min-width:0; }\r\n" +
            ".icon { width:23px; height:23px; margin:0 auto 5px; background:center/contain no-repeat; } .likes .icon { background-image:url('/hud/icons/likes.svg'); } .gifts .icon { background-image:url('/hud/icons/gifts.svg'); } .shares .icon { background-image:url('/hud/icons/shares.svg'); } .diamonds .icon { background-image:url('/hud/icons/diamonds.svg'); }\r\n" +
            ".total .text { font-size:1.25em; font-weight:700; overflow-wrap:anywhere; } .total .label { color:#aab2bf; font-size:max(10.5px,.78em); }\r\n" +
            ".section-title { display:flex; justify-content:space-between; color:#bbc2cb; text-transform:uppercase; font-size:.84em; font-weight:700; margin:10px 0 7px; } .blocks { display:grid; gap:6px; }\r\n" +
            ".block { --memory-accent:transparent; position:relative; min-width:0; border:1px solid #333942; border-radius:10px; background:#252a31; padding:var(--row-padding); padding-left:16px; }\r\n" +
            ".block::before { content:\"\"; position:absolute; top:9px; bottom:9px; left:9px; width:3px; border-radius:2px; background:var(--memory-accent); }\r\n" +
            ".label { font-size:max(10.5px,.8em); font-weight:650; color:#bcc4cf; } .block .text { overflow-wrap:anywhere; white-space:pre-line; margin-top:3px; } .block.bold .text { font-weight:650; } .block.secondary .text { color:#aab2bf; font-size:.82em; }\r\n" +
            ".temporal { display:inline-block; margin-left:6px; padding:1px 4px; border:1px solid #c9bcf0; border-radius:4px; font-size:max(10.5px,.8em); } .temporal.follow-up { border-color:#8fb8c9; } .actions { display:flex; flex-wrap:wrap; gap:5px; margin-top:8px; }\r\n" +
            ".recall { border:1px solid #79d5a2; border-radius:9px; background:#142b26; padding:11px; margin:10px 0; } .question { color:#8be0b0; font-size:.9em; } .answer { font-size:1.22em; font-weight:650; white-space:pre-line; overflow-wrap:anywhere; margin:5px 0; }\r\n" +
            ".note { border-top:1px solid #353b46; padding:9px 0 4px; overflow-wrap:anywhere; white-space:pre-line; } .context { margin-top:10px; } summary { cursor:pointer; color:#bbc2cb; }\r\n" +
            ".footer { border-top:1px solid #393742; padding:6px 9px; font-size:11px; } .following { color:#bbc2cb; flex:1; min-width:70px; background:transparent; border-color:transparent; text-align:left; padding:2px; }\r\n" +
            ".review { background:#49368b; border-color:#947bf2; font-weight:650; } .banner { position:fixed; z-index:20; top:0; left:0; right:0; padding:6px 10px; background:#5a3d00; color:#ffd88a; font-size:12px; }\r\n" +
            "#panel { position:fixed; z-index:10; top:44px; bottom:43px; left:12px; right:12px; margin:auto; max-width:360px; overflow:auto; border:1px solid #65518b; border-radius:10px; padding:14px; background:#252a31; box-shadow:0 5px 30px #0009; }\r\n" +
            ".panel-heading { display:flex; justify-content:space-between; align-items:center; font-size:16px; font-weight:700; margin-bottom:10px; } .field { display:block; margin:12px 0; } .field>span { display:block; margin-bottom:5px; color:#c5cbd5; } .field input:not([type=checkbox]),.field select { width:100%; }\r\n" +
            ".preference { padding:9px 0; border-top:1px solid #3c424c; } .preference select { margin-top:6px; width:100%; } .warning { color:#ffbe8a; } #notice { position:fixed; bottom:8px; left:10px; right:10px; z-index:30; background:#48362a; border:1px solid #aa8561; border-radius:8px; padding:8px; font-size:12px; }\r\n" +
            ".restore { margin:10px; } .waiting { padding:15px 0; color:#bbc2cb; }\r\n" +
            "@media (max-width:340px) { .totals { grid-template-columns:repeat(4,minmax(0,1fr)); } .body { padding:9px; } .header,.footer { padding:6px; } .badge { padding:3px 5px; } }\r\n" +
            "@media (max-height:460px) { .section-title { margin:6px 0 4px; } .recall { padding:6px 8px; margin:6px 0; } .question { font-size:max(10.5px,.8em); } .answer { font-size:1em; margin:2px 0; } .recall .muted { font-size:10.5px; } .totals { grid-template-columns:repeat(4,minmax(0,1fr)); gap:4px; margin:6px 0; } .total { display:grid; grid-template-columns:14px minmax(0,1fr); align-items:center; padding:3px; border-radius:6px; } .total .icon { width:13px; height:13px; margin:0 3px 0 0; } .total .text { font-size:1em; } .total .label { grid-column:1 / -1; font-size:10.5px; } .initials { width:18px; height:18px; font-size:10px; } .chip,.viewer-meta { display:none; } .head { margin-bottom:4px; } .name { font-size:1.1em; } }\r\n" +
            "@media (max-height:220px) { .header { padding:3px 6px; } .footer { padding:3px 6px; } .body { padding:5px 8px; } }",
            "text/css"));

        app.MapGet("/hud.js", () => Results.Content(
            "(function () {\r\n    \"use strict\";\r\n    const app = document.getElementById(\"app\"), banner = document.getElementById(\"banner\"), panel = document.getElementById(\"panel\"), notice = document.getElementById(\"notice\");\r\n" +
            "    let card = null, token = null, hasStreamSnapshot = false, panelName = null, hidden = false, themeKey = \"\", reviewViewer = null, lastVersion = -1, lastSession = null;\r\n" +
            "    function el(tag, cls, text) { const node = document.createElement(tag); if (cls) node.className = cls; if (text !== undefined && text !== null) node.textContent = String(text); return node; }\r\n" +
            "    function button(text, title, action) { const b = el(\"button\", \"\", text); b.type = \"button\"; b.title = title; b.setAttribute(\"aria-label\", title); b.onclick = action; return b; }\r\n" +
            "    function message(text) { notice.textContent = text; notice.hidden = false; setTimeout(function () { notice.hidden = true; }, 6000); }\r\n" +
            "    async function command(action, extra) {\r\n        const viewerId = card && card.viewerId;\r\n        try {\r\n            if (!token) { const response = await fetch(\"/hud/session\"); if (!response.ok) throw new Error(); token = (await response.json()).token; }\r\n" +
            "            const response = await fetch(\"/hud/command\", { method:\"POST\", headers:{ \"Content-Type\":\"application/json\", \"X-Hud-Token\":token }, body:JSON.stringify(Object.assign({action:action, viewerId:viewerId}, extra || {})) });\r\n" +
            "            if (!response.ok) { if (response.status === 403) token = null; message(response.status === 409 ? \"The viewer or memory changed. Review the current card and try again.\" : \"Couldn't save that change. Check WelriTia and try again.\"); return false; }\r\n" +
            "            render(await response.json()); return true;\r\n        } catch (e) { message(\"WelriTia is disconnected. Changes were not saved.\"); return false; }\r\n    }\r\n" +
            "    function closePanel() { panel.hidden = true; panel.replaceChildren(); panelName = null; }\r\n" +
            "    function openPanel(name) {\r\n        if (panelName === name) { closePanel(); return; }\r\n        panelName = name; panel.hidden = false; panel.replaceChildren(); panel.scrollTop = 0;\r\n        const h = el(\"div\", \"panel-heading\", name === \"appearance\" ? \"Appearance\" : name === \"preferences\" ? \"What to surface\" : \"Review memory\");\r\n        h.appendChild(button(\"×\", \"Close panel\", closePanel)); panel.appendChild(h);\r\n        const hud = card && card.hud;\r\n        if (!hud) { panel.appendChild(el(\"div\", \"muted\", \"Select a viewer in WelriTia first.\")); return; }\r\n        if (name === \"review\") {\r\n            reviewViewer = card.viewerId;\r\n            const suggestion = hud.suggestion;\r\n            if (!suggestion) { panel.appendChild(el(\"div\", \"muted\", \"No pending memory for this viewer.\")); const next = button(\"Open next waiting memory\", \"Open next waiting memory\", async function () { if (await command(\"review-next\")) { closePanel(); openPanel(\"review\"); } }); panel.appendChild(next); return; }\r\n" +
            "            panel.appendChild(el(\"div\", \"label\", \"PENDING MEMORY — PRIVATE\")); panel.appendChild(el(\"p\", \"\", suggestion.summary)); panel.appendChild(el(\"div\", \"muted\", suggestion.meta));\r\n" +
            "            const edit = el(\"textarea\"); edit.value = suggestion.summary; edit.maxLength = 2000; edit.setAttribute(\"aria-label\", \"Edit pending memory\"); panel.appendChild(edit);\r\n" +
            "            const actions = el(\"div\", \"actions\");\r\n            [[\"Accept\",\"accept\"],[\"Edit + Accept\",\"edit-accept\"],[\"Deny\",\"deny\"],[\"Snooze\",\"snooze\"]].forEach(function (item) { const b = button(item[0], item[0] + \" memory\", async function () { b.disabled = true; if (await command(item[1], { viewerId:reviewViewer, itemId:suggestion.id, text:edit.value })) closePanel(); else b.disabled = false; }); actions.appendChild(b); }); panel.appendChild(actions); return;\r\n        }\r\n" +
            "        if (name === \"preferences\") {\r\n            panel.appendChild(el(\"p\", \"muted\", \"Choose what appears automatically. Direct recall still answers from allowed, approved memories.\"));\r\n" +
            "            (hud.preferences || []).forEach(function (p) { const row = el(\"div\", \"preference\"); row.appendChild(el(\"div\", \"\", p.label)); row.appendChild(el(\"div\", \"muted\", p.description)); const select = el(\"select\"); select.setAttribute(\"aria-label\", p.label); [\"Off\",\"Normal\",\"Priority\"].forEach(function (label, i) { const o = el(\"option\", \"\", label); o.value = i; select.appendChild(o); }); select.value = p.preference; select.onchange = async function () { select.disabled = true; if (!await command(\"preference\", {category:p.category, preference:Number(select.value)})) select.value = p.preference; select.disabled = false; }; row.appendChild(select); panel.appendChild(row); }); return;\r\n        }\r\n" +
            "        const a = Object.assign({}, hud.appearance), inputs = {};\r\n" +
            "        function field(label, key, type, value) { const row = el(\"label\", \"field\"), input = el(\"input\"); row.appendChild(el(\"span\", \"\", label)); input.type = type; input.value = value; if (type === \"range\") { input.min = 0; input.max = 1; input.step = .05; } if (type === \"checkbox\") input.checked = value; row.appendChild(input); panel.appendChild(row); inputs[key] = input; return input; }\r\n" +
            "        field(\"Background transparency\", \"backgroundOpacity\", \"range\", 1-a.backgroundOpacity); field(\"Whole card transparency\", \"contentOpacity\", \"range\", 1-a.contentOpacity);\r\n" +
            "        field(\"Top bar transparency\", \"topBarOpacity\", \"range\", 1-a.topBarOpacity); field(\"Bottom bar transparency\", \"bottomBarOpacity\", \"range\", 1-a.bottomBarOpacity);\r\n" +
            "        function choice(label, key, values, selected) { const row = el(\"label\", \"field\"), select = el(\"select\"); row.appendChild(el(\"span\", \"\", label)); values.forEach(function (name, i) { const o = el(\"option\", \"\", name); o.value = i; select.appendChild(o); }); select.value = selected; row.appendChild(select); panel.appendChild(row); inputs[key] = select; }\r\n" +
            "        choice(\"Content scale\", \"contentSize\", [\"Small\",\"Medium\",\"Large\"], a.contentSize); choice(\"Density\", \"density\", [\"Compact\",\"Comfortable\"], a.density);\r\n" +
            "        field(\"Border\", \"showBorder\", \"checkbox\", a.showBorder); field(\"Shadow\", \"showShadow\", \"checkbox\", a.showShadow); field(\"Accent color\", \"accentColor\", \"color\", a.accentColor);\r\n" +
            "        panel.appendChild(el(\"p\", \"muted\", \"Appearance is shared with the floating HUD. Resize and position this dock in OBS.\"));\r\n" +
            "        const actions = el(\"div\", \"actions\"); actions.appendChild(button(\"Save\", \"Save appearance\", async function () {\r\n            [\"backgroundOpacity\",\"contentOpacity\",\"topBarOpacity\",\"bottomBarOpacity\"].forEach(function (key) { a[key] = 1-Number(inputs[key].value); });\r\n            a.contentSize = Number(inputs.contentSize.value); a.density = Number(inputs.density.value); a.fontScale = [ .88,1,1.15 ][a.contentSize]; if (a.density !== hud.appearance.density) a.fontScale = a.density === 0 ? .9 : 1;\r\n            a.showBorder = inputs.showBorder.checked; a.showShadow = inputs.showShadow.checked; a.accentColor = inputs.accentColor.value;\r\n            if (await command(\"appearance\", {appearance:a})) closePanel();\r\n        })); actions.appendChild(button(\"Reset appearance\", \"Reset appearance\", async function () { if (await command(\"reset-appearance\")) closePanel(); })); panel.appendChild(actions);\r\n    }\r\n" +
            "    function colorClass(accent) { return /^#[0-9a-f]{6}$/i.test(accent || \"\") ? \" color-\" + accent.slice(1).toUpperCase() : \"\"; }\r\n" +
            "    function rows(values, rich) { const blocks = el(\"div\", \"blocks\"); values.forEach(function (b) {\r\n        const row = el(\"div\", \"block\" + ((rich ? b.isPrimary : b.bold) ? \" bold\" : \"\") + (b.isSecondary ? \" secondary\" : \"\") + colorClass(b.accent));\r\n        const label = el(\"div\", \"label\", rich ? b.eyebrow : b.label);\r\n        if (b.temporalLabel) label.appendChild(el(\"span\", \"temporal\" + (b.temporalLabel === \"FOLLOW UP\" ? \" follow-up\" : \"\"), b.temporalLabel));\r\n        row.appendChild(label); row.appendChild(el(\"div\", \"text\", rich ? b.value : b.text));\r\n        if (b.isFollowUp && b.memoryId) { const actions = el(\"div\", \"actions\"); [[\"Done\",\"done\"],[\"Snooze\",\"snooze\"],[\"Dismiss\",\"dismiss\"]].forEach(function (item) { actions.appendChild(button(item[0], item[0]+\" follow-up\", function () { command(\"follow-up-\"+item[1], {itemId:b.memoryId}); })); }); row.appendChild(actions); }\r\n        blocks.appendChild(row);\r\n    }); return blocks; }\r\n" +
            "    function render(next, fromStream) {\r\n        const incomingSession = next.dockSession || lastSession;\r\n        if (lastSession && incomingSession !== lastSession && !fromStream) return;\r\n        if (incomingSession !== lastSession) { lastSession = incomingSession; lastVersion = -1; themeKey = \"\"; closePanel(); }\r\n        if (Number.isFinite(next.dockVersion) && next.dockVersion < lastVersion) return; if (Number.isFinite(next.dockVersion)) lastVersion = next.dockVersion; card = next; const hud = card.hud;\r\n" +
            "        const key = JSON.stringify(hud ? [hud.appearance,(hud.rows || []).map(function (r) { return r.accent; })] : null);\r\n        if (key !== themeKey) { themeKey = key; document.getElementById(\"theme\").href = \"/hud/theme.css?v=\" + Date.now(); }\r\n        if (panelName === \"review\" && reviewViewer !== card.viewerId) closePanel();\r\n" +
            "        const oldBody = app.querySelector(\".body\"), scroll = oldBody ? oldBody.scrollTop : 0;\r\n        if (hidden) { const restore = button(\"Show WelriTia HUD\", \"Show WelriTia HUD\", function () { hidden = false; render(card); }); restore.className = \"restore\"; app.replaceChildren(restore); return; }\r\n" +
            "        const root = el(\"div\", \"card\"), header = el(\"header\", \"header\"), brand = el(\"div\", \"brand\", \"Stream\"); brand.appendChild(el(\"span\", \"\", \"Spark\")); header.appendChild(brand);\r\n        header.appendChild(button(hud && hud.isLocked ? \"🔒\" : \"🔓\", \"Lock or unlock floating HUD\", function () { command(\"lock\"); }));\r\n" +
            "        header.appendChild(button(\"☷\", \"What to surface\", function () { openPanel(\"preferences\"); })); header.appendChild(button(\"⋯\", \"Appearance\", function () { openPanel(\"appearance\"); }));\r\n        header.appendChild(button(\"−\", \"Hide this dock card\", function () { hidden = true; closePanel(); render(card); })); root.appendChild(header);\r\n        const body = el(\"div\", \"body\"); root.appendChild(body);\r\n" +
            "        if (!card.viewerId) body.appendChild(el(\"div\", \"waiting\", \"Waiting for a viewer\"));\r\n        else {\r\n            const head = el(\"div\", \"head\"); if (!hud || hud.showAvatar) head.appendChild(el(\"div\", \"initials\", hud ? hud.initials : card.name.trim().split(/\\s+/).slice(0,2).map(function (p) { return p[0]; }).join(\"\")));\r\n" +
            "            const names = el(\"div\", \"names\"), nameLine = el(\"div\", \"name-line\"); if (!hud || hud.showDisplayName) nameLine.appendChild(el(\"div\", \"name\", card.name));\r\n            const badges = el(\"div\", \"badges\"); (card.platforms || []).forEach(function (p) { badges.appendChild(el(\"span\", \"badge \" + (p.label === \"Twitch\" ? \"twitch\" : \"tiktok\") + (p.isCurrentSource ? \" active\" : \"\"), p.label)); }); names.appendChild(nameLine);\r\n" +
            "            if ((!hud || hud.showUsername) && card.username) names.appendChild(el(\"div\", \"handle\", card.username)); if ((!hud || hud.showViewerStatus) && card.viewerState) names.appendChild(el(\"span\", \"chip\", card.viewerState)); if (hud && hud.vipBadge) names.appendChild(el(\"span\", \"chip\", hud.vipBadge));\r\n" +
            "            head.appendChild(names); head.appendChild(badges); body.appendChild(head);\r\n" +
            "            if (hud && hud.recall) { const recall = el(\"section\", \"recall\"); recall.setAttribute(\"aria-label\", \"Memory recall\"); recall.appendChild(el(\"div\", \"question\", hud.recall.question)); recall.appendChild(el(\"div\", \"answer\", hud.recall.answer)); recall.appendChild(el(\"div\", \"muted\", hud.recall.provenance)); body.appendChild(recall); }\r\n" +
            "            const totals = el(\"div\", \"totals\"); totals.title = \"Recorded totals; time range and visibility are set in WelriTia\";\r\n" +
            "            (card.supportTotals || []).forEach(function (b) { const tile = el(\"div\", \"total \" + b.label.toLowerCase()); tile.appendChild(el(\"div\", \"icon\")); tile.appendChild(el(\"div\", \"text\", b.text)); tile.appendChild(el(\"div\", \"label\", b.label)); totals.appendChild(tile); }); if (totals.childNodes.length) body.appendChild(totals);\r\n" +
            "            const rich = hud && hud.rows, memories = rich ? rich.filter(function (r) { return r.isMemory; }) : card.memories || card.blocks || [];\r\n            const section = el(\"section\", \"memories\"), heading = el(\"div\", \"section-title\", \"Memories\"); heading.appendChild(el(\"span\", \"\", hud ? hud.savedMemoryCount : memories.length)); section.appendChild(heading); section.appendChild(memories.length ? rows(memories, !!rich) : el(\"div\", \"muted\", \"No saved memories to show yet.\"));\r\n" +
            "            if (hud && hud.hiddenMemoryCount) section.appendChild(el(\"div\", \"muted\", hud.hiddenMemoryCount + (hud.hiddenMemoryCount === 1 ? \" more memory\" : \" more memories\"))); body.appendChild(section);\r\n" +
            "            const context = rich ? rich.filter(function (r) { return !r.isMemory; }) : (card.blocks || []).filter(function (b) { return !memories.some(function (m) { return m.label === b.label && m.text === b.text; }) && !(card.supportTotals || []).some(function (t) { return t.label === b.label && t.text === b.text; }); });\r\n" +
            "            if (context.length) { const d = el(\"details\", \"context\"); d.appendChild(el(\"summary\", \"\", \"More context\")); d.appendChild(rows(context, !!rich)); body.appendChild(d); }\r\n" +
            "            if (hud) { const tags = el(\"div\"); hud.tags.forEach(function (text) { tags.appendChild(el(\"span\", \"tag\", text)); }); body.appendChild(tags);\r\n                [[\"FOLLOW-UP NOTE\",hud.followUpNotes],[\"PRIVATE NOTE\",hud.privateNotes]].forEach(function (entry) { entry[1].forEach(function (text) { const note = el(\"div\", \"note\"); note.appendChild(el(\"div\", \"label\", entry[0])); note.appendChild(el(\"div\", \"\", text)); body.appendChild(note); }); }); }\r\n        }\r\n" +
            "        const footer = el(\"footer\", \"footer\"); footer.appendChild(button(\"‹\", \"Earlier viewer\", function () { command(\"previous\"); })); footer.appendChild(button(\"›\", \"Later viewer\", function () { command(\"next\"); }));\r\n" +
            "        const following = button(hud ? hud.followingLabel : card.status || \"Waiting\", \"Return to following chat\", function () { command(\"follow-chat\"); }); following.className = \"following\"; footer.appendChild(following);\r\n" +
            "        const review = button(\"Review \" + (hud ? hud.pendingSuggestions : 0), \"Review pending memories\", function () { openPanel(\"review\"); }); review.className = \"review\"; footer.appendChild(review);\r\n" +
            "        footer.appendChild(button(hud && hud.isPinned ? \"Unpin\" : \"Pin\", \"Pin or unpin viewer\", function () { command(\"pin\"); })); footer.appendChild(button(hud && hud.isExpanded ? \"−\" : \"+\", \"Expand or collapse\", function () { command(\"expand\"); }));\r\n" +
            "        root.appendChild(footer); app.replaceChildren(root); body.scrollTop = scroll;\r\n    }\r\n" +
            "    const source = new EventSource(\"/hud/events\"); source.onopen = function () { banner.hidden = true; token = null; }; source.onmessage = function (event) { try { render(JSON.parse(event.data), true); hasStreamSnapshot = true; banner.hidden = true; } catch (e) { /* retain the last complete card */ } }; source.onerror = function () { banner.hidden = false; };\r\n" +
            "    fetch(\"/hud/state\").then(function (r) { return r.ok ? r.json() : null; }).then(function (state) { if (state && !hasStreamSnapshot) render(state); }).catch(function () { banner.hidden = false; });\r\n" +
            "    document.addEventListener(\"keydown\", function (event) { if (event.key === \"Escape\") closePanel(); if (event.target.matches(\"input,textarea,select\")) return; if (event.altKey && event.key === \"ArrowLeft\") { event.preventDefault(); command(\"previous\"); } if (event.altKey && event.key === \"ArrowRight\") { event.preventDefault(); command(\"next\"); } });\r\n" +
            "})();", "text/javascript"));

        // The theme stylesheet is rendered from the hub's current state on each request; the page
        // busts the cache with a timestamp query whenever appearance or row accents change.
        app.MapGet("/hud/theme.css", () => Results.Content(HudDockTheme.Css(_hub.Current.Hud), "text/css"));
        // Handing out the token is guarded only by the loopback and Host checks in the middleware
        // above.
        app.MapGet("/hud/session", () => Results.Json(new { token = _commandToken }));
        app.MapPost("/hud/command", async (HttpContext ctx) =>
        {
            var suppliedToken = ctx.Request.Headers["X-Hud-Token"].ToString();
            var origin = ctx.Request.Headers.Origin.ToString();
            // The token is compared in fixed time after an explicit length check, because
            // FixedTimeEquals returns false on differing lengths anyway but the length test keeps
            // the byte conversion bounded. An Origin header, when present, must match this
            // server's own scheme and host; requests with no Origin (same-origin fetches from some
            // clients) pass on the token alone.
            if (suppliedToken.Length != _commandToken.Length || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(suppliedToken), Encoding.UTF8.GetBytes(_commandToken)) || (origin.Length > 0 && origin != $"http://{ctx.Request.Host}")) return Results.StatusCode(StatusCodes.Status403Forbidden);
            if (!ctx.Request.HasJsonContentType()) return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);
            try
            {
                var cmd = await ctx.Request.ReadFromJsonAsync<HudDockCommand>(Json, ctx.RequestAborted);
                // Action is capped at 40 characters and Text at 2000, matching the textarea
                // maxLength in the page; a null body or missing action is a bad request.
                if (cmd is null || cmd.Action is null || cmd.Action.Length > 40 || cmd.Text?.Length > 2000) return Results.BadRequest();
                // A false result from the hub is reported as 409, which the page shows as "the
                // viewer or memory changed". On success the reply is the full current snapshot so
                // the page can render without waiting for the event stream.
                return await _hub.ExecuteAsync(cmd) ? Results.Text(WireSnapshot(), "application/json") : Results.Conflict();
            }
            catch (JsonException) { return Results.BadRequest(); } catch (BadHttpRequestException) { return Results.StatusCode(StatusCodes.Status413PayloadTooLarge); }
        });
        app.MapGet("/hud/state", () => Results.Text(WireSnapshot(), "application/json"));
        // Unknown icon names return 404; the name is passed as captured from the route.
        app.MapGet("/hud/icons/{name}.svg", (string name) =>
        {
            var svg = HudDockWeb.Icon(name);
            return svg is null ? Results.NotFound() : Results.Text(svg, "image/svg+xml");
        });

        app.MapGet("/hud/events", async ctx => await StreamAsync(ctx));
        // If start fails the half-built app is disposed and the error rethrown, so _app is only
        // set for a running server.
        try { await app.StartAsync(ct); } catch { await app.DisposeAsync(); throw; }
        _app = app;
        // With port 0 Kestrel picks an ephemeral port, so the actual port is read back from the
        // single bound URL.
        Port = new Uri(app.Urls.Single()).Port;
        Url = HudDockHub.UrlFor(Port);
        return Url;
    }

    /// <summary>
    /// Server-sent event stream: one "data:" frame per new snapshot version, with a comment frame
    /// every 15 seconds when idle to keep the connection open.
    /// </summary>
    private async Task StreamAsync(HttpContext ctx)
    {
        ctx.Response.Headers.ContentType = "text/event-stream; charset=utf-8";
        ctx.Response.Headers.CacheControl = "no-store";
        // The semaphore starts at zero and is released once per Changed event; extra releases only
        // make the loop re-check the version, which is harmless because unchanged versions are
        // skipped.
        var wake = new SemaphoreSlim(0);
        // Release after disposal is swallowed, since Changed may still fire while the handler is
        // being removed.
        void OnChanged() { try { wake.Release(); } catch (ObjectDisposedException) { } }
        _hub.Changed += OnChanged;
        try
        {
            // Starting at -1 forces the first pass to send the current snapshot immediately on
            // connect.
            long last = -1;
            while (!ctx.RequestAborted.IsCancellationRequested)
            {
                // Card and version are read together so the frame never pairs one card with
                // another card's version.
                var (card, version) = _hub.Snapshot();
                if (version != last)
                {
                    last = version;
                    await ctx.Response.WriteAsync("data: " + WireSnapshot(card, version) + "\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
                else if (!await wake.WaitAsync(TimeSpan.FromSeconds(15), ctx.RequestAborted))
                {
                    await ctx.Response.WriteAsync(": keep-alive\n\n", ctx.RequestAborted);
                    await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
                }
            }
        }
        catch (OperationCanceledException) { } catch (IOException) { }
        finally { _hub.Changed -= OnChanged; }
    }

    private string WireSnapshot()
    {
        var (card, version) = _hub.Snapshot();
        return WireSnapshot(card, version);
    }

    /// <summary>
    /// The snapshot is extended with dockVersion and dockSession; the page ignores frames with a
    /// lower version than the last one seen, and drops non-stream replies from a different session.
    /// </summary>
    private string WireSnapshot(CompanionCard card, long version)
    {
        var json = JsonSerializer.SerializeToNode(card, Json)!;
        json["dockVersion"] = version;
        json["dockSession"] = _sessionId;
        return json.ToJsonString(Json);
    }

    public async Task StopAsync()
    {
        // _app is cleared before awaiting so IsRunning reads false at once and a second StopAsync
        // returns early.
        var app = _app; _app = null; Url = null;
        if (app is null) return;
        // Graceful shutdown gets three seconds, after which open event streams are cancelled; the
        // app is disposed even if stopping throws.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await app.StopAsync(stop.Token); } finally { await app.DisposeAsync(); }
    }
    /// <summary>
    /// Synchronous dispose can only request shutdown; it does not wait for the host to stop or
    /// dispose it.
    /// </summary>
    public void Dispose() => _app?.Lifetime.StopApplication();
    public async ValueTask DisposeAsync() => await StopAsync();
}
