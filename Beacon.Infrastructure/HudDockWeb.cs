/*
 * Holds the static assets of the browser dock: the HTML shell, its base stylesheet, the client
 * script and four inline SVG icons. The page loads /hud.css, /hud/theme.css and /hud.js. The theme
 * sheet, which HudDockTheme generates, overrides custom properties declared in the base sheet. The
 * script draws cards from server-sent events at /hud/events and seeds itself once from /hud/state.
 * It posts actions to /hud/command with a token from /hud/session and renders each command
 * response exactly like a streamed snapshot.
 */
namespace Beacon.Infrastructure;

/// <summary>
/// Every member is a raw string literal, so quotes and backslashes in the markup, CSS and script
/// are emitted exactly as written. The closing delimiter's indentation is stripped from every line.
/// </summary>
internal static class HudDockWeb
{
    /// <summary>
    /// The second stylesheet link carries id "theme" so the script can swap its href to force a
    /// reload. The banner, panel and notice start hidden, and #app is replaced whole on every
    /// render. The script tag sits at the end of the body so that those elements already exist when
    /// it runs.
    /// </summary>
    public const string Html = """
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width, initial-scale=1">
        <title>WelriTia Viewer HUD</title><link rel="stylesheet" href="/hud.css"><link id="theme" rel="stylesheet" href="/hud/theme.css"></head>
        <body><div id="banner" class="banner" hidden>Reconnecting to WelriTia…</div><main id="app"></main>
        <div id="panel" hidden></div><div id="notice" role="status" hidden></div><script src="/hud.js"></script></body></html>
        """;

