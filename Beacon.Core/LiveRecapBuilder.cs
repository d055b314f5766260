/*
 * Builds one session's LiveRecap from the stored lists. Activities are grouped by viewer to find
 * when each person arrived and their last activity before the session. Those dates classify people
 * as new, returning or long-time returns. Archived memories are skipped, as are rows for viewers
 * missing from the profile list.
 */
namespace Beacon.Core;

/// <summary>Builds one session's recap by the same rules CommunityHistoryReader applies to logical LIVEs.</summary>
public static class LiveRecapBuilder
{
    public static LiveRecap Build(
        StreamSession session,
        List<ViewerSessionActivity> activities,
        List<ViewerProfile> viewers,
        List<ViewerMemory> memories,
        List<SessionCoverageGap> coverageGaps)
    {
        // With no end, the start and the end match, so the window is a single instant.
        var endedAt = session.EndedAt ?? session.StartedAt;
        // ToDictionary throws if two profiles share an id.
        var profiles = viewers.ToDictionary(x => x.Id);
        var people = activities
            .Where(x => x.StreamSessionId == session.Id && profiles.ContainsKey(x.ViewerProfileId))
            .GroupBy(x => x.ViewerProfileId)
            .Select(group =>
            {
                var joined = group.Min(x => x.OccurredAt);
                var own = activities.Where(x => x.ViewerProfileId == group.Key).ToList();
                var previous = own.Where(x => x.StreamSessionId != session.Id && x.OccurredAt < session.StartedAt)
                    .Select(x => (DateTimeOffset?)x.OccurredAt).Max();
                var profile = profiles[group.Key];
                // Example: joining at day 40, 12:00 after a previous activity at day 5, 18:00 is
                // 34.75 days, floored to 34.
                return new LiveRecapPerson(profile.Id, ViewerDisplayText.NameOf(profile), "@" + profile.Username.TrimStart('@'),
                    joined, previous is null ? null : (int)Math.Floor((joined - previous.Value).TotalDays), previous,
                    own.Min(x => x.OccurredAt));
            })
            .OrderBy(x => x.ObservedAt)
            .ToArray();
        // New means no activity before the session started, and the viewer's earliest activity
        // anywhere falls inside this session's window.
        var newPeople = people.Where(x => x.PreviousActivityAt is null
            && x.FirstActivityAt >= session.StartedAt && x.FirstActivityAt <= endedAt).ToArray();
        var comebacks = people.Where(x => x.DaysSincePreviousActivity >= 30).ToArray();
        // A gap of exactly 30 days counts here and among the comebacks. Longer gaps are not
        // returning, so they fall into the unclassified count below.
        var returning = people.Count(x => x.DaysSincePreviousActivity is <= 30);
        var saved = memories
            .Where(x => !x.IsArchived && x.ApprovedAt >= session.StartedAt && x.ApprovedAt <= endedAt && profiles.ContainsKey(x.ViewerProfileId))
            .OrderBy(x => x.ApprovedAt)
            .Select(x =>
            {
                var profile = profiles[x.ViewerProfileId];
                return new LiveRecapMemory(x.Id, profile.Id, ViewerDisplayText.NameOf(profile), "@" + profile.Username.TrimStart('@'), x.Summary, x.ApprovedAt);
            })
            .ToArray();
        // Unclassified is everyone neither returning nor new. PeopleWithMemories counts distinct
        // viewers among the saved memories.
        return new LiveRecap(session.Id, session.StartedAt, endedAt, people.Length, returning, newPeople.Length,
            people.Length - returning - newPeople.Length, comebacks.Length, saved.Length, saved.Select(x => x.ViewerId).Distinct().Count(),
            newPeople, comebacks, saved)
        {
            People = people,
            CoverageGaps = coverageGaps.Where(x => x.StreamSessionId == session.Id).OrderBy(x => x.StartedAt)
                .Select(x => new LiveRecapCoverageGap(x.Platform, x.StartedAt, x.EndedAt)).ToArray()
        };
    }
}
