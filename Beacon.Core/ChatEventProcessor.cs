using System.Text.RegularExpressions;

namespace Beacon.Core;

/// <summary>Runs one live event through the viewer, activity, memory and card rules.</summary>
public interface IChatEventProcessor
{
    Task<ChatProcessingResult> ProcessAsync(Guid creatorId, ChatEvent chatEvent, CancellationToken cancellationToken = default);
}

/// <summary>
/// The live event pipeline. With no open LIVE session, an event type turned off in Settings, or an
/// event that names no viewer, nothing is stored and the event is marked ignored. The creator's own
/// account is marked and not stored, so the creator is never listed as a viewer. Otherwise the
/// viewer is found or created with its platform identity, the event is stored as session activity,
/// a chat that tells something about the viewer becomes a pending memory suggestion, and the card
/// decision is made from the viewer's approved memories and open reminders, the session gate and
/// the overlay settings.
/// </summary>
public sealed partial class ChatEventProcessor(
    IBeaconRepository repository,
    LiveSessionCoordinator sessions,
    ILiveSessionGate gate,
    IOverlaySettingsStore overlaySettings,
    ITikFinitySettingsStore eventSettings,
    IMemoryIntelligenceSettingsStore memorySettings,
    ICreatorIdentityStore creatorIdentity,
    MemoryApprovalPolicy approvalPolicy,
    TimeZoneInfo? zone = null) : IChatEventProcessor
{
    private readonly TimeZoneInfo _zone = zone ?? TimeZoneInfo.Local;

    public async Task<ChatProcessingResult> ProcessAsync(Guid creatorId, ChatEvent chatEvent, CancellationToken cancellationToken = default)
    {
        if (sessions.OpenSessionFor(creatorId) is not { } sessionId)
            return Ignored(chatEvent, "No LIVE session is open, so nothing was stored.");
        if (!IsProcessed(chatEvent.Type, await eventSettings.LoadAsync(cancellationToken)))
            return Ignored(chatEvent, $"{LiveProviderEventFeed.Label(chatEvent.Type)} events are turned off in Settings.");
        var username = chatEvent.Username?.Trim().TrimStart('@') ?? string.Empty;
        var stableId = string.IsNullOrWhiteSpace(chatEvent.StableViewerId)
            ? string.IsNullOrEmpty(username) ? null : "username:" + username.ToLowerInvariant()
            : chatEvent.StableViewerId.Trim();
        if (stableId is null)
            return Ignored(chatEvent, "The event names no viewer.");
        if ((await creatorIdentity.LoadAsync(cancellationToken)).Matches(chatEvent.Platform, chatEvent.StableViewerId, username))
            return new ChatProcessingResult(chatEvent, false, null, false, false, "Your own account: no card.", Describe(chatEvent),
                null, null, null, null, false) { IsCreatorAccount = true };

        var at = chatEvent.OccurredAt;
        var displayName = string.IsNullOrWhiteSpace(chatEvent.DisplayName) ? (username.Length > 0 ? username : stableId) : chatEvent.DisplayName.Trim();
        var (viewer, isNew) = await FindOrCreateViewerAsync(creatorId, chatEvent, stableId, username.Length > 0 ? username : displayName, displayName, cancellationToken);

        var firstActivity = !await repository.WasViewerActiveAsync(creatorId, sessionId, viewer.Id, cancellationToken);
        var isFirstComment = chatEvent.Type == ChatEventType.Chat
            && !await repository.WasViewerEventObservedAsync(creatorId, sessionId, viewer.Id, ChatEventType.Chat, cancellationToken);
        if (!isNew)
        {
            if (firstActivity) viewer.TotalSessionsSeen++;
            if (chatEvent.Type == ChatEventType.Chat) viewer.TotalCommentsObserved++;
            if (at > viewer.LastSeenAt) viewer.LastSeenAt = at;
            if (at < viewer.FirstSeenAt) viewer.FirstSeenAt = at;
            await repository.UpdateViewerIdentityAsync(viewer, cancellationToken);
        }
        var activity = new ViewerSessionActivity
        {
            CreatorAccountId = creatorId, StreamSessionId = sessionId, ViewerProfileId = viewer.Id,
            EventType = chatEvent.Type, OccurredAt = at,
            // A gift keeps its name, count and diamonds for the engagement totals.
            Message = chatEvent.Type == ChatEventType.Gift ? ViewerEngagement.GiftMessage(chatEvent.Metadata) : chatEvent.Message
        };
        await repository.SaveActivityAsync(activity, cancellationToken);

        var (extracted, merged, suggestions) = await SuggestAsync(creatorId, viewer, chatEvent, cancellationToken);
        // The card is decided on the profile as it is stored now, with this activity and suggestion.
        viewer = await repository.GetViewerAsync(creatorId, viewer.Id, cancellationToken) ?? viewer;
        var overlay = await overlaySettings.LoadAsync(cancellationToken);
        var memories = MemoryVisibility.Shareable(viewer.Memories, MemoryVisibility.SuppressedCategories(viewer), at)
            .Where(x => x.SurfaceLive).OrderByDescending(x => x.LastUpdatedAt).ToList();
        var reminder = viewer.Reminders.Where(x => !x.IsResolved).OrderBy(x => x.DueAt ?? DateTimeOffset.MaxValue).FirstOrDefault();
        var lastCard = await repository.GetLastCardDisplayedAtAsync(creatorId, viewer.Id, cancellationToken);
        var cooldown = lastCard is { } shown && shown + TimeSpan.FromSeconds(overlay.ViewerCardCooldownSeconds) > at
            ? shown + TimeSpan.FromSeconds(overlay.ViewerCardCooldownSeconds) - at
            : TimeSpan.Zero;
        var decision = await DecideAsync(creatorId, sessionId, viewer, chatEvent, isNew, firstActivity || isFirstComment,
            memories, reminder, cooldown, overlay, cancellationToken);
        var suggestion = suggestions.FirstOrDefault();
        var diagnostics = new ViewerCardDiagnostics(chatEvent.Type, viewer.StablePlatformViewerId, viewer.Username, isNew, viewer.Id, sessionId,
            isFirstComment, memories.Count > 0, reminder is not null, lastCard, cooldown, gate.IsLive, decision.Type.ToString(), "Not attempted", "Not attempted");
        return new ChatProcessingResult(chatEvent, isNew, viewer, decision.ShowsCard, suggestion is not null, decision.Reason, Describe(chatEvent),
            suggestion?.Id, activity.Id, diagnostics, null, false)
        {
            Decision = decision,
            Activity = new ProcessedLiveActivity(creatorId, sessionId, viewer, chatEvent) { Decision = decision },
            Suggestion = suggestion,
            ExtractedCount = extracted,
            MergedCount = merged,
            SuggestionCount = suggestions.Count
        };
    }

    private static ChatProcessingResult Ignored(ChatEvent chatEvent, string reason) =>
        new(chatEvent, false, null, false, false, reason, reason, null, null, null, null, true)
        {
            Decision = new OverlayDecision(OverlayDecisionType.None, [], ViewerCardPriority.Join, reason, TimeSpan.Zero)
        };

    /// <summary>The event types the Settings page can turn off; joins also follow join tracking.</summary>
    private static bool IsProcessed(ChatEventType type, TikFinitySettings settings) => type switch
    {
        ChatEventType.Chat => settings.ProcessChat,
        ChatEventType.Gift => settings.ProcessGifts,
        ChatEventType.Follow => settings.ProcessFollows,
        ChatEventType.Subscription => settings.ProcessSubscriptions,
        ChatEventType.RedEnvelope or ChatEventType.TreasureChest => settings.ProcessTreasureChests,
        ChatEventType.JoinGalaxy => settings.ProcessJoins && settings.TrackJoins,
        ChatEventType.JoinStarrySky => settings.ProcessShares,
        _ => true
    };

    private static string Describe(ChatEvent chatEvent) => chatEvent.Type switch
    {
        ChatEventType.Follow => "Followed you",
        ChatEventType.JoinGalaxy => "Joined the LIVE",
        ChatEventType.JoinStarrySky => "Shared the LIVE",
        ChatEventType.RedEnvelope => "Sent a treasure chest",
        _ => string.IsNullOrWhiteSpace(chatEvent.Message) ? LiveProviderEventFeed.Label(chatEvent.Type) : chatEvent.Message.Trim()
    };

    /// <summary>
    /// The platform account is matched by its stable id, then its username; a match refreshes the
    /// identity's names and seen times. Otherwise a profile is created with its first identity.
    /// </summary>
    private async Task<(ViewerProfile Viewer, bool IsNew)> FindOrCreateViewerAsync(
        Guid creatorId, ChatEvent chatEvent, string stableId, string username, string displayName, CancellationToken cancellationToken)
    {
        var at = chatEvent.OccurredAt;
        if (await repository.FindIdentityAsync(creatorId, chatEvent.Platform, stableId, username, cancellationToken) is { } match
            && await repository.GetViewerAsync(creatorId, match.ViewerProfileId, cancellationToken) is { } known)
        {
            await repository.TouchIdentityAsync(creatorId, match.IdentityId, stableId, username, displayName, chatEvent.AvatarUrl, at, cancellationToken);
            return (known, false);
        }
        var viewer = new ViewerProfile
        {
            CreatorAccountId = creatorId, Platform = chatEvent.Platform, StablePlatformViewerId = stableId,
            Username = username, DisplayName = displayName, AvatarUrl = chatEvent.AvatarUrl,
            FirstSeenAt = at, LastSeenAt = at, TotalSessionsSeen = 1,
            TotalCommentsObserved = chatEvent.Type == ChatEventType.Chat ? 1 : 0
        };
        viewer.Identities.Add(new ViewerPlatformIdentity
        {
            CreatorAccountId = creatorId, Platform = chatEvent.Platform, StablePlatformViewerId = stableId,
            Username = username, DisplayName = displayName, AvatarUrl = chatEvent.AvatarUrl, FirstSeenAt = at, LastSeenAt = at
        });
        var stored = await repository.CreateViewerAsync(viewer, cancellationToken);
        return (stored, stored.Id == viewer.Id);
    }

    /// <summary>
    /// A card is wanted on the viewer's first activity or first comment of the session, once per
    /// session: with approved memories or an open reminder it shows them, a new viewer gets a first
    /// card, and joins follow the join-card settings (with memories, or every returning viewer). The
    /// session gate and the overlay switch can hold a wanted card back; the viewer's cooldown delays it.
    /// </summary>
    private async Task<OverlayDecision> DecideAsync(Guid creatorId, Guid sessionId, ViewerProfile viewer, ChatEvent chatEvent, bool isNew, bool opensSession,
        IReadOnlyList<ViewerMemory> memories, ViewerReminder? reminder, TimeSpan cooldown, OverlaySettings overlay, CancellationToken cancellationToken)
    {
        var hasContext = memories.Count > 0 || reminder is not null;
        var isJoin = chatEvent.Type is ChatEventType.JoinGalaxy or ChatEventType.JoinStarrySky;
        var joins = isJoin ? await eventSettings.LoadAsync(cancellationToken) : null;
        var type = !opensSession ? OverlayDecisionType.None
            : isJoin && !(hasContext && joins!.ShowJoinCardsWithMemories || !isNew && joins!.ShowAllReturningJoins) ? OverlayDecisionType.None
            : hasContext || isJoin && !isNew ? OverlayDecisionType.QueueMemories
            : isNew ? OverlayDecisionType.QueueNewViewer
            : OverlayDecisionType.None;
        var priority = reminder is not null ? ViewerCardPriority.Reminder
            : isJoin ? ViewerCardPriority.Join
            : chatEvent.Type == ChatEventType.Gift ? ViewerCardPriority.Donation
            : chatEvent.Type == ChatEventType.Follow ? ViewerCardPriority.Follow
            : hasContext ? ViewerCardPriority.Returning
            : ViewerCardPriority.New;
        var reason = type switch
        {
            OverlayDecisionType.QueueMemories when reminder is not null => "Open follow-up: " + reminder.Text,
            OverlayDecisionType.QueueMemories when !hasContext => "Returning viewer joined the LIVE.",
            OverlayDecisionType.QueueMemories => $"Returning viewer with {memories.Count} approved memor{(memories.Count == 1 ? "y" : "ies")}.",
            OverlayDecisionType.QueueNewViewer => "New viewer.",
            _ when !opensSession => "Already active in this LIVE.",
            _ => "No approved memories or reminders to show."
        };
        if (type != OverlayDecisionType.None)
        {
            var held = !gate.IsLive ? "No LIVE is on air."
                : !overlay.IsEnabled ? "The viewer card overlay is off."
                : await repository.WasCardDisplayedAsync(creatorId, sessionId, viewer.Id, cancellationToken) ? "A card for this viewer was already shown in this LIVE."
                : null;
            if (held is not null) return new OverlayDecision(OverlayDecisionType.Suppressed, memories, priority, held, TimeSpan.Zero);
        }
        return new OverlayDecision(type, type == OverlayDecisionType.QueueMemories ? memories : [], priority, reason, cooldown);
    }

    /// <summary>
    /// Each sentence of a chat in which the viewer speaks of themselves and names a subject becomes
    /// a suggestion, unless the viewer opted out, the subject is turned off or suppressed for the
    /// viewer, its wording is private beyond what the settings keep, or it repeats a memory or
    /// suggestion the viewer already has (counted as merged). A
    /// date the sentence gives becomes the suggestion's follow-up through the memory structuring
    /// rules; a memory about the same subject becomes its related memory.
    /// </summary>
    private async Task<(int Extracted, int Merged, List<MemorySuggestion> Created)> SuggestAsync(
        Guid creatorId, ViewerProfile viewer, ChatEvent chatEvent, CancellationToken cancellationToken)
    {
        var created = new List<MemorySuggestion>();
        if (chatEvent.Type != ChatEventType.Chat || viewer.MemoryOptOut || string.IsNullOrWhiteSpace(chatEvent.Message))
            return (0, 0, created);
        var statements = Statements(chatEvent.Message).ToList();
        if (statements.Count == 0) return (0, 0, created);
        var settings = await memorySettings.LoadAsync(cancellationToken);
        var suppressed = MemoryVisibility.SuppressedCategories(viewer);
        var known = viewer.Memories.Where(x => !x.IsArchived).Select(x => Normalize(x.Summary))
            .Concat(viewer.Suggestions.Where(x => x.Status != SuggestionStatus.Accepted).Select(x => Normalize(x.ProposedSummary)))
            .ToHashSet();
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(chatEvent.OccurredAt, _zone).DateTime);
        var merged = 0;
        foreach (var (summary, category, subject, possessive) in statements)
        {
            if (!settings.IsAllowed(category) || suppressed.Contains(category)) continue;
            // Secrets are never kept as they were said; other private context follows the sensitive-suggestion setting.
            var sensitivity = MemoryPrivacyClassifier.Classify(summary);
            if (sensitivity == SensitivityLevel.High
                || sensitivity != SensitivityLevel.None && settings.SensitiveSuggestionHandling == SensitiveSuggestionHandling.DoNotSave) continue;
            if (!known.Add(Normalize(summary))) { merged++; continue; }
            var (facets, reading, _) = MemoryStructuring.Structure(summary, null, category, chatEvent.OccurredAt, _zone);
            var day = reading is null ? (DateOnly?)null
                : reading.Recurrence == OccurrenceRecurrence.Annual ? TemporalResolver.NextAnnual(reading.StartsOn, today)
                : reading.EndsOn >= today ? reading.StartsOn < today ? today : reading.StartsOn
                : null;
            var suggestion = new MemorySuggestion
            {
                CreatorAccountId = creatorId,
                ViewerProfileId = viewer.Id,
                Status = SuggestionStatus.Pending,
                DetectedAt = chatEvent.OccurredAt,
                ProposedSummary = summary,
                ExtractionReason = $"Said in chat while LIVE: mentions their {subject}.",
                OriginalSourceMessage = settings.RetainSourceMessages ? chatEvent.Message.Trim() : null,
                Category = category,
                RelatedMemoryId = facets is null ? null : viewer.Memories
                    .Where(x => !x.IsArchived && x.LifecycleState != MemoryLifecycleState.Merged && x.Category == category && x.Facets == facets)
                    .OrderByDescending(x => x.LastUpdatedAt).FirstOrDefault()?.Id,
                FollowUpAt = day is { } on && settings.AutoCreateFollowUpSuggestions ? LocalMidnight(on) : null,
                Confidence = Math.Max(possessive ? 0.8m : 0.65m, (decimal)(reading?.Confidence ?? 0)),
                RelevanceScore = day is null ? 0.5m : 0.8m
            };
            suggestion.ShouldPromptCreator = approvalPolicy.ShouldPromptCreator(suggestion);
            await repository.AddSuggestionAsync(suggestion, cancellationToken);
            created.Add(suggestion);
        }
        return (statements.Count, merged, created);
    }

    private DateTimeOffset LocalMidnight(DateOnly day)
    {
        var local = day.ToDateTime(TimeOnly.MinValue);
        return new DateTimeOffset(local, _zone.GetUtcOffset(local));
    }

    private static string Normalize(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>Sentences in which the viewer speaks of themselves and that name a subject, with its category.</summary>
    private static IEnumerable<(string Summary, MemoryCategory Category, string Subject, bool Possessive)> Statements(string message)
    {
        foreach (var raw in SentenceBreak().Split(message))
        {
            var sentence = raw.Trim().TrimEnd('.', '!', '?', ' ').Trim();
            if (sentence.Length < 8 || !FirstPerson().IsMatch(sentence)) continue;
            foreach (var (category, pattern) in Subjects)
            {
                var match = pattern.Match(sentence);
                if (!match.Success) continue;
                var subject = match.Value.ToLowerInvariant();
                var possessive = Regex.IsMatch(sentence, @"\bmy\s+(\w+\s+)?" + Regex.Escape(subject), RegexOptions.IgnoreCase);
                yield return (char.ToUpperInvariant(sentence[0]) + sentence[1..], category, subject, possessive);
                break;
            }
        }
    }

    private static readonly (MemoryCategory Category, Regex Pattern)[] Subjects =
    [
        (MemoryCategory.BirthdayDate, Words("birthday|bday")),
        (MemoryCategory.Pet, Words("dog|cat|puppy|kitten|pet|hamster|parrot|rabbit|bunny|horse")),
        (MemoryCategory.Partner, Words("wife|husband|girlfriend|boyfriend|partner|fianc[ée]e?")),
        (MemoryCategory.Family, Words("mom|mum|mother|dad|father|sister|brother|son|daughter|kids?|baby|grandma|grandmother|grandpa|grandfather|aunt|uncle|cousin|family")),
        (MemoryCategory.Work, Words("job|work|interview|boss|shifts?|office|promotion|career|nurse|nursing|coworkers?")),
        (MemoryCategory.Event, Words("wedding|trip|vacation|concert|surgery|graduation|exams?|tests?|appointment|moving")),
        (MemoryCategory.Goal, Words("training|studying|learning|goal|saving up|practicing|marathon")),
        (MemoryCategory.Hobby, Words("gaming|painting|drawing|knitting|guitar|piano|baking|gardening|fishing|hiking|running|reading|cosplay")),
        (MemoryCategory.Food, Words("pizza|sushi|pasta|tacos?|ramen|coffee|tea|chocolate|cooking")),
        (MemoryCategory.FavoriteCommonThings, Words("favou?rite|i love"))
    ];

    private static Regex Words(string alternatives) => new(@"\b(" + alternatives + @")\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    [GeneratedRegex(@"(?<=[.!?])\s+|\s*\n\s*")]
    private static partial Regex SentenceBreak();

    [GeneratedRegex(@"\b(my|i'?m|i am|i'?ve|i have|i'?ll|i will|i just|i got|ask me|we're|we are|our)\b", RegexOptions.IgnoreCase)]
    private static partial Regex FirstPerson();
}