    /// <summary>
    /// The :root defaults match HudDockTheme's fallback accent and neutral settings until the theme
    /// sheet loads. Card, header and footer backgrounds are ::before overlays, so the opacity
    /// variables fade only the backdrop and not the text. Only .body uses --content-opacity. Each
    /// .block's ::before stripe stays transparent unless a .color-XXXXXX rule sets --memory-accent.
    /// The max-height queries shrink recall, totals and initials for short docks.
    /// </summary>
    public const string Css = """
        :root { color-scheme: dark; --accent:#8BE0B0; --background-opacity:.88; --content-opacity:1; --header-opacity:1; --footer-opacity:1; --font-scale:1; --row-padding:10px; --card-border:1px; --card-shadow:0 8px 24px #0005; }
        * { box-sizing:border-box; } [hidden] { display:none!important; }
        body { margin:0; background:#0c0e16; color:#e1e6eb; font:13px/1.4 "Segoe UI",system-ui,sans-serif; }
        button,input,select,textarea { font:inherit; color:inherit; } button { cursor:pointer; background:#292534; border:1px solid #544775; border-radius:7px; padding:5px 8px; min-height:28px; }
        button:hover { background:#3b3151; } button:focus-visible,input:focus-visible,select:focus-visible,textarea:focus-visible { outline:2px solid #c9bcf0; outline-offset:2px; }
        button:disabled { opacity:.5; cursor:default; } input,select,textarea { background:#10141b; border:1px solid #4c5260; border-radius:6px; padding:7px; max-width:100%; } textarea { width:100%; min-height:72px; resize:vertical; }
        main { height:100vh; padding:6px; min-width:0; } .card { position:relative; display:flex; flex-direction:column; height:100%; min-width:0; border:var(--card-border) solid #8065dd; border-radius:14px; overflow:hidden; box-shadow:var(--card-shadow); }
        .card::before { content:""; position:absolute; inset:0; background:#15191f; opacity:var(--background-opacity); pointer-events:none; }
        .header,.footer { position:relative; display:flex; align-items:center; gap:5px; flex:none; padding:8px 10px; flex-wrap:wrap; }
        .header::before,.footer::before { content:""; position:absolute; inset:0; background:#202329; pointer-events:none; }
        .header::before { opacity:var(--header-opacity); } .footer::before { opacity:var(--footer-opacity); } .header>* ,.footer>* { position:relative; }
        .brand { font-weight:750; margin-right:auto; font-size:14px; } .brand span { color:#b79cff; } .header button { padding:2px 6px; background:transparent; border-color:transparent; }
        .body { position:relative; flex:1; min-height:0; overflow:auto; scrollbar-width:thin; padding:10px 14px; font-size:calc(13px * var(--font-scale)); opacity:var(--content-opacity); }
        .head { display:flex; gap:10px; align-items:center; margin-bottom:10px; } .initials { width:48px; height:48px; display:flex; flex:none; align-items:center; justify-content:center; border-radius:50%; background:var(--accent); color:var(--accent-text,#071a12); font-size:22px; font-weight:750; }
        .names { flex:1; min-width:0; } .name-line { display:flex; flex-wrap:wrap; gap:7px; align-items:center; } .name { font-size:1.3em; font-weight:700; overflow-wrap:anywhere; }
        .handle,.muted { color:#aab2bf; font-size:max(10.5px,.86em); overflow-wrap:anywhere; } .badges { display:flex; flex-wrap:wrap; gap:4px; margin-left:auto; max-width:142px; flex:none; align-self:flex-start; }
        .badge { padding:4px 7px; border-radius:6px; border:1px solid #3b404c; color:#969eac; font-size:12px; font-weight:650; }
        .badge.twitch.active { border-color:#a879fa; color:#c2a1ff; background:#382550; } .badge.tiktok.active { border-color:#37d1bc; color:#70e3d6; background:#163934; }
        .chip,.tag { display:inline-block; color:var(--accent); border:1px solid var(--accent); border-radius:9px; padding:2px 6px; font-size:max(10.5px,.78em); margin:4px 4px 0 0; }
        .totals { display:grid; grid-template-columns:repeat(4,minmax(0,1fr)); gap:7px; margin:12px 0; } .total { background:#191d27; border:1px solid #333444; border-radius:10px; padding:8px 3px; text-align:center; min-width:0; }
        .icon { width:23px; height:23px; margin:0 auto 5px; background:center/contain no-repeat; } .likes .icon { background-image:url('/hud/icons/likes.svg'); } .gifts .icon { background-image:url('/hud/icons/gifts.svg'); } .shares .icon { background-image:url('/hud/icons/shares.svg'); } .diamonds .icon { background-image:url('/hud/icons/diamonds.svg'); }
        .total .text { font-size:1.25em; font-weight:700; overflow-wrap:anywhere; } .total .label { color:#aab2bf; font-size:max(10.5px,.78em); }
        .section-title { display:flex; justify-content:space-between; color:#bbc2cb; text-transform:uppercase; font-size:.84em; font-weight:700; margin:10px 0 7px; } .blocks { display:grid; gap:6px; }
        .block { --memory-accent:transparent; position:relative; min-width:0; border:1px solid #333942; border-radius:10px; background:#252a31; padding:var(--row-padding); padding-left:16px; }
        .block::before { content:""; position:absolute; top:9px; bottom:9px; left:9px; width:3px; border-radius:2px; background:var(--memory-accent); }
        .label { font-size:max(10.5px,.8em); font-weight:650; color:#bcc4cf; } .block .text { overflow-wrap:anywhere; white-space:pre-line; margin-top:3px; } .block.bold .text { font-weight:650; } .block.secondary .text { color:#aab2bf; font-size:.82em; }
        .temporal { display:inline-block; margin-left:6px; padding:1px 4px; border:1px solid #c9bcf0; border-radius:4px; font-size:max(10.5px,.8em); } .temporal.follow-up { border-color:#8fb8c9; } .actions { display:flex; flex-wrap:wrap; gap:5px; margin-top:8px; }
        .recall { border:1px solid #79d5a2; border-radius:9px; background:#142b26; padding:11px; margin:10px 0; } .question { color:#8be0b0; font-size:.9em; } .answer { font-size:1.22em; font-weight:650; white-space:pre-line; overflow-wrap:anywhere; margin:5px 0; }
        .note { border-top:1px solid #353b46; padding:9px 0 4px; overflow-wrap:anywhere; white-space:pre-line; } .context { margin-top:10px; } summary { cursor:pointer; color:#bbc2cb; }
        .footer { border-top:1px solid #393742; padding:6px 9px; font-size:11px; } .following { color:#bbc2cb; flex:1; min-width:70px; background:transparent; border-color:transparent; text-align:left; padding:2px; }
        .review { background:#49368b; border-color:#947bf2; font-weight:650; } .banner { position:fixed; z-index:20; top:0; left:0; right:0; padding:6px 10px; background:#5a3d00; color:#ffd88a; font-size:12px; }
        #panel { position:fixed; z-index:10; top:44px; bottom:43px; left:12px; right:12px; margin:auto; max-width:360px; overflow:auto; border:1px solid #65518b; border-radius:10px; padding:14px; background:#252a31; box-shadow:0 5px 30px #0009; }
        .panel-heading { display:flex; justify-content:space-between; align-items:center; font-size:16px; font-weight:700; margin-bottom:10px; } .field { display:block; margin:12px 0; } .field>span { display:block; margin-bottom:5px; color:#c5cbd5; } .field input:not([type=checkbox]),.field select { width:100%; }
        .preference { padding:9px 0; border-top:1px solid #3c424c; } .preference select { margin-top:6px; width:100%; } .warning { color:#ffbe8a; } #notice { position:fixed; bottom:8px; left:10px; right:10px; z-index:30; background:#48362a; border:1px solid #aa8561; border-radius:8px; padding:8px; font-size:12px; }
        .restore { margin:10px; } .waiting { padding:15px 0; color:#bbc2cb; }
        @media (max-width:340px) { .totals { grid-template-columns:repeat(4,minmax(0,1fr)); } .body { padding:9px; } .header,.footer { padding:6px; } .badge { padding:3px 5px; } }
        @media (max-height:460px) { .section-title { margin:6px 0 4px; } .recall { padding:6px 8px; margin:6px 0; } .question { font-size:max(10.5px,.8em); } .answer { font-size:1em; margin:2px 0; } .recall .muted { font-size:10.5px; } .totals { grid-template-columns:repeat(4,minmax(0,1fr)); gap:4px; margin:6px 0; } .total { display:grid; grid-template-columns:14px minmax(0,1fr); align-items:center; padding:3px; border-radius:6px; } .total .icon { width:13px; height:13px; margin:0 3px 0 0; } .total .text { font-size:1em; } .total .label { grid-column:1 / -1; font-size:10.5px; } .initials { width:18px; height:18px; font-size:10px; } .chip,.viewer-meta { display:none; } .head { margin-bottom:4px; } .name { font-size:1.1em; } }
        @media (max-height:220px) { .header { padding:3px 6px; } .footer { padding:3px 6px; } .body { padding:5px 8px; } }
        """;

