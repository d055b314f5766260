/*
 * Backs a help page with a fixed catalogue of sections and topics, a keyword search over them, a
 * button that opens the support chat link, and a diagnostics report copied to the clipboard.
 * LoadAsync fills Sections once, and SearchHelp reads only from Sections, so a search run before
 * loading finds nothing. The commands share one feedback channel: each of them ends by overwriting
 * Status, so the text shown always describes the most recent action. The diagnostics report draws
 * on three injected sources: the connector's current status, the settings store and, when
 * supplied, the profile store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Beacon.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Beacon.App;

public sealed partial class HelpViewModel : ObservableObject
{
    /// <summary>
    /// Used in two places: it is handed to the shell to open in the browser, and it is written into
    /// Status when that fails so the user can still copy the link by hand.
    /// </summary>
    public const string DiscordUrl = "https://discord.gg/example-invite";

    /// <summary>
    /// Read only by CopyDiagnosticsAsync; its Status snapshot supplies the connection state and
    /// last-event time lines of the report.
    /// </summary>
    private readonly ITikFinityConnector _connector;
    /// <summary>
    /// Loaded fresh on every diagnostics copy rather than cached, so the Source line reflects the
    /// settings as they are at the moment of copying.
    /// </summary>
    private readonly ITikFinitySettingsStore _settingsStore;
    /// <summary>
    /// The only way text leaves this view model; a throw from it is caught and turned into a Status
    /// message instead of propagating out of the command.
    /// </summary>
    private readonly IClipboardService _clipboard;

    /// <summary>
    /// The three-argument form leaves _profiles null, which changes only the dock URL line of the
    /// diagnostics report; every other feature works the same with either constructor.
    /// </summary>
    public HelpViewModel(ITikFinityConnector connector, ITikFinitySettingsStore settings, IClipboardService clipboard)
    {
        _connector = connector;
        _settingsStore = settings;
        _clipboard = clipboard;
        // The generated properties are bypassed here, so no change notifications fire during
        // construction. The empty strings also mean SearchHelp never calls Split on a null query,
        // even if the command runs before anything is typed.
        _status = string.Empty;
        _searchQuery = string.Empty;
        // Both collections are created once and never replaced (the properties are get-only), so
        // anything bound to them keeps the same instance and sees changes through Add and Clear.
        Sections = new ObservableCollection<HelpSection>();
        SearchResults = new ObservableCollection<HelpSearchResult>();
    }

    /// <summary>
    /// The dock URL is kept with the active TikFinity profile, so diagnostics read it from there.
    /// </summary>
    public HelpViewModel(ITikFinityConnector connector, ITikFinitySettingsStore settings, IClipboardService clipboard, ITikFinityProfileStore profiles)
        : this(connector, settings, clipboard) => _profiles = profiles;

    /// <summary>
    /// Null when the three-argument constructor is used; CopyDiagnosticsAsync checks this before
    /// awaiting the active profile and otherwise passes null straight to IsConfigured.
    /// </summary>
    private readonly ITikFinityProfileStore? _profiles;

    /// <summary>
    /// Recomputed on every read from WelriTiaProduct.NameAndVersion; nothing is stored in this view
    /// model.
    /// </summary>
    public string VersionLine => WelriTiaProduct.NameAndVersion;

    /// <summary>
    /// Populated by LoadAsync and never cleared afterwards, so it holds the full catalogue for the
    /// life of the view model.
    /// </summary>
    public ObservableCollection<HelpSection> Sections { get; }
    /// <summary>
    /// Rebuilt from scratch on every search; entries are flattened copies of section title,
    /// question and answer, not references to the HelpTopic objects.
    /// </summary>
    public ObservableCollection<HelpSearchResult> SearchResults { get; }

    /// <summary>
    /// The toolkit generates public Status, SearchQuery and HasSearchResults properties from these
    /// fields, and the methods below assign through those properties so bindings are notified.
    /// </summary>
    [ObservableProperty] private string _status;
    [ObservableProperty] private string _searchQuery;
    /// <summary>
    /// Kept separate from SearchResults.Count so a view can bind to a plain boolean; SearchHelp
    /// updates it on both the empty-query path and the normal path.
    /// </summary>
    [ObservableProperty] private bool _hasSearchResults;

    /// <summary>
    /// Completes synchronously and returns an already-finished task, because Build only creates
    /// objects in memory.
    /// </summary>
    public Task LoadAsync()
    {
        // Makes repeated calls harmless: the first call adds every section and later calls add
        // nothing, so opening the page twice does not duplicate the catalogue.
        if (Sections.Count == 0)
        {
            // Build creates a new array on every call, so only the call guarded above ever runs it
            // for this instance.
            foreach (var section in Build())
            {
                Sections.Add(section);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The toolkit generates a SearchHelpCommand that takes an optional string parameter; executing
    /// it without a parameter searches whatever is already in SearchQuery.
    /// </summary>
    [RelayCommand]
    private void SearchHelp(string? suggestedQuery = null)
    {
        // A suggestion replaces the query only when it has visible text. A null, empty or
        // all-space parameter keeps the typed query, so a plain button press searches the current
        // box.
        if (!string.IsNullOrWhiteSpace(suggestedQuery))
        {
            // Going through the generated property raises a change notification, so the search box
            // shows the suggested wording as well as the results for it.
            SearchQuery = suggestedQuery;
        }

        // Cleared before the empty-query check, so a blank search also removes the results of the
        // previous search instead of leaving them on screen.
        SearchResults.Clear();
        // Only the space character separates terms; each piece is trimmed and empty pieces are
        // dropped. For example, "  dock   url " becomes the two terms "dock" and "url", while
        // "dock\turl" stays as one term.
        var terms = SearchQuery.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A query made only of spaces ends here with the prompt message and no results.
        if (terms.Length == 0)
        {
            HasSearchResults = false;
            Status = "Type what you need help with.";
            return;
        }

        // Results follow catalogue order, section by section and topic by topic, with no ranking
        // by how well a topic matched.
        foreach (var section in Sections)
        {
            foreach (var topic in section.Topics)
            {
                // The section title and summary are searched along with each topic, so a term that
                // matches only a section's title returns every topic in that section. Terms never
                // contain spaces, so a term cannot accidentally match across the space between two
                // joined fields.
                var searchable = $"{section.Title} {section.Summary} {topic.Question} {topic.Answer}";
                // Every term must appear somewhere in the text, as a case-insensitive substring.
                // "DOCK url" matches a topic containing "OBS Dock URL", but "dock twitch" matches
                // only topics that mention both words.
                if (!terms.All(term => searchable.Contains(term, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // A topic is added at most once per search: the All check runs once for each
                // topic, not once for each term.
                SearchResults.Add(new HelpSearchResult(section.Title, topic.Question, topic.Answer));
            }
        }

        // Set from the rebuilt collection, so it is false whenever every topic failed the term
        // check.
        HasSearchResults = SearchResults.Count > 0;
        // The count drives both the number and the word form: one result gives "1 help answer
        // found.", three give "3 help answers found.", and zero falls through to the suggestion to
        // shorten the search.
        Status = HasSearchResults
            ? $"{SearchResults.Count} help {(SearchResults.Count == 1 ? "answer" : "answers")} found."
            : "No exact answer found. Try a shorter search or contact support.";
    }

    /// <summary>
    /// Generates an OpenDiscordCommand with no parameter.
    /// </summary>
    [RelayCommand]
    private void OpenDiscord()
    {
        // Any exception from starting the shell process is caught, so the command never throws to
        // the caller; the outcome is reported only through Status.
        try
        {
            // UseShellExecute is required for a URL: without it, .NET tries to run the string as
            // an executable file, where the shell instead hands it to the default browser.
            Process.Start(new ProcessStartInfo(DiscordUrl) { UseShellExecute = true });
            // Set only after Process.Start returns without throwing, so this message means the
            // launch was handed off, not that a page actually loaded.
            Status = "Opening the Veldetia Discord in your browser.";
        }
        catch (Exception)
        {
            // Falls back to showing the link itself, which is the only route left to the user when
            // the shell cannot open it.
            Status = "Couldn't open your browser. The link is " + DiscordUrl;
        }
    }

    /// <summary>
    /// The toolkit drops the Async suffix and generates an asynchronous CopyDiagnosticsCommand. An
    /// exception from loading settings or profiles is not caught here; only the clipboard step has
    /// a catch.
    /// </summary>
    [RelayCommand]
    private async Task CopyDiagnosticsAsync()
    {
        // Dock URL presence is reported, never its value - the URL is what connects
        // the app to the account and is part of the thing being debugged.
        var settings = await _settingsStore.LoadAsync();
        // Read once into a local variable, so the state line and the last-event line come from the
        // same snapshot. A null snapshot prints "initializing" and "none" for those two lines.
        var snapshot = _connector.Status;
        // The report is six lines in this fixed order: version, source, dock URL presence,
        // connection state, last event and OS.
        var builder = new StringBuilder();
        // Environment.Version is the version of the .NET runtime the process is running on, which
        // may differ from the version the app was built against.
        builder.AppendLine($"WelriTia {WelriTiaProduct.Version} (.NET {Environment.Version})");
        // A blank ProviderId is reported under the default source name; any other value is printed
        // exactly as stored.
        builder.AppendLine("Source: " + (string.IsNullOrWhiteSpace(settings.ProviderId) ? "TikFinity" : settings.ProviderId));
        // The active profile is awaited only when a profile store exists. Only the yes/no result
        // of IsConfigured reaches the text, never the profile or its URL.
        builder.AppendLine("Dock URL configured: " + (TikFinityDockUrl.IsConfigured(_profiles is null ? null : await _profiles.GetActiveAsync()) ? "yes" : "no"));
        // Prints whatever State.ToString returns, so renaming a state value changes what support
        // sees in pasted reports.
        builder.AppendLine("Connection state: " + (snapshot?.State.ToString() ?? "initializing"));
        // The last-event time is shifted to UTC and printed with the "u" pattern, e.g. 2024-05-01
        // 18:30:00Z, so support reads the same clock whatever zone the user is in. A status with
        // no event so far prints "none".
        builder.AppendLine("Last event seen: " + (snapshot?.LastEventAt?.ToOffset(TimeSpan.Zero).ToString("u") ?? "none"));
        // OSDescription gives the operating system name and version, and OSArchitecture gives the
        // processor architecture of the OS rather than of the process.
        builder.AppendLine($"OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription} {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        // The report is trimmed of its trailing newline before copying, and a failed copy never
        // throws here: the clipboard's message, when non-blank, is appended to the status so the
        // user sees why.
        bool copied; string? failureMessage = null;
        // The clipboard call is synchronous, so copied is always assigned before the Status line
        // below reads it, whichever branch runs.
        try { _clipboard.SetText(builder.ToString().TrimEnd()); copied = true; }
        catch (Exception ex) { copied = false; failureMessage = ex.Message; }
        // For example, a throw whose message is "Clipboard is busy" produces "Couldn't copy
        // diagnostics to the clipboard: Clipboard is busy", while a blank message ends the
        // sentence with a plain full stop.
        Status = copied
            ? "Diagnostics copied - paste them into your Discord message."
            : $"Couldn't copy diagnostics to the clipboard{(string.IsNullOrWhiteSpace(failureMessage) ? "." : $": {failureMessage}")}";
    }

    // Plain language for non-programmers.
    private static IReadOnlyList<HelpSection> Build() => new[]
    {
        new HelpSection("Getting started", "The short version of everything WelriTia needs to be useful.",
            new[]
            {
                new HelpTopic(
                    "Connect TikFinity using its OBS Dock URL",
                    "Open TikFinity on this PC and go to Overlays → OBS Docks. Copy the dock URL it gives you, then in WelriTia open Settings → Connection, paste it into OBS Dock URL and choose Connect. The URL has to come from the account you are streaming from. WelriTia reads events from TikFinity on this PC and never signs in to your TikTok account."),
                new HelpTopic(
                    "Connect BetterTok",
                    "In Settings → Connection choose BetterTok and copy the WelriTia link it shows. In BetterTok Desktop go to Actions & Events → Chat (any message) → Add Send Webhook, paste the link, and Save. Send one message in your LIVE to confirm it arrives. Chat is the only thing BetterTok needs to send - WelriTia works from chat alone on that source."),
                new HelpTopic(
                    "Connect Twitch",
                    "In Settings → Connection choose Connect Twitch. WelriTia shows you a short code and opens twitch.tv/activate in your browser - sign in there if you are asked, enter the code, and approve it. WelriTia then says Connected as your channel name. You are never asked for your Twitch password here, and WelriTia only asks to read your chat. Twitch sits beside TikTok rather than replacing it. Connecting Twitch leaves your TikTok source exactly as it was, and you can be live on both at once. TikFinity and BetterTok are two ways of receiving TikTok and only one of them is ever active; Twitch is a separate connection and is not one of those two."),
                new HelpTopic(
                    "What Connected as your channel means, and what it does not",
                    "Connecting your Twitch account and receiving your Twitch chat are two different things, and WelriTia says which one it has. Once your account is connected the line underneath tells you what the connection itself is doing: opening, reconnecting, unable to reach Twitch, or reading your chat. Only the last of those means messages are arriving. If the connection drops you are not signed out - your account stays connected and WelriTia picks the connection back up on its own."),
                new HelpTopic(
                    "What the connection status is telling you",
                    "The status line describes the connection, not your broadcast. \"Connecting to TikFinity\" and \"TikFinity unavailable\" mean the source app is not reachable yet - open it. \"Waiting for LIVE events\" means WelriTia has reached it and nothing from a LIVE has come through yet. \"Receiving events\" means chat and joins are arriving. \"Reconnecting\" is WelriTia picking the connection back up on its own - you do not need to do anything, and events carry on when it does."),
                new HelpTopic(
                    "Home",
                    "The page you land on, and it opens with Before you go live: the day, what is waiting, and the way into Live Room. Live ready is the two things that decide whether WelriTia can help tonight - your live source, and how many people it can recall. Needs your attention is anything waiting for your review. People to check in on is people you have saved something about who have not been around in a while. Coming up is the next few days: dated memories and follow-ups that have a day on them - and something whose day has just gone appears there too, marked Follow up, because that is usually the moment to ask about it. Recently remembered is what WelriTia has learned lately, newest first. Quick actions and What's new sit at the foot of the page. Sections with nothing in them hide themselves rather than showing you a zero, so a short page means there is genuinely nothing to do."),
                new HelpTopic(
                    "Live Room",
                    "Where you work while streaming. Live chat runs down the left, the viewer you are focused on is on the right with what to remember and what to ask, and Creator alerts sits underneath. Session options holds Pause cards, Connection settings and End session; Customize HUD sits beside it. Advanced diagnostics moved to Settings → Connection, where the connection it reports on is set up."),
                new HelpTopic(
                    "LIVE and OFF AIR",
                    "Being connected is not the same as being on air, and WelriTia keeps the two apart on purpose. The badge flips to LIVE on the first real event of your broadcast - a message, a join, a gift - and the session clock starts there. Connect twenty minutes early and it will sit at OFF AIR until you actually start. On TikFinity it returns to OFF AIR on its own when your LIVE ends; on BetterTok nothing reports an ending, so finish with Live Room → Session options → End session. Twitch reports both the start and the end of your stream itself. If you are live on TikTok and Twitch at the same time, WelriTia stays on air until the last one finishes - ending one of them does not end your session.")
            }),
        new HelpSection("Memories and People", "What WelriTia remembers, and who decides.",
            new[]
            {
                new HelpTopic(
                    "Viewer memories",
                    "WelriTia never saves anything about a viewer on its own. It proposes a memory and waits for you. Once you approve one it lives on that person's profile in People, and can appear on the HUD while you are live unless you switch that memory off for live. Most chat produces no suggestion at all - it is looking for things worth remembering, not keeping a transcript."),
                new HelpTopic(
                    "Review Memories",
                    "Everything waiting for a decision, one card at a time. Approve keeps it, Edit & approve lets you reword it first, Snooze puts it back in the queue for tomorrow, and Deny saves nothing at all. Next moves on without deciding, and Review later closes the queue with everything still waiting. Open it from People → Open review queue, or from Live Room → Session options → Review memories. Home tells you how many are waiting; opening them is done from either of those two places."),
                new HelpTopic(
                    "People",
                    "One page per person: their approved memories, notes you have written, open follow-ups, tags, and how often they have turned up. You can add a memory yourself, create somebody who has not chatted yet, and export or delete a person outright. Filters across the top narrow the list - Recently seen, Returning, Favorites, Needs a follow-up, Birthday soon."),
                new HelpTopic(
                    "One person, two accounts",
                    "Somebody who watches you on TikTok and on Twitch arrives as two separate people, because a matching handle is a coincidence and WelriTia will not guess. It never links accounts on its own - not by name, not by nickname, not by anything else. You link them: open the person you want to keep, go to Notes → Name and accounts → Link another account, search by name, nickname or handle, and confirm. From then on messages from either account are the same person, with one profile, one set of memories and one viewer card, and that stays true after a restart."),
                new HelpTopic(
                    "Nicknames",
                    "What you call somebody, when their handle is not what you call them. Add or change one under Notes → Name and accounts. Their profile then leads with the nickname and still shows every handle underneath, so you never lose track of the account they actually chat from. Clearing the box removes it. Two people can share a nickname, and searching People finds it."),
                new HelpTopic(
                    "Unlinking an account",
                    "If you linked the wrong two, select the account under Notes → Name and accounts and choose Unlink account. It becomes a separate person again and their messages go there from then on. The memories, notes and follow-ups stay with the person you unlinked from - WelriTia will not split shared history between them on a guess - and nothing is deleted either way."),
                new HelpTopic(
                    "Memories to review, and per-person counts",
                    "Memories to review in People is the whole review queue, and it is the same number Live Room and the HUD show: everything waiting for you across every viewer, including snoozed ones that have come due. The numbers on a person's own profile are about that person only. The People tile and the HUD badge open the queue when you click them; Live Room shows the count as a status line, with Session options → Review memories to open it."),
                new HelpTopic(
                    "Editing an approved memory",
                    "Wording, category and details can all be corrected from People without sending the memory back through review. If your edit changes when something happens, WelriTia re-reads the date from the new wording - unless you have already set or cleared that date by hand, in which case your decision stands."),
                new HelpTopic(
                    "Where a message came from",
                    "The viewer card in Live Room shows the platform beside their handle - Twitch or TikTok - taken from the message you are looking at. For somebody whose accounts you have linked it is still one person and one card; the label just follows whichever account they are talking from right now."),
                new HelpTopic(
                    "Follow-ups",
                    "A follow-up is something you meant to come back to with somebody. Open ones show on their profile in People, on the HUD while they are around, and can be marked complete from either. Coming up on the first page is a read-only look ahead at dated memories - it clears itself as those days pass rather than needing you to tick anything off.")
            }),
        new HelpSection("Calendar", "When the things you remember actually happen.",
            new[]
            {
                new HelpTopic(
                    "What lands on the Calendar",
                    "Approved memories that carry a date. \"See the doctor tomorrow\" becomes one day; \"in 3 days\" and \"in two weeks\" become the exact day they work out to. Vaguer wording stays vague - \"next week\" covers that whole week and \"next month\" covers the month. Birthdays and anniversaries come back every year. Nothing else appears: a memory with no date is not on it."),
                new HelpTopic(
                    "Dates come from when it was said",
                    "A viewer's \"tomorrow\" means the day after they typed it, however long the memory then sat waiting for you - approving it a week later does not move it. A memory you write yourself is read the same way, from when you wrote it. That is why the same words can land on different days depending on who said them and when."),
                new HelpTopic(
                    "Needs a date",
                    "Memories WelriTia can tell are about a day but cannot pin down - \"my birthday is next month\", or a day that does not exist, like the 31st of a thirty-day month. They wait here instead of being guessed at. Select one, choose Place on a day, then click the day you want."),
                new HelpTopic(
                    "Move, Clear date, Open in People",
                    "Select anything on the Calendar and Move puts it on a different day - a date you set by hand is yours, and re-reading the wording never overrules it afterwards. Clear date takes the day off and leaves the memory itself alone. Open in People jumps to whose memory it is."),
                new HelpTopic(
                    "Not for Calendar",
                    "For things in Needs a date that are never going to be scheduled. It takes the memory off the Calendar's waiting list and does nothing else - the approved memory stays in People exactly as it was, still readable, still usable while you are live. WelriTia will not put a date back on it from its wording either. If it turns out to matter later, giving it a day by hand brings it back.")
            }),
        new HelpSection("Viewer HUD", "The small window you actually read while streaming.",
            new[]
            {
                new HelpTopic(
                    "What it is",
                    "A floating card showing whoever you are focused on: their approved memories, an open follow-up, and anything they have just asked that WelriTia can answer from what you already know. It stays above your other windows so you can read it without leaving your stream. Open it from Live Room → Show HUD."),
                new HelpTopic(
                    "Shortcuts",
                    "Three, and they work anywhere on the PC: Ctrl+Shift+H shows or hides the HUD, Ctrl+Shift+L locks it in place so you cannot drag it by accident, and Ctrl+Shift+P pins it to the viewer on screen so it stops following chat. All three can be changed in Settings → Viewer HUD → Keyboard shortcuts."),
                new HelpTopic(
                    "When it changes viewer",
                    "By default it follows whoever is talking and expands on its own when there is something worth reading. Settings → Viewer HUD decides what opens it - viewer joins, joins with saved context, joins with an unresolved follow-up - or Manual only, which leaves it entirely to you."),
                new HelpTopic(
                    "Choosing what it shows",
                    "Live Room → Customize HUD, or the menu on the HUD itself. Each kind of information has its own setting, so you can keep birthdays and follow-ups and leave out the rest. Anything that will not fit is counted rather than dropped silently, so \"3 more memories\" means there are three you are not currently seeing.")
            }),
        new HelpSection("Privacy", "The protections WelriTia applies automatically.",
            new[]
            {
                new HelpTopic(
                    "Memory processing stays local",
                    "WelriTia reads memory suggestions with rules on this PC. It does not send viewer messages away for interpretation. Viewer records live in the local WelriTia database unless you choose optional PC Sync; records eligible for that feature are encrypted on this PC before transfer."),
                new HelpTopic(
                    "Memory safety is built in",
                    "Sensitive suggestions are blocked, every suggestion keeps the original source needed for review, and nothing becomes a saved memory until you approve it. These protections are automatic, so there is no privacy switch you have to remember to configure."),
                new HelpTopic(
                    "Your approval is always required",
                    "A suggestion is a suggestion: nothing becomes a memory until you approve it, and denying one saves nothing anywhere. Portable backups keep the community data needed for recovery but exclude connection and licensing credentials.")
            }),
        new HelpSection("Common problems", "The things that actually go wrong, and what to do about them.",
            new[]
            {
                new HelpTopic(
                    "It says Waiting for LIVE events",
                    "That is WelriTia reaching TikFinity or BetterTok successfully and hearing nothing from a broadcast yet. Check the source app is itself connected to the LIVE that is on air, and that a real message or join has actually happened - a quiet room produces nothing to receive. For TikFinity, the OBS Dock URL must belong to the account you are streaming from."),
                new HelpTopic(
                    "It says OFF AIR while I am streaming",
                    "OFF AIR means no WelriTia session has started yet, and one starts on the first real event of your broadcast. If chat is moving and the badge has not flipped, read the connection status first: Waiting for LIVE events means nothing has reached WelriTia at all, so the problem is upstream of it. Settings → Connection → Advanced diagnostics shows whether any event has ever arrived, which separates \"nothing is being relayed\" from \"WelriTia is not listening\"."),
                new HelpTopic(
                    "A memory isn't on the Calendar",
                    "Only memories with a date appear. Check the Needs a date list - if it is there, WelriTia knows it is about a day but could not pin one down, and Place on a day fixes it. If it is not there either, its wording carries no date at all: open it in People and either reword it, or give it a day from the Calendar. Anything you marked Not for Calendar is off it deliberately."),
                new HelpTopic(
                    "The viewer card didn't pop up",
                    "Cards are deliberately quiet, and not every message earns one. One appears for somebody's first message of a session, or when they have approved memories or an open follow-up, and there is a cooldown before the same person can trigger another. Cards can also be paused from Session options, and the HUD can be hidden. Check the HUD is open and cards are not paused first."),
                new HelpTopic(
                    "Finding your TikFinity OBS Dock URL",
                    "In TikFinity: Overlays → OBS Docks. Copy the whole URL exactly as it appears - it identifies your account, so retyping part of it will not work. Paste it into Settings → Connection."),
                new HelpTopic(
                    "Activation, and moving to another PC",
                    "Your key activates WelriTia on the PC you enter it on, and stays activated on that PC. A licence covers one device, so entering the same key on a second PC is refused. There is no self-service reset in this version - ask in the Veldetia Discord and we will reset the activation for you. Do not delete or move files by hand to try to force it."),
                new HelpTopic(
                    "Where WelriTia keeps your viewer data",
                    "Everything is on this PC, in %LOCALAPPDATA%\\WelriTia. Nothing about your viewers is uploaded anywhere. Exports you create from People are written to your Documents folder, and deleting a person in People removes their memories, follow-ups, notes and tags with them."),
                new HelpTopic(
                    "An update is available",
                    "A banner appears at the top of the window when there is a newer version. Choosing View update takes you to Settings → About, where you download it and then install when you are ready - never mid-stream, because installing closes WelriTia. Your viewer data and your licence stay exactly where they are.")
            }),
        new HelpSection("Updates", "How new versions reach you.",
            new[]
            {
                new HelpTopic(
                    "What WelriTia does on its own",
                    "It checks for a new version once, each time it starts. That check is the only thing that happens automatically - nothing is downloaded and nothing is installed without you choosing it."),
                new HelpTopic(
                    "The Update available window",
                    "On the first time you open WelriTia on a day a new version is waiting, a small window says so. Update now downloads it, closes WelriTia and opens it again when the installer has finished. Later leaves everything exactly as it is and does not ask again that day - the update stays in Settings → About and on the banner for whenever you want it. A newer version, or the next day, asks once more."),
                new HelpTopic(
                    "What you choose",
                    "When an update is available the banner appears and Settings → About offers Download. WelriTia verifies what it downloaded before it will offer to install it; if that verification fails, the download is discarded and your current version keeps working."),
                new HelpTopic(
                    "Installing",
                    "Install and restart closes WelriTia and runs the installer without walking you through a wizard. Your viewer data, settings and activation are preserved - an update replaces the program, not your workspace.")
            }),
        new HelpSection("Support", "When the answer isn't here.",
            new[]
            {
                new HelpTopic(
                    "Join the Veldetia Discord",
                    "The fastest way to reach us, and where activation resets are handled. Tell us what you were doing, what you expected and what happened instead - and paste your diagnostics if you have them."),
                new HelpTopic(
                    "What to include",
                    "Copy diagnostics puts six lines on your clipboard: your WelriTia version, which live source you use, your connection state, whether events have ever arrived, and your Windows version and architecture. It contains no viewer names, no messages, no memories, no dock URL and no activation key.")
            })
    };
}