    /// <summary>
    /// Runs once at load. render rejects a snapshot whose dockSession differs from the current one
    /// unless it came from the stream. A new session resets lastVersion, themeKey and the panel. A
    /// lower dockVersion is dropped, so a late command response cannot replace newer state. The
    /// theme sheet is refetched with a timestamp only when the appearance or row accents change.
    /// command fetches the token lazily and clears it on a 403 or whenever the stream reopens. The
    /// appearance sliders show transparency, saved as one minus the value: 0.3 becomes opacity 0.7.
    /// </summary>
    public const string Script = """
        (function () {
            "use strict";
            const app = document.getElementById("app"), banner = document.getElementById("banner"), panel = document.getElementById("panel"), notice = document.getElementById("notice");
            let card = null, token = null, hasStreamSnapshot = false, panelName = null, hidden = false, themeKey = "", reviewViewer = null, lastVersion = -1, lastSession = null;
            function el(tag, cls, text) { const node = document.createElement(tag); if (cls) node.className = cls; if (text !== undefined && text !== null) node.textContent = String(text); return node; }
            function button(text, title, action) { const b = el("button", "", text); b.type = "button"; b.title = title; b.setAttribute("aria-label", title); b.onclick = action; return b; }
            function message(text) { notice.textContent = text; notice.hidden = false; setTimeout(function () { notice.hidden = true; }, 6000); }
            async function command(action, extra) {
                const viewerId = card && card.viewerId;
                try {
                    if (!token) { const response = await fetch("/hud/session"); if (!response.ok) throw new Error(); token = (await response.json()).token; }
                    const response = await fetch("/hud/command", { method:"POST", headers:{ "Content-Type":"application/json", "X-Hud-Token":token }, body:JSON.stringify(Object.assign({action:action, viewerId:viewerId}, extra || {})) });
                    if (!response.ok) { if (response.status === 403) token = null; message(response.status === 409 ? "The viewer or memory changed. Review the current card and try again." : "Couldn't save that change. Check WelriTia and try again."); return false; }
                    render(await response.json()); return true;
                } catch (e) { message("WelriTia is disconnected. Changes were not saved."); return false; }
            }
            function closePanel() { panel.hidden = true; panel.replaceChildren(); panelName = null; }
            function openPanel(name) {
                if (panelName === name) { closePanel(); return; }
                panelName = name; panel.hidden = false; panel.replaceChildren(); panel.scrollTop = 0;
                const h = el("div", "panel-heading", name === "appearance" ? "Appearance" : name === "preferences" ? "What to surface" : "Review memory");
                h.appendChild(button("×", "Close panel", closePanel)); panel.appendChild(h);
                const hud = card && card.hud;
                if (!hud) { panel.appendChild(el("div", "muted", "Select a viewer in WelriTia first.")); return; }
                if (name === "review") {
                    reviewViewer = card.viewerId;
                    const suggestion = hud.suggestion;
                    if (!suggestion) { panel.appendChild(el("div", "muted", "No pending memory for this viewer.")); const next = button("Open next waiting memory", "Open next waiting memory", async function () { if (await command("review-next")) { closePanel(); openPanel("review"); } }); panel.appendChild(next); return; }
                    panel.appendChild(el("div", "label", "PENDING MEMORY — PRIVATE")); panel.appendChild(el("p", "", suggestion.summary)); panel.appendChild(el("div", "muted", suggestion.meta));
                    const edit = el("textarea"); edit.value = suggestion.summary; edit.maxLength = 2000; edit.setAttribute("aria-label", "Edit pending memory"); panel.appendChild(edit);
                    const actions = el("div", "actions");
                    [["Accept","accept"],["Edit + Accept","edit-accept"],["Deny","deny"],["Snooze","snooze"]].forEach(function (item) { const b = button(item[0], item[0] + " memory", async function () { b.disabled = true; if (await command(item[1], { viewerId:reviewViewer, itemId:suggestion.id, text:edit.value })) closePanel(); else b.disabled = false; }); actions.appendChild(b); }); panel.appendChild(actions); return;
                }
                if (name === "preferences") {
                    panel.appendChild(el("p", "muted", "Choose what appears automatically. Direct recall still answers from allowed, approved memories."));
                    (hud.preferences || []).forEach(function (p) { const row = el("div", "preference"); row.appendChild(el("div", "", p.label)); row.appendChild(el("div", "muted", p.description)); const select = el("select"); select.setAttribute("aria-label", p.label); ["Off","Normal","Priority"].forEach(function (label, i) { const o = el("option", "", label); o.value = i; select.appendChild(o); }); select.value = p.preference; select.onchange = async function () { select.disabled = true; if (!await command("preference", {category:p.category, preference:Number(select.value)})) select.value = p.preference; select.disabled = false; }; row.appendChild(select); panel.appendChild(row); }); return;
                }
                const a = Object.assign({}, hud.appearance), inputs = {};
                function field(label, key, type, value) { const row = el("label", "field"), input = el("input"); row.appendChild(el("span", "", label)); input.type = type; input.value = value; if (type === "range") { input.min = 0; input.max = 1; input.step = .05; } if (type === "checkbox") input.checked = value; row.appendChild(input); panel.appendChild(row); inputs[key] = input; return input; }
                field("Background transparency", "backgroundOpacity", "range", 1-a.backgroundOpacity); field("Whole card transparency", "contentOpacity", "range", 1-a.contentOpacity);
                field("Top bar transparency", "topBarOpacity", "range", 1-a.topBarOpacity); field("Bottom bar transparency", "bottomBarOpacity", "range", 1-a.bottomBarOpacity);
                function choice(label, key, values, selected) { const row = el("label", "field"), select = el("select"); row.appendChild(el("span", "", label)); values.forEach(function (name, i) { const o = el("option", "", name); o.value = i; select.appendChild(o); }); select.value = selected; row.appendChild(select); panel.appendChild(row); inputs[key] = select; }
                choice("Content scale", "contentSize", ["Small","Medium","Large"], a.contentSize); choice("Density", "density", ["Compact","Comfortable"], a.density);
                field("Border", "showBorder", "checkbox", a.showBorder); field("Shadow", "showShadow", "checkbox", a.showShadow); field("Accent color", "accentColor", "color", a.accentColor);
                panel.appendChild(el("p", "muted", "Appearance is shared with the floating HUD. Resize and position this dock in OBS."));
                const actions = el("div", "actions"); actions.appendChild(button("Save", "Save appearance", async function () {
                    ["backgroundOpacity","contentOpacity","topBarOpacity","bottomBarOpacity"].forEach(function (key) { a[key] = 1-Number(inputs[key].value); });
                    a.contentSize = Number(inputs.contentSize.value); a.density = Number(inputs.density.value); a.fontScale = [ .88,1,1.15 ][a.contentSize]; if (a.density !== hud.appearance.density) a.fontScale = a.density === 0 ? .9 : 1;
                    a.showBorder = inputs.showBorder.checked; a.showShadow = inputs.showShadow.checked; a.accentColor = inputs.accentColor.value;
                    if (await command("appearance", {appearance:a})) closePanel();
                })); actions.appendChild(button("Reset appearance", "Reset appearance", async function () { if (await command("reset-appearance")) closePanel(); })); panel.appendChild(actions);
            }
            function colorClass(accent) { return /^#[0-9a-f]{6}$/i.test(accent || "") ? " color-" + accent.slice(1).toUpperCase() : ""; }
            function rows(values, rich) { const blocks = el("div", "blocks"); values.forEach(function (b) {
                const row = el("div", "block" + ((rich ? b.isPrimary : b.bold) ? " bold" : "") + (b.isSecondary ? " secondary" : "") + colorClass(b.accent));
                const label = el("div", "label", rich ? b.eyebrow : b.label);
                if (b.temporalLabel) label.appendChild(el("span", "temporal" + (b.temporalLabel === "FOLLOW UP" ? " follow-up" : ""), b.temporalLabel));
                row.appendChild(label); row.appendChild(el("div", "text", rich ? b.value : b.text));
                if (b.isFollowUp && b.memoryId) { const actions = el("div", "actions"); [["Done","done"],["Snooze","snooze"],["Dismiss","dismiss"]].forEach(function (item) { actions.appendChild(button(item[0], item[0]+" follow-up", function () { command("follow-up-"+item[1], {itemId:b.memoryId}); })); }); row.appendChild(actions); }
                blocks.appendChild(row);
            }); return blocks; }
            function render(next, fromStream) {
                const incomingSession = next.dockSession || lastSession;
                if (lastSession && incomingSession !== lastSession && !fromStream) return;
                if (incomingSession !== lastSession) { lastSession = incomingSession; lastVersion = -1; themeKey = ""; closePanel(); }
                if (Number.isFinite(next.dockVersion) && next.dockVersion < lastVersion) return; if (Number.isFinite(next.dockVersion)) lastVersion = next.dockVersion; card = next; const hud = card.hud;
                const key = JSON.stringify(hud ? [hud.appearance,(hud.rows || []).map(function (r) { return r.accent; })] : null);
                if (key !== themeKey) { themeKey = key; document.getElementById("theme").href = "/hud/theme.css?v=" + Date.now(); }
                if (panelName === "review" && reviewViewer !== card.viewerId) closePanel();
                const oldBody = app.querySelector(".body"), scroll = oldBody ? oldBody.scrollTop : 0;
                if (hidden) { const restore = button("Show WelriTia HUD", "Show WelriTia HUD", function () { hidden = false; render(card); }); restore.className = "restore"; app.replaceChildren(restore); return; }
                const root = el("div", "card"), header = el("header", "header"), brand = el("div", "brand", "Stream"); brand.appendChild(el("span", "", "Spark")); header.appendChild(brand);
                header.appendChild(button(hud && hud.isLocked ? "🔒" : "🔓", "Lock or unlock floating HUD", function () { command("lock"); }));
                header.appendChild(button("☷", "What to surface", function () { openPanel("preferences"); })); header.appendChild(button("⋯", "Appearance", function () { openPanel("appearance"); }));
                header.appendChild(button("−", "Hide this dock card", function () { hidden = true; closePanel(); render(card); })); root.appendChild(header);
                const body = el("div", "body"); root.appendChild(body);
                if (!card.viewerId) body.appendChild(el("div", "waiting", "Waiting for a viewer"));
                else {
                    const head = el("div", "head"); if (!hud || hud.showAvatar) head.appendChild(el("div", "initials", hud ? hud.initials : card.name.trim().split(/\s+/).slice(0,2).map(function (p) { return p[0]; }).join("")));
                    const names = el("div", "names"), nameLine = el("div", "name-line"); if (!hud || hud.showDisplayName) nameLine.appendChild(el("div", "name", card.name));
                    const badges = el("div", "badges"); (card.platforms || []).forEach(function (p) { badges.appendChild(el("span", "badge " + (p.label === "Twitch" ? "twitch" : "tiktok") + (p.isCurrentSource ? " active" : ""), p.label)); }); names.appendChild(nameLine);
                    if ((!hud || hud.showUsername) && card.username) names.appendChild(el("div", "handle", card.username)); if ((!hud || hud.showViewerStatus) && card.viewerState) names.appendChild(el("span", "chip", card.viewerState)); if (hud && hud.vipBadge) names.appendChild(el("span", "chip", hud.vipBadge));
                    head.appendChild(names); head.appendChild(badges); body.appendChild(head);
                    if (hud && hud.recall) { const recall = el("section", "recall"); recall.setAttribute("aria-label", "Memory recall"); recall.appendChild(el("div", "question", hud.recall.question)); recall.appendChild(el("div", "answer", hud.recall.answer)); recall.appendChild(el("div", "muted", hud.recall.provenance)); body.appendChild(recall); }
                    const totals = el("div", "totals"); totals.title = "Recorded totals; time range and visibility are set in WelriTia";
                    (card.supportTotals || []).forEach(function (b) { const tile = el("div", "total " + b.label.toLowerCase()); tile.appendChild(el("div", "icon")); tile.appendChild(el("div", "text", b.text)); tile.appendChild(el("div", "label", b.label)); totals.appendChild(tile); }); if (totals.childNodes.length) body.appendChild(totals);
                    const rich = hud && hud.rows, memories = rich ? rich.filter(function (r) { return r.isMemory; }) : card.memories || card.blocks || [];
                    const section = el("section", "memories"), heading = el("div", "section-title", "Memories"); heading.appendChild(el("span", "", hud ? hud.savedMemoryCount : memories.length)); section.appendChild(heading); section.appendChild(memories.length ? rows(memories, !!rich) : el("div", "muted", "No saved memories to show yet."));
                    if (hud && hud.hiddenMemoryCount) section.appendChild(el("div", "muted", hud.hiddenMemoryCount + (hud.hiddenMemoryCount === 1 ? " more memory" : " more memories"))); body.appendChild(section);
                    const context = rich ? rich.filter(function (r) { return !r.isMemory; }) : (card.blocks || []).filter(function (b) { return !memories.some(function (m) { return m.label === b.label && m.text === b.text; }) && !(card.supportTotals || []).some(function (t) { return t.label === b.label && t.text === b.text; }); });
                    if (context.length) { const d = el("details", "context"); d.appendChild(el("summary", "", "More context")); d.appendChild(rows(context, !!rich)); body.appendChild(d); }
                    if (hud) { const tags = el("div"); hud.tags.forEach(function (text) { tags.appendChild(el("span", "tag", text)); }); body.appendChild(tags);
                        [["FOLLOW-UP NOTE",hud.followUpNotes],["PRIVATE NOTE",hud.privateNotes]].forEach(function (entry) { entry[1].forEach(function (text) { const note = el("div", "note"); note.appendChild(el("div", "label", entry[0])); note.appendChild(el("div", "", text)); body.appendChild(note); }); }); }
                }
                const footer = el("footer", "footer"); footer.appendChild(button("‹", "Earlier viewer", function () { command("previous"); })); footer.appendChild(button("›", "Later viewer", function () { command("next"); }));
                const following = button(hud ? hud.followingLabel : card.status || "Waiting", "Return to following chat", function () { command("follow-chat"); }); following.className = "following"; footer.appendChild(following);
                const review = button("Review " + (hud ? hud.pendingSuggestions : 0), "Review pending memories", function () { openPanel("review"); }); review.className = "review"; footer.appendChild(review);
                footer.appendChild(button(hud && hud.isPinned ? "Unpin" : "Pin", "Pin or unpin viewer", function () { command("pin"); })); footer.appendChild(button(hud && hud.isExpanded ? "−" : "+", "Expand or collapse", function () { command("expand"); }));
                root.appendChild(footer); app.replaceChildren(root); body.scrollTop = scroll;
            }
            const source = new EventSource("/hud/events"); source.onopen = function () { banner.hidden = true; token = null; }; source.onmessage = function (event) { try { render(JSON.parse(event.data), true); hasStreamSnapshot = true; banner.hidden = true; } catch (e) { /* retain the last complete card */ } }; source.onerror = function () { banner.hidden = false; };
            fetch("/hud/state").then(function (r) { return r.ok ? r.json() : null; }).then(function (state) { if (state && !hasStreamSnapshot) render(state); }).catch(function () { banner.hidden = false; });
            document.addEventListener("keydown", function (event) { if (event.key === "Escape") closePanel(); if (event.target.matches("input,textarea,select")) return; if (event.altKey && event.key === "ArrowLeft") { event.preventDefault(); command("previous"); } if (event.altKey && event.key === "ArrowRight") { event.preventDefault(); command("next"); } });
        })();
        """;

    /// <summary>
    /// Returns the SVG for a totals tile named likes, gifts, shares or diamonds, matching the
    /// lowercased labels the script uses as classes and the stylesheet's /hud/icons URLs. Any other
    /// name yields null.
    /// </summary>
    public static string? Icon(string name) => name switch
    {
        "likes" => """<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24"><path fill="#FF648F" d="M12,21 C10,19 2,13 2,7 C2,1 9,0 12,5 C15,0 22,1 22,7 C22,13 14,19 12,21 Z"/></svg>""",
        "gifts" => """<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24"><path fill="#A367FF" d="M2,9 L22,9 22,13 2,13 Z M4,14 L11,14 11,23 4,23 Z M13,14 L20,14 20,23 13,23 Z M11,7 L11,4 C11,-1 2,-1 4,4 C5,7 11,8 11,7 Z M13,7 L13,4 C13,-1 22,-1 20,4 C19,7 13,8 13,7 Z"/></svg>""",
        "shares" => """<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24"><path fill="#40A9FF" d="M13,2 L24,11 13,20 13,14 C7,14 4,17 1,22 C1,11 5,7 13,7 Z"/></svg>""",
        "diamonds" => """<svg xmlns="http://www.w3.org/2000/svg" viewBox="0 0 24 24"><path fill="#FFD35C" d="M5,3 L19,3 24,10 12,24 0,10 Z"/><path fill="#FFF0B0" d="M8,4 L16,4 19,10 5,10 Z"/><path fill="#EAA52D" d="M0,10 L5,10 12,24 Z M19,10 L24,10 12,24 Z"/></svg>""",
        _ => null
    };
}
